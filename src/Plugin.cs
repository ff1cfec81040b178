/*
 * A BepInEx plugin that, on load, binds its settings, builds and registers the gauntlet content,
 * reserves an equipment slot for the gauntlet and then applies every Harmony patch in the
 * assembly. OwnedTier and CurrentDuration scan the ship's unlockables on each call, so they
 * reflect purchases as soon as the unlockable is flagged. PortalDriver hooks the end of every
 * StartOfRound.Update: while the ship is not leaving it asks PortalDelivery to replace a lost
 * gauntlet and to deliver a pending one, and it closes every rift once, on the frame the ship
 * starts leaving.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ReservedItemSlotCore.Data;
using UnityEngine;

namespace PortalGauntlet;

/// <summary>
/// These are hard dependencies, so BepInEx loads this plugin only after all three are loaded and
/// skips it if any is missing.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("FlipMods.ReservedItemSlotCore", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("Xilophor.StaticNetcodeLib", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.melterix.portalgauntlet";
    public const string Name = "Portal Gauntlet";
    public const string Version = "1.1.4";

    /// <summary>
    /// OwnedTier and CurrentDuration compare unlockable names to these strings with exact equality,
    /// so any difference in case or spacing means that tier is never counted.
    /// </summary>
    public const string KitName = "Portal Gauntlet";
    public const string StabilizerName = "Rift Stabilizer";
    public const string CapacitorName = "Rift Capacitor";
    public const string AnchorName = "Rift Anchor";

    /// <summary>
    /// Both are assigned first thing in Awake and are null before it runs.
    /// </summary>
    public static Plugin Instance { get; private set; }
    public static ManualLogSource Log { get; private set; }

    /// <summary>
    /// Bound once in Awake and read through .Value at each use, so code such as GauntletItem sees
    /// the loaded config values rather than copies taken at startup.
    /// </summary>
    public static ConfigEntry<int> KitPrice;
    public static ConfigEntry<int> StabilizerPrice;
    public static ConfigEntry<int> CapacitorPrice;
    public static ConfigEntry<int> AnchorPrice;
    public static ConfigEntry<float> BaseSeconds;
    public static ConfigEntry<float> StabilizerSeconds;
    public static ConfigEntry<float> CapacitorSeconds;
    public static ConfigEntry<float> AnchorSeconds;
    public static ConfigEntry<int> MaxCharges;
    public static ConfigEntry<float> MaxRange;
    public static ConfigEntry<bool> FlipFrame;
    public static ConfigEntry<Vector3> WornPosition;
    public static ConfigEntry<Vector3> WornRotation;
    public static ConfigEntry<float> WornScale;

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        // Config.Bind returns the stored value for this section and key, or creates the entry with
        // the given default and description if it is absent.
        KitPrice = Config.Bind("Shop", "KitPrice", 200,
            "Credits for the Portal Gauntlet upgrade. Unlocks the ship frame immediately and sends one gauntlet on the dropship.");
        StabilizerPrice = Config.Bind("Shop", "StabilizerPrice", 200, "Credits for Rift Stabilizer.");
        CapacitorPrice = Config.Bind("Shop", "CapacitorPrice", 350, "Credits for Rift Capacitor.");
        AnchorPrice = Config.Bind("Shop", "AnchorPrice", 500, "Credits for Rift Anchor.");
        BaseSeconds = Config.Bind("Rift", "BaseSeconds", 30f,
            "How long a rift stays open before any stabilizer upgrade.");
        StabilizerSeconds = Config.Bind("Rift", "StabilizerSeconds", 45f, "Open time once Rift Stabilizer is owned.");
        CapacitorSeconds = Config.Bind("Rift", "CapacitorSeconds", 60f, "Open time once Rift Capacitor is owned.");
        AnchorSeconds = Config.Bind("Rift", "AnchorSeconds", 90f, "Open time once Rift Anchor is owned. The highest owned tier wins.");
        MaxCharges = Config.Bind("Rift", "MaxCharges", 10, "Rifts the gauntlet can open before it must be recharged at the frame.");
        MaxRange = Config.Bind("Rift", "MaxRange", 9f, "How far the gauntlet can paint a rift onto a wall.");
        FlipFrame = Config.Bind("Rift", "FlipFrame", false,
            "Turn this on if the ship-side door opens into the wall instead of into the room.");
        WornPosition = Config.Bind("Worn", "HandPosition", new Vector3(0, 0.045f, 0),
            "Where the worn gauntlet sits on the right hand, in metres along the hand bone. Y runs from the wrist toward the fingers.");
        WornRotation = Config.Bind("Worn", "HandRotation", new Vector3(0, 180, 0),
            "Rotation of the worn gauntlet on the right hand, in degrees.");
        WornScale = Config.Bind("Worn", "HandScale", 1.3f,
            "Size of the worn gauntlet. Larger values hide the hand underneath better.");

        // Patching is the last step, so patched game methods reach PortalDelivery and RiftLink
        // only after content and the reserved slot exist.
        PortalContent.BuildAndRegister(transform);
        RegisterToolSlot();

        // PatchAll picks up every [HarmonyPatch] class in this assembly, PortalDriver included.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo("Portal Gauntlet ready.");
    }

    private static void RegisterToolSlot()
    {
        // The slot entry is matched by the item name Name, so it applies only while the gauntlet
        // item carries that exact name.
        var data = ReservedItemSlotData.CreateReservedItemSlotData("portal_gauntlet", 40, 0);
        var item = new ReservedItemData(Name, (PlayerBone)14, Vector3.zero, Vector3.zero);
        data.AddItemToReservedItemSlot(item);
    }

    // 0 none, 1 stabilizer, 2 capacitor, 3 anchor.
    public static int OwnedTier()
    {
        // Max keeps the highest tier whatever the list order; with the Stabilizer and the Anchor
        // both unlocked the result is 3. Before StartOfRound exists the result is 0.
        int tier = 0;
        var start = StartOfRound.Instance;
        if (start == null || start.unlockablesList == null)
            return tier;
        foreach (var unlockable in start.unlockablesList.unlockables)
        {
            if (unlockable == null || !unlockable.hasBeenUnlockedByPlayer)
                continue;
            if (unlockable.unlockableName == StabilizerName)
                tier = Mathf.Max(tier, 1);
            else if (unlockable.unlockableName == CapacitorName)
                tier = Mathf.Max(tier, 2);
            else if (unlockable.unlockableName == AnchorName)
                tier = Mathf.Max(tier, 3);
        }
        return tier;
    }

    /// <summary>
    /// This works independently of OwnedTier: each owned tier competes by its configured seconds,
    /// starting from BaseSeconds. With StabilizerSeconds 120 and AnchorSeconds 90, both owned, the
    /// result is 120; with only the Anchor owned and AnchorSeconds set to 20, BaseSeconds 30 still
    /// wins.
    /// </summary>
    public static float CurrentDuration()
    {
        float duration = BaseSeconds.Value;
        var start = StartOfRound.Instance;
        if (start == null || start.unlockablesList == null)
            return duration;
        foreach (var unlockable in start.unlockablesList.unlockables)
        {
            if (unlockable == null || !unlockable.hasBeenUnlockedByPlayer)
                continue;
            if (unlockable.unlockableName == StabilizerName)
                duration = Mathf.Max(duration, StabilizerSeconds.Value);
            else if (unlockable.unlockableName == CapacitorName)
                duration = Mathf.Max(duration, CapacitorSeconds.Value);
            else if (unlockable.unlockableName == AnchorName)
                duration = Mathf.Max(duration, AnchorSeconds.Value);
        }
        return duration;
    }
}

// Delivers or replaces the gauntlet while the ship stays, and closes all rifts
// once the ship starts leaving.
[HarmonyPatch(typeof(StartOfRound), "Update")]
public static class PortalDriver
{
    /// <summary>
    /// Holds the previous frame's shipIsLeaving; it is static, so a single value is shared by every
    /// StartOfRound instance.
    /// </summary>
    private static bool _wasLeaving;

    [HarmonyPostfix]
    public static void Postfix(StartOfRound __instance)
    {
        // Catching here keeps a failure from propagating into the game's own Update; it is logged
        // again on every frame it recurs.
        try
        {
            if (!__instance.shipIsLeaving)
            {
                PortalDelivery.ReplaceIfLost();
                PortalDelivery.TryDeliver();
            }
            // Edge detection: this is true only on the first leaving frame, because _wasLeaving is
            // true from the next frame on, so CloseAll runs once per departure.
            if (__instance.shipIsLeaving && !_wasLeaving)
                RiftLink.CloseAll();
            _wasLeaving = __instance.shipIsLeaving;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Portal Gauntlet update failed: " + e);
        }
    }

}
