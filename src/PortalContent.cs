/*
 * Builds the portal gauntlet item and the wall-mounted rift frame as prefab templates in code,
 * then registers them with LethalLib as network prefabs, an item, and four ship-upgrade
 * unlockables. BuildAndRegister is the entry point and must run once before anything reads the
 * static fields. It builds both templates inactive and parks them under an inactive holder, gives
 * each a NetworkObject with a fixed prefab hash, and only then fills in the item data.
 * GauntletTemplate and GauntletItemData stay in static fields for spawning code, and Registered
 * maps each unlock name to its UnlockableItem.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Unity.Netcode;
using Unity.Netcode.Components;
using LethalLib.Modules;
using UnityEngine;

namespace PortalGauntlet
{
    /// <summary>
    /// Builds the portal gauntlet item, the ship frame and the shop unlocks.
    /// </summary>
    public static class PortalContent
    {
        public static Item GauntletItemData;
        public static GameObject GauntletTemplate;
        public static GameObject FrameTemplate;

        public static void BuildAndRegister(Transform persistentParent)
        {
            // Both builders return roots already set inactive, so no component Awake or OnEnable
            // runs while parts are still being added.
            GauntletTemplate = BuildGauntlet();
            FrameTemplate = BuildFrame();

            GameObject holder = new GameObject("PortalGauntletPrefabs");
            // An inactive holder keeps the templates inactive in the hierarchy even after their
            // own SetActive(true) below, so the templates never run as live objects.
            holder.SetActive(false);
            holder.transform.SetParent(persistentParent, false);
            GauntletTemplate.transform.SetParent(holder.transform, false);
            FrameTemplate.transform.SetParent(holder.transform, false);

            // Network components are added while the hierarchy is still inactive, before any
            // activation.
            AttachGauntletNetwork(GauntletTemplate);
            AttachFrameNetwork(FrameTemplate);

            // Templates are switched to active so that clones made by Instantiate, which are not
            // under the inactive holder, start active.
            GauntletTemplate.SetActive(true);
            FrameTemplate.SetActive(true);

            GauntletItemData = ScriptableObject.CreateInstance<Item>();
            GauntletItemData.name = "PortalGauntletItem";
            GauntletItemData.itemName = "Portal Gauntlet";
            GauntletItemData.spawnPrefab = GauntletTemplate;
            GauntletItemData.twoHanded = false;
            GauntletItemData.twoHandedAnimation = false;
            GauntletItemData.canBeGrabbedBeforeGameStart = true;
            GauntletItemData.weight = 1.05f;
            GauntletItemData.itemSpawnsOnGround = true;
            GauntletItemData.isScrap = false;
            GauntletItemData.creditsWorth = 0;
            GauntletItemData.highestSalePercentage = 0;
            GauntletItemData.minValue = 0;
            GauntletItemData.maxValue = 0;
            GauntletItemData.requiresBattery = true;
            GauntletItemData.batteryUsage = 100000f;
            GauntletItemData.holdButtonUse = false;
            GauntletItemData.itemIcon = PortalVisuals.CreateIconSprite();
            GauntletItemData.grabAnim = "";
            GauntletItemData.positionOffset = new Vector3(0.03f, 0.04f, -0.02f);
            GauntletItemData.rotationOffset = new Vector3(-8f, 170f, -75f);
            GauntletItemData.restingRotation = new Vector3(0f, 0f, 80f);
            GauntletItemData.verticalOffset = 0.15f;
            GauntletItemData.allowDroppingAheadOfPlayer = true;
            GauntletItemData.saveItemVariable = true;
            // The tooltip starts with the same "Charges: 10/10" text as the scan node subtext.
            GauntletItemData.toolTips = new[] { "Open rift : [LMB]", "Charges: 10/10" };
            // Links the item component back to its data, so the held item reads these settings.
            GauntletTemplate.GetComponent<GauntletItem>().itemProperties = GauntletItemData;

            // Both prefabs go into the network prefab list before the item that spawns one of them
            // is registered.
            LethalLib.Modules.NetworkPrefabs.RegisterNetworkPrefab(GauntletTemplate);
            LethalLib.Modules.NetworkPrefabs.RegisterNetworkPrefab(FrameTemplate);
            Items.RegisterItem(GauntletItemData);

            // Only the kit passes the frame prefab with spawnsPrefab true; the other three unlocks
            // spawn no object and are not placeable.
            RegisterUpgrade(Plugin.KitName, Plugin.KitPrice.Value, FrameTemplate, true,
                "Mount the Rift Frame on a ship wall in build mode.\n" +
                "The Portal Gauntlet is delivered by dropship.\n\n" +
                "Look at a flat wall and fire. A door opens back to the frame for a short time. Fire again to close it early. Crew, scrap, and monsters can all walk through, and monsters chasing you will follow.\n\n" +
                "The gauntlet holds 10 charges. Recharge it by interacting with the frame.\n\n");
            RegisterUpgrade(Plugin.StabilizerName, Plugin.StabilizerPrice.Value, null, false,
                "Holds an open rift for 45 seconds.\n" +
                "The highest rift upgrade you own is the one that applies.\n\n");
            RegisterUpgrade(Plugin.CapacitorName, Plugin.CapacitorPrice.Value, null, false,
                "Holds an open rift for 60 seconds.\n" +
                "The highest rift upgrade you own is the one that applies.\n\n");
            RegisterUpgrade(Plugin.AnchorName, Plugin.AnchorPrice.Value, null, false,
                "Holds an open rift for 90 seconds.\n" +
                "The highest rift upgrade you own is the one that applies.\n\n");
        }

        /// <summary>
        /// Keyed by unlock name; a second registration under the same name overwrites the first
        /// entry.
        /// </summary>
        public static readonly Dictionary<string, UnlockableItem> Registered = new Dictionary<string, UnlockableItem>();

        private static void RegisterUpgrade(string unlockName, int price, GameObject prefab,
            bool spawnsPrefab, string info)
        {
            // maxNumber 1 allows one of each unlock, and IsPlaceable follows spawnsPrefab, so only
            // unlocks that spawn an object can be placed.
            UnlockableItem data = new UnlockableItem
            {
                unlockableName = unlockName,
                prefabObject = prefab,
                unlockableType = 1,
                alwaysInStock = true,
                IsPlaceable = spawnsPrefab,
                spawnPrefab = spawnsPrefab,
                maxNumber = 1,
                hasBeenUnlockedByPlayer = false,
                alreadyUnlocked = false
            };

            TerminalNode detail = ScriptableObject.CreateInstance<TerminalNode>();
            // Spaces are removed and "Info" is added, so "Rift Frame Kit" would give
            // "RiftFrameKitInfo".
            detail.name = unlockName.Replace(" ", "") + "Info";
            detail.displayText = info;
            detail.clearPreviousText = true;
            detail.maxCharactersToType = 40;

            Unlockables.RegisterUnlockable(data, StoreType.ShipUpgrade, null, null, detail, price);
            // Records the same UnlockableItem instance that was handed to LethalLib.
            Registered[unlockName] = data;
        }

        private static GameObject BuildGauntlet()
        {
            GameObject root = new GameObject("PortalGauntletPrefab");
            root.SetActive(false);
            // SafeTag gives "Untagged" if the tag is not defined.
            root.tag = SafeTag("PhysicsProp");
            // Layer gives layer 0 for an unknown layer name.
            root.layer = Layer("Props");

            Rigidbody rb = root.AddComponent<Rigidbody>();
            rb.mass = 1.2f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.Continuous;

            BoxCollider col = root.AddComponent<BoxCollider>();
            col.size = new Vector3(0.2f, 0.42f, 0.15f);
            col.center = new Vector3(0f, -0.03f, 0.02f);

            root.AddComponent<AudioSource>();
            GauntletItem item = root.AddComponent<GauntletItem>();

            Transform model = NewChild(root.transform, "Model");
            PortalVisuals.BuildGauntletModel(model, true);
            // Takes the first renderer under the model. The as cast leaves mainObjectRenderer null
            // if that renderer is not a MeshRenderer.
            Renderer body = model.GetComponentInChildren<Renderer>();
            item.mainObjectRenderer = body as MeshRenderer;
            item.propBody = rb;
            // Only the body collider is listed, not the scan node trigger added below.
            item.propColliders = new Collider[] { col };
            item.grabbable = true;
            item.grabbableToEnemies = false;

            // The scan node is a separate child on its own layer, with a trigger collider so it
            // does not block physics.
            GameObject node = NewChild(root.transform, "ScanNode").gameObject;
            node.layer = Layer("ScanNode");
            BoxCollider nodeCollider = node.AddComponent<BoxCollider>();
            nodeCollider.isTrigger = true;
            nodeCollider.size = new Vector3(0.1f, 0.25f, 0.08f);
            nodeCollider.center = new Vector3(0f, -0.03f, 0.02f);
            ScanNodeProperties scan = node.AddComponent<ScanNodeProperties>();
            scan.maxRange = 13;
            scan.minRange = 1;
            scan.requiresLineOfSight = true;
            scan.headerText = "Portal Gauntlet";
            scan.subText = "Charges: 10/10";
            scan.nodeType = 2;
            scan.creatureScanID = -1;
            item.ScanNode = scan;

            return root;
        }

        private static GameObject BuildFrame()
        {
            GameObject root = new GameObject("RiftFramePrefab");
            root.SetActive(false);
            // The template sits far below the playable area while it is built.
            root.transform.position = new Vector3(0f, -800f, 0f);
            root.layer = Layer("Props");

            MeshFilter railFilter;
            Collider button;
            // The model builder hands back the rail mesh and the button collider, which placement
            // uses below.
            PortalVisuals.BuildFrameModel(root.transform, out railFilter, out button);

            // Anchor is 0.15 forward of the frame origin. PortalDelivery spawns replacement
            // gauntlets relative to this point and its forward axis.
            Transform anchor = NewChild(root.transform, "Anchor");
            anchor.localPosition = new Vector3(0f, 0f, 0.15f);
            anchor.localRotation = Quaternion.identity;

            button.gameObject.AddComponent<AudioSource>();

            // Placement lives on the button object and uses its collider for picking, while
            // mainTransform moves the whole frame root.
            PlaceableShipObject placeable = button.gameObject.AddComponent<PlaceableShipObject>();
            placeable.mainMesh = railFilter;
            placeable.mainTransform = root.transform;
            placeable.placeObjectCollider = button;
            placeable.AllowPlacementOnWalls = true;
            placeable.AllowPlacementOnCounters = false;
            placeable.overrideWallOffset = true;
            placeable.wallOffset = 0.08f;
            // Raising by half the frame height places the frame by its centre rather than its
            // base.
            placeable.yOffset = PortalVisuals.FrameHalfHeight;

            AutoParentToShip parent = root.AddComponent<AutoParentToShip>();
            parent.overrideOffset = true;
            placeable.parentObject = parent;

            RiftFrame frame = root.AddComponent<RiftFrame>();
            frame.Anchor = anchor;

            // The recharge interaction is on the root, apart from the button that carries
            // placement.
            InteractTrigger trigger = root.AddComponent<InteractTrigger>();
            trigger.hoverTip = "Recharge gauntlet : [E]";
            trigger.interactable = true;
            trigger.oneHandedItemAllowed = true;
            trigger.twoHandedItemAllowed = true;
            trigger.holdInteraction = false;
            trigger.timeToHold = 0f;

            root.AddComponent<AudioSource>();

            return root;
        }

        /// <summary>
        /// Prefab hashes must be the same on every client, so they are assigned by hand.
        /// </summary>
        private static void AttachGauntletNetwork(GameObject root)
        {
            NetworkObject net = root.AddComponent<NetworkObject>();
            // The gauntlet turns off parent sync, while the frame keeps the default and also gets
            // a NetworkTransform to sync its placed position.
            net.DestroyWithScene = false;
            net.AutoObjectParentSync = false;
            AssignPrefabHash(net, 1346842673u);
        }

        private static void AttachFrameNetwork(GameObject root)
        {
            NetworkObject net = root.AddComponent<NetworkObject>();
            net.DestroyWithScene = false;
            // The frame hash is one higher than the gauntlet hash, so the two prefabs never share
            // a hash.
            AssignPrefabHash(net, 1346842674u);

            root.AddComponent<NetworkTransform>();
        }

        /// <summary>
        /// Candidate field names that may hold the prefab hash on NetworkObject.
        /// </summary>
        private static readonly string[] PrefabHashNames = { "GlobalObjectIdHash", "m_GlobalObjectIdHash", "PrefabGlobalObjectIdHash", "m_PrefabGlobalObjectIdHash" };

        /// <summary>
        /// Tries every candidate name and sets each one that exists as a uint field, public or
        /// private. Names that are missing or of another type are skipped, and nothing is set if
        /// none match.
        /// </summary>
        public static void AssignPrefabHash(NetworkObject net, uint hash)
        {
            for (int i = 0; i < PrefabHashNames.Length; i++)
            {
                FieldInfo field = typeof(NetworkObject).GetField(PrefabHashNames[i], BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null && field.FieldType == typeof(uint))
                {
                    field.SetValue(net, hash);
                }
            }
        }

        public static Transform NewChild(Transform parent, string name)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent, false);
            return child.transform;
        }

        public static int Layer(string name)
        {
            int id = LayerMask.NameToLayer(name);
            // NameToLayer returns -1 for an unknown name, and that is mapped to layer 0.
            return id >= 0 ? id : 0;
        }

        /// <summary>
        /// Unity throws when an undefined tag is assigned. A throwaway probe object tests the tag
        /// and is then destroyed, and any exception yields "Untagged".
        /// </summary>
        private static string SafeTag(string tag)
        {
            try
            {
                UnityEngine.Object.Destroy(new GameObject("tagprobe") { tag = tag });
                return tag;
            }
            catch
            {
                return "Untagged";
            }
        }
    }
}
