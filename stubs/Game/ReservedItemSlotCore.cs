// Stand-in for ReservedItemSlotCore (its plug-in and the slot and item registry): written for this mod's stand-in host, not ReservedItemSlotCore's code.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace ReservedItemSlotCore
{
    /// <summary>
    /// The empty plugin here loads nothing, unlike the real ReservedItemSlotCore, which patches the
    /// game.
    /// </summary>
    [BepInPlugin("FlipMods.ReservedItemSlotCore", "ReservedItemSlotCore", "2.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}

namespace ReservedItemSlotCore.Data
{
    public enum PlayerBone { None = 0 }

    public class ReservedItemSlotData
    {
        // Every slot registered, by name.
        public static readonly Dictionary<string, ReservedItemSlotData> allReservedItemSlotData = new Dictionary<string, ReservedItemSlotData>();

        public string slotName;
        public int slotPriority;
        public int purchasePrice;
        public readonly Dictionary<string, ReservedItemData> reservedItemData = new Dictionary<string, ReservedItemData>();

        public static ReservedItemSlotData CreateReservedItemSlotData(string slotName, int slotPriority = 20, int purchasePrice = 200)
        {
            ReservedItemSlotData data = new ReservedItemSlotData { slotName = slotName, slotPriority = slotPriority, purchasePrice = purchasePrice };
            allReservedItemSlotData[slotName] = data;
            return data;
        }

        public ReservedItemData AddItemToReservedItemSlot(ReservedItemData itemData)
        {
            reservedItemData[itemData.itemName] = itemData;
            return itemData;
        }
    }

    public class ReservedItemData
    {
        public string itemName;
        public PlayerBone holsteredParentBone;
        public Vector3 holsteredPositionOffset;
        public Vector3 holsteredRotationOffset;

        public ReservedItemData(string itemName, PlayerBone holsteredParentBone = PlayerBone.None, Vector3 holsteredPositionOffset = default, Vector3 holsteredRotationOffset = default)
        {
            this.itemName = itemName;
            this.holsteredParentBone = holsteredParentBone;
            this.holsteredPositionOffset = holsteredPositionOffset;
            this.holsteredRotationOffset = holsteredRotationOffset;
        }
    }
}
