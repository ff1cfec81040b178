/*
 * Drives the in-game terminal with typed buy commands to check the store. It covers the kit's cost
 * and mounted frame, where the gauntlet is delivered, alias words, upgrade discounts, refusals,
 * replacement of a lost gauntlet, and what save and load keep. Credits start at 1000, as the 800
 * left after the 200 kit shows.
 */
using System.Linq;
using PortalGauntlet;
using UnityEngine;
using Xunit;

// Jobs 2, 3, 4 and 9: the store, the gauntlet's delivery, the Rift Frame's place, and saving.
public class StoreTests : Level
{
    /// <summary>
    /// Single throws unless exactly one unlockable has this name.
    /// </summary>
    static UnlockableItem Unlockable(string name) => Game.Round.unlockablesList.unlockables.Single(u => u.unlockableName == name);
    /// <summary>
    /// Gauntlets in the scene, leaving out the template object that also carries GauntletItem.
    /// </summary>
    static GauntletItem[] Gauntlets => Object.FindObjectsOfType<GauntletItem>().Where(g => g.gameObject != PortalContent.GauntletTemplate).ToArray();

    [Fact]
    public void BuyingTheKitMountsTheFrameAndDeliversAGauntlet()
    {
        string shown = Do("type buy gauntlet", "type confirm");
        Assert.True(Unlockable("Portal Gauntlet").hasBeenUnlockedByPlayer);
        Assert.Equal(800, Game.Terminal.groupCredits);
        Assert.Contains("Rift frame default: mounted on the wall", shown);
        // The frame is mounted at (-3.79, 1.8, 0), facing yaw 90.
        Near(new Vector3(-3.79f, 1.8f, 0f), RiftFrame.Active.transform.position);
        Assert.Equal(90f, RiftFrame.Active.transform.eulerAngles.y, 1);
        Assert.Contains("[Tip] Ship: Portal Gauntlet delivered in the ship.", shown);
        Assert.True(Gauntlets.Single().isInShipRoom);
    }

    [Fact]
    public void WithTheDropshipLandedTheGauntletArrivesOnIt()
    {
        // With the dropship landed, delivery goes onto it near (8, 0.15, 13.2) instead of into the
        // ship.
        string shown = Do("land", "dropship", "type buy gauntlet", "type confirm");
        Assert.Contains("[Tip] Dropship: Portal Gauntlet delivered on the dropship.", shown);
        Near(new Vector3(8f, 0.15f, 13.2f), Gauntlets.Single().transform.position, 0.5f);
    }

    [Fact]
    public void TheStoresOtherNamesReachTheSameBuyNode()
    {
        var names = new[] { ("stabilizer", "rift-stabilizer"), ("rift stab", "rift-stabilizer"), ("Rift Capacitor", "rift-capacitor"),
            ("anch", "rift-anchor"), ("portal gauntlet", "portal-gauntlet") };
        foreach (var (typed, keyword) in names)
        {
            // Buying by the keyword first records its node. The alias must reach that same node,
            // which has confirm options.
            Do("type buy " + keyword);
            TerminalNode expected = Game.Terminal.currentNode;
            Do("type buy " + typed);
            Assert.Same(expected, Game.Terminal.currentNode);
            Assert.NotNull(expected.terminalOptions);
        }
    }

    [Fact]
    public void OwnedUpgradesLowerTheLaterPrices()
    {
        // With the stabilizer owned, the capacitor is offered at 150 and the anchor at 300. The
        // capacitor is then bought at 150, after which the anchor drops to 150.
        Assert.Contains("Total cost of item: $150.", Do("type buy stabilizer", "type confirm", "type buy capacitor"));
        Assert.Contains("Total cost of item: $300.", Do("type buy anchor"));
        Assert.Contains("Total cost of item: $150.", Do("type buy capacitor", "type confirm", "type buy anchor"));
        // Only the stabilizer (200) and the capacitor (150) were confirmed, so 1000 - 350 = 650 is
        // left.
        Assert.Equal(1000 - 200 - 150, Game.Terminal.groupCredits);
    }

    [Fact]
    public void NothingIsBoughtWithoutCreditsForAnUnknownWordOrOnDeny()
    {
        // Deny cancels, and an unknown word followed by confirm buys nothing.
        Do("type buy anchor", "type deny", "type buy flux", "type confirm");
        // 100 credits cannot cover the anchor, so the purchase is refused and nothing is unlocked.
        Game.Terminal.groupCredits = 100;
        Assert.Contains("You could not afford these items!", Do("type buy anchor", "type confirm"));
        Assert.Equal(100, Game.Terminal.groupCredits);
        Assert.DoesNotContain(Game.Round.unlockablesList.unlockables, u => u.hasBeenUnlockedByPlayer);
    }

    [Fact]
    public void ALostGauntletIsReplaced()
    {
        Equip();
        // Dropped outside and left behind when the ship leaves; 12 seconds later a replacement is
        // in the ship.
        Do("goto 0 0 12 0", "drop", "leave", "wait 12");
        GauntletItem replacement = Gauntlets.Single();
        Assert.True(replacement.isInShipRoom);
        Assert.Contains("[Info   :Portal Gauntlet] No usable Portal Gauntlet left, sending a replacement to the ship.", Game.Printed);
    }

    [Fact]
    public void AQueuedGauntletWaitsWhileTheShipLeavesAndIsKeptInTheSave()
    {
        // A purchase made after leaving is not delivered within one second.
        Do("land", "leave", "type buy gauntlet", "type confirm", "wait 1");
        Assert.Empty(Gauntlets);
        // After a save and load the queued gauntlet arrives, and it is the only one.
        Assert.Contains("[Tip] Ship: Portal Gauntlet delivered in the ship.", Do("save", "load", "wait 1"));
        Assert.Single(Gauntlets);
    }

    [Fact]
    public void BuildModeHoldsTheGhostAtPanelHeightAndThePlacedPoseIsSaved()
    {
        Do("type buy gauntlet", "type confirm");
        // A build ghost placed at height 0.6 is reported at 1.8, and that placed pose is what load
        // restores.
        Assert.Contains("[Build] Ghost at (-2.00, 1.80, 4.00).", Do("build -2 0.6 4 180"));
        Do("save", "load");
        Near(new Vector3(-2f, 1.8f, 4f), RiftFrame.Active.transform.position);
        Assert.Equal(180f, RiftFrame.Active.transform.eulerAngles.y, 1);
    }

    [Fact]
    public void ChargesAreSavedAndShown()
    {
        Equip();
        // Opening spends one charge, the gauntlet is dropped inside the ship, and the save round
        // trip keeps the count at 9.
        Do("goto 0 0 15 0", "use", "goto -2 0 0 -90", "drop", "save", "load");
        GauntletItem gauntlet = Gauntlets.Single();
        Assert.Equal(9, gauntlet.charges);
        Assert.Equal("Charges: 9/10", gauntlet.ScanNode.subText);
        Assert.Equal("Grab Portal Gauntlet : [E]\nCharges: 9/10", gauntlet.customGrabTooltip);
        // Picking the gauntlet up again shows the same count in the control tip.
        Assert.Contains("[Control tips] Open rift : [LMB] | Charges: 9/10", Do("goto -2.5 0 0 -90", "grab"));
    }
}
