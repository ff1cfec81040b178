/*
 * Drives a scripted game through Level's helpers to check the rift's life cycle: opening from a
 * wall with the gauntlet, how long it lasts and when it warns, the ways it closes or is refused,
 * crossings by players, monsters and items, and recharging at the frame. Most tests start from
 * Open() or Equip(), then feed Do() command strings such as goto, wait, use and type, and read the
 * results back through Rift, Held and Player. Repeat uses within a test are separated by
 * 1.2-second waits.
 */
using System.Linq;
using System.Reflection;
using PortalGauntlet;
using UnityEngine;
using Xunit;

// Jobs 5 to 8: opening, closing and walking through rifts, and recharging the gauntlet.
public class RiftTests : Level
{
    /// <summary>
    /// True when any AudioSource in the scene lists a clip with this name among those it is
    /// sounding.
    /// </summary>
    static bool Sounding(string clip) => Object.FindObjectsOfType<AudioSource>().Any(s => s.Sounding.Any(c => c.name == clip));
    /// <summary>
    /// Seconds until the current rift closes, measured against Unity's game clock.
    /// </summary>
    static float Left => Rift.CloseAt - Time.time;

    [Fact]
    public void UsingTheGauntletAtAWallOpensARiftForTheOwnedTime()
    {
        // Open() leaves a rift standing and returns the text shown along the way, which carries
        // the control tip checked below.
        string shown = Open();
        Near(new Vector3(0f, 1.61f, 19.93f), Rift.Wall.transform.position);
        // The wall doorway faces Vector3.back, to within 0.01 per component.
        Near(Vector3.back, Rift.Wall.transform.forward, 0.01f);
        // The ship-side doorway sits on the Rift Frame's anchor.
        Near(RiftFrame.Active.Anchor.position, Rift.ShipSide.transform.position);
        // Opening spends one charge, so 10 becomes 9.
        Assert.Equal(9, Held.charges);
        Assert.Contains("[Control tips] Close rift : [LMB] | Charges: 9/10", shown);
        // The base life is 30 seconds, compared to whole seconds.
        Assert.Equal(30f, Left, 0);

        // The first use closes the rift, the stabilizer is bought while it is closed, and the next
        // use opens a new rift with 30 + 15 = 45 seconds.
        Do("wait 1.2", "use", "wait 1.2", "type buy stabilizer", "type confirm", "use");
        Assert.Equal(45f, Left, 0);
        // With all three upgrades owned the life reaches 90 seconds; only the total is checked,
        // not each upgrade's share.
        Do("wait 1.2", "use", "wait 1.2", "type buy anchor", "type confirm", "type buy capacitor", "type confirm", "use");
        Assert.Equal(90f, Left, 0);
    }

    [Fact]
    public void ARiftWarnsInItsLastSecondsThenCloses()
    {
        Open();
        // _warning is private, so it is read through reflection from the wall doorway.
        FieldInfo warning = typeof(RiftPortal).GetField("_warning", BindingFlags.Instance | BindingFlags.NonPublic);
        // Kept in a local because Rift is null once the rift has closed.
        RiftPortal wall = Rift.Wall;
        // At 24 of 30 seconds there is no warning yet, and by 26 it is on, so it starts within the
        // last six seconds and no later than the last four.
        Do("wait 24");
        Assert.False((bool)warning.GetValue(wall));
        Do("wait 2");
        Assert.True((bool)warning.GetValue(wall));
        Do("wait 4.5");
        // By 30.5 seconds the rift is gone, while its wall object may last up to one more second.
        Assert.Null(Rift);
        Do("wait 1");
        // Unity's overloaded == reports a destroyed object as null, so this checks that the wall
        // was destroyed.
        Assert.True(wall == null);
        // The control tip goes back to opening, still at 9 charges.
        Assert.Contains("[Control tips] Open rift : [LMB] | Charges: 9/10", Game.Printed);
    }

