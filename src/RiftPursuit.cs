using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace PortalGauntlet
{
    // Monsters follow players through a rift: one that was targeting the player, or one that is
    // aware and near the entrance, walks to the portal and is sent through. A monster that hears
    // a noise through a rift walks to the portal too and picks the noise up on the far side.
    [HarmonyPatch(typeof(EnemyAI), "DoAIInterval")]
    public static class RiftPursuit
    {
        const float ChaseSeconds = 25f;
        const float AwareRange = 15f;
        const float ReachDistance = 1.5f;

        const float MaxChaseSeconds = 90f;

        const float LureSeconds = 20f;
        const float StandStillSpeed = 0.2f;
        const float ChaseSpeed = 4f;

        class Chase
        {
            public RiftPortal Entrance;
            public PlayerControllerB Player;
            public float Started;
            public float Until;
        }

        static readonly Dictionary<EnemyAI, Chase> Chases = new Dictionary<EnemyAI, Chase>();

        // A monster that heard a noise through a rift walks to the portal first and is given the
        // noise once it is through.
        class Lure
        {
            public RiftPortal Entrance;
            public Vector3 Origin;
            public float Loudness;
            public int Times;
            public int Id;
            public float Until;
        }

        static readonly Dictionary<EnemyAI, Lure> Lures = new Dictionary<EnemyAI, Lure>();

        // Chases whose monster has been destroyed, collected while steering.
        static readonly List<EnemyAI> Stale = new List<EnemyAI>();

        // Every living monster within range of the spot the noise was heard at is lured to the portal.
        public static void HeardThrough(RiftPortal entrance, Vector3 heardAt, float range, Vector3 origin, float loudness, int times, int id)
        {
            RoundManager rm = RoundManager.Instance;
            if (entrance == null || rm == null || rm.SpawnedEnemies == null) return;

            for (int i = 0; i < rm.SpawnedEnemies.Count; i++)
            {
                EnemyAI enemy = rm.SpawnedEnemies[i];
                if (enemy == null || enemy.isEnemyDead || enemy.agent == null) continue;

                // A monster exactly at the range still counts.
                if (Vector3.Distance(enemy.transform.position, heardAt) > range) continue;

                // A newer noise replaces an earlier lure and restarts its 20 second limit.
                Lures[enemy] = new Lure
                {
                    Entrance = entrance,
                    Origin = origin,
                    Loudness = loudness,
                    Times = times,
                    Id = id,
                    Until = Time.time + LureSeconds
                };
            }
        }

        // Once it reaches the portal the monster is sent through and hears the noise as if it had
        // just been made.
        static void FollowLure(EnemyAI enemy, Lure lure)
        {
            RiftPortal gate = lure.Entrance;
            if (gate == null || gate.IsClosing || Time.time > lure.Until || enemy.isEnemyDead)
            {
                Lures.Remove(enemy);
                return;
            }
            Vector3 door = DoorSpot(gate);
            if (FlatDistance(enemy, door) >= Reach(enemy)) { enemy.SetDestinationToPosition(door); return; }

            // The lure is removed before the monster is sent through, so a later call to Arrived
            // finds no lure and does not deliver the noise a second time.
            Lures.Remove(enemy);
            gate.SendThrough(enemy);
            Plugin.Log.LogInfo(enemy.enemyType != null
                ? enemy.enemyType.enemyName + " follows a noise through the rift"
                : "A monster follows a noise through the rift");

            // A failure here is only logged, so it cannot break the monster's AI interval.
            try { enemy.DetectNoise(lure.Origin, lure.Loudness, lure.Times, lure.Id); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Monster could not pick up the noise after the rift: " + e.Message); }
        }

        public static bool IsChasing(EnemyAI enemy)
        {
            return enemy != null && Chases.ContainsKey(enemy);
        }

        // Keeps every chasing monster heading for its portal, getting a stopped agent moving
        // again, so the portal is actually reached while the chase lasts.
        public static void Steer()
        {
            if (Chases.Count == 0) return;

            Stale.Clear();
            foreach (KeyValuePair<EnemyAI, Chase> chase in Chases)
            {
                EnemyAI enemy = chase.Key;
                // A destroyed Unity object compares equal to null but stays a key, so it is
                // collected for removal.
                if (enemy == null) { Stale.Add(enemy); continue; }
                // Only the owner steers. Dead, animating or stunned monsters are left to their own
                // AI and keep their chase.
                if (!enemy.IsOwner || enemy.isEnemyDead || enemy.inSpecialAnimation || enemy.stunNormalizedTimer > 0f) continue;
                NavMeshAgent agent = enemy.agent;
                if (agent == null || !agent.enabled || !agent.isOnNavMesh || chase.Value.Entrance == null) continue;
                if (!MayMove(enemy)) continue;

                Vector3 door = DoorSpot(chase.Value.Entrance);
                // A near-stopped agent is given chase speed so it actually moves; any speed of 0.2
                // or more is kept.
                if (agent.speed < StandStillSpeed)
                {
                    agent.speed = ChaseSpeed;
                }
                agent.isStopped = false;
                // 0.25 is squared, so the path is only set again once the destination is more than
                // 0.5 units from the door, not every frame.
                if ((agent.destination - door).sqrMagnitude > 0.25f) agent.SetDestination(door);
            }
            // Removal waits until after the loop because changing a dictionary while enumerating
            // it throws.
            for (int i = 0; i < Stale.Count; i++) Chases.Remove(Stale[i]);
        }

        // Spring men, and a jester in its winding-up state, are left to stand still.
        static bool MayMove(EnemyAI enemy)
        {
            if (enemy is SpringManAI) return false;
            if (enemy is JesterAI && enemy.currentBehaviourStateIndex == 1) return false;
            return true;
        }

        // The point a monster heading for a portal walks to: a little in front of the portal,
        // snapped to the navmesh when one is near.
        static Vector3 DoorSpot(RiftPortal door)
        {
            // The point sits 0.9 units along the portal's local forward axis. If no navmesh lies
            // within 2.5 units, the unsnapped point is used.
            Vector3 s = door.transform.TransformPoint(new Vector3(0f, 0f, 0.9f));
            if (NavMesh.SamplePosition(s, out NavMeshHit hit, 2.5f, NavMesh.AllAreas)) s = hit.position;
            return s;
        }

        // A monster that stops short of its target by its agent's stopping distance still counts
        // as having reached the portal.
        static float Reach(EnemyAI enemy)
        {
            float radius = enemy.agent != null ? enemy.agent.stoppingDistance : 0f;
            // For example, a stopping distance of 0 gives 1.5, and a stopping distance of 2 gives
            // 2.75.
            return Mathf.Max(ReachDistance, radius + 0.75f);
        }

        // Horizontal distance, ignoring height.
        static float FlatDistance(EnemyAI enemy, Vector3 spot)
        {
            Vector3 d = enemy.transform.position - spot;
            d.y = 0f;
            return d.magnitude;
        }

        public static void PlayerCrossed(PlayerControllerB player, RiftPortal entrance)
        {
            RoundManager rm = RoundManager.Instance;
            if (player == null || entrance == null || rm == null || rm.SpawnedEnemies == null) return;

            int followers = 0;
            for (int i = 0; i < rm.SpawnedEnemies.Count; i++)
            {
                EnemyAI enemy = rm.SpawnedEnemies[i];
                if (enemy == null || enemy.isEnemyDead || enemy.agent == null) continue;
                bool chasing = enemy.targetPlayer == player;
                // Any behaviour state above 0 counts as aware, but only within 15 units of the
                // entrance.
                bool aware = enemy.currentBehaviourStateIndex > 0
                    && Vector3.Distance(enemy.transform.position, entrance.transform.position) < AwareRange;
                if (!(chasing || aware)) continue;

                // Crossing again replaces any earlier chase, restarting the 25 seconds with the
                // newest portal and player.
                Chases[enemy] = new Chase
                {
                    Entrance = entrance,
                    Player = player,
                    Started = Time.time,
                    Until = Time.time + ChaseSeconds
                };
                followers++;
            }
            if (followers > 0) Plugin.Log.LogInfo(followers + " monster(s) follow " + player.playerUsername + " through the rift");
        }

        // Called when a monster has gone through its portal: a waiting noise is heard now, and a
        // chaser takes up its player again.
        public static void Arrived(EnemyAI enemy)
        {
            if (enemy != null && Lures.TryGetValue(enemy, out Lure lure))
            {
                // The lure is removed before DetectNoise, so a throwing call is not retried on a
                // later arrival.
                Lures.Remove(enemy);
                try { enemy.DetectNoise(lure.Origin, lure.Loudness, lure.Times, lure.Id); }
                catch (System.Exception e) { Plugin.Log.LogWarning("Monster could not pick up the noise after the rift: " + e.Message); }
            }
            if (enemy == null || !Chases.TryGetValue(enemy, out Chase chase)) return;
            Chases.Remove(enemy);

            // With a dead or missing player the monster keeps whatever target it already had.
            if (chase.Player != null && !chase.Player.isPlayerDead) enemy.targetPlayer = chase.Player;
        }

        [HarmonyPrefix]
        static void Prefix(EnemyAI __instance)
        {
            // Nothing to do while no monster is chasing or lured.
            if (Chases.Count == 0 && Lures.Count == 0) return;
            // Only the owner acts. Every other copy returns before any chase or lure is touched.
            if (!__instance.IsOwner || __instance.agent == null || !__instance.agent.enabled) return;

            if (!Chases.TryGetValue(__instance, out Chase chase))
            {
                if (Lures.TryGetValue(__instance, out Lure lure)) FollowLure(__instance, lure);
                return;
            }
            // A chase wins over a lure, so a monster that is both chasing and lured drops the
            // noise.
            Lures.Remove(__instance);

            RiftPortal gate = chase.Entrance;
            // Steer never checks Until, so an expired or ended chase keeps being steered until
            // this monster's next AI interval removes it here.
            if (gate == null || gate.IsClosing || Time.time > chase.Until || __instance.isEnemyDead || chase.Player == null || chase.Player.isPlayerDead || __instance.agent == null || !__instance.agent.enabled)
            {
                Chases.Remove(__instance);
                return;
            }

            // A monster that is standing still gets more time, up to the longest chase allowed.
            if (__instance.agent.speed < 0.1f && chase.Until < chase.Started + MaxChaseSeconds)
                chase.Until = Mathf.Min(chase.Until + Time.deltaTime + StandStillSpeed, chase.Started + MaxChaseSeconds);

            Vector3 door = DoorSpot(gate);
            if (FlatDistance(__instance, door) < Reach(__instance))
            {
                gate.SendThrough(__instance);
                Plugin.Log.LogInfo((__instance.enemyType != null ? __instance.enemyType.enemyName : "A monster") + " chases " + chase.Player.playerUsername + " through the rift");
                // After SendThrough, so the arrival is handled on the far side.
                Arrived(__instance);
                return;
            }

            __instance.movingTowardsTargetPlayer = false;
            __instance.SetDestinationToPosition(door);
        }
    }

    // Steers chasing monsters every frame, independent of their own AI interval.
    [DefaultExecutionOrder(10000)]
    public class RiftPursuitDriver : MonoBehaviour
    {
        static RiftPursuitDriver _instance;

        public static void Ensure()
        {
            if (_instance != null) return;
            GameObject go = new GameObject("PortalGauntletRiftPursuit");
            // The driver survives scene loads, and Ensure creates it only once.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<RiftPursuitDriver>();
        }

        void Update()
        {
            try { RiftPursuit.Steer(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Rift pursuit steering failed: " + e.Message); }
        }
    }

    // A berserk jester keeps its give-up timer held while it chases through a rift, or while it is
    // outside and a player is outside too.
    [HarmonyPatch(typeof(JesterAI), "Update")]
    public static class JesterRiftPatch
    {
        const int Berserk = 2;

        [HarmonyPrefix]
        static void Prefix(JesterAI __instance, ref float ___noPlayersToChaseTimer)
        {
            if (!__instance.IsOwner || __instance.isEnemyDead || __instance.currentBehaviourStateIndex != Berserk) return;
            // The timer is set to 5 before every jester update while these hold, so it never runs
            // down to giving up.
            if (RiftPursuit.IsChasing(__instance) || (__instance.isOutside && PlayerOutside())) ___noPlayersToChaseTimer = 5f;
        }

        static bool PlayerOutside()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allPlayerScripts == null) return false;
            for (int i = 0; i < sor.allPlayerScripts.Length; i++)
            {
                PlayerControllerB p = sor.allPlayerScripts[i];
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                // One living, controlled player outside the factory is enough.
                if (!p.isInsideFactory) return true;
            }
            return false;
        }
    }
}
