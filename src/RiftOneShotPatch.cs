using HarmonyLib;
using UnityEngine;

namespace PortalGauntlet;

// Doors, furniture, footsteps and item use all go through AudioSource.PlayOneShot, so that is
// where one shots are caught and handed to the rift relay.
[HarmonyPatch]
public static class RiftOneShotPatch
{
    // The relay's own PlayOneShot on its proxy comes back through here; only the outermost call
    // is relayed, so the relay does not stack.
    [System.ThreadStatic]
    private static int _depth;

    [HarmonyPatch(typeof(AudioSource), nameof(AudioSource.PlayOneShot), typeof(AudioClip))]
    [HarmonyPrefix]
    private static void Single(AudioSource __instance, AudioClip clip)
    {
        Enter(__instance, clip, 1f);
    }

    /// <summary>
    /// Finalizers run even when the call throws, so every prefix's increment is undone.
    /// </summary>
    [HarmonyPatch(typeof(AudioSource), nameof(AudioSource.PlayOneShot), typeof(AudioClip))]
    [HarmonyFinalizer]
    private static void SingleDone() { _depth--; }

    [HarmonyPatch(typeof(AudioSource), nameof(AudioSource.PlayOneShot), typeof(AudioClip), typeof(float))]
    [HarmonyPrefix]
    private static void Scaled(AudioSource __instance, AudioClip clip, float volumeScale)
    {
        Enter(__instance, clip, volumeScale);
    }

    [HarmonyPatch(typeof(AudioSource), nameof(AudioSource.PlayOneShot), typeof(AudioClip), typeof(float))]
    [HarmonyFinalizer]
    private static void ScaledDone() { _depth--; }

    private static void Enter(AudioSource source, AudioClip clip, float volumeScale)
    {
        _depth++;
        // Nested calls, and calls made while no rift is open, pass through untouched.
        if (_depth != 1 || RiftLink.Links.Count == 0) return;
        try
        {
            RiftAudio.OneShot(source, clip, volumeScale);
        }
        catch (System.Exception ex)
        {
            // A failed relay is only logged, and the game's own sound still plays.
            Plugin.Log.LogWarning("Rift sound relay failed: " + ex.Message);
        }
    }
}
