using System.Linq;
using GameNetcodeStuff;
using PortalGauntlet;
using UnityEngine;
using Xunit;

// The mod keeps static state: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test plays a new game in the example's level, the plug-in loaded as BepInEx does.
public abstract class Level
{
    protected Level()
    {
        Game.Start();
    }

    // Runs the player's commands; returns what they printed.
    protected static string Do(params string[] lines)
    {
        // Only lines printed by these commands are returned, not earlier output.
        int from = Game.Printed.Count;
        foreach (string line in lines)
            Game.Run(line);
        return string.Join("\n", Game.Printed.Skip(from));
    }

    protected static PlayerControllerB Player => Game.Player;
    protected static GauntletItem Held => Game.Player.currentlyHeldObjectServer as GauntletItem;
    /// <summary>
    /// Null while no rift is open.
    /// </summary>
    protected static RiftLink Rift => RiftLink.Links.FirstOrDefault();

    // The kit bought, the ship landed, the gauntlet in hand.
    protected static void Equip()
    {
        Do("type buy gauntlet", "type confirm", "land", "goto -3 0 0 -90", "grab");
        Assert.NotNull(Held);
    }

    // Equipped, facing the facility's front wall 5 m off, the rift opened.
    protected static string Open()
    {
        Equip();
        string shown = Do("goto 0 0 15 0", "use");
        Assert.NotNull(Rift);
        return shown;
    }

    /// <summary>
    /// The default tolerance is 0.05 m per position.
    /// </summary>
    protected static void Near(Vector3 expected, Vector3 actual, float within = 0.05f) =>
        Assert.True(Vector3.Distance(expected, actual) <= within, "expected " + expected + ", was " + actual);
}
