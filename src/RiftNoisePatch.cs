using HarmonyLib;
using UnityEngine;

namespace PortalGauntlet;

// Each rift end is a room in its own level, so a noise thrown near one crosses it. Without this a
// noise reached only the watchers on its own side, while the player ran on the other.
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.PlayAudibleNoise))]
public static class RiftNoisePatch
{
    private static bool _relaying;
    private static bool _logged;

    [HarmonyPostfix]
    private static void Postfix(RoundManager __instance, Vector3 noisePosition, float noiseRange, float noiseLoudness, int timesPlayedInSameSpot, int noiseID)
    {
        // Relaying calls PlayAudibleNoise again. This flag keeps that call from being relayed back
        // and forth between the ends.
        if (_relaying || RiftLink.Links.Count == 0) return;
        _relaying = true;
        try
        {
            for (var i = 0; i < RiftLink.Links.Count; i++)
            {
                var link = RiftLink.Links[i];
                if (link == null) continue;
                Relay(__instance, link.Wall, noisePosition, noiseRange, noiseLoudness, timesPlayedInSameSpot, noiseID);
                Relay(__instance, link.ShipSide, noisePosition, noiseRange, noiseLoudness, timesPlayedInSameSpot, noiseID);
            }
        }
        finally
        {
            // The flag is reset even if a relay throws; otherwise every later noise would be
            // ignored.
            _relaying = false;
        }
    }

    private static void Relay(
        RoundManager round, RiftPortal portal, Vector3 position, float range, float loudness, int times, int id)
    {
        if (portal == null || portal.Other == null || portal.IsClosing) return;
        var local = portal.transform.InverseTransformPoint(position);
        // The far side gets the range left after reaching this end. A 20 m noise made 6 m away
        // reaches 14 m past the far end, and anything under 1 m is dropped.
        var farRange = range - local.magnitude;
        if (local.z < -0.3f || farRange < 1f) return;

        // The relayed noise starts 0.6 m in front of the far end.
        var at = portal.Other.transform.TransformPoint(new Vector3(0f, 0f, 0.6f));

        // Reaches the other level's watchers directly: they listen for noises, so this is what
        // lets them notice a noise made on the side they never crossed to.
        round.PlayAudibleNoise(at, farRange, loudness, times, false, id);

        // The second leg: watchers that heard it through the far end get told where it came from.
        RiftPursuit.HeardThrough(portal.Other, at, farRange, position, loudness, times, id);
        if (!_logged)
        {
            _logged = true;
            Plugin.Log.LogInfo("Rift carries a noise to " + portal.Other.name + " (range " + farRange.ToString("0.0") + ")");
        }
    }
}
