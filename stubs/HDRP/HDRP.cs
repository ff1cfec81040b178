// Stand-in for Unity's High Definition Render Pipeline (HDRenderPipeline's per-camera render requests,
// HDCamera, HDAdditionalCameraData, frame settings, HDAdditionalLightData, LocalVolumetricFog): it runs the
// render callbacks each frame and draws nothing; written for this mod's stand-in host, not Unity's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDCamera
    {
        public Camera camera;
    }

    // Each frame, for every enabled camera in depth order: beginCameraRendering, then the private
    // ExecuteRenderRequest with the camera's request; endContextRendering once at the end.
    public class HDRenderPipeline : RenderPipeline
    {
        public struct RenderRequest
        {
            public HDCamera hdCamera;
        }

        public int RenderedRequests;

        protected override void Render(ScriptableRenderContext renderContext, List<Camera> cameras)
        {
            try
            {
                foreach (var camera in cameras)
                {
                    // Unlike HDRP, which raises BeginContextRendering before it renders its
                    // cameras, this stub raises only the per-camera begin callback and the closing
                    // context callback.
                    BeginCameraRendering(renderContext, camera);
                    ExecuteRenderRequest(new RenderRequest { hdCamera = new HDCamera { camera = camera } }, renderContext);
                }
            }
            finally
            {
                EndContextRendering(renderContext, cameras);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void ExecuteRenderRequest(RenderRequest renderRequest, ScriptableRenderContext renderContext)
        {
            RenderedRequests++;
        }
    }

    public enum FrameSettingsField
    {
        AtmosphericScattering = 27,
        Volumetrics = 28,
        ReprojectionForVolumetrics = 29,
    }

    public struct BitArray128
    {
        ulong _low, _high;

        public bool this[uint index]
        {
            get => index < 64 ? (_low & (1UL << (int)index)) != 0 : (_high & (1UL << (int)(index - 64))) != 0;
            set
            {
                if (index < 64) _low = value ? _low | (1UL << (int)index) : _low & ~(1UL << (int)index);
                else _high = value ? _high | (1UL << (int)(index - 64)) : _high & ~(1UL << (int)(index - 64));
            }
        }
    }

    public struct FrameSettings
    {
        public BitArray128 bitDatas;
        public bool IsEnabled(FrameSettingsField field) => bitDatas[(uint)field];
        public void SetEnabled(FrameSettingsField field, bool value) => bitDatas[(uint)field] = value;
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public Transform volumeAnchorOverride;
        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
        public Color backgroundColorHDR;

        /// <summary>
        /// Copies only these five fields, while HDRP's CopyTo also carries over the camera's other
        /// settings.
        /// </summary>
        public void CopyTo(HDAdditionalCameraData data)
        {
            data.volumeAnchorOverride = volumeAnchorOverride;
            data.customRenderingSettings = customRenderingSettings;
            data.renderingPathCustomFrameSettings = renderingPathCustomFrameSettings;
            data.renderingPathCustomFrameSettingsOverrideMask = renderingPathCustomFrameSettingsOverrideMask;
            data.backgroundColorHDR = backgroundColorHDR;
        }
    }

    public enum HDLightTypeAndShape { Point, RectangleArea = 5 }
    public enum LightUnit { Lumen }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public bool affectsVolumetric = true;
        public float volumetricDimmer = 1f;
        public HDLightTypeAndShape shape = HDLightTypeAndShape.Point;
        public Vector2 areaSize;
        public float intensity;
        public LightUnit lightUnit = LightUnit.Lumen;

        public void SetLightTypeAndShape(HDLightTypeAndShape typeAndShape)
        {
            shape = typeAndShape;
            var light = GetComponent<Light>();
            if (light != null) light.type = typeAndShape == HDLightTypeAndShape.RectangleArea ? LightType.Rectangle : LightType.Point;
        }

        public void SetAreaLightSize(Vector2 size) => areaSize = size;

        /// <summary>
        /// Only records the two values and leaves the Light component's intensity unchanged,
        /// whereas HDRP converts the value from the given unit and applies it to the light.
        /// </summary>
        public void SetIntensity(float intensity, LightUnit unit)
        {
            this.intensity = intensity;
            lightUnit = unit;
        }
    }

    public struct LocalVolumetricFogArtistParameters
    {
        public Vector3 size;
        public Color albedo;
        public float meanFreePath;
    }

    public class LocalVolumetricFog : MonoBehaviour
    {
        public LocalVolumetricFogArtistParameters parameters = new LocalVolumetricFogArtistParameters { size = Vector3.one * 10f, albedo = Color.white, meanFreePath = 20f };
    }
}
