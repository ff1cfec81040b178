/*
 * Builds the look of the portal gauntlet and its door frame out of Unity primitives, and makes and
 * retunes the materials they use. Each builder, and the material makers Screen and Glow, first
 * calls Warm, which on its first run picks a shader and creates the materials that parts then
 * share rather than copy. Parts are child primitives placed in the root's local space. Frame and
 * rift sizes pass through D, so they grow with DoorScale, while gauntlet sizes are used as given.
 * The rift's screen material prefers a copy of a ship monitor material with its feed swapped for
 * the given texture, falls back to a new material, and is then made double-sided and, if a
 * template turns up, fogless.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PortalGauntlet
{
    public static class PortalVisuals
    {
        /// <summary>
        /// Chooses the shared material a GauntletPiece gets: Metal and Plate map to their lit
        /// materials, and Glow maps to the shared orange glow material.
        /// </summary>
        public enum Finish { Metal, Plate, Glow }

        // The frame and the rift are laid out at unit size and multiplied by DoorScale where the pieces are created.
        public const float DoorScale = 1.5f;

        // Half the frame's height once scaled.
        public const float FrameHalfHeight = 1.8000001f;

        // Size of the screen plane inside the opening.
        public const float ScreenWidth = 0.98f;
        /// <summary>
        /// The rim pieces are 0.06 thick and centred at x ±0.53 and y ±1.03, so the rim's inner
        /// edges sit at ±0.50 and ±1.00 before scaling. This 0.98 by 1.98 screen, with half sizes
        /// 0.49 and 0.99, fits just inside them.
        /// </summary>
        public const float ScreenHeight = 1.98f;

        /// <summary>
        /// Chosen once by Warm. MakeLit builds on it, and FallbackScreen falls back to it when
        /// HDRP/Unlit is missing, so both need Warm to have run first.
        /// </summary>
        private static Shader _shader;
        private static Texture2D _noise;
        /// <summary>
        /// Created once and assigned as sharedMaterial, so changing one of these, for example
        /// through SetGlow, changes every piece drawn with it. _metal also serves as the flag that
        /// Warm has already run.
        /// </summary>
        private static Material _metal, _plate, _orange, _cyan, _screen;

        /// <summary>
        /// Lazy one-time setup. It returns at once when _metal exists, so the shader, the noise
        /// texture and the five materials are created only on the first call.
        /// </summary>
        private static void Warm()
        {
            if (_metal != null)
            {
                return;
            }

            // Tries shaders from most to least wanted and stops at the first one found: HDRP Lit,
            // HDRP Unlit, the shader of the first MeshRenderer in the scene, two built-in shaders,
            // and finally the error shader.
            _shader = Shader.Find("HDRP/Lit");
            if (_shader == null)
            {
                _shader = Shader.Find("HDRP/Unlit");
            }
            if (_shader == null)
            {
                MeshRenderer shipRenderer = UnityEngine.Object.FindObjectOfType<MeshRenderer>();
                if (shipRenderer != null && shipRenderer.sharedMaterial != null)
                {
                    _shader = shipRenderer.sharedMaterial.shader;
                }
            }
            if (_shader == null)
            {
                _shader = Shader.Find("Sprites/Default");
            }
            if (_shader == null)
            {
                _shader = Shader.Find("UI/Default");
            }
            if (_shader == null)
            {
                _shader = Shader.Find("Hidden/InternalErrorShader");
            }

            // A 32 by 32 Perlin noise tile sampled every 0.2 noise units, so it spans 6.4 units.
            // Red follows the noise, green is half of it and blue is fixed, which gives a warm
            // tint. Repeat wrap lets the tile repeat.
            _noise = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float v = Mathf.PerlinNoise(x * 0.2f, y * 0.2f);
                    _noise.SetPixel(x, y, new Color(v, v * 0.5f, 0.05f, 1f));
                }
            }
            // SetPixel writes reach the GPU only after Apply.
            _noise.Apply();
            _noise.wrapMode = TextureWrapMode.Repeat;

            // Metal and plate have black emission, so MakeLit gives their unlit colour their base
            // colour. The three glow materials go through MakeGlow instead.
            _metal = MakeLit(new Color(0.14f, 0.145f, 0.155f), Color.black, 0f, 0.72f, 0.48f);
            _plate = MakeLit(new Color(0.075f, 0.078f, 0.085f), Color.black, 0f, 0.85f, 0.62f);
            _orange = MakeGlow(new Color(1f, 0.38f, 0.05f), 4.5f);
            _cyan = MakeGlow(new Color(0.2f, 0.9f, 1f), 5f);
            _screen = MakeGlow(new Color(0.15f, 0.35f, 0.55f), 1.2f);
            // The noise is attached only when the chosen shader has an HDRP-style base colour map.
            if (_screen.HasProperty("_BaseColorMap"))
            {
                _screen.SetTexture("_BaseColorMap", _noise);
            }
        }

        /// <summary>
        /// The base colour is a quarter of the colour and the emission is the colour times
        /// intensity. For the orange at 4.5 this gives a base of (0.25, 0.095, 0.0125) and an
        /// emission of (4.5, 1.71, 0.225). Unity's Color-times-float also scales alpha.
        /// </summary>
        private static Material MakeGlow(Color color, float intensity)
        {
            return MakeLit(color * 0.25f, color * intensity, intensity, 0.15f, 0.35f);
        }

        /// <summary>
        /// Every property is set only if the shader has it, so the same call works with whichever
        /// shader Warm found. _UnlitColor gets the emission for glows and the base colour for
        /// black-emission materials, so unlit shaders still tell the finishes apart.
        /// </summary>
        private static Material MakeLit(Color baseColor, Color emission, float intensity, float metallic, float smoothness)
        {
            Material material = new Material(_shader);
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", baseColor);
            }
            if (material.HasProperty("_EmissiveColor"))
            {
                material.SetColor("_EmissiveColor", emission);
            }
            if (material.HasProperty("_EmissiveExposureWeight"))
            {
                material.SetFloat("_EmissiveExposureWeight", 0f);
            }
            if (material.HasProperty("_EmissiveIntensity"))
            {
                material.SetFloat("_EmissiveIntensity", intensity);
            }
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", metallic);
            }
            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", smoothness);
            }
            if (material.HasProperty("_UnlitColor"))
            {
                material.SetColor("_UnlitColor", emission == Color.black ? baseColor : emission);
            }
            // Emission is marked as realtime for global illumination, and GPU instancing is on for
            // the many parts that share one material.
            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            material.enableInstancing = true;
            return material;
        }

        /// <summary>
        /// Scales a layout value by DoorScale: D(0.66, 0, 0) gives (0.99, 0, 0).
        /// </summary>
        private static Vector3 D(float x, float y, float z)
        {
            return new Vector3(x, y, z) * DoorScale;
        }

        /// <summary>
        /// Creates one primitive child with the shared material, not a copy, and with shadows off
        /// both ways. Unless keepCollider is set, the collider is removed with DestroyImmediate, so
        /// it is gone at once rather than at the end of the frame. Rotation is reset to identity;
        /// PartRotated sets it afterwards.
        /// </summary>
        private static GameObject Part(Transform parent, string name, PrimitiveType type, Vector3 position, Vector3 scale, Material material, bool keepCollider)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = name;
            if (!keepCollider)
            {
                UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            }
            // Passing false for worldPositionStays keeps the position, rotation and scale set
            // below as values local to the parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = scale;
            Renderer renderer = go.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// Adds the object's renderer if it has one. Part objects keep theirs, so BuildOpenRift
        /// gets exactly one list entry per piece.
        /// </summary>
        private static void Track(GameObject go, List<Renderer> list)
        {
            Renderer renderer = go.GetComponent<Renderer>();
            if (renderer != null)
            {
                list.Add(renderer);
            }
        }

        /// <summary>
        /// Colour map property names. SkipFog saves and restores these, and ReplaceFeed fills any
        /// of them that the material has.
        /// </summary>
        private static readonly string[] ColorMaps = { "_UnlitColorMap", "_BaseColorMap", "_MainTex" };

        /// <summary>
        /// Lays out the gauntlet in root space in metres. It runs from the bracer at the bottom (y
        /// −0.24) up through the wrist, palm and knuckle guard to the fingers. No part keeps a
        /// collider. With withFingers false it stops after the knuckle line, leaving out the four
        /// fingers and the thumb.
        /// </summary>
        public static void BuildGauntletModel(Transform root, bool withFingers = true)
        {
            Warm();
            // Four finger x positions, 0.023 apart and symmetric about the centre, paired by index
            // with the lengths below.
            float[] knuckles = { -0.0345f, -0.0115f, 0.0115f, 0.0345f };
            float[] lengths = { 0.046f, 0.052f, 0.048f, 0.038f };

            Part(root, "Bracer", PrimitiveType.Cylinder, new Vector3(0.0f, -0.165f, 0.02f), new Vector3(0.132f, 0.075f, 0.112f), _metal, false);
            Part(root, "BracerTaper", PrimitiveType.Cylinder, new Vector3(0.0f, -0.086f, 0.02f), new Vector3(0.12f, 0.012f, 0.1f), _metal, false);
            Part(root, "BracerPlate", PrimitiveType.Cube, new Vector3(0.0f, -0.165f, -0.036f), new Vector3(0.07f, 0.12f, 0.012f), _plate, false);
            Part(root, "BracerLineL", PrimitiveType.Cube, new Vector3(-0.024f, -0.165f, -0.0425f), new Vector3(0.007f, 0.1f, 0.003f), _orange, false);
            Part(root, "BracerLineR", PrimitiveType.Cube, new Vector3(0.024f, -0.165f, -0.0425f), new Vector3(0.007f, 0.1f, 0.003f), _orange, false);
            Part(root, "Pip", PrimitiveType.Cube, new Vector3(0.0f, -0.200f, -0.043f), new Vector3(0.018f, 0.018f, 0.004f), _cyan, false);
            Part(root, "BracerEnd", PrimitiveType.Cylinder, new Vector3(0.0f, -0.240f, 0.02f), new Vector3(0.14f, 0.008f, 0.12f), _plate, false);

            Part(root, "Wrist", PrimitiveType.Cylinder, new Vector3(0.0f, -0.074f, 0.02f), new Vector3(0.124f, 0.007f, 0.104f), _orange, false);
            Part(root, "WristJoint", PrimitiveType.Cylinder, new Vector3(0.0f, -0.055f, 0.021f), new Vector3(0.100f, 0.016f, 0.082f), _plate, false);

            Part(root, "Palm", PrimitiveType.Cube, new Vector3(0.0f, 0.012f, 0.017f), new Vector3(0.094f, 0.108f, 0.056f), _metal, false);
            Part(root, "BackPlate", PrimitiveType.Cube, new Vector3(0.0f, 0.014f, -0.016f), new Vector3(0.080f, 0.090f, 0.012f), _plate, false);
            Part(root, "Core", PrimitiveType.Sphere, new Vector3(0.0f, 0.014f, -0.024f), new Vector3(0.036f, 0.036f, 0.018f), _cyan, false);
            // A cylinder turned 90 degrees about x so that its flat face lies in the xy plane
            // around the core sphere.
            PartRotated(root, "CoreRing", PrimitiveType.Cylinder, new Vector3(0.0f, 0.014f, -0.023f), Quaternion.Euler(90f, 0f, 0f), new Vector3(0.050f, 0.003f, 0.050f), _orange);
            Part(root, "KnuckleGuard", PrimitiveType.Cube, new Vector3(0.0f, 0.077f, 0.012f), new Vector3(0.098f, 0.022f, 0.062f), _plate, false);
            Part(root, "Knuckle", PrimitiveType.Cube, new Vector3(0.0f, 0.077f, -0.0205f), new Vector3(0.094f, 0.007f, 0.003f), _orange, false);

            if (withFingers)
            {
                for (int i = 0; i < knuckles.Length; i++)
                {
                    Finger(root, "Finger" + (i + 1), new Vector3(knuckles[i], 0.088f, 0.020f), lengths[i]);
                }
                // The thumb sits on the −x side. Its base leans 38 degrees about z, and its tip
                // and orange cap are tilted about both x and z.
                PartRotated(root, "ThumbBase", PrimitiveType.Cube, new Vector3(-0.056f, 0.0f, 0.032f), Quaternion.Euler(0f, 0f, 38f), new Vector3(0.025f, 0.048f, 0.026f), _metal);
                PartRotated(root, "ThumbTip", PrimitiveType.Cube, new Vector3(-0.076f, 0.032f, 0.042f), Quaternion.Euler(22f, 0f, 22f), new Vector3(0.022f, 0.036f, 0.023f), _plate);
                PartRotated(root, "TipThumb", PrimitiveType.Cube, new Vector3(-0.083f, 0.049f, 0.049f), Quaternion.Euler(22f, 0f, 22f), new Vector3(0.022f, 0.007f, 0.024f), _orange);
            }
        }

        /// <summary>
        /// Builds one finger from its knuckle point. It has a base running length upward (centred
        /// half way up), a joint block at its top, a tip 0.8 times as long bent 24 degrees about x,
        /// and an orange cap at the tip's far end. For Finger1 (length 0.046, knuckle y 0.088), the
        /// base centre is at y 0.111, the joint at 0.134, and the tip is 0.0368 long.
        /// </summary>
        private static void Finger(Transform root, string name, Vector3 knuckle, float length)
        {
            float segment = length * 0.8f;
            Part(root, name + "Base", PrimitiveType.Cube, knuckle + new Vector3(0.0f, length * 0.5f, 0.0f), new Vector3(0.021f, length, 0.025f), _metal, false);
            Quaternion bend = Quaternion.Euler(24f, 0f, 0f);
            Vector3 joint = knuckle + new Vector3(0.0f, length, 0.0f);
            Part(root, name + "Joint", PrimitiveType.Cube, joint, new Vector3(0.023f, 0.010f, 0.027f), _plate, false);
            // Rotating the half-length offset by the bend puts the tip's centre where its near end
            // meets the joint.
            PartRotated(root, name + "Tip", PrimitiveType.Cube, joint + bend * new Vector3(0.0f, segment * 0.5f, 0.0f), bend, new Vector3(0.019f, segment, 0.023f), _plate);
            PartRotated(root, "Tip" + name, PrimitiveType.Cube, joint + bend * new Vector3(0.0f, segment, 0.0f), bend, new Vector3(0.019f, 0.007f, 0.025f), _orange);
        }

        /// <summary>
        /// Makes a unit cube at the parent's origin with no collider, for the caller to place and
        /// scale.
        /// </summary>
        public static GameObject GauntletPiece(Transform parent, string name, Finish finish)
        {
            Warm();
            return Part(parent, name, PrimitiveType.Cube, Vector3.zero, Vector3.one, finish == Finish.Metal ? _metal : finish == Finish.Plate ? _plate : _orange, false);
        }

        private static GameObject PartRotated(Transform parent, string name, PrimitiveType type, Vector3 position, Quaternion rotation, Vector3 scale, Material material)
        {
            GameObject go = Part(parent, name, type, position, scale, material, false);
            go.transform.localRotation = rotation;
            return go;
        }

        /// <summary>
        /// Builds the door frame in root space, with every size passed through D. The two posts and
        /// the header keep their colliders; the sill, trim lines, core and diamonds do not.
        /// mainMesh and placeCollider both come from an extra invisible cube, not from any visible
        /// part.
        /// </summary>
        public static void BuildFrameModel(Transform root, out MeshFilter mainMesh, out Collider placeCollider)
        {
            Warm();
            // The posts are 2.4 tall, which becomes 3.6 after scaling; half of that is the 1.8 in
            // FrameHalfHeight.
            Part(root, "Left", PrimitiveType.Cube, D(-0.66f, 0f, 0f), D(0.14f, 2.4f, 0.16f), _metal, true);
            Part(root, "Right", PrimitiveType.Cube, D(0.66f, 0f, 0f), D(0.14f, 2.4f, 0.16f), _metal, true);
            Part(root, "Header", PrimitiveType.Cube, D(0f, 1.14f, 0f), D(1.46f, 0.14f, 0.16f), _metal, true);
            Part(root, "Sill", PrimitiveType.Cube, D(0f, -1.16f, 0f), D(1.46f, 0.08f, 0.16f), _metal, false);
            Part(root, "OrangeL", PrimitiveType.Cube, D(-0.56f, 0f, 0.03f), D(0.035f, 2.16f, 0.04f), _orange, false);
            Part(root, "OrangeR", PrimitiveType.Cube, D(0.56f, 0f, 0.03f), D(0.035f, 2.16f, 0.04f), _orange, false);
            Part(root, "OrangeT", PrimitiveType.Cube, D(0f, 1.04f, 0.03f), D(1.16f, 0.035f, 0.04f), _orange, false);
            Part(root, "CyanL", PrimitiveType.Cube, D(-0.75f, 0.05f, 0.05f), D(0.025f, 1.7f, 0.03f), _cyan, false);
            Part(root, "CyanR", PrimitiveType.Cube, D(0.75f, 0.05f, 0.05f), D(0.025f, 1.7f, 0.03f), _cyan, false);
            Part(root, "Core", PrimitiveType.Cylinder, D(0f, 1.14f, 0.09f), D(0.120f, 0.020f, 0.12f), _cyan, false);
            // Three tiers of diamonds on each side of the core, spreading outwards.
            for (int tier = 1; tier <= 3; tier++)
            {
                // Diamond centres fall at x 0.23, 0.34 and 0.45 before scaling, each 0.11 further
                // out along the header.
                float x = 0.12f + 0.11f * tier;
                foreach (float side in new[] { -1f, 1f })
                {
                    // Each diamond is a square turned 45 degrees about z, set after Part has reset
                    // the rotation.
                    Part(root, "Tier" + tier + (side < 0f ? "L" : "R"), PrimitiveType.Cube, D(x * side, 1.14f, 0.085f), D(0.045f, 0.045f, 0.03f), _plate, false).transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
                }
            }
            // The renderer is removed so the cube stays invisible, but its MeshFilter and box
            // collider remain. Scaled to 2.4 by 3.75 by 0.3, it spans more than the frame's width
            // and height.
            GameObject place = GameObject.CreatePrimitive(PrimitiveType.Cube);
            place.name = "PlacementCollider";
            UnityEngine.Object.DestroyImmediate(place.GetComponent<Renderer>());
            place.transform.SetParent(root, false);
            place.transform.localPosition = Vector3.zero;
            place.transform.localRotation = Quaternion.identity;
            place.transform.localScale = D(1.6f, 2.5f, 0.2f);
            // The layer number and tag are assigned as given. Unity throws if the tag is not
            // defined in the project's tag list.
            place.layer = 26;
            place.tag = "PlaceableObject";
            mainMesh = place.GetComponent<MeshFilter>();
            placeCollider = place.GetComponent<Collider>();
        }

        // A rim of orange pieces runs round the opening: one on each corner and a row along every edge.
        // Each piece's share of the way round is recorded as its phase.
        public static void BuildOpenRift(Transform root, List<Renderer> orange, List<float> orangePhase, List<Renderer> cyan, out Transform screen)
        {
            // The lists are appended to, never cleared. Each orange piece adds one renderer and
            // one phase, which keeps orange and orangePhase index-aligned. That makes 4 corners,
            // plus 12 pieces on each upright edge and 7 on each cross edge: 42 entries in all.
            // Phases come from the unscaled layout, so DoorScale does not change them.
            Warm();
            // The rim's full perimeter before scaling: two upright edges of 2.06 and two cross
            // edges of 1.06 add up to 6.24, so every phase lies in [0, 1).
            float cycle = 6.24f;
            // The corners run bottom-left, top-left, top-right, bottom-right. Edge c goes from
            // corner c to the next: up the left side, across the top, down the right side and back
            // along the bottom.
            Vector2[] corners = { new Vector2(-0.53f, -1.03f), new Vector2(-0.53f, 1.03f), new Vector2(0.53f, 1.03f), new Vector2(0.53f, -1.03f) };
            float travelled = 0f;
            for (int c = 0; c < 4; c++)
            {
                Vector2 corner = corners[c];
                Track(Part(root, "RimCorner" + c, PrimitiveType.Cube, D(corner.x, corner.y, 0f), D(0.06f, 0.06f, 0.06f), _orange, false), orange);
                // A corner's phase is the distance travelled to reach it. Corner 1, after the 2.06
                // left edge, gets 2.06 / 6.24 ≈ 0.33.
                orangePhase.Add(travelled / cycle);

                Vector2 a = corners[c];
                Vector2 b = corners[(c + 1) % 4];
                // The even edges are the two upright sides.
                bool longEdge = c % 2 == 0;
                int pieces = longEdge ? 12 : 7;
                float length = Vector2.Distance(a, b);
                for (int p = 0; p < pieces; p++)
                {
                    // Pieces are centred in equal slots along the edge. On the left edge, piece 0
                    // sits at fraction 1/24 ≈ 0.042, which is 0.086 along the edge, so its phase
                    // is ≈ 0.0138.
                    float fraction = (p + 0.5f) / pieces;
                    Vector2 centre = Vector2.Lerp(a, b, fraction);
                    // A little longer than its share, so neighbouring pieces overlap.
                    float extent = length / pieces + 0.004f;
                    // Upright pieces stretch along y and cross pieces along x, both 0.06 thick. On
                    // an upright edge, extent is 2.06 / 12 + 0.004 ≈ 0.176.
                    Vector3 scale = longEdge ? D(0.06f, extent, 0.06f) : D(extent, 0.06f, 0.06f);
                    Track(Part(root, "Rim" + c + "_" + p, PrimitiveType.Cube, D(centre.x, centre.y, 0f), scale, _orange, false), orange);
                    orangePhase.Add((travelled + fraction * length) / cycle);
                }
                // Advanced only after the whole edge, so the next corner's phase is the distance
                // to it.
                travelled += length;
            }
            // The screen sits 0.01 (0.015 once scaled) along local +z from the rim plane. The
            // Quad's own mesh is replaced by the shared ScreenMesh right after.
            GameObject screenObject = Part(root, "Screen", PrimitiveType.Quad, D(0f, 0f, 0.01f), D(ScreenWidth, ScreenHeight, 1f), _screen, false);
            screenObject.GetComponent<MeshFilter>().sharedMesh = ScreenMesh();
            screen = screenObject.transform;
        }

        /// <summary>
        /// Built once by ScreenMesh and shared by every rift screen.
        /// </summary>
        private static Mesh _screenMesh;

        /// <summary>
        /// A unit quad in the xy plane facing +z, made once and cached. Its u coordinate runs
        /// opposite to local x (u is 0 at x +0.5), while v runs with y. Normals and UVs are set
        /// before RecalculateTangents, which uses both.
        /// </summary>
        private static Mesh ScreenMesh()
        {
            if (_screenMesh != null)
            {
                return _screenMesh;
            }
            _screenMesh = new Mesh { name = "RiftScreenMesh" };
            _screenMesh.vertices = new[] { new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
            _screenMesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            _screenMesh.normals = new[] { Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward };
            _screenMesh.triangles = new[] { 2, 3, 1, 2, 1, 0 };
            _screenMesh.RecalculateBounds();
            _screenMesh.RecalculateTangents();
            return _screenMesh;
        }

        // The rift shows its camera picture through a copy of a ship monitor material when one is found.
        private static bool _loggedScreen;

        /// <summary>
        /// Returns a new material for the rift picture: a monitor copy if MonitorScreen finds one,
        /// otherwise FallbackScreen's material. Only the first call logs which path was taken.
        /// SkipFog replaces the keyword list but then re-enables _DOUBLESIDED_ON and turns culling
        /// off again, so the double-sided setup survives it.
        /// </summary>
        public static Material Screen(Texture texture)
        {
            Warm();
            string source;
            Material material = MonitorScreen(texture, out source);
            if (!_loggedScreen)
            {
                _loggedScreen = true;
                Plugin.Log.LogInfo(material != null ? "Rift screen uses the ship monitor material from " + source : "Rift screen could not find a ship monitor material, using the fallback");
            }
            Material result = material != null ? material : FallbackScreen(texture);
            MakeDoubleSided(result);
            SkipFog(result);
            return result;
        }

        /// <summary>
        /// Holds the result of SkipFog's single search. _searchedFogless stops the search from
        /// repeating even when nothing was found.
        /// </summary>
        private static Material _foglessTemplate;
        private static bool _searchedFogless;

        // Looks once for a transparent material of the same shader that skips fog, and copies its render setup while keeping the material's own textures.
        private static void SkipFog(Material material)
        {
            // The search runs only on the first call and matches that call's shader. Later
            // materials reuse the template without the shader check. It scans every loaded
            // material and takes the first transparent one that has fog on transparents turned
            // off.
            if (!_searchedFogless)
            {
                _searchedFogless = true;
                foreach (Material candidate in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (candidate != null && candidate.shader == material.shader
                            && candidate.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT")
                            && !candidate.IsKeywordEnabled("_ENABLE_FOG_ON_TRANSPARENT"))
                    {
                        _foglessTemplate = candidate;
                        break;
                    }
                }
                Plugin.Log.LogInfo(_foglessTemplate != null ? "Rift screen skips room fog, using the render setup of "
                    + _foglessTemplate.name + " [" + string.Join(" ", _foglessTemplate.shaderKeywords) + "]"
                    : "Rift screen keeps room fog: no fogless transparent " + material.shader.name + " material in the game");
            }
            if (_foglessTemplate == null)
            {
                return;
            }
            // The colour maps and the main texture are saved before the keywords and render setup
            // are replaced, and put back at the end.
            Texture[] maps = new Texture[ColorMaps.Length];
            for (int i = 0; i < ColorMaps.Length; i++)
            {
                maps[i] = material.HasProperty(ColorMaps[i]) ? material.GetTexture(ColorMaps[i]) : null;
            }
            Texture main = material.mainTexture;
            // Takes the template's whole keyword list, then adds back the double-sided keyword
            // that the list may lack.
            material.shaderKeywords = _foglessTemplate.shaderKeywords;
            material.EnableKeyword("_DOUBLESIDED_ON");
            material.renderQueue = _foglessTemplate.renderQueue;
            // Surface, blend, fog, depth test and stencil values are copied only where both
            // materials have the property.
            string[] flags = { "_SurfaceType", "_BlendMode", "_EnableFogOnTransparent", "_ZTestTransparent",
                "_ZTestDepthEqualForOpaque", "_StencilRef", "_StencilWriteMask", "_StencilRefDepth",
                "_StencilWriteMaskDepth", "_StencilRefMV", "_StencilWriteMaskMV" };
            for (int i = 0; i < flags.Length; i++)
            {
                if (material.HasProperty(flags[i]) && _foglessTemplate.HasProperty(flags[i]))
                {
                    material.SetFloat(flags[i], _foglessTemplate.GetFloat(flags[i]));
                }
            }
            // Whatever the template used, these force Blend One/Zero, so the screen's colour
            // replaces what lies behind it. They also turn depth writes on and set cull mode 0,
            // which is Off.
            SetIf(material, "_SrcBlend", 1f);
            SetIf(material, "_DstBlend", 0f);
            SetIf(material, "_AlphaSrcBlend", 1f);
            SetIf(material, "_AlphaDstBlend", 0f);
            SetIf(material, "_ZWrite", 1f);
            SetIf(material, "_TransparentZWrite", 1f);
            SetIf(material, "_CullMode", 0f);
            SetIf(material, "_CullModeForward", 0f);
            for (int i = 0; i < ColorMaps.Length; i++)
            {
                if (maps[i] != null)
                {
                    material.SetTexture(ColorMaps[i], maps[i]);
                }
            }
            if (main != null)
            {
                material.mainTexture = main;
            }
        }

        /// <summary>
        /// Sets a float only when the shader has the property.
        /// </summary>
        private static void SetIf(Material material, string property, float value)
        {
            if (material.HasProperty(property))
            {
                material.SetFloat(property, value);
            }
        }

        /// <summary>
        /// Sets _UnlitColor to a grey. A brightness of 1 gives the white that ReplaceFeed and
        /// FallbackScreen start with; 0.5 gives (0.5, 0.5, 0.5). A null material, or one without
        /// _UnlitColor, is left alone.
        /// </summary>
        public static void SetScreenBrightness(Material material, float brightness)
        {
            if (material != null && material.HasProperty("_UnlitColor"))
            {
                material.SetColor("_UnlitColor", new Color(brightness, brightness, brightness, 1f));
            }
        }

        // Copies the first unlit ship monitor material whose feed can be swapped for the texture.
        private static Material MonitorScreen(Texture texture, out string source)
        {
            // Checks the security camera screen, the inside camera screen and the map screen in
            // that order, and returns at the first usable one. It returns null when StartOfRound
            // has no instance or none of them qualifies.
            source = null;
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return null;
            }
            foreach (ManualCameraRenderer renderer in new[] { round.securityCameraScreen, round.insideCameraScreen, round.mapScreen })
            {
                if (renderer == null)
                {
                    continue;
                }
                // The feed is the render target of the renderer's cam, or of mapCamera when cam
                // gives none. It may stay null.
                Texture feed = null;
                if (renderer.cam != null)
                {
                    feed = renderer.cam.targetTexture;
                }
                if (feed == null && renderer.mapCamera != null)
                {
                    feed = renderer.mapCamera.targetTexture;
                }
                // Uses onScreenMat if set; otherwise takes the mesh's shared material at
                // materialIndex when that index is in range.
                Material original = renderer.onScreenMat;
                if (original == null && renderer.mesh != null)
                {
                    Material[] materials = renderer.mesh.sharedMaterials;
                    if (renderer.materialIndex >= 0 && renderer.materialIndex < materials.Length)
                    {
                        original = materials[renderer.materialIndex];
                    }
                }
                // Only materials whose shader name contains "Unlit" are taken.
                if (original == null || original.shader == null || !original.shader.name.Contains("Unlit"))
                {
                    continue;
                }
                // new Material(original) makes a copy, so the ship's own monitor material is not
                // changed.
                Material material = new Material(original) { name = "RiftScreen" };
                List<string> replaced = ReplaceFeed(material, feed, texture);
                if (replaced.Count == 0)
                {
                    // Nothing could be swapped: drop the copy.
                    UnityEngine.Object.Destroy(material);
                    continue;
                }
                // Names the renderer, the shader and the swapped properties for the one-time log
                // in Screen.
                source = renderer.name + " (" + original.shader.name + ", " + string.Join(", ", replaced) + ")";
                return material;
            }
            return null;
        }

        // Puts the texture in place of the camera feed and into the color maps, with no tiling or offset.
        private static List<string> ReplaceFeed(Material material, Texture feed, Texture texture)
        {
            // Works in two passes. First, any slot holding the feed or any RenderTexture is
            // swapped for the texture. Then every colour map the shader has that was not already
            // swapped gets the texture, even if that map was empty. Null slots are skipped, so a
            // null feed never matches. The list is empty only when nothing matched and the shader
            // has none of the colour maps.
            List<string> replaced = new List<string>();
            string[] names = material.GetTexturePropertyNames();
            for (int i = 0; i < names.Length; i++)
            {
                Texture existing = material.GetTexture(names[i]);
                if (existing == null)
                {
                    continue;
                }
                if (existing == feed || existing is RenderTexture)
                {
                    material.SetTexture(names[i], texture);
                    replaced.Add(names[i]);
                }
            }
            for (int i = 0; i < ColorMaps.Length; i++)
            {
                if (material.HasProperty(ColorMaps[i]) && !replaced.Contains(ColorMaps[i]))
                {
                    material.SetTexture(ColorMaps[i], texture);
                    replaced.Add(ColorMaps[i]);
                }
            }
            // Every swapped slot gets scale one and offset zero, and white _UnlitColor leaves the
            // picture untinted.
            for (int i = 0; i < replaced.Count; i++)
            {
                material.SetTextureScale(replaced[i], Vector2.one);
                material.SetTextureOffset(replaced[i], Vector2.zero);
            }
            if (material.HasProperty("_UnlitColor"))
            {
                material.SetColor("_UnlitColor", Color.white);
            }
            return replaced;
        }

        /// <summary>
        /// Sets the HDRP double-sided flag and keyword, and turns face culling off wherever the
        /// shader has those properties.
        /// </summary>
        private static void MakeDoubleSided(Material material)
        {
            if (material.HasProperty("_DoubleSidedEnable"))
            {
                material.SetFloat("_DoubleSidedEnable", 1f);
            }
            if (material.HasProperty("_CullMode"))
            {
                // Off, which is what HDRP reads as double-sided.
                material.SetFloat("_CullMode", 0f);
            }
            if (material.HasProperty("_CullModeForward"))
            {
                material.SetFloat("_CullModeForward", 0f);
            }
            material.EnableKeyword("_DOUBLESIDED_ON");
        }

        private static Material FallbackScreen(Texture texture)
        {
            Shader unlit = Shader.Find("HDRP/Unlit");
            // Uses HDRP/Unlit if present; otherwise the shader Warm picked, which is why Screen
            // calls Warm first.
            Material material = new Material(unlit != null ? unlit : _shader);
            material.name = "RiftScreen";
            MakeDoubleSided(material);
            // The texture goes into whichever colour map the shader has. With the base colour
            // black, a lit shader shows the picture only through emission.
            if (material.HasProperty("_BaseColorMap"))
            {
                material.SetTexture("_BaseColorMap", texture);
            }
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", Color.black);
            }
            if (material.HasProperty("_UnlitColorMap"))
            {
                material.SetTexture("_UnlitColorMap", texture);
            }
            if (material.HasProperty("_UnlitColor"))
            {
                material.SetColor("_UnlitColor", Color.white);
            }
            // The texture goes into the emissive map with white emission only when HDRP/Unlit was
            // missing, so a lit shader still shows the picture self-lit. With the unlit shader,
            // emission stays black.
            bool isUnlit = unlit != null;
            if (!isUnlit && material.HasProperty("_EmissiveColorMap"))
            {
                material.SetTexture("_EmissiveColorMap", texture);
                material.EnableKeyword("_EMISSIVE_COLOR_MAP");
            }
            if (material.HasProperty("_EmissiveColor"))
            {
                material.SetColor("_EmissiveColor", isUnlit ? Color.black : Color.white);
            }
            if (material.HasProperty("_EmissiveExposureWeight"))
            {
                material.SetFloat("_EmissiveExposureWeight", 0f);
            }
            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", 0f);
            }
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", 0f);
            }
            // Also points the material's main texture slot at the texture.
            material.mainTexture = texture;
            return material;
        }

        /// <summary>
        /// Each call returns a new material, unlike the shared ones from Warm. Warm must still run
        /// because MakeGlow builds on its shader.
        /// </summary>
        public static Material Glow(Color color, float intensity)
        {
            Warm();
            return MakeGlow(color, intensity);
        }

        /// <summary>
        /// Retints each material in turn with the single-material overload.
        /// </summary>
        public static void SetGlow(List<Material> materials, Color color, float intensity)
        {
            for (int i = 0; i < materials.Count; i++)
            {
                SetGlow(materials[i], color, intensity);
            }
        }

        /// <summary>
        /// Uses the same colour formula as MakeGlow, but also writes the scaled colour into
        /// _UnlitColor. Metallic, smoothness and emissive intensity are left as they were, and a
        /// null material is ignored.
        /// </summary>
        public static void SetGlow(Material material, Color color, float intensity)
        {
            if (material == null)
            {
                return;
            }
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color * 0.25f);
            }
            if (material.HasProperty("_EmissiveColor"))
            {
                material.SetColor("_EmissiveColor", color * intensity);
            }
            if (material.HasProperty("_UnlitColor"))
            {
                material.SetColor("_UnlitColor", color * intensity);
            }
        }

        /// <summary>
        /// Wraps a 64 pixel DrawIcon texture as a sprite covering the whole texture. The pivot is
        /// at its centre and it uses 100 pixels per unit, so it is 0.64 units across.
        /// </summary>
        public static Sprite CreateIconSprite()
        {
            Texture2D icon = DrawIcon(64);
            return Sprite.Create(icon, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Paints the icon pixel by pixel using u and v from 0 to 1 inclusive. Tests run in order,
        /// and later ones overwrite earlier colours: background, dark body, metal knuckle disc,
        /// orange bracer border, cyan side stripes, an orange band across the disc, then a cyan
        /// dot. With size 1 the divisor is zero, so u and v are NaN, every test fails and the pixel
        /// stays background.
        /// </summary>
        public static Texture2D DrawIcon(int size)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color bg = new Color(0.08f, 0.09f, 0.10f, 1f);
            Color orange = new Color(0.95f, 0.42f, 0.08f, 1f);
            Color cyan = new Color(0.35f, 0.90f, 1.00f, 1f);
            Color metal = new Color(0.28f, 0.29f, 0.31f, 1f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = x / (float)(size - 1);
                    float v = y / (float)(size - 1);
                    Color color = bg;
                    bool inGauntlet = u > 0.22f && u < 0.78f && v > 0.12f && v < 0.90f;
                    // The bracer is the border band of the gauntlet rectangle, and the body is the
                    // rectangle with that band removed.
                    bool bracer = inGauntlet && (u < 0.30f || u > 0.70f || v < 0.20f || v > 0.82f);
                    // The stripes lie just outside the gauntlet rectangle on each side, at u
                    // 0.16–0.21 and 0.79–0.84.
                    bool stripe = ((u > 0.16f && u < 0.21f) || (u > 0.79f && u < 0.84f)) && v > 0.18f && v < 0.84f;
                    // A disc of radius √0.045 ≈ 0.21 around (0.5, 0.48). Its left and right edges
                    // reach into the bracer band, where the later bracer test wins.
                    bool knuckle = ((u - 0.5f) * (u - 0.5f)) + ((v - 0.48f) * (v - 0.48f)) < 0.045f;
                    if (inGauntlet && !bracer)
                    {
                        color = new Color(0.12f, 0.16f, 0.20f, 1f);
                    }
                    if (knuckle)
                    {
                        color = metal;
                    }
                    if (bracer)
                    {
                        color = orange;
                    }
                    if (stripe)
                    {
                        color = cyan;
                    }
                    // Worked pixel for size 64 at x = y = 32: u = v ≈ 0.508, which is inside the
                    // disc and the band, so it turns orange. Its squared distance to (0.56, 0.52)
                    // is about 0.0029, below 0.004, so it ends up cyan.
                    if (knuckle && v > 0.5f && v < 0.58f)
                    {
                        color = orange;
                    }
                    if (knuckle && ((u - 0.56f) * (u - 0.56f)) + ((v - 0.52f) * (v - 0.52f)) < 0.004f)
                    {
                        color = cyan;
                    }
                    texture.SetPixel(x, y, color);
                }
            }
            texture.Apply();
            // Apply uploads the pixels. Clamp wrap stops sampling at the border from picking up
            // the opposite edge.
            texture.wrapMode = TextureWrapMode.Clamp;
            return texture;
        }
    }
}
