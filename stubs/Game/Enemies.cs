// Stand-in for Lethal Company's monsters (EnemyAI, JesterAI, SpringManAI, EnemyType, RoundManager): written for this mod's stand-in host, not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyType : ScriptableObject
{
    public string enemyName;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination;
    public Vector3 destination;
    public int currentBehaviourStateIndex;
    public bool isEnemyDead;
    public bool inSpecialAnimation;
    public float stunNormalizedTimer;
    public bool isOutside = true;
    public bool isInsidePlayerShip;
    public Vector3 serverPosition;
    public Vector3 serverRotation;
    public float AIIntervalTime = 0.2f;
    private float _nextInterval;

    public virtual void Start()
    {
        if (agent == null) agent = GetComponent<NavMeshAgent>();
        RoundManager.Instance.SpawnedEnemies.Add(this);
    }

    // The owner runs the AI interval; between intervals a hunter's destination follows its target.
    public virtual void Update()
    {
        if (isEnemyDead || !IsOwner) return;
        if (movingTowardsTargetPlayer && targetPlayer != null) destination = targetPlayer.transform.position;
        _nextInterval -= Time.deltaTime;
        if (_nextInterval <= 0f)
        {
            _nextInterval = AIIntervalTime;
            DoAIInterval();
        }
    }

    // A monster past its first state hunts its target while it can reach them (same side of
    // the facility and of the ship's hull); the agent is sent to the destination.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DoAIInterval()
    {
        if (inSpecialAnimation) return;
        if (targetPlayer != null && currentBehaviourStateIndex > 0)
        {
            if (PlayerIsTargetable(targetPlayer))
            {
                SetMovingTowardsTargetPlayer(targetPlayer);
            }
            else if (movingTowardsTargetPlayer)
            {
                // Lost from reach: it stops where it is.
                movingTowardsTargetPlayer = moveTowardsDestination = false;
                agent?.ResetPath();
            }
        }
        if (moveTowardsDestination && agent != null && agent.enabled) agent.SetDestination(destination);
        SyncPositionToClients();
    }

    public bool PlayerIsTargetable(PlayerControllerB player)
    {
        return player != null && player.isPlayerControlled && !player.isPlayerDead
            && player.isInsideFactory == !isOutside && player.isInHangarShipRoom == isInsidePlayerShip;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB player)
    {
        targetPlayer = player;
        movingTowardsTargetPlayer = true;
        moveTowardsDestination = true;
        destination = player.transform.position;
    }

    // To the walkable floor under the position.
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        movingTowardsTargetPlayer = false;
        moveTowardsDestination = true;
        destination = NavMesh.SamplePosition(position, out NavMeshHit floor, 5f, NavMesh.AllAreas) ? floor.position : position;
        return true;
    }

    // A monster that is not hunting heads for what it hears.
    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        if (!isEnemyDead && !movingTowardsTargetPlayer) SetDestinationToPosition(noisePosition);
    }

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
    }

    public void SyncPositionToClients()
    {
        serverPosition = transform.position;
        serverRotation = transform.eulerAngles;
    }

    public void SwitchToBehaviourState(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
    }

    public override void OnDestroy()
    {
        if (RoundManager.Instance != null) RoundManager.Instance.SpawnedEnemies.Remove(this);
        base.OnDestroy();
    }
}

// States: 0 in its box, 1 winding up, 2 berserk. Berserk, it hunts the nearest player it can
// reach, and winds down once its timer runs out with nobody left inside the facility.
public class JesterAI : EnemyAI
{
    private float noPlayersToChaseTimer = 5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (currentBehaviourStateIndex != 2 || isEnemyDead || !IsOwner) return;
        if (StartOfRound.Instance.allPlayerScripts.Any(p => p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory))
        {
            noPlayersToChaseTimer = 5f;
            return;
        }
        noPlayersToChaseTimer -= Time.deltaTime;
        if (noPlayersToChaseTimer <= 0f)
        {
            noPlayersToChaseTimer = 5f;
            SwitchToBehaviourState(0);
            targetPlayer = null;
            movingTowardsTargetPlayer = moveTowardsDestination = false;
            Console.WriteLine("[Jester] Winds down: nobody left to chase.");
        }
    }

    public override void DoAIInterval()
    {
        if (currentBehaviourStateIndex == 2 && !PlayerIsTargetable(targetPlayer))
        {
            PlayerControllerB nearest = StartOfRound.Instance.allPlayerScripts.Where(PlayerIsTargetable)
                .OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();
            if (nearest != null) targetPlayer = nearest;
        }
        base.DoAIInterval();
    }
}

// Stands dead still while any player looks its way; otherwise moves at the speed it started with.
public class SpringManAI : EnemyAI
{
    private float _walkSpeed = -1f;

    public override void Update()
    {
        if (_walkSpeed < 0f) _walkSpeed = agent.speed;
        bool seen = StartOfRound.Instance.allPlayerScripts.Any(p => p.isPlayerControlled && !p.isPlayerDead && p.gameplayCamera != null
            && Vector3.Angle(p.gameplayCamera.transform.forward, transform.position + Vector3.up - p.gameplayCamera.transform.position) < 60f);
        agent.speed = seen ? 0f : _walkSpeed;
        base.Update();
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    public void Awake()
    {
        Instance = this;
    }

    // Every living monster within range hears it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        foreach (EnemyAI enemy in SpawnedEnemies.ToArray())
        {
            if (enemy != null && !enemy.isEnemyDead && Vector3.Distance(enemy.transform.position, noisePosition) < noiseRange)
            {
                enemy.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
            }
        }
    }
}
