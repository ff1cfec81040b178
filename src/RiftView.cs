using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalGauntlet
{
    // A ship monitor that would switch off while the player is away from the ship stays on
    // when it is visible and a rift view is live, so it can be seen through the rift.
    [HarmonyPatch(typeof(ManualCameraRenderer), "MeetsCameraEnabledConditions")]
    public static class RiftScreensPatch
    {
        /// <summary>
        /// Set after the first override so the log line appears once per session, not every frame.
        /// </summary>
        static bool _logged;

        [HarmonyPostfix]
        public static void Postfix(ManualCameraRenderer __instance, PlayerControllerB player, ref bool __result)
        {
            // Only a false result is overridden, and only when the player is away from the ship
            // room; a disabled camera or missing player stays off.
            if (__result || __instance.currentCameraDisabled || player == null || player.isInHangarShipRoom) return;
            if (!SeenThroughRift(__instance)) return;

            __result = true;
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("Ship monitor " + __instance.name + " kept live for the rift view");
            }
        }

        static bool SeenThroughRift(ManualCameraRenderer screen)
        {
            // A screen with no mesh counts as visible; otherwise either of its two meshes being
            // seen is enough.
            bool visible = screen.mesh == null || screen.mesh.isVisible || (screen.mesh2 != null && screen.mesh2.isVisible);
            if (!visible) return false;

            for (int i = 0; i < RiftLink.Links.Count; i++)
            {
                RiftLink link = RiftLink.Links[i];
                if (link != null && link.Wall != null && link.Wall.ViewLive) return true;
            }
            return false;
        }
    }

    // The black sky volume is weighted for the far side while a portal camera renders, and
    // put back to its own weight for every other camera and at the end of the frame.
    public static class RiftSky
    {
        static bool _hooked;
        static Volume _volume;
        static float _home;
        static bool _changed;
        static bool _logged;

        public static void Ensure()
        {
            // Hooked once so the render callbacks are never added twice.
            if (_hooked) return;
            _hooked = true;
            RenderPipelineManager.beginCameraRendering += OnBeginCamera;
            RenderPipelineManager.endContextRendering += OnEndContext;
        }

        static void OnBeginCamera(ScriptableRenderContext context, Camera camera)
        {
            // Any camera that is not a live portal view gets the volume's own weight back first.
            if (camera == null || !RiftPortal.Views.TryGetValue(camera, out RiftPortal portal) || portal == null || portal.Other == null)
            {
                Restore();
                return;
            }

            Volume sky = StartOfRound.Instance != null ? StartOfRound.Instance.blackSkyVolume : null;
            if (sky == null) return;

            RiftPortal far = portal.Other;
            // Full black sky only when the far portal is inside the facility and not on the ship
            // side.
            float weight = !far.ShipSide && far.FacilityInside ? 1f : 0f;
            // The home weight is captured only on the first change since the last restore, so a
            // second portal camera never records an already altered weight as home.
            if (!_changed)
            {
                _volume = sky;
                _home = sky.weight;
                _changed = true;
            }
            sky.weight = weight;

            if (!_logged && weight != _home)
            {
                _logged = true;
                Plugin.Log.LogInfo("Rift view uses its own sky (black sky " + _home + " -> " + weight + ")");
            }
        }

        static void OnEndContext(ScriptableRenderContext context, List<Camera> cameras)
        {
            Restore();
        }

        static void Restore()
        {
            if (!_changed) return;
            // Clearing the flag lets the next frame capture the weight afresh.
            _changed = false;
            if (_volume != null) _volume.weight = _home;
        }
    }
}
