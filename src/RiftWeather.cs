using HarmonyLib;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace PortalGauntlet
{
    // A portal's own camera shows the far side, so while that camera renders the portal carries
    // the far side's weather over, and the reading is put back once the render is done.
    [HarmonyPatch]
    public static class RiftWeatherPatch
    {
        static FieldInfo _hdCamera;

        /// <summary>
        /// The patch is skipped when the render method cannot be found.
        /// </summary>
        static bool Prepare() => TargetMethod() != null;

        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(HDRenderPipeline), "ExecuteRenderRequest");
        }

        static void Prefix(object[] __args, out RiftPortal __state)
        {
            __state = null;
            if (RiftPortal.Views.Count == 0 || __args == null || __args.Length == 0 || __args[0] == null) return;

            // The field is looked up once from the first argument's type and reused.
            if (_hdCamera == null) _hdCamera = AccessTools.Field(__args[0].GetType(), "hdCamera");
            HDCamera camera = _hdCamera != null ? _hdCamera.GetValue(__args[0]) as HDCamera : null;
            if (camera == null || camera.camera == null) return;

            if (!RiftPortal.Views.TryGetValue(camera.camera, out RiftPortal portal) || portal == null) return;
            portal.CarryWeather();
            // State is set only after the weather is carried, so the finalizer restores only what
            // was changed.
            __state = portal;
        }

        // Put the reading back on the way out, whatever the render did.
        static System.Exception Finalizer(System.Exception __exception, RiftPortal __state)
        {
            if (__state != null) __state.RestoreWeather();
            // The exception is handed back unchanged, so any render failure still propagates.
            return __exception;
        }
    }
}
