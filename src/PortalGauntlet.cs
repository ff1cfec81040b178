/*
 * Replaces the game's spawn for the Rift Frame unlockable with custom placement. It also holds the
 * frame's build-mode ghost at panel height and calls PortalDelivery.TryDeliver after the dropship
 * lands. PortalNet carries open, recharge, crossing and close requests from a client to the host.
 * The host checks them and sends the results to every client through client RPCs. PortalAim picks
 * a wall from the player's camera ray and tests whether a portal fits there; the host calls its
 * PlacedCenter again to place the wall portal. RiftLink keeps a shared static list of open portal
 * pairs, and Spawn closes any existing pair before adding the new one.
 */
using GameNetcodeStuff;
using HarmonyLib;
using StaticNetcodeLib;
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace PortalGauntlet
{
    // Spawns the Rift Frame when it is delivered. A frame somebody has moved
    // goes back to its saved pose (ShipUnlockMoved_); otherwise it stands to
    // the LEFT of the battery charger, toward the terminal, against a wall.
    //
    // A Prefix that replaces the vanilla spawn for the frame only.
    [HarmonyPatch(typeof(StartOfRound), "SpawnUnlockable")]
    public static class SpawnFramePatch
    {
        /// <summary>
        /// How far the frame stands out from the wall, along the wall's levelled normal. The wall
        /// mount and the gap fallback both add it.
        /// </summary>
        private const float WallClearance = 0.21f;

        [HarmonyPrefix]
        public static bool Prefix(StartOfRound __instance, int unlockableIndex)
        {
            // Any other unlockable, or a frame template that isn't loaded, returns true so that
            // Harmony runs the original SpawnUnlockable.
            if (!IsFrame(__instance, unlockableIndex) || PortalContent.FrameTemplate == null)
            {
                return true;
            }

            // An exception is logged and swallowed. The method still returns false, so a failed
            // spawn leaves no frame instead of falling back to the vanilla spawn.
            try
            {
                SpawnFrame(__instance, unlockableIndex);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Rift frame spawn failed: " + e);
            }
            // False tells Harmony to skip the original method for the frame.
            return false;
        }

        private static void SpawnFrame(StartOfRound round, int unlockableIndex)
        {
            // An index already in SpawnedShipUnlockables returns early, so repeated calls never
            // create a second frame.
            if (round.SpawnedShipUnlockables.ContainsKey(unlockableIndex))
            {
                return;
            }

            Vector3 position;
            Vector3 eulers;
            // Three sources are tried in order: the saved pose, then the computed spot beside the
            // charger, then a point 1.2 m above the elevator origin.
            if (!TryLoadSavedPose(round.unlockablesList.unlockables[unlockableIndex], out position, out eulers))
            {
                if (!TryFramePose(round, out position, out eulers))
                {
                    // No charger or terminal found: just above the ship's origin.
                    position = round.elevatorTransform.position + Vector3.up * 1.2f;
                    eulers = round.elevatorTransform.eulerAngles;
                }
            }

            GameObject instance = UnityEngine.Object.Instantiate(PortalContent.FrameTemplate, position, Quaternion.Euler(eulers));
            instance.name = "Rift Frame";

            NetworkObject network = instance.GetComponent<NetworkObject>();
            if (network == null)
            {
                network = instance.AddComponent<NetworkObject>();
                Plugin.Log.LogWarning("Rift frame clone had no NetworkObject. Added one before spawn.");
            }
            // The prefab hash is set through PortalContent.AssignPrefabHash before network.Spawn
            // further down; the number is passed as it stands.
            PortalContent.AssignPrefabHash(network, 1346842674u);
            // With DestroyWithScene false, Netcode doesn't destroy this object when the scene it
            // was spawned in unloads.
            network.DestroyWithScene = false;

            // includeInactive is true, so the PlaceableShipObject is found even while the clone or
            // its child is inactive, before SetActive below.
            PlaceableShipObject placeable = instance.GetComponentInChildren<PlaceableShipObject>(true);
            AutoParentToShip autoParent = instance.GetComponent<AutoParentToShip>();

            if (placeable != null)
            {
                // The placeable and the AutoParentToShip below both get the same unlockable index,
                // which ties the frame to this list entry.
                placeable.unlockableID = unlockableIndex;

                // Borrow the placement sound from another placeable if the frame has none.
                if (placeable.placeObjectSFX == null)
                {
                    // The first other active placeable that has a sound lends it. If none has one,
                    // the frame stays silent.
                    foreach (PlaceableShipObject other in UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>())
                    {
                        if (other != placeable && other.placeObjectSFX != null)
                        {
                            placeable.placeObjectSFX = other.placeObjectSFX;
                            break;
                        }
                    }
                }
            }

            // Point the ship parenting at this unlockable and use the offset set below.
            if (autoParent != null)
            {
                autoParent.unlockableID = unlockableIndex;
                autoParent.overrideOffset = true;
                if (placeable != null)
                {
                    placeable.parentObject = autoParent;
                }
            }

            // The object is activated only after its IDs, sound and parenting are set.
            instance.SetActive(true);

            // With the build mode manager present, PlaceShipObject places the frame at the chosen
            // pose, and MoveToOffset then applies the parenting offset.
            if (placeable != null && autoParent != null && ShipBuildModeManager.Instance != null)
            {
                ShipBuildModeManager.Instance.PlaceShipObject(position, eulers, placeable, false);
                autoParent.MoveToOffset();
            }
            else if (autoParent != null && round.elevatorTransform != null)
            {
                // Fallback without the build mode manager.
                autoParent.positionOffset = round.elevatorTransform.InverseTransformPoint(position);
                // The world rotation is turned into an elevator-local one by multiplying by the
                // inverse elevator rotation. Example: elevator yaw 90 and frame yaw 180 give an
                // offset yaw of 90.
                autoParent.rotationOffset = (Quaternion.Inverse(round.elevatorTransform.rotation) * Quaternion.Euler(eulers)).eulerAngles;
            }

            // The spawn is guarded, so an object already spawned on the network isn't spawned
            // again.
            if (!network.IsSpawned)
            {
                network.Spawn(false);
            }
            // The index is recorded only after a successful spawn. An exception before this line
            // leaves it unrecorded, so a later call tries again.
            round.SpawnedShipUnlockables.Add(unlockableIndex, instance);
            Plugin.Log.LogInfo("Rift frame spawned left of the battery charger, toward the terminal, at " + instance.transform.position);
        }

        // A frame somebody has moved: the saved position and rotation put it
        // back where it was left.
        private static bool TryLoadSavedPose(UnlockableItem unlock, out Vector3 position, out Vector3 euler)
        {
            // The outs are zeroed first, so every early return hands back defined values.
            position = Vector3.zero;
            euler = Vector3.zero;

            GameNetworkManager game = GameNetworkManager.Instance;
            if (unlock == null || game == null || string.IsNullOrEmpty(game.currentSaveFileName))
            {
                return false;
            }

            // The position and rotation keys come from the same name with the prefix swapped.
            // Example: a name N gives ShipUnlockMoved_N, ShipUnlockPos_N and ShipUnlockRot_N, all
            // read from the current save file.
            string key = "ShipUnlockMoved_" + unlock.unlockableName;
            if (!ES3.KeyExists(key, game.currentSaveFileName))
            {
                return false;
            }

            position = ES3.Load<Vector3>(key.Replace("ShipUnlockMoved_", "ShipUnlockPos_"), game.currentSaveFileName, Vector3.zero);
            euler = ES3.Load<Vector3>(key.Replace("ShipUnlockMoved_", "ShipUnlockRot_"), game.currentSaveFileName, Vector3.zero);
            // A saved position of exactly zero counts as no save, and the caller then computes a
            // pose instead.
            return position != Vector3.zero;
        }

        // No moved frame: next to the charger, toward the terminal, against a wall.
        private static bool TryFramePose(StartOfRound ship, out Vector3 position, out Vector3 euler)
        {
            position = Vector3.zero;
            euler = Vector3.zero;

            if (ship == null || ship.elevatorTransform == null)
            {
                return false;
            }

            ItemCharger charger = UnityEngine.Object.FindObjectOfType<ItemCharger>();
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (charger == null || terminal == null)
            {
                return false;
            }

            // Horizontal, charger -> terminal.
            Vector3 toward = terminal.transform.position - charger.transform.position;
            toward.y = 0f;
            // A charger and terminal less than 0.5 m apart horizontally (squared 0.25) give no
            // usable direction, so the code falls back to the elevator pose.
            if (toward.sqrMagnitude < 0.25f)
            {
                return false;
            }

            // The elevator origin's height is taken as floor level for the heights used below.
            float feetY = ship.elevatorTransform.position.y;
            Vector3 desk = charger.transform.position + toward * 0.5f;   // halfway between the two
            Vector3 middle = ship.middleOfShipNode != null ? ship.middleOfShipNode.position : ship.elevatorTransform.position;
            Collider hull = ship.shipInnerRoomBounds;

            // Cross(up, toward) is horizontal and at a right angle to the charger–terminal line.
            // Example: toward (1,0,0) gives (0,0,-1), which is then flipped if it points at the
            // middle of the ship.
            Vector3 left = Vector3.Cross(Vector3.up, toward.normalized);
            Vector3 sense = middle - desk; sense.y = 0f;
            if (Vector3.Dot(left, sense) > 0f)
            {
                left = -left;                                                   // point away from the middle of the ship
            }

            // The wall beside the desk, tried at three heights; the first hit wins.
            float[] heights = { 1.2f, 2.0f, 0.7f };
            bool found = false;
            RaycastHit wall = default(RaycastHit);
            for (int i = 0; i < heights.Length && !found; i++)
            {
                RaycastHit hit;
                // Each ray starts 0.6 m back from the desk, toward the middle, and runs 3 m
                // outward, so a wall up to 2.4 m beyond the desk can be hit.
                if (FindWall(new Vector3(desk.x, feetY + heights[i], desk.z) - left * 0.6f, left, 3.0f, charger.transform, terminal.transform, out hit))
                {
                    wall = hit;
                    found = true;
                }
            }
            if (!found)
            {
                // Aim from the middle of the ship toward the desk instead.
                Vector3 origin = new Vector3(middle.x, feetY + 1.2f, middle.z);
                Vector3 aim = new Vector3(desk.x, origin.y, desk.z) - origin;
                RaycastHit hit;
                // The fallback ray is cast only when the middle and the desk are more than 0.2 m
                // apart horizontally (squared 0.04). It reaches 12 m.
                if (aim.sqrMagnitude > 0.04f && FindWall(origin, aim.normalized, 12f, charger.transform, terminal.transform, out hit))
                {
                    wall = hit;
                    found = true;
                }
            }

            Vector3 facing;
            Vector3 spot;
            if (found)
            {
                // Project the desk onto the wall line and level the wall's normal.
                facing = wall.normal; facing.y = 0f; facing.Normalize();
                Vector3 onDesk = Vector3.Cross(Vector3.up, facing).normalized;
                // The desk is projected onto the wall line. Example: wall point (5,0,0) with
                // normal (-1,0,0) gives onDesk (0,0,1); desk (4,0,2) gives a dot of 2, so spot is
                // (5,0,2) and the position becomes (4.79,·,2).
                spot = wall.point + onDesk * Vector3.Dot(desk - wall.point, onDesk);
            }
            else
            {
                // No wall found: stand at the desk, facing toward the middle of the ship.
                facing = -left;
                spot = desk;
            }

            position = spot + facing * WallClearance;
            position.y = feetY + 1.8f;                                          // the panel's middle, a little above the feet

            // A spot outside the ship room falls back to the gap beside the desk.
            if (hull != null && !hull.bounds.Contains(new Vector3(position.x, feetY + 1.0f, position.z)))
            {
                Plugin.Log.LogWarning("Rift frame default: wall spot " + position + " is outside the ship room, using the gap instead");
                facing = -left;
                // left points away from the middle, so this puts the frame 0.05 + 0.21 = 0.26 m
                // from the desk toward the middle of the ship, facing the middle.
                position = desk - left * 0.05f + facing * WallClearance;
                position.y = feetY + 1.8f;
            }
            else
            {
                Plugin.Log.LogInfo("Rift frame default: " + (found ? "mounted on the wall" : "no wall found, using the gap") + " at " + position + ", facing " + facing + " (charger " + charger.transform.position + ", terminal " + terminal.transform.position + ")");
            }

            euler = Quaternion.LookRotation(facing, Vector3.up).eulerAngles;
            // A rotation of exactly zero on every axis is nudged to 0.01 degrees of yaw, which is
            // practically the same facing.
            if (euler == Vector3.zero)
            {
                euler = new Vector3(0f, 0.01f, 0f);
            }
            return true;
        }

        // The nearest wall in front of the point that faces back toward it,
        // ignoring the charger, the terminal, frames, items and players.
        private static bool FindWall(Vector3 from, Vector3 direction, float distance, Transform charger, Transform terminal, out RaycastHit wall)
        {
            wall = default(RaycastHit);
            // RaycastAll returns hits in no set order, so they are sorted by distance. The layer
            // mask is passed as given, and triggers are ignored.
            RaycastHit[] hits = Physics.RaycastAll(from, direction, distance, 2305, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, delegate (RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });

            for (int i = 0; i < hits.Length; i++)
            {
                Transform t = hits[i].collider != null ? hits[i].collider.transform : null;
                if (t == null)
                {
                    continue;
                }
                if (t.IsChildOf(charger) || t.IsChildOf(terminal) || t.GetComponentInParent<RiftFrame>() != null || t.GetComponentInParent<GrabbableObject>() != null || t.GetComponentInParent<PlayerControllerB>() != null)
                {
                    continue;
                }
                // Surfaces whose normal is more than 0.3 vertical are rejected, and so are
                // surfaces that don't face back along the ray (the dot must be at most -0.2).
                // Example: a ray along +x hitting a normal of (-1,0,0) gives a dot of -1 and is
                // accepted.
                if (Mathf.Abs(hits[i].normal.y) > 0.3f || Vector3.Dot(hits[i].normal, direction) > -0.2f)
                {
                    continue;
                }
                wall = hits[i];
                return true;
            }
            return false;
        }

        // The frame is recognised by its prefab.
        private static bool IsFrame(StartOfRound round, int unlockableID)
        {
            if (round == null || round.unlockablesList == null) return false;
            if (unlockableID < 0 || unlockableID >= round.unlockablesList.unlockables.Count) return false;
            UnlockableItem unlock = round.unlockablesList.unlockables[unlockableID];
            // The frame is matched by reference to the template prefab, so only the unlockable
            // whose prefabObject is that exact object matches.
            return unlock != null && unlock.prefabObject == PortalContent.FrameTemplate;
        }
    }

    // In build mode, holds the frame's ghost at panel height above the deck under it.
    [HarmonyPatch(typeof(ShipBuildModeManager), "Update")]
    public static class FrameGhostPatch
    {
        /// <summary>
        /// This is the same mask that the spawn and aiming raycasts use for floors and walls.
        /// </summary>
        private const int FloorMask = 2305;

        [HarmonyPostfix]
        public static void Postfix(ShipBuildModeManager __instance, PlaceableShipObject ___placingObject)
        {
            if (!__instance.InBuildMode || ___placingObject == null || __instance.ghostObject == null)
            {
                return;
            }

            if (___placingObject.GetComponentInParent<RiftFrame>() == null)
            {
                return;
            }

            Transform ghost = __instance.ghostObject;
            RaycastHit hit;
            // The ray starts 0.25 m above the ghost and looks 8 m down for the deck. With no hit,
            // the ghost keeps the position the manager gave it.
            if (!Physics.Raycast(ghost.position + Vector3.up * 0.25f, Vector3.down, out hit, 8f, FloorMask, QueryTriggerInteraction.Ignore))
            {
                return;
            }

            // Ground steeper than 45 degrees is ignored, so a ghost over such a surface isn't
            // lifted.
            if (Vector3.Angle(hit.normal, Vector3.up) > 45f)
            {
                return;
            }

            Vector3 stand = ghost.position;
            // 1.8 m matches the panel height that TryFramePose uses above the feet, so the ghost
            // and a default-spawned frame sit at the same height.
            stand.y = hit.point.y + 1.8f;
            ghost.position = stand;
        }
    }

    // The dropship has landed: try delivering now.
    [HarmonyPatch(typeof(ItemDropship), "LandShipOnServer")]
    public static class DropshipPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            PortalDelivery.TryDeliver();
        }
    }

    // ------------------------------------------------------------------
    // Networking
    // ------------------------------------------------------------------
    [StaticNetcode]
    public static class PortalNet
    {
        /// <summary>
        /// The host checks in this order: player slot, frame anchor, ship landed and range. Only a
        /// request that passes all four reaches OpenClientRpc. Each refusal sends a tip to the
        /// asking player alone.
        /// </summary>
        [ServerRpc]
        public static void RequestOpenServerRpc(Vector3 point, Vector3 normal, bool insideFactory, int playerSlot, ulong gauntletId)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || !round.IsServer)
            {
                return;
            }

            if (playerSlot < 0 || playerSlot >= round.allPlayerScripts.Length)
            {
                return;
            }

            PlayerControllerB player = round.allPlayerScripts[playerSlot];
            RiftFrame frame = RiftFrame.Active;
            if (player == null || frame == null || frame.Anchor == null)
            {
                TipClientRpc(playerSlot, "Portal Gauntlet", "The Rift Frame is not mounted on the ship.");
                return;
            }

            if (!round.shipHasLanded || round.shipIsLeaving)
            {
                TipClientRpc(playerSlot, "Portal Gauntlet", "The ship has to be landed before the rift will hold.");
                return;
            }

            // Range is measured again here; a modified client could lie about where
            // it was aiming, so the host decides what answers the trigger.
            if (Vector3.Distance(player.transform.position, point) > Plugin.MaxRange.Value + 4f)
            {
                TipClientRpc(playerSlot, "Portal Gauntlet", "That wall is too far away.");
                return;
            }

            if (normal.sqrMagnitude < 0.1f)
            {
                // A normal shorter than about 0.32 m (squared 0.1) can't give a direction, so
                // Vector3.forward is used instead.
                normal = Vector3.forward;
            }
            normal.Normalize();

            // The host works out the wall portal's center with its own physics, using the client's
            // point and normal.
            Vector3 placedCenter = PortalAim.PlacedCenter(point, normal);
            Quaternion wallRot = Quaternion.LookRotation(normal, Vector3.up);

            Transform anchor = frame.Anchor;
            Quaternion shipRot = anchor.rotation;
            if (Plugin.FlipFrame.Value)
            {
                // FlipFrame turns the ship-side portal 180 degrees about the anchor's up axis.
                shipRot *= Quaternion.Euler(0f, 180f, 0f);
            }

            OpenClientRpc(
                placedCenter,
                wallRot.eulerAngles,
                anchor.position,
                shipRot.eulerAngles,
                Plugin.CurrentDuration(),
                insideFactory,
                gauntletId,
                playerSlot);
        }

        // Every client builds its own two portals and takes a charge off the
        // gauntlet named by `gauntletId`.
        [ClientRpc]
        public static void OpenClientRpc(Vector3 wallPos, Vector3 wallEuler, Vector3 shipPos, Vector3 shipEuler, float duration, bool insideFactory, ulong gauntletId, int playerSlot)
        {
            RiftLink.Spawn(wallPos, Quaternion.Euler(wallEuler), shipPos, Quaternion.Euler(shipEuler), duration, insideFactory);

            NetworkObject gauntlet;
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(gauntletId, out gauntlet))
            {
                GauntletItem item = gauntlet.GetComponent<GauntletItem>();
                if (item != null)
                {
                    // Every client, the host included, takes one charge off the named gauntlet. A
                    // gauntlet ID no longer spawned is skipped.
                    item.SetCharges(item.charges - 1);
                }
            }
        }

        // The frame's hand wheel. Refills every gauntlet in the caller's item slots.
        [ServerRpc]
        public static void RequestRechargeServerRpc(int playerSlot)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || !round.IsServer)
            {
                return;
            }

            if (playerSlot < 0 || playerSlot >= round.allPlayerScripts.Length)
            {
                return;
            }

            PlayerControllerB player = round.allPlayerScripts[playerSlot];
            if (player == null || player.ItemSlots == null)
            {
                return;
            }

            bool found = false;
            for (int i = 0; i < player.ItemSlots.Length; i++)
            {
                // An empty slot or one holding any other item gives null through `as` and is
                // skipped.
                GauntletItem gauntlet = player.ItemSlots[i] as GauntletItem;
                if (gauntlet == null)
                {
                    continue;
                }
                found = true;
                // Each gauntlet found gets its own RPC that sets its charges to MaxCharges.
                SetChargesClientRpc(gauntlet.NetworkObjectId, Plugin.MaxCharges.Value);
            }

            if (!found)
            {
                TipClientRpc(playerSlot, "Rift Frame", "Have the Portal Gauntlet on you, then use the frame to refill it.");
            }
        }

        [ClientRpc]
        public static void SetChargesClientRpc(ulong gauntletId, int charges)
        {
            if (NetworkManager.Singleton == null)
            {
                return;
            }
            NetworkObject gauntlet;
            if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(gauntletId, out gauntlet))
            {
                return;
            }
            GauntletItem item = gauntlet.GetComponent<GauntletItem>();
            if (item != null)
            {
                item.SetCharges(charges);
            }
        }

        [ClientRpc]
        public static void TipClientRpc(int playerSlot, string header, string body)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.localPlayerController == null)
            {
                return;
            }
            // The tip goes to every client, and each one shows it only if its local player sits at
            // playerSlot. IndexOf returns -1 when the local player isn't found, so no tip shows
            // then.
            if (Array.IndexOf(round.allPlayerScripts, round.localPlayerController) != playerSlot)
            {
                return;
            }
            GauntletItem.Tip(header, body, false);
        }

        [ServerRpc]
        public static void CrossedServerRpc(int playerSlot, bool inside, bool inShip)
        {
            // The host relays the crossing to all clients unchanged, with no checks of its own.
            CrossedClientRpc(playerSlot, inside, inShip);
        }

        // Applies another player's crossing on this client: the local player
        // already knows where it stepped and is left alone.
        [ClientRpc]
        public static void CrossedClientRpc(int playerSlot, bool inside, bool inShip)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || playerSlot < 0 || playerSlot >= round.allPlayerScripts.Length)
            {
                return;
            }

            PlayerControllerB who = round.allPlayerScripts[playerSlot];
            if (who == null || who == round.localPlayerController)
            {
                return;
            }

            RiftPortal.ApplyLocation(who, inside, inShip);

            // Only one rift is open at a time (Links[0]).
            RiftLink link = RiftLink.Links.Count > 0 ? RiftLink.Links[0] : null;
            if (link != null)
            {
                // inShip chooses the link's Wall portal; otherwise the ShipSide portal goes to
                // RiftPursuit.PlayerCrossed.
                RiftPursuit.PlayerCrossed(who, inShip ? link.Wall : link.ShipSide);
            }
        }

        [ServerRpc]
        public static void RequestCloseServerRpc()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || !round.IsServer)
            {
                return;
            }
            // The host closes every rift on every client; the request carries no player.
            CloseClientRpc();
        }

        [ClientRpc]
        public static void AnnounceClientRpc(string header, string body)
        {
            // This tip shows on every client, unlike TipClientRpc, which shows on one.
            GauntletItem.Tip(header, body, false);
        }

        [ClientRpc]
        public static void CloseClientRpc()
        {
            RiftLink.CloseAll();
        }
    }

    // ------------------------------------------------------------------
    // Targeting
    // ------------------------------------------------------------------
    public static class PortalAim
    {
        /// <summary>
        /// The portal's size in metres. Half of Height lifts the center above the floor, and both
        /// values scale the probe corners in Fits.
        /// </summary>
        public const float Width = 1.56f;
        public const float Height = 3.12f;

        private const int FloorMask = 2305;

        /// <summary>
        /// Only the nearest surface that isn't skipped decides. If it is too steep or the portal
        /// doesn't fit, the method returns false without trying surfaces further along.
        /// </summary>
        public static bool TryGetWall(PlayerControllerB player, out Vector3 point, out Vector3 normal, out bool insideFactory)
        {
            point = default(Vector3);
            normal = default(Vector3);
            insideFactory = false;

            if (player == null || player.gameplayCamera == null)
            {
                return false;
            }

            insideFactory = player.isInsideFactory;

            Transform cam = player.gameplayCamera.transform;
            Ray ray = new Ray(cam.position, cam.forward);

            // The ray reaches MaxRange, the mask of -1 covers all layers, and triggers are
            // ignored.
            RaycastHit[] hits = Physics.RaycastAll(ray, Plugin.MaxRange.Value, -1, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, delegate (RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });

            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.collider == null)
                {
                    continue;
                }

                // Bodies, items, other rifts and the frame are never a surface
                // you can stand in front of.
                if (hit.collider.GetComponentInParent<PlayerControllerB>() != null)
                {
                    continue;
                }
                if (hit.collider.GetComponentInParent<GrabbableObject>() != null)
                {
                    continue;
                }
                if (hit.collider.GetComponentInParent<RiftPortal>() != null || hit.collider.GetComponentInParent<RiftFrame>() != null)
                {
                    continue;
                }

                StartOfRound sor = StartOfRound.Instance;
                Transform elevator = sor != null ? sor.elevatorTransform : null;
                // The ship's own geometry under the elevator is passed over, so the ray goes on to
                // what lies beyond it.
                if (elevator != null && hit.transform.IsChildOf(elevator))
                {
                    continue;
                }

                // A normal more than 0.38 vertical marks a floor, ceiling or slope.
                if (Mathf.Abs(hit.normal.y) > 0.38f)
                {
                    return false;
                }

                if (!Fits(hit.point, hit.normal))
                {
                    return false;
                }

                point = hit.point;
                normal = hit.normal;
                return true;
            }

            return false;
        }

        public static Vector3 PlacedCenter(Vector3 hit, Vector3 normal)
        {
            // The center sits 0.07 m in front of the wall so the portal doesn't sink into it.
            Vector3 center = hit + normal * 0.07f;

            RaycastHit floor;
            if (Physics.Raycast(center + normal * 0.35f + Vector3.up * 0.15f, Vector3.down, out floor, 4f, FloorMask, QueryTriggerInteraction.Ignore) && floor.normal.y > 0.55f)
            {
                // The probe starts 0.35 m out and 0.15 m up and looks 4 m down for ground with
                // normal y above 0.55. The bottom edge then sits 0.05 m above that ground.
                // Example: ground at y 0 gives a center y of 1.61. With no ground, the hit height
                // stays.
                center.y = floor.point.y + 0.05f + Height / 2f;
            }

            return center;
        }

        public static bool Fits(Vector3 hit, Vector3 normal)
        {
            Vector3 center = PlacedCenter(hit, normal);
            Quaternion orient = Quaternion.LookRotation(normal, Vector3.up);
            Vector3 right = orient * Vector3.right;
            Vector3 up = orient * Vector3.up;

            // The four probe offsets are 0.655 m to each side, 0.468 m up and 1.248 m down from
            // the center. Example: 1.56 × 0.42 = 0.655.
            Vector3[] corners =
            {
                right * (Width * 0.42f) + up * (Height * 0.15f),
                -right * (Width * 0.42f) + up * (Height * 0.15f),
                right * (Width * 0.42f) - up * (Height * 0.4f),
                -right * (Width * 0.42f) - up * (Height * 0.4f)
            };

            int found = 0;
            for (int i = 0; i < corners.Length; i++)
            {
                RaycastHit h;
                // Each probe starts 0.5 m in front and casts 1 m back toward the wall. The surface
                // it hits must face within about 44 degrees of the wall normal (dot above 0.72).
                if (Physics.Raycast(center + corners[i] + normal * 0.5f, -normal, out h, 1.0f, -1, QueryTriggerInteraction.Ignore) && Vector3.Dot(h.normal, normal) > 0.72f)
                {
                    found++;
                }
            }

            // Three of the four probes are enough, so one corner may overhang an edge or gap.
            return found >= 3;
        }
    }

    // ------------------------------------------------------------------
    // The paired portals
    // ------------------------------------------------------------------
    public class RiftLink : MonoBehaviour
    {
        /// <summary>
        /// This list is shared by all links on the client. Spawn empties it first, so after a spawn
        /// it holds one link, and CrossedClientRpc reads Links[0].
        /// </summary>
        public static readonly List<RiftLink> Links = new List<RiftLink>();

        public RiftPortal Wall;
        public RiftPortal ShipSide;
        /// <summary>
        /// CloseAt is an absolute Time.time at which Update closes the link.
        /// </summary>
        public float CloseAt;
        /// <summary>
        /// ForceClose can be reached from both Update and CloseAll, and this flag makes sure its
        /// work runs once.
        /// </summary>
        private bool _closed;

        public static void Spawn(Vector3 wallPos, Quaternion wallRot, Vector3 shipPos, Quaternion shipRot, float duration, bool insideFactory)
        {
            // Only one rift at a time: the old one closes before the new pair is added.
            CloseAll();

            RiftPortal wall = RiftPortal.Create(wallPos, wallRot, false, insideFactory);
            RiftPortal ship = RiftPortal.Create(shipPos, shipRot, true, true);

            // The ship side lives with the frame so moving or rotating it later
            // carries the whole rift, while the wall side stays where the
            // player put it.
            RiftFrame frame = RiftFrame.Active;
            if (frame != null && frame.Anchor != null)
            {
                ship.transform.SetParent(frame.Anchor, true);
            }

            wall.Other = ship;
            ship.Other = wall;

            GameObject go = new GameObject("RiftLink");
            RiftLink link = go.AddComponent<RiftLink>();
            link.Wall = wall;
            link.ShipSide = ship;
            // The rift lasts at least 5 s. Example: a duration of 2 still gives 5 s.
            link.CloseAt = Time.time + Mathf.Max(5f, duration);
            Links.Add(link);

            RiftAudio.Ensure();
            RiftPursuitDriver.Ensure();
            RiftSky.Ensure();

            // The held item tips have to show the new rift.
            GauntletItem.RefreshHeldTips();
        }

        public static void CloseAll()
        {
            // The loop runs backwards because ForceClose removes each link from Links during the
            // loop.
            for (int i = Links.Count - 1; i >= 0; i--)
            {
                if (Links[i] != null)
                {
                    Links[i].ForceClose();
                }
            }
            // Clear also drops null entries whose objects were destroyed without ForceClose.
            Links.Clear();
        }

        void Update()
        {
            float left = CloseAt - Time.time;
            // The warning starts with 5 s left and goes on until close. The value passed can be
            // slightly negative on the closing frame.
            bool warn = left <= 5f;
            if (Wall != null)
            {
                Wall.SetWarning(warn, left);
            }
            if (ShipSide != null)
            {
                ShipSide.SetWarning(warn, left);
            }

            if (left <= 0f)
            {
                ForceClose();
            }
        }

        public void ForceClose()
        {
            if (_closed)
            {
                return;
            }
            _closed = true;
            // The link is removed before RefreshHeldTips, so the tips no longer see this rift.
            Links.Remove(this);

            // The held item tips have to drop the closed rift.
            GauntletItem.RefreshHeldTips();

            if (Wall != null)
            {
                Wall.BeginClose();
            }
            if (ShipSide != null)
            {
                ShipSide.BeginClose();
            }
            // The link's object is destroyed 0.65 s later, after both portals have begun closing.
            Destroy(gameObject, 0.65f);
        }
    }
}
