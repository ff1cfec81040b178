/*
 * Keeps a host-side count of pending gauntlet deliveries in the current save file and turns it
 * into a spawned gauntlet once the ship or dropship can take it. BuyKitPatch runs after the
 * server-side unlock purchase and calls QueueGauntlet when the kit was bought, which adds one to
 * the count. TryDeliver clears the count and spawns a single gauntlet when CanDeliverNow allows
 * it. ReplaceIfLost removes unusable gauntlets and sets the count to 1 when the kit is owned but
 * no usable one exists, so the next TryDeliver sends a replacement. Read and Write cache the count
 * per save file name, and both public polling methods limit their own work by time, so frequent
 * calls are cheap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;
using BepInEx.Logging;
using HarmonyLib;

namespace PortalGauntlet
{
    /// <summary>
    /// Purchases are queued and spawned once a delivery is possible. The queue
    /// is written to the save so it survives a host quitting to the menu.
    /// </summary>
    public static class PortalDelivery
    {
        private const string Key = "PortalGauntlet.PendingDeliveries";
        /// <summary>
        /// int.MinValue means the count for _file has not been loaded yet.
        /// </summary>
        private static int _pending = int.MinValue;
        private static string _file = "";
        private static float _nextWaitLog;

        public static void QueueGauntlet()
        {
            // Clients return early, so only the host changes the count.
            if (StartOfRound.Instance == null || !StartOfRound.Instance.IsServer) return;
            // Two purchases before delivery give a count of 2, but TryDeliver spawns just one
            // gauntlet.
            int pending = Read() + 1;
            Write(pending);
            Plugin.Log.LogInfo("Portal Gauntlet queued on the dropship. Pending=" + pending);
        }

        private static float _nextLostCheck;

        /// <summary>
        /// Every few seconds the host checks that an owned kit still has a usable
        /// gauntlet. If none is left, the unusable ones are removed and a
        /// replacement is queued.
        /// </summary>
        public static void ReplaceIfLost()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || !round.IsServer || PortalContent.GauntletTemplate == null) return;
            if (Time.time < _nextLostCheck) return;
            // Runs the full check at most once every 3 seconds.
            _nextLostCheck = Time.time + 3f;
            // Not right after a level load, and not while the ship is leaving.
            if (Time.timeSinceLevelLoad < 10f || round.shipIsLeaving) return;
            if (!KitOwned(round)) return;
            // A pending delivery already stands in for a lost gauntlet.
            if (Read() > 0) return; // Something is already on its way.

            List<GauntletItem> inRoom = new List<GauntletItem>();
            // Passing true includes inactive objects. The inactive template is skipped by the
            // comparison below.
            foreach (GauntletItem gauntlet in UnityEngine.Object.FindObjectsOfType<GauntletItem>(true))
            {
                if (gauntlet == null || gauntlet.gameObject == PortalContent.GauntletTemplate) continue;
                // A single usable gauntlet ends the check without removing anything.
                if (Usable(gauntlet, round))
                {
                    return;
                }
                inRoom.Add(gauntlet);
            }

            foreach (GauntletItem gauntlet in inRoom)
            {
                Plugin.Log.LogInfo("Removing a lost Portal Gauntlet (held " + gauntlet.isHeld + ", pocketed " + gauntlet.isPocketed +
                    ", holder " + (gauntlet.playerHeldBy != null ? gauntlet.playerHeldBy.playerUsername : "-") +
                    ", holder dead " + (gauntlet.playerHeldBy != null && gauntlet.playerHeldBy.isPlayerDead) +
                    ", in ship " + (gauntlet.isInShipRoom || gauntlet.isInElevator) + ", deactivated " + gauntlet.deactivated +
                    ", active " + gauntlet.gameObject.activeInHierarchy + ", at " + gauntlet.transform.position + ")");
                // Clears any inventory slot that points at the gauntlet so the holder does not
                // keep a reference to a destroyed object.
                if (gauntlet.playerHeldBy != null)
                {
                    PlayerControllerB holder = gauntlet.playerHeldBy;
                    for (int slot = 0; holder.ItemSlots != null && slot < holder.ItemSlots.Length; slot++)
                    {
                        if (holder.ItemSlots[slot] == gauntlet)
                        {
                            holder.ItemSlots[slot] = null;
                        }
                    }
                }
                NetworkObject net = gauntlet.NetworkObject;
                // Spawned gauntlets are despawned with destroy on the network, and unspawned ones
                // are just destroyed locally.
                if (net != null && net.IsSpawned)
                {
                    net.Despawn(true);
                }
                else
                {
                    UnityEngine.Object.Destroy(gauntlet.gameObject);
                }
            }

            // The count is set to 1 directly; Read returned 0 above, so this is one replacement.
            Write(1);
            Plugin.Log.LogInfo("No usable Portal Gauntlet left, sending a replacement to the ship.");
        }

        private static bool Usable(GauntletItem gauntlet, StartOfRound round)
        {
            if (gauntlet.deactivated) return false;
            // Outside the ship phase, any gauntlet that is not deactivated counts, so replacements
            // only happen in the ship phase.
            if (!round.inShipPhase) return true;

            PlayerControllerB holder = gauntlet.playerHeldBy;
            if (holder != null && (gauntlet.isHeld || gauntlet.isPocketed))
            {
                // Dead holders do not count.
                if (holder.isPlayerDead || !holder.isPlayerControlled) return false;
                // A held or pocketed gauntlet counts only if it is still in one of its holder's
                // slots.
                return holder.ItemSlots != null && Array.IndexOf(holder.ItemSlots, gauntlet) >= 0;
            }

            // A loose gauntlet counts only inside the ship room or elevator.
            return gauntlet.isInShipRoom || gauntlet.isInElevator;
        }

        private static bool KitOwned(StartOfRound round)
        {
            if (round.unlockablesList == null) return false;
            foreach (UnlockableItem unlock in round.unlockablesList.unlockables)
            {
                // The kit is matched by name and must have been unlocked by a player.
                if (unlock != null && unlock.unlockableName == Plugin.KitName && unlock.hasBeenUnlockedByPlayer) return true;
            }
            return false;
        }

        public static void TryDeliver()
        {
            if (StartOfRound.Instance == null || !StartOfRound.Instance.IsServer) return;
            if (PortalContent.GauntletTemplate == null) return;
            if (Read() <= 0) return;
            if (!CanDeliverNow())
            {
                // While waiting, a status line is logged at most once every 15 seconds.
                if (Time.time >= _nextWaitLog)
                {
                    _nextWaitLog = Time.time + 15f;
                    Plugin.Log.LogInfo("Portal Gauntlet waiting to deliver. Pending=" + Read()
                        + " shipHasLanded=" + StartOfRound.Instance.shipHasLanded
                        + " shipIsLeaving=" + StartOfRound.Instance.shipIsLeaving);
                }
                return;
            }

            int pending = Read();
            // The count is reset before spawning, so extra pending purchases are dropped rather
            // than delivered.
            Write(0);

            if (pending > 1)
            {
                Plugin.Log.LogInfo("Cleared " + (pending - 1) + " extra queued gauntlets from earlier purchases.");
            }

            SpawnGauntlet();
        }

        private static void SpawnGauntlet()
        {
            Transform elevator = StartOfRound.Instance.elevatorTransform;
            // The default spot is 1.6 units in front of the elevator and 0.35 up.
            Vector3 position = elevator.position + elevator.forward * 1.6f + Vector3.up * 0.35f;

            ItemDropship dropship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
            // A landed dropship takes priority over the ship.
            bool onDropship = dropship != null && dropship.shipLanded;
            if (onDropship)
            {
                position = dropship.transform.position + Vector3.up * 1.4f
                    + dropship.transform.forward * 1.2f;
            }
            else
            {
                if (RiftFrame.Active != null && RiftFrame.Active.Anchor != null)
                {
                    Vector3 fromFrame = RiftFrame.Active.Anchor.forward;
                    // Only the horizontal part of the anchor's forward is used. An anchor facing
                    // straight up gives a near-zero vector, so the spot stays at the anchor
                    // itself.
                    fromFrame.y = 0f;
                    position = RiftFrame.Active.Anchor.position
                        + (fromFrame.sqrMagnitude > 0.01f ? fromFrame.normalized : Vector3.zero) * 0.6f;
                }

                StartOfRound round = StartOfRound.Instance;
                Collider room = round.shipInnerRoomBounds;
                if (room != null)
                {
                    // The y is replaced with the bounds centre, so only the x and z position
                    // decide whether the spot is inside the room.
                    if (!room.bounds.Contains(new Vector3(position.x, room.bounds.center.y, position.z)))
                    {
                        Vector3 fallback = round.middleOfShipNode != null
                            ? round.middleOfShipNode.position
                            : room.bounds.center;
                        Plugin.Log.LogWarning("Delivery spot " + position + " is outside the ship room, using the middle of the ship");
                        // The fallback takes x and z from the middle node, or the room centre if
                        // there is none, and sets y one unit above the elevator.
                        position = new Vector3(fallback.x, elevator.position.y + 1f, fallback.z);
                    }
                }
            }

            RaycastHit ground;
            // Casts down 8 units from 0.5 above the spot, ignoring triggers. A hit lifts the spot
            // 0.35 above the ground, and a miss keeps the spot unchanged.
            if (Physics.Raycast(position + Vector3.up * 0.5f, Vector3.down, out ground, 8f,
                2305, QueryTriggerInteraction.Ignore))
            {
                position = ground.point + Vector3.up * 0.35f;
            }

            // Ship deliveries are parented to the elevator and flagged as in the ship room, so
            // Usable counts them. Dropship deliveries have no parent.
            Transform parent = onDropship ? null : elevator;
            GameObject spawned = UnityEngine.Object.Instantiate(PortalContent.GauntletTemplate, position, Quaternion.identity,
                parent);
            GauntletItem item = spawned.GetComponent<GauntletItem>();
            if (item != null && parent != null)
            {
                item.isInElevator = true;
                item.isInShipRoom = true;
            }

            spawned.SetActive(true);
            NetworkObject net = spawned.GetComponent<NetworkObject>();
            // A clone missing a NetworkObject gets one with the gauntlet's prefab hash before it
            // is spawned.
            if (net == null)
            {
                net = spawned.AddComponent<NetworkObject>();
                PortalContent.AssignPrefabHash(net, 1346842673u);
            }
            if (!net.IsSpawned)
            {
                net.Spawn();
            }

            string where = onDropship ? "on the dropship" : "in the ship";
            Plugin.Log.LogInfo("Portal Gauntlet delivered " + where + " at " + position);
            PortalNet.AnnounceClientRpc(onDropship ? "Dropship" : "Ship", "Portal Gauntlet delivered " + where + ".");
        }

        private static bool CanDeliverNow()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.shipIsLeaving) return false;

            ItemDropship dropship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
            // A landed dropship allows delivery even when the ship has neither landed nor is in
            // ship phase.
            if (dropship != null && dropship.shipLanded) return true;

            return round.shipHasLanded || round.inShipPhase;
        }

        private static int Read()
        {
            string file = FileName();
            // Switching save files drops the cached count so it is read again from the new file.
            if (file != _file)
            {
                _file = file;
                _pending = int.MinValue;
            }
            if (_pending != int.MinValue) return _pending;

            // With no file name or no stored key, the count is 0.
            if (string.IsNullOrEmpty(file) || !ES3.KeyExists(Key, file))
            {
                _pending = 0;
                return 0;
            }
            _pending = ES3.Load(Key, file, 0);
            return _pending;
        }

        private static void Write(int value)
        {
            _pending = value;
            string file = FileName();
            _file = file;
            // With no save file name, the value is kept only in memory.
            if (string.IsNullOrEmpty(file)) return;
            ES3.Save(Key, value, file);
        }

        private static string FileName()
        {
            return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : "";
        }
    }

    /// <summary>
    /// Queues a gauntlet delivery when the Portal Gauntlet kit is bought.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "BuyShipUnlockableServerRpc")]
    public static class BuyKitPatch
    {
        /// <summary>
        /// Remembers the frame and unlock id of the last handled purchase, so a repeat in the same
        /// frame is ignored.
        /// </summary>
        private static int _lastQueuedFrame = -1;
        private static int _lastQueuedId = int.MinValue;

        [HarmonyPostfix]
        public static void Postfix(int unlockableID)
        {
            // Belt and braces against a redone RPC in the same frame.
            if (Time.frameCount == _lastQueuedFrame && unlockableID == _lastQueuedId) return;
            _lastQueuedFrame = Time.frameCount;
            _lastQueuedId = unlockableID;

            StartOfRound round = StartOfRound.Instance;
            if (round == null || !round.IsServer || round.unlockablesList == null) return;
            // Out-of-range ids are ignored before the list is indexed.
            if (unlockableID < 0 || unlockableID >= round.unlockablesList.unlockables.Count) return;
            if (round.unlockablesList.unlockables[unlockableID].unlockableName == Plugin.KitName)
            {
                PortalDelivery.QueueGauntlet();
            }
        }
    }
}