    [Fact]
    public void UsingItAgainOrTheShipLeavingClosesTheRift()
    {
        Open();
        // Closing early with a second use takes no charge.
        Do("wait 1.2", "use");
        Assert.Null(Rift);
        Assert.Equal(9, Held.charges);
        // A fresh rift costs one more charge (9 to 8), and leave closes it.
        Do("wait 1.2", "use", "leave");
        Assert.Null(Rift);
        Assert.Equal(8, Held.charges);
    }

    [Fact]
    public void RefusalsGiveTheirTipAndTakeNoCharge()
    {
        // Buys the kit and grabs the gauntlet delivered in the ship, so the first refusal comes
        // while the ship is not landed.
        Do("type buy gauntlet", "type confirm", "goto -3 0 0 -90", "grab");
        Assert.Contains("The ship has to be landed before the rift will hold.", Do("goto 0 0 15 0", "use"));
        // Once the ship has landed, a spot inside the ship is refused.
        Assert.Contains("Step outside the ship and paint the rift", Do("land", "goto 0 0 3 0", "wait 1.2", "use"));
        // Removing the frame gives the third refusal.
        Object.Destroy(RiftFrame.Active.gameObject);
        Assert.Contains("Place the Rift Frame on a ship wall first.", Do("goto 0 0 15 0", "wait 1.2", "use"));
        Assert.Null(Rift);
        // None of the three refusals spent a charge.
        Assert.Equal(10, Held.charges);
    }

    [Fact]
    public void WithoutChargesOrAFittingWallItFizzles()
    {
        Equip();
        // None of these three aims gives a fitting wall, so use fizzles even though charges
        // remain.
        foreach (string aim in new[] { "goto 0 0 15 0 60", "goto -8 0 12 0 15", "goto 0 0 15 90" })
        {
            Do(aim, "wait 1.2", "use");
            Assert.True(Sounding("RiftFizzle"), aim);
        }
        // With zero charges even the good aim at (0, 0, 15) fizzles, no rift opens and the count
        // stays at 0.
        Held.SetCharges(0);
        Do("goto 0 0 15 0", "wait 1.2", "use");
        Assert.True(Sounding("RiftFizzle"));
        Assert.Null(Rift);
        Assert.Equal(0, Held.charges);
    }

    [Fact]
    public void WalkingThroughTheDoorwaysGoesToTheShipAndBack()
    {
        Open();
        // Walking 4.6 units forward crosses the wall doorway. The player lands on the ship side
        // between x -2.6 and -2, turned to yaw 90, and flagged as in the ship room and the
        // elevator.
        Do("walk 4.6");
        Assert.True(Player.isInHangarShipRoom && Player.isInElevator && !Player.isInsideFactory);
        Assert.InRange(Player.transform.position.x, -2.6f, -2f);
        Assert.Equal(90f, Player.transform.eulerAngles.y, 0);
        // The held gauntlet's own factory flag follows the player.
        Assert.False(Held.isInFactory);

        // Walking 1.5 units back through the ship-side doorway puts the player outside, within 0.4
        // of (0, 0, 18.6), with all three flags clear.
        Do("wait 1", "goto -2 0 0 -90", "walk 1.5");
        Assert.False(Player.isInHangarShipRoom || Player.isInElevator || Player.isInsideFactory);
        Near(new Vector3(0f, 0f, 18.6f), Player.transform.position, 0.4f);
    }

    [Fact]
    public void ARiftOnTheFacilitysInsideWallLeadsBackInside()
    {
        Equip();
        // This position faces the facility's inside wall, so the rift's wall end is marked
        // FacilityInside.
        Do("goto 0 -50 70 0", "use");
        Assert.True(Rift.Wall.FacilityInside);
        // Stepping through the ship-side doorway now sets the inside-factory flags on both the
        // player and the gauntlet.
        Do("goto -2 0 0 -90", "walk 1.5");
        Assert.True(Player.isInsideFactory);
        Assert.False(Player.isInHangarShipRoom);
        Assert.True(Held.isInFactory);

        // Crossing back through the wall end leads to the ship again.
        Do("wait 1", "goto 0 -50 73.4 0", "walk 1.5");
        Assert.True(Player.isInHangarShipRoom && !Player.isInsideFactory && !Held.isInFactory);
    }

