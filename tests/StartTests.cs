/*
 * Checks start-up of the plug-in: the log line, the registered item and templates, the four store
 * entries with their order and prices, the reserved slot, and that every Harmony patch class is
 * applied. It then checks that values edited in the .cfg file reach the game after a restart.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using LethalLib.Modules;
using PortalGauntlet;
using ReservedItemSlotCore.Data;
using Xunit;

// Job 1: BepInEx loads the plug-in; job 16: its settings come from the .cfg.
public class StartTests : Level
{
    /// <summary>
    /// Cost of the buy keyword's noun with this word. Single throws if the noun is missing or
    /// appears more than once.
    /// </summary>
    static int Price(string noun) =>
        Game.Terminal.Keyword("buy").compatibleNouns.Single(c => c.noun.word == noun).result.itemCost;

    [Fact]
    public void LoadingBuildsTheContentAndPatchesEverything()
    {
        Assert.Contains("[Info   :Portal Gauntlet] Portal Gauntlet ready.", Game.Printed);
        Assert.Equal(10, Plugin.MaxCharges.Value);
        Assert.Contains(PortalContent.GauntletItemData, Items.registeredItems);
        Assert.NotNull(PortalContent.GauntletTemplate.GetComponent<GauntletItem>());
        Assert.NotNull(PortalContent.FrameTemplate.GetComponent<RiftFrame>());

        var store = Game.Round.unlockablesList.unlockables.Where(u => PortalContent.Registered.ContainsValue(u)).Select(u => u.unlockableName);
        Assert.Equal(new[] { "Portal Gauntlet", "Rift Stabilizer", "Rift Capacitor", "Rift Anchor" }, store);
        // The four store prices, in store order.
        Assert.Equal(new[] { 200, 200, 350, 500 },
            new[] { "portal-gauntlet", "rift-stabilizer", "rift-capacitor", "rift-anchor" }.Select(Price));
        Assert.Contains("Portal Gauntlet", ReservedItemSlotData.allReservedItemSlotData["portal_gauntlet"].reservedItemData.Keys);

        // Every patch class of the mod is applied, each patched method reporting it.
        var classes = typeof(Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false)).ToHashSet();
        // Collects the classes that declare prefixes, postfixes or finalizers owned by the
        // plug-in's Harmony id. Transpilers are not looked at.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Finalizers))
            .Where(p => p.owner == Plugin.Guid).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        // Classes count only where [HarmonyPatch] sits on the class itself, and both sets must
        // name the same 13 types.
        Assert.Equal(13, classes.Count);
        Assert.Equal(classes.OrderBy(t => t.Name), applied.OrderBy(t => t.Name));
    }

    [Fact]
    public void ValuesWrittenInTheConfigFileAreUsed()
    {
        string file = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
        string defaults = File.ReadAllText(file);
        try
        {
            // Rewrites the two default lines. If the file's text differs, Replace changes nothing
            // and the asserts fail.
            File.WriteAllText(file, defaults.Replace("MaxCharges = 10", "MaxCharges = 4").Replace("BaseSeconds = 30", "BaseSeconds = 12"));
            // Restarts the game so the new values are read.
            Game.Start();
            string shown = Open();
            // A maximum of 4, minus the charge spent opening, leaves 3, and the rift lasts 12
            // seconds to one decimal.
            Assert.Equal(3, Held.charges);
            Assert.Contains("Charges: 3/4", shown);
            Assert.Equal(12f, Rift.CloseAt - UnityEngine.Time.time, 1);
        }
        finally
        {
            // Restores the file and reloads the config so other tests see the defaults again.
            File.WriteAllText(file, defaults);
            Plugin.Instance.Config.Reload();
        }
    }
}
