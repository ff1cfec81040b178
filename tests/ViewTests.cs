/*
 * Checks rendering around an open rift. Each doorway has a camera, found through RiftPortal.Views,
 * that shows the scene beyond the other doorway with a projection fitted to the opening and its
 * own HDRP settings, and it turns off when not needed. Some tests record state during camera
 * renders, through a render-pipeline event or a temporary Harmony prefix, to check that the black
 * sky, weather and fog change only for the rift view and are put back afterward. The rest sample
 * emissive colours and light over frames to check pulsing, and check the gauntlet worn on the
 * player's hand.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PortalGauntlet;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

// Jobs 13 to 15: each doorway's view of the other side, the rift's and frame's looks, the worn gauntlet.
public class ViewTests : Level
{
    /// <summary>
    /// The camera whose Views entry points to this doorway, which is the view shown in that
    /// doorway. Single throws unless there is exactly one.
    /// </summary>
    static Camera View(RiftPortal end) => RiftPortal.Views.Single(v => v.Value == end).Key;

    // Where a world point lands on the camera's picture, -1..1 across.
    static Vector2 OnPicture(Camera camera, Vector3 world)
    {
        // Unity's view space looks down -z while a transform's forward is +z, so z is negated
        // before projecting. MultiplyPoint divides by w, and the conversion to Vector2 drops
        // depth.
        Vector3 local = Quaternion.Inverse(camera.transform.rotation) * (world - camera.transform.position);
        return camera.projectionMatrix.MultiplyPoint(new Vector3(local.x, local.y, -local.z));
    }

    [Fact]
    public void StandingBeforeADoorwayItsViewRendersTheFarSideThroughTheOther()
    {
        Open();
        Do("goto 2 0 15 0");
        // The view shown in the wall doorway renders what lies beyond the ship-side doorway.
        Camera view = View(Rift.Wall);
        Transform far = Rift.ShipSide.transform;
        Assert.True(view.enabled);
        // The view's camera stands behind the far doorway's plane.
        Assert.True(far.InverseTransformPoint(view.transform.position).z < 0f);
        // The far doorway's corners at ±0.735 by ±1.485 map to the picture's corners within 0.01,
        // so the frustum is fitted to the opening.
        Near(new Vector2(1f, 1f), OnPicture(view, far.TransformPoint(new Vector3(0.735f, 1.485f, 0f))), 0.01f);
        Near(new Vector2(-1f, -1f), OnPicture(view, far.TransformPoint(new Vector3(-0.735f, -1.485f, 0f))), 0.01f);
        // None of layers 5, 14, 22 and 23 are drawn by the view.
        Assert.Equal(0, view.cullingMask & (1 << 5 | 1 << 14 | 1 << 22 | 1 << 23));

        HDAdditionalCameraData data = view.GetComponent<HDAdditionalCameraData>();
        // Volumes are sampled 0.6 in front of the far doorway. Atmospheric scattering and
        // volumetrics are both enabled and marked as overridden.
        Near(far.TransformPoint(new Vector3(0f, 0f, 0.6f)), data.volumeAnchorOverride.position);
        Assert.True(data.customRenderingSettings);
        foreach (FrameSettingsField field in new[] { FrameSettingsField.AtmosphericScattering, FrameSettingsField.Volumetrics })
            Assert.True(data.renderingPathCustomFrameSettings.IsEnabled(field) && data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)field]);

        // The view is off from z -6, from z 23 facing back toward the wall, and once the rift is
        // closed.
        Do("goto 0 0 -6 0");
        Assert.False(view.enabled);
        Do("goto 0 0 23 180");
        Assert.False(view.enabled);
        Do("goto 0 0 15 0", "wait 1.2", "use");
        Assert.False(view.enabled);
    }

    [Fact]
    public void TheBlackSkyTakesTheFarSidesWeightWhileAViewRenders()
    {
        Equip();
        // The rift opens on the facility's inside wall and the player stands at the ship-side
        // doorway, so that doorway's view renders the facility.
        Do("goto 0 -50 70 0", "use", "goto -2 0 0 -90");
        var seen = new Dictionary<Camera, float>();
        // Records the sky weight as each camera starts rendering. The handler is removed in
        // finally so later tests are unaffected.
        void Record(ScriptableRenderContext context, Camera camera) => seen[camera] = Game.Round.blackSkyVolume.weight;
        RenderPipelineManager.beginCameraRendering += Record;
        try
        {
            Game.Frame();
        }
        finally
        {
            RenderPipelineManager.beginCameraRendering -= Record;
        }
        // The weight is 1 for the rift view but 0 for the player's camera and after the frame, so
        // it is raised only around that render.
        Assert.Equal(1f, seen[View(Rift.ShipSide)]);
        Assert.Equal(0f, seen[Player.gameplayCamera]);
        Assert.Equal(0f, Game.Round.blackSkyVolume.weight);
    }

    /// <summary>
    /// Rain and fog positions captured during each render of the ship-side view, filled by
    /// DuringRender.
    /// </summary>
    static readonly List<(Vector3 rain, Vector3 fog)> WeatherSeen = new List<(Vector3, Vector3)>();
    /// <summary>
    /// When set, DuringRender throws, so the test can check that positions are restored after a
    /// failed render.
    /// </summary>
    static bool _fail;

    /// <summary>
    /// Harmony prefix that receives the original call's arguments; the first one is the render
    /// request.
    /// </summary>
    static void DuringRender(object[] __args)
    {
        var request = (HDRenderPipeline.RenderRequest)__args[0];
        // Only the ship-side doorway's view is recorded.
        if (request.hdCamera.camera != View(Rift.ShipSide)) return;
        WeatherSeen.Add((TimeOfDay.Instance.effects[0].effectObject.transform.position, TimeOfDay.Instance.foggyWeather.transform.position));
        if (_fail) throw new System.InvalidOperationException("render failed");
    }

    [Fact]
    public void OutdoorWeatherAndFogMoveToTheFarDoorwayForItsViewAndBack()
    {
        Open();
        // The player crosses to the ship and faces the ship-side doorway, whose view shows the
        // outdoors beyond the wall.
        Do("walk 4.6", "goto -2 0 0 -90");
        Transform rain = TimeOfDay.Instance.effects[0].effectObject.transform, fog = TimeOfDay.Instance.foggyWeather.transform;
        Vector3 rainHome = rain.position, fogHome = fog.position;
        var harmony = new Harmony("tests.render");
        // Priority.Last runs this prefix after any other prefixes on the method.
        harmony.Patch(AccessTools.Method(typeof(HDRenderPipeline), "ExecuteRenderRequest"),
            prefix: new HarmonyMethod(typeof(ViewTests), nameof(DuringRender)) { priority = Priority.Last });
        try
        {
            WeatherSeen.Clear();
            Game.Frame();
            // The second frame throws inside the view's render.
            _fail = true;
            Game.Frame();
        }
        finally
        {
            _fail = false;
            // Removes only this test's patches, by their Harmony id.
            harmony.UnpatchAll("tests.render");
        }
        // The offset from the player's camera to the point 0.6 in front of the wall doorway. Both
        // captures must show rain and fog moved by exactly this offset.
        Vector3 shift = Rift.Wall.transform.TransformPoint(new Vector3(0f, 0f, 0.6f)) - Player.gameplayCamera.transform.position;
        Assert.Equal(2, WeatherSeen.Count);
        Assert.All(WeatherSeen, seen => Near(rainHome + shift, seen.rain));
        Assert.All(WeatherSeen, seen => Near(fogHome + shift, seen.fog));
        // After both frames, including the failed one, rain and fog are exactly back at home.
        Assert.Equal(rainHome, rain.position);
        Assert.Equal(fogHome, fog.position);
    }

    [Fact]
    public void AShipMonitorStaysLiveWhileSeenThroughALiveView()
    {
        Equip();
        // The ship's security monitor camera is off while the player stands before the wall with
        // no rift open.
        Camera monitor = Game.Round.securityCameraScreen.cam;
        Do("goto 0 0 15 0");
        Assert.False(monitor.enabled);
        // Once a rift is open, the monitor renders again.
        Do("use", "wait 0.1");
        Assert.True(monitor.enabled);
    }

    /// <summary>
    /// The blue channel of the emissive colour, used as the glow level.
    /// </summary>
    static float Glow(Material material) => material.GetColor("_EmissiveColor").b;

    [Fact]
    public void TheRiftsLightRimAndTheFramesStripsGlowAndPulse()
    {
        Open();
        // A rectangle area light, measured in lumens, on the wall doorway.
        HDAdditionalLightData light = Rift.Wall.GetComponentInChildren<HDAdditionalLightData>();
        Assert.Equal(HDLightTypeAndShape.RectangleArea, light.shape);
        Assert.Equal(LightUnit.Lumen, light.lightUnit);
        Material rim = Rift.Wall.GetComponentsInChildren<Renderer>().First(r => r.name.StartsWith("Rim")).sharedMaterial;
        Material frameOrange = RiftFrame.Active.GetComponentsInChildren<Renderer>().First(r => r.name == "OrangeL").sharedMaterial;
        Material frameCyan = RiftFrame.Active.GetComponentsInChildren<Renderer>().First(r => r.name == "CyanL").sharedMaterial;
        var samples = new List<(float light, float rim, float orange, float cyan)>();
        // Over 50 frames, light intensity, rim red, orange strip red and cyan strip blue must each
        // take more than 10 distinct values, so all of them change over time.
        for (int i = 0; i < 50; i++)
        {
            Game.Frame();
            samples.Add((light.intensity, rim.GetColor("_EmissiveColor").r, frameOrange.GetColor("_EmissiveColor").r, Glow(frameCyan)));
        }
        Assert.True(samples.Select(s => s.light).Distinct().Count() > 10);
        Assert.True(samples.Select(s => s.rim).Distinct().Count() > 10);
        Assert.True(samples.Select(s => s.orange).Distinct().Count() > 10);
        Assert.True(samples.Select(s => s.cyan).Distinct().Count() > 10);

        // Tier strips 1 to 3 on the frame, with tier 1 first.
        Material[] tiers = Enumerable.Range(1, 3).Select(t => RiftFrame.Active.GetComponentsInChildren<Renderer>().First(r => r.name == "Tier" + t + "L").sharedMaterial).ToArray();
        Do("type buy stabilizer", "type confirm");
        // Within 40 frames of buying the stabilizer, tier 1 flares above 2. Three seconds later
        // its peak over 100 frames stays between 0.5 and 1.6.
        float flare = Enumerable.Range(0, 40).Max(_ => { Game.Frame(); return Glow(tiers[0]); });
        Do("wait 3");
        float steady = Enumerable.Range(0, 100).Max(_ => { Game.Frame(); return Glow(tiers[0]); });
        Assert.True(flare > 2f && steady < 1.6f && steady > 0.5f, flare + " then " + steady);
        // With one upgrade owned, tiers 2 and 3 stay dark.
        Assert.True(Glow(tiers[1]) < 0.05f && Glow(tiers[2]) < 0.05f);
    }

    [Fact]
    public void TheHeldGauntletIsWornOnTheRightHand()
    {
        Equip();
        // A child named WornPortalGauntlet hangs under the right hand bone with the configured
        // position, rotation and uniform scale.
        Transform worn = Player.transform.GetComponentsInChildren<Transform>().Single(t => t.name == "WornPortalGauntlet");
        Assert.Equal("hand.R", worn.parent.name);
        Near(Plugin.WornPosition.Value, worn.localPosition, 0.001f);
        Near(Plugin.WornRotation.Value, worn.localEulerAngles, 0.01f);
        Assert.Equal(Plugin.WornScale.Value, worn.localScale.x, 3);
        GauntletItem item = Held;
        // The held item's own renderers, inactive ones included, are all off while it is worn.
        Assert.All(item.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));

        Material glow = worn.Find("ChargeGauge").GetComponent<Renderer>().sharedMaterial;
        float full = Glow(glow);
        // Lowering charges to 2 dims the ChargeGauge after one frame.
        item.SetCharges(2);
        Game.Frame();
        Assert.True(Glow(glow) < full);

        // Dropping destroys the worn model and turns the item's renderers back on.
        Do("drop");
        Assert.True(worn == null);
        Assert.All(item.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
    }
}
