// Stand-in for LethalLib (its plug-in and the Items, Unlockables and NetworkPrefabs modules): written for this mod's stand-in host, not LethalLib's code.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.1")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            // This stub only logs; LethalLib's own Awake also sets up the hooks its modules use in
            // the game.
            Logger.LogInfo("LethalLib loaded");
        }
    }
}

namespace LethalLib.Modules
{
    public enum StoreType { None, ShipUpgrade }

    public static class Items
    {
        public static readonly List<Item> registeredItems = new List<Item>();

        public static void RegisterItem(Item plainItem)
        {
            registeredItems.Add(plainItem);
        }
    }

    public static class NetworkPrefabs
    {
        public static readonly List<GameObject> registeredPrefabs = new List<GameObject>();

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            // This stub only records the prefab in the list; LethalLib also adds each recorded
            // prefab to the NetworkManager's prefab list when the game's network manager starts.
            registeredPrefabs.Add(prefab);
        }
    }

    public static class Unlockables
    {
        public class RegisteredUnlockable
        {
            public UnlockableItem unlockable;
            public StoreType storeType;
            public TerminalNode buyNode1, buyNode2, itemInfo;
            public int price;
        }

        public static readonly List<RegisteredUnlockable> registeredUnlockables = new List<RegisteredUnlockable>();

        public static void RegisterUnlockable(UnlockableItem unlockable, StoreType storeType = StoreType.None, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            registeredUnlockables.Add(new RegisteredUnlockable { unlockable = unlockable, storeType = storeType, buyNode1 = buyNode1, buyNode2 = buyNode2, itemInfo = itemInfo, price = price });
        }

        public static void UpdateUnlockablePrice(UnlockableItem unlockable, int price)
        {
            foreach (RegisteredUnlockable r in registeredUnlockables)
            {
                if (r.unlockable != unlockable) continue;
                r.price = price;
                if (r.buyNode1 != null) r.buyNode1.itemCost = price;
                if (r.buyNode2 != null) r.buyNode2.itemCost = price;
            }
        }

        // When the level's terminal wakes: each unlockable joins the level's list, fresh, and the
        // terminal gets its noun under "buy" (a buy node waiting for confirm or deny) and "info".
        internal static void AddToLevel(StartOfRound round, Terminal terminal)
        {
            foreach (Item item in Items.registeredItems)
            {
                if (!round.allItemsList.itemsList.Contains(item)) round.allItemsList.itemsList.Add(item);
            }
            TerminalKeyword buy = terminal.Keyword("buy"), info = terminal.Keyword("info");
            TerminalKeyword confirm = terminal.Keyword("confirm"), deny = terminal.Keyword("deny");
            foreach (RegisteredUnlockable r in registeredUnlockables)
            {
                UnlockableItem u = r.unlockable;
                u.hasBeenUnlockedByPlayer = false;
                u.hasBeenMoved = false;
                u.placedPosition = u.placedRotation = Vector3.zero;
                int id = round.unlockablesList.unlockables.IndexOf(u);
                if (id < 0)
                {
                    id = round.unlockablesList.unlockables.Count;
                    round.unlockablesList.unlockables.Add(u);
                }

                TerminalKeyword noun = ScriptableObject.CreateInstance<TerminalKeyword>();
                noun.word = noun.name = u.unlockableName.ToLowerInvariant().Replace(" ", "-");
                noun.defaultVerb = buy;

                r.buyNode1 = r.buyNode1 != null ? r.buyNode1 : TerminalNode.Make("You have requested to order the " + u.unlockableName + ". Total cost of item: [totalCost].\n\nPlease CONFIRM or DENY.");
                r.buyNode2 = r.buyNode2 != null ? r.buyNode2 : TerminalNode.Make("Ordered the " + u.unlockableName + "! Your new balance is [playerCredits].");
                r.buyNode2.buyUnlockable = true;
                r.buyNode1.shipUnlockableID = r.buyNode2.shipUnlockableID = id;
                r.buyNode1.itemCost = r.buyNode2.itemCost = r.price;
                r.buyNode1.terminalOptions = new[] { new CompatibleNoun(confirm, r.buyNode2), new CompatibleNoun(deny, TerminalNode.Make("Cancelled order.")) };

                buy.compatibleNouns = Append(buy.compatibleNouns, new CompatibleNoun(noun, r.buyNode1));
                if (r.itemInfo != null) info.compatibleNouns = Append(info.compatibleNouns, new CompatibleNoun(noun, r.itemInfo));
                terminal.terminalNodes.allKeywords = Append(terminal.terminalNodes.allKeywords, noun);
            }
        }

        static T[] Append<T>(T[] array, T item)
        {
            List<T> list = new List<T>(array ?? new T[0]) { item };
            return list.ToArray();
        }
    }
}