    [Fact]
    public void MonstersAndLooseItemsComeOutOfTheOtherDoorway()
    {
        Open();
        // Drops the gauntlet and spawns one crawler, the only enemy, so the Single calls below
        // find them.
        Do("drop", "enemy crawler 2 0 15");
        EnemyAI monster = RoundManager.Instance.SpawnedEnemies.Single();
        // The template object also carries GauntletItem, so it is skipped.
        GauntletItem item = Object.FindObjectsOfType<GauntletItem>().Single(g => g.gameObject != PortalContent.GauntletTemplate);
        // Two positions, each followed by a frame. After the second frame both the monster and the
        // item have been sent through to the ship side.
        foreach (float z in new[] { 19f, 19.6f })
        {
            monster.transform.position = new Vector3(0.3f, 0f, z);
            item.transform.position = new Vector3(-0.3f, 0.5f, z);
            Game.Frame();
        }
        Assert.True(monster.isInsidePlayerShip);
        Assert.InRange(monster.transform.position.x, -3f, -2f);
        // A crossed item is reparented to the ship's elevator transform and takes the ship flags.
        Assert.Same(Game.Round.elevatorTransform, item.transform.parent);
        Assert.True(item.isInShipRoom && item.isInElevator && !item.isInFactory);
    }

    [Fact]
    public void AnotherClientsCrossingSetsTheirFlagsHere()
    {
        // As the asserts show, the two flags set the crewmate's inside-factory and in-ship state
        // in turn.
        PortalNet.CrossedClientRpc(1, true, false);
        Assert.True(Game.Crewmate.isInsideFactory && !Game.Crewmate.isInHangarShipRoom);
        PortalNet.CrossedClientRpc(1, false, true);
        Assert.True(Game.Crewmate.isInHangarShipRoom && Game.Crewmate.isInElevator && !Game.Crewmate.isInsideFactory);
        // A call for client 0 leaves the local Player's inside-factory flag clear.
        PortalNet.CrossedClientRpc(0, true, false);
        Assert.False(Player.isInsideFactory);
    }

    [Fact]
    public void InteractingWithTheFrameRefillsTheGauntlet()
    {
        Equip();
        // SetCharges(3) leaves room for the frame to refill the gauntlet to 10.
        Held.SetCharges(3);
        // Standing at x -2.5, facing the frame, and interacting refills the gauntlet and plays
        // RiftRecharge.
        Do("goto -2.5 0 0 -90", "interact");
        Assert.Equal(10, Held.charges);
        Assert.True(Sounding("RiftRecharge"));

        Held.SetCharges(3);
        // In build mode, with a placeable object chosen, interacting no longer refills, so charges
        // stay at 3.
        ShipBuildModeManager.Instance.EnterBuildMode(Object.FindObjectOfType<PlaceableShipObject>());
        Do("interact");
        Assert.Equal(3, Held.charges);
    }

    [Fact]
    public void TheFrameTipsWithoutAGauntlet()
    {
        // After buying, the gauntlet is never picked up, so the frame only gives its tip.
        Assert.Contains("[Tip] Rift Frame: Have the Portal Gauntlet on you, then use the frame to refill it.",
            Do("type buy gauntlet", "type confirm", "goto -2.5 0 0 -90", "interact"));
    }

    [Fact]
    public void TheShipsChargingStationRefillsTheHeldGauntlet()
    {
        Equip();
        Held.SetCharges(2);
        // A different spot in the ship, at z -2.5, reaches the charging station, which also
        // refills the held gauntlet to 10.
        Do("goto -2.5 0 -2.5 -90", "interact");
        Assert.Equal(10, Held.charges);
    }
}
