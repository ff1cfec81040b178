/*
 * Builds and runs one end of a linked pair of doorways: Create assembles the visuals, a trigger
 * box, sparks, a glow light, three audio loops and an offscreen camera that renders into a texture
 * shown on the doorway's screen. Each LateUpdate places that camera behind the Other end, mirrored
 * from the local player's head, with an off-centre frustum, then animates scale, glow, sparks and
 * hum. Trigger callbacks sample each subject's depth in this end's local space; on an inward
 * crossing, a player or enemy is moved on its owning client and a loose item on the host, to a
 * pose in front of Other. Cooldown and LastZ are static, so both ends share them, keyed by
 * instance ID. BeginClose shrinks the doorway to a Destroy, and OnDestroy puts weather back and
 * frees the camera, texture and cloned materials.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace PortalGauntlet
{
    // One end of a pair of rifts: an open doorway you walk through. A camera placed behind the
    // other end renders into a texture that this end's screen shows, so the doorway gives a
    // real picture of where you're going.
    public class RiftPortal : MonoBehaviour
    {
        /// <summary>
        /// The paired end, left unset by Create; while it is null the view camera stays idle and
        /// nothing is carried through.
        /// </summary>
        public RiftPortal Other;
        /// <summary>
        /// Keeps the cyan faces that Build strips from other ends, and marks whatever arrives at
        /// this end as inside the ship.
        /// </summary>
        public bool ShipSide;
        /// <summary>
        /// Read from the arriving side: when Other is not ship side, true here means arrivals count
        /// as inside the facility; CarryWeather does nothing when Other has it set.
        /// </summary>
        public bool FacilityInside;

        BoxCollider _volume;
        Transform _visual;
        Transform _screen;
        ParticleSystem _sparks;
        Material _sparkMat;
        Camera _view;
        RenderTexture _viewTex;
        AudioSource _audio;
        AudioSource _hum;
        AudioSource _strain;
        /// <summary>
        /// Accumulated in radians during the warning, so changes to the throb rate bend the wave
        /// rather than making it jump.
        /// </summary>
        float _throbPhase;
        /// <summary>
        /// Time.time at Build; drives the bloom, the hum swell and the second Perlin coordinate,
        /// which keeps the two ends from flickering in step.
        /// </summary>
        float _born;
        bool _warning;
        bool _closing;
        float _closeStart;
        /// <summary>
        /// A crossing is a subject's local z going from above 0.55 to 0.55 or less between two
        /// trigger samples.
        /// </summary>
        const float CrossDepth = 0.55f;
        const float ExitDepth = 1.1f;
        /// <summary>
        /// Layer mask for the exit floor raycast in ExitPose.
        /// </summary>
        const int FloorMask = 2305;
        /// <summary>
        /// Extra distance added to the near plane so it lands just past the Other end's plane,
        /// keeping the wall behind that end out of the picture.
        /// </summary>
        const float ClipAhead = 0.14f;
        bool _loggedView;
        Material _screenMat;
        /// <summary>
        /// Static log-once flags are shared by every portal, so each message appears once per
        /// session rather than once per portal.
        /// </summary>
        static bool _loggedMissingMember;
        static bool _loggedGlow;
        /// <summary>
        /// GlowLumens feeds the HDRP area light and FallbackIntensity the plain point light;
        /// SetGlowLevel scales whichever is in use by the pulse level.
        /// </summary>
        const float GlowLumens = 2600f;
        const float GlowRange = 5f;
        const float FallbackIntensity = 120f;
        Light _glow;
        Component _glowData;
        bool _glowIsArea;
        /// <summary>
        /// Cached by CreateGlowLight so the per-frame intensity call needs no further lookup.
        /// </summary>
        System.Reflection.MethodInfo _setIntensity;
        object _lumenUnit;
        static bool _loggedAtmosphere;
        bool _volumesAnchored;
        bool _loggedWeather;

        /// <summary>
        /// Instance ID to the time before which that subject cannot be moved again; static, so the
        /// arriving end respects the cooldown the departing end set.
        /// </summary>
        static readonly Dictionary<int, float> Cooldown = new Dictionary<int, float>();
        /// <summary>
        /// Instance ID to the subject's last local z, written by whichever portal's trigger saw it
        /// last.
        /// </summary>
        static readonly Dictionary<int, float> LastZ = new Dictionary<int, float>();
        /// <summary>
        /// Render camera to owning portal; entries are added in Build and removed in OnDestroy.
        /// </summary>
        public static readonly Dictionary<Camera, RiftPortal> Views = new Dictionary<Camera, RiftPortal>();

        /// <summary>
        /// Filled by PortalVisuals.BuildOpenRift; the renderers get their materials replaced with
        /// per-face clones in Build.
        /// </summary>
        readonly List<Renderer> _orange = new List<Renderer>();
        readonly List<float> _orangePhase = new List<float>();
        readonly List<Renderer> _cyan = new List<Renderer>();
        readonly List<Material> _orangeMats = new List<Material>();
        readonly List<Material> _cyanMats = new List<Material>();
        /// <summary>
        /// Parallel lists: _weatherHome[i] is the position _movedWeather[i] had before CarryWeather
        /// shifted it.
        /// </summary>
        readonly List<Transform> _movedWeather = new List<Transform>();
        readonly List<Vector3> _weatherHome = new List<Vector3>();

        /// <summary>
        /// Returns a built portal with Other still null; the caller has to link the pair before the
        /// view or crossings do anything.
        /// </summary>
        public static RiftPortal Create(Vector3 position, Quaternion rotation, bool shipSide, bool facilityInside)
        {
            var go = new GameObject(shipSide ? "ShipRift" : "WallRift");
            go.transform.SetPositionAndRotation(position, rotation);
            var portal = go.AddComponent<RiftPortal>();
            portal.ShipSide = shipSide;
            portal.FacilityInside = facilityInside;
            portal.Build();
            return portal;
        }

        /// <summary>
        /// Starts the close on every portal the scene search finds; BeginClose ignores ones already
        /// closing.
        /// </summary>
        public static void CloseStrays()
        {
            var portals = FindObjectsOfType<RiftPortal>();
            for (int i = 0; i < portals.Length; i++)
                if (portals[i] != null) portals[i].BeginClose();
        }

        /// <summary>
        /// Runs once from Create. Its order matters: materials are cloned after the cyan faces are
        /// culled, and the camera's HDRP data is copied before the atmosphere overrides are layered
        /// on.
        /// </summary>
        void Build()
        {
            _born = Time.time;
            _visual = PortalContent.NewChild(transform, "Visual");
            PortalVisuals.BuildOpenRift(_visual, _orange, _orangePhase, _cyan, out _screen);
            // Culled before cloning, so a wall end's _cyanMats stays empty and Animate's cyan loop
            // has nothing to drive.
            if (!ShipSide)
            {
                foreach (var face in _cyan) Destroy(face.gameObject);
                _cyan.Clear();
            }
            // each face gets its own material so the faces can glow independently
            foreach (var face in _orange)
            {
                var own = new Material(face.sharedMaterial);
                face.sharedMaterial = own;
                _orangeMats.Add(own);
            }
            foreach (var face in _cyan)
            {
                var own = new Material(face.sharedMaterial);
                face.sharedMaterial = own;
                _cyanMats.Add(own);
            }

            // A kinematic, gravity-free body holds the portal still while still letting its
            // trigger report colliders that carry no rigidbody of their own.
            var rb = gameObject.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            _volume = gameObject.AddComponent<BoxCollider>();
            _volume.isTrigger = true;
            // With centre z 0.7 and depth 1.6, the box spans local z from -0.1 to 1.5, which
            // covers samples above and below CrossDepth.
            _volume.size = new Vector3(1.4352f, 2.8704f, 1.6f);
            _volume.center = new Vector3(0f, 0f, 0.7f);
            _sparks = gameObject.AddComponent<ParticleSystem>();
            ConfigureSparks(_sparks);
            CreateGlowLight();
            _audio = PortalAudio.MakeSource(gameObject, 24f);
            _audio.PlayOneShot(PortalAudio.Open, 0.9f);
            _hum = PortalAudio.MakeSource(gameObject, 14f);
            _hum.clip = PortalAudio.Hum;
            _hum.loop = true; _hum.volume = 0f;
            // A random start point keeps the two ends' hum loops out of phase.
            _hum.time = Random.Range(0f, _hum.clip.length);
            _hum.Play();
            _strain = PortalAudio.MakeSource(gameObject, 18f);
            _strain.clip = PortalAudio.Strain;
            _strain.loop = true; _strain.volume = 0f;
            _strain.Play();

            const int textureHeight = 1024;
            // Height is fixed at 1024 and the width follows the screen's width-to-height ratio, so
            // the texture is not stretched on the screen.
            int textureWidth = Mathf.RoundToInt(textureHeight * PortalVisuals.ScreenWidth / PortalVisuals.ScreenHeight);
            _viewTex = new RenderTexture(textureWidth, textureHeight, 24, RenderTextureFormat.DefaultHDR);
            _viewTex.name = "RiftView";
            _viewTex.Create();

            _view = new GameObject("RiftCamera").AddComponent<Camera>();
            // Kept at the scene root so it does not move with this portal; UpdateViewCamera places
            // it in world space every frame.
            _view.transform.SetParent(null, false);
            var player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            var source = player != null && player.gameplayCamera != null ? player.gameplayCamera : Camera.main;
            // off until there is a picture to take
            _view.enabled = false;
            if (source != null) _view.CopyFrom(source);
            // Turned off again after CopyFrom has taken the source camera's settings; only
            // UpdateViewCamera switches it on.
            _view.enabled = false;
            // Set after CopyFrom so this texture, not anything taken from the source, is the
            // render target.
            _view.targetTexture = _viewTex;
            // One below the source camera, so the texture is rendered before the player's own view
            // in a frame; -2 when there is no source.
            _view.depth = source != null ? source.depth - 1f : -2f;
            EnsureHdrCamera(_view, source);
            _view.cullingMask &= ~HudLayers();
            // Runs after EnsureHdrCamera so the copied HDRP settings do not replace these
            // overrides; a failure only logs, and Build carries on.
            try { EnableAtmosphere(_view, source); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Rift camera atmosphere settings failed: " + e.Message); }
            Views[_view] = this;

            // The screen material is made only if the visuals provided a screen with a renderer.
            if (_screen != null)
            {
                var renderer = _screen.GetComponent<Renderer>();
                if (renderer != null)
                {
                    _screenMat = PortalVisuals.Screen(_viewTex);
                    renderer.sharedMaterial = _screenMat;
                }
            }
        }

        void LateUpdate()
        {
            // The camera is placed before the animation runs in the same frame.
            UpdateViewCamera();
            Animate();
        }

        /// <summary>
        /// Each frame it turns the local player's head position in front of this end into a camera
        /// pose behind Other and a custom projection. It does nothing while closing or unpaired,
        /// and turns the camera off when there is no player camera.
        /// </summary>
        void UpdateViewCamera()
        {
            if (_view == null || Other == null || _closing) return;
            AnchorVolumes();
            var player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            var source = player != null ? player.gameplayCamera : null;
            if (source == null) { _view.enabled = false; return; }

            // skip the work when the viewer is far away or behind this end
            if (Vector3.Distance(source.transform.position, transform.position) > 24f ||
                Vector3.Dot(transform.forward, (source.transform.position - transform.position).normalized) < -0.15f)
            {
                _view.enabled = false;
                return;
            }

            // the player's head, described relative to this portal's mouth (x right, y up,
            // z distance)...
            var local = transform.InverseTransformPoint(source.transform.position);
            // Clamped to 0.05 so near/depth stays finite when the head is at or behind the mouth
            // plane.
            float depth = Mathf.Max(local.z, 0.05f);
            // x and z are negated, the same mirroring as Mirror: a head 2 m in front and 0.3 m
            // right gives a camera 2 m behind Other and 0.3 m to its left, looking along Other's
            // forward.
            var eye = new Vector3(-local.x, local.y, -depth);
            _view.transform.SetPositionAndRotation(Other.transform.TransformPoint(eye), Other.transform.rotation);

            // The render frustum is an off-centre slice: near sits just past the far portal's
            // plane, and left/right/bottom/top are scaled from the head-to-edge offsets so the
            // far portal fills the texture corner to corner.
            const float viewHalfWidth = 0.735f;
            const float viewHalfHeight = 1.485f;
            // Example with depth 2 and eye.x -0.3: near 2.14 and scale 1.07, so left is -0.435
            // times 1.07, about -0.465, and right is 1.035 times 1.07, about 1.107; the frustum
            // leans towards the far edge.
            float near = depth + ClipAhead;
            // Kept at least 1 m beyond the near plane, even when the source camera's far plane is
            // shorter.
            float far = Mathf.Max(near + 1f, source.farClipPlane);
            float scale = near / depth;
            float left = (-viewHalfWidth - eye.x) * scale;
            float right = (viewHalfWidth - eye.x) * scale;
            float bottom = (-viewHalfHeight - eye.y) * scale;
            float top = (viewHalfHeight - eye.y) * scale;
            _view.nearClipPlane = near;
            _view.farClipPlane = far;
            // Aspect is matched to the custom frustum so it agrees with the matrix set next.
            _view.aspect = (right - left) / (top - bottom);
            _view.projectionMatrix = Matrix4x4.Frustum(left, right, bottom, top, near, far);
            _view.enabled = true;
            // Logged once per portal, on the first frame the view goes live.
            if (!_loggedView)
            {
                _loggedView = true;
                Plugin.Log.LogInfo($"{name} view camera live at {_view.transform.position}, looking through {Other.name}, near {near:0.00}, texture {_viewTex.width}x{_viewTex.height}");
            }
        }

        /// <summary>
        /// Drives scale, glow colour and level, sparks and hum from Time.time, and completes the
        /// close by destroying the gameObject.
        /// </summary>
        void Animate()
        {
            if (_visual == null) return;
            float age = Time.time - _born;
            // the opening beat: the doorway blooms out from the middle instead of popping in
            float open = _closing ? 0f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 0.38f));
            if (_closing)
            {
                float t = Mathf.Clamp01((Time.time - _closeStart) / 0.32f);
                // Shrinks from full size to 2% over 0.32 s; the first frame at t = 1 destroys the
                // gameObject and skips the rest of the animation.
                open = Mathf.Lerp(1f, 0.02f, t);
                if (t >= 1f) { Destroy(gameObject); return; }
            }
            // countdown: the doorway trembles while the seal window is open
            float warning = _warning ? 1f + Mathf.Sin(Time.time * 28f) * 0.035f : 1f;
            _visual.localScale = new Vector3(open * warning, open, open);
            float time = Time.time;
            var color = _warning
                ? Color.Lerp(new Color(1f, 0.42f, 0.08f), new Color(1f, 0.08f, 0.05f), 0.5f + 0.5f * Mathf.Sin(time * 16f))
                : new Color(1f, 0.4f, 0.06f);
            // 0 to 1 over about 2.6 s (2π/2.4); PulseSparks keys its bursts to the same frequency.
            float breathe = 0.5f + 0.5f * Mathf.Sin(time * 2.4f);
            // Ranges from 0.92 to 1.08.
            float flicker = 0.92f + 0.16f * Mathf.PerlinNoise(time * 7f, _born);
            // Warning pulse runs from 0.6 to 2.0; the normal pulse runs from 0.55 to 1.65, times
            // the flicker.
            float pulse = _warning
                ? 0.6f + Mathf.Abs(Mathf.Sin(time * 18f)) * 1.4f
                : (0.55f + 1.1f * breathe * breathe) * flicker;
            for (int i = 0; i < _orangeMats.Count; i++)
                PortalVisuals.SetGlow(_orangeMats[i], color, pulse);
            var cyanColor = _warning ? new Color(0.6f, 0.85f, 1f) : new Color(0.25f, 0.9f, 1f);
            for (int i = 0; i < _cyanMats.Count; i++)
            {
                // The i·π phase puts neighbouring cyan faces in antiphase.
                float wave = 0.7f + 0.45f * Mathf.Sin(time * 3.1f + i * Mathf.PI);
                PortalVisuals.SetGlow(_cyanMats[i], cyanColor, (_warning ? 0.6f : 1f) * wave);
            }
            // The same pulse and colour drive the light and the spark material, so all three
            // brighten together.
            SetGlowLevel(pulse, color);
            PulseSparks(time, breathe, pulse, color);
            PulseHum(time, breathe, open);
        }

        /// <summary>
        /// Cosine of the breath phase from the last frame; it starts at 0, so no burst fires on the
        /// first frame.
        /// </summary>
        float _lastBreatheSlope;
        /// <summary>
        /// Spark emission per second: breath squared blends from 60 to 220, and the warning adds
        /// 40%.
        /// </summary>
        const float SparkBaseRate = 60f, SparkPeakRate = 220f;
        const int SparkBurst = 35;
        /// <summary>
        /// Hum and strain multiplier: 1 normally, eased to 0.2 while a sputter drop lasts.
        /// </summary>
        float _dropLevel = 1f;

        // the windowed air inside a rift: electrical crackle, not anyone's breath
        void PulseHum(float t, float breathe, float open)
        {
            if (_hum == null) return;
            // an eased fade-in as the doorway blooms, so the hum doesn't jump on
            float swell = Mathf.Clamp01((t - _born - 0.25f) / 0.6f);
            // the dismantle: the hum and strain fade and drop in pitch; when the gameObject
            // goes it takes the loops with it
            if (_closing)
            {
                _hum.volume = Mathf.Lerp(_hum.volume, 0f, Time.deltaTime * 18f);
                _hum.pitch = Mathf.Lerp(_hum.pitch, 0.55f, Time.deltaTime * 10f);
                if (_strain != null)
                {
                    _strain.volume = Mathf.Lerp(_strain.volume, 0f, Time.deltaTime * 22f);
                    _strain.pitch = Mathf.Lerp(_strain.pitch, 0.6f, Time.deltaTime * 10f);
                }
                return;
            }
            float baseVolume = (0.16f + 0.32f * breathe * breathe) * swell * open;
            float basePitch = 0.94f + 0.08f * breathe;
            if (!_warning)
            {
                _hum.volume = baseVolume;
                _hum.pitch = basePitch;
                if (_strain != null) _strain.volume = Mathf.MoveTowards(_strain.volume, 0f, Time.deltaTime);
                return;
            }
            // sealing: the hum quickens as the window shortens, and once it is close it
            // breaks into sputtered drops while the strain below rises
            float left = Mathf.Max(0f, CloseSecondsLeft());
            // Urgency is 0 with five or more seconds left and 1 at zero. Example: 2.5 s left gives
            // 0.5 urgency, a throb of 2.2 + 6.8·0.25 = 3.9 Hz, and about 3.8 drop chances per
            // second.
            float urgency = Mathf.Clamp01(1f - left / 5f);
            float rate = Mathf.Lerp(2.2f, 9f, urgency * urgency);
            _throbPhase += Time.deltaTime * rate * Mathf.PI * 2f;
            float throb = 0.5f + 0.5f * Mathf.Sin(_throbPhase);
            // breaks arrive rarely and short at first, then more often and longer
            if (Time.time >= _dropUntil && Random.value < Time.deltaTime * Mathf.Lerp(0.6f, 7f, urgency))
                _dropUntil = Time.time + Random.Range(0.04f, 0.05f + 0.1f * urgency);
            // At 30 units a second, going from 1 to 0.2 takes about 0.027 s, so a drop of 0.04 s
            // or more reaches the floor.
            _dropLevel = Mathf.MoveTowards(_dropLevel, Time.time < _dropUntil ? 0.2f : 1f, Time.deltaTime * 30f);
            _hum.volume = baseVolume * Mathf.Lerp(0.85f, 0.45f, urgency) * (0.6f + 0.4f * throb) * _dropLevel;
            _hum.pitch = basePitch * Mathf.Lerp(1f, 0.86f, urgency) + 0.025f * Mathf.Sin(t * 5.3f) * urgency;
            if (_strain != null)
            {
                // The strain comes in over the first 0.6 s of the final five seconds; with 4.7 s
                // left it is at half.
                float ramp = Mathf.Clamp01((5f - left) / 0.6f);
                _strain.volume = (0.18f + 0.42f * throb)
                    * Mathf.Lerp(0.55f, 1f, urgency) * ramp * open * _dropLevel;
                _strain.pitch = Mathf.Lerp(0.95f, 1.22f, urgency) + 0.03f * Mathf.Sin(t * 11f) * urgency;
            }
        }

        // sparks follow the breath of the rift and take the rim's colour
        void PulseSparks(float t, float breathe, float pulse, Color color)
        {
            if (_sparks == null) return;
            var emission = _sparks.emission;
            if (_closing) { emission.rateOverTime = 0f; return; }
            float rate = Mathf.Lerp(SparkBaseRate, SparkPeakRate, breathe * breathe);
            if (_warning) rate *= 1.4f;
            emission.rateOverTime = rate;
            // fire a burst at each crest of the breath
            float slope = Mathf.Cos(t * 2.4f);
            if (_lastBreatheSlope > 0f && slope <= 0f) _sparks.Emit(SparkBurst);
            _lastBreatheSlope = slope;
            if (_sparkMat != null) PortalVisuals.SetGlow(_sparkMat, color, 0.8f + 0.9f * pulse);
        }

        // seconds until the open pair closes, whichever end asked for it
        float CloseSecondsLeft()
        {
            for (int i = 0; i < RiftLink.Links.Count; i++)
            {
                var link = RiftLink.Links[i];
                if (link != null && (link.Wall == this || link.ShipSide == this))
                    return link.CloseAt - Time.time;
            }
            return 99f;
        }

        // the seal countdown: flags only, all the work is in Animate()
        public void SetWarning(bool warning, float secondsLeft)
        {
            _warning = warning && secondsLeft > 0f;
        }

        // the dismantle begins: the doorway snuffs out and takes its light, sparks,
        // hum and camera with it
        public void BeginClose()
        {
            if (_closing) return;
            _closing = true;
            _closeStart = Time.time;
            PortalAudio.PlayAt(PortalAudio.Close, transform.position, 0.95f, 24f);
            if (_volume != null) _volume.enabled = false;   // nobody walks through a dying rift
            if (_view != null) _view.enabled = false;
        }

        /// <summary>
        /// Enter and Stay both sample, so depth is read on each physics step while a subject
        /// overlaps the box.
        /// </summary>
        void OnTriggerEnter(Collider other) { Consider(other); }
        void OnTriggerStay(Collider other) { Consider(other); }
        void OnTriggerExit(Collider other)
        {
            // Exit drops the stored depth, so a subject that leaves and comes back needs two fresh
            // samples before it can cross.
            int id = SubjectId(other);
            if (id != 0) LastZ.Remove(id);
        }

        /// <summary>
        /// Records the subject's local z on every sample, then moves it only on an inward crossing
        /// within 0.78 m of the centre line and outside its cooldown. Example: z from 0.8 to 0.5 is
        /// a crossing; 0.5 to 0.3 is not, because the earlier sample is already past 0.55.
        /// </summary>
        void Consider(Collider other)
        {
            if (_closing || Other == null || other == null) return;
            var subject = SubjectTransform(other);
            if (subject == null) return;
            int id = subject.GetInstanceID();
            var local = transform.InverseTransformPoint(subject.position);
            float z = local.z;
            bool crossedForwards = false;
            if (LastZ.TryGetValue(id, out float previousZ)) crossedForwards = previousZ > CrossDepth && z <= CrossDepth;
            // Written before the checks, so samples that are rejected still set the baseline for
            // the next one.
            LastZ[id] = z;

            if (!crossedForwards || Mathf.Abs(local.x) > 0.78f) return;
            if (Cooldown.TryGetValue(id, out float until) && Time.time < until) return;
            if (TryMove(other, subject))
            {
                Cooldown[id] = Time.time + 0.9f;
                // After a move, resetting to 0 means the first sample at the arriving end cannot
                // count as a crossing (0 is not above 0.55).
                LastZ[id] = 0f;
            }
        }

        // move whatever walked in: a player or an enemy on the client that owns it
        bool TryMove(Collider other, Transform subject)
        {
            var player = other.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>();
            if (player != null)
            {
                if (!player.IsOwner || player.isPlayerDead) return false;
                MovePlayer(player, subject);
                return true;
            }
            var enemy = other.GetComponentInParent<EnemyAI>();
            if (enemy != null)
            {
                if (!enemy.IsOwner || enemy.isEnemyDead) return false;
                MoveEnemy(enemy, subject);
                RiftPursuit.Arrived(enemy);
                return true;
            }
            // loose items: only the host moves them
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return false;
            // Items held by a player or an enemy stay put.
            var item = other.GetComponentInParent<GrabbableObject>();
            if (item != null && !item.isHeld && !item.isHeldByEnemy) { MoveItem(item, subject); return true; }
            return false;
        }

        /// <summary>
        /// Fall and external-force state is zeroed before the teleport so none of it carries over
        /// to the exit.
        /// </summary>
        void MovePlayer(GameNetcodeStuff.PlayerControllerB player, Transform subject)
        {
            var pose = ExitPose(subject);
            player.fallValue = 0f;
            player.fallValueUncapped = 0f;
            player.takingFallDamage = false;
            player.isFallingFromJump = false;
            player.externalForces = Vector3.zero;
            player.TeleportPlayer(pose.position, true, pose.rotation.eulerAngles.y, false, true);
            bool inShip = Other != null && Other.ShipSide;
            // Ship takes precedence: inside is true only when the arriving end is not ship side
            // and is marked facility inside.
            bool inside = !inShip && Other != null && Other.FacilityInside;
            ApplyLocation(player, inside, inShip);
            RiftPursuit.PlayerCrossed(player, this);
            // everyone else applies the same flags on their own copy of this player
            int index = StartOfRound.Instance != null
                ? System.Array.IndexOf(StartOfRound.Instance.allPlayerScripts, player) : -1;
            if (index >= 0) PortalNet.CrossedServerRpc(index, inside, inShip);
        }

        // where the player now is: in the facility, in the ship, or outside; held items follow
        public static void ApplyLocation(GameNetcodeStuff.PlayerControllerB player, bool inside, bool inShip)
        {
            if (player == null) return;
            player.isInsideFactory = inside;
            player.isInElevator = inShip;
            player.isInHangarShipRoom = inShip;
            if (player.ItemSlots != null)
                for (int i = 0; i < player.ItemSlots.Length; i++)
                    if (player.ItemSlots[i] != null) player.ItemSlots[i].isInFactory = inside;
            if (player.ItemOnlySlot != null) player.ItemOnlySlot.isInFactory = inside;
        }

        public bool IsClosing => _closing;
        /// <summary>
        /// True only while the camera is actually enabled and the portal is not closing.
        /// </summary>
        public bool ViewLive => _view != null && _view.enabled && !_closing;

        // the point on the other end matching a point at this one
        public Vector3 Mirror(Vector3 world)
        {
            var l = transform.InverseTransformPoint(world);
            return Other.transform.TransformPoint(new Vector3(-l.x, l.y, -l.z));
        }

        /// <summary>
        /// Moves an enemy through without a trigger crossing, using its own transform for the exit
        /// pose; no ownership or cooldown check is made here.
        /// </summary>
        public void SendThrough(EnemyAI enemy)
        {
            if (enemy == null || Other == null || _closing) return;
            MoveEnemy(enemy, enemy.transform);
        }

        /// <summary>
        /// The location flags are set before the NavMesh warp; if any of that throws, it logs and
        /// still places the transform and server pose, then syncs to clients.
        /// </summary>
        void MoveEnemy(EnemyAI enemy, Transform subject)
        {
            var pose = ExitPose(subject);
            bool inShip = Other != null && Other.ShipSide;
            // state first, so the agent is warped onto the right side
            try
            {
                enemy.isInsidePlayerShip = inShip;
                // Outside unless the arriving end is off the ship and marked facility inside.
                enemy.isOutside = inShip || !Other.FacilityInside;
                enemy.SetEnemyOutside(enemy.isOutside);
                if (enemy.agent != null && enemy.agent.enabled)
                {
                    // Snaps to the nearest NavMesh point within 8 m; failing that, it warps to the
                    // raw exit position.
                    if (NavMesh.SamplePosition(pose.position, out var hit, 8f, NavMesh.AllAreas))
                        enemy.agent.Warp(hit.position);
                    else
                        enemy.agent.Warp(pose.position);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Enemy rift crossing: " + e.Message); }
            enemy.transform.SetPositionAndRotation(pose.position, pose.rotation);
            enemy.serverPosition = pose.position;
            enemy.serverRotation = pose.rotation.eulerAngles;
            enemy.SyncPositionToClients();
        }

        /// <summary>
        /// Host-only. Physics is off while the item is reparented and placed, then back on; the
        /// fall fields restart the item's fall from the exit point.
        /// </summary>
        void MoveItem(GrabbableObject item, Transform subject)
        {
            var pose = ExitPose(subject);
            bool inShip = Other != null && Other.ShipSide;
            var elevator = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
            item.EnablePhysics(false);
            // items arriving in the ship are parented to it; elsewhere they are free
            item.transform.SetParent(inShip ? elevator : null, true);
            item.transform.SetPositionAndRotation(pose.position, pose.rotation);
            item.startFallingPosition = pose.position;
            item.hasHitGround = false;
            item.fallTime = 0f;
            item.reachedFloorTarget = false;
            // ship/facility sorting reads these flags, not the transform
            item.isInElevator = inShip;
            item.isInShipRoom = inShip;
            item.isInFactory = !inShip && Other != null && Other.FacilityInside;
            item.EnablePhysics(true);
        }

        // out the other portal: feet on the floor in front of the other doorway, facing away
        // from its wall
        Pose ExitPose(Transform subject)
        {
            float offset = Mathf.Clamp(-transform.InverseTransformPoint(subject.position).x, -0.468f, 0.468f);
            var position = Other.transform.TransformPoint(new Vector3(offset, 0f, 0f));
            // step out along the portal's normal, flattened onto the floor plane
            var awayFromWall = Other.transform.forward;
            awayFromWall.y = 0f;
            position += awayFromWall.normalized * ExitDepth;
            // land on the actual floor where there is one, ignoring triggers
            float floorY = Other.transform.position.y - 1.56f + 0.1f;
            if (Physics.Raycast(position + Vector3.up * 1f, Vector3.down,
                    out var hit, 4.12f, FloorMask, QueryTriggerInteraction.Ignore))
                floorY = hit.point.y + 0.05f;
            position.y = floorY;
            // A subject facing straight into this mouth gives a 180° turn here; the extra 180° on
            // Other cancels it, so the subject leaves facing along Other's forward.
            var intoPortal = Quaternion.Inverse(transform.rotation) * subject.rotation;
            var facing = Other.transform.rotation * Quaternion.Euler(0f, 180f, 0f) * intoPortal;
            return new Pose(position, facing);
        }

        /// <summary>
        /// Same priority as TryMove: player, then enemy, then item; null when the collider belongs
        /// to none.
        /// </summary>
        static Transform SubjectTransform(Collider other)
        {
            var player = other.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>();
            if (player != null) return player.transform;
            var enemy = other.GetComponentInParent<EnemyAI>();
            if (enemy != null) return enemy.transform;
            var item = other.GetComponentInParent<GrabbableObject>();
            return item != null ? item.transform : null;
        }

        /// <summary>
        /// 0 stands for no subject; OnTriggerExit skips the removal in that case.
        /// </summary>
        static int SubjectId(Collider other)
        {
            var t = SubjectTransform(other);
            return t != null ? t.GetInstanceID() : 0;
        }

        // a light inside the doorway: an HDRP rectangle light when available, otherwise a
        // soft point light
        void CreateGlowLight()
        {
            var glowObject = new GameObject("RiftGlow");
            glowObject.transform.SetParent(transform, false);
            glowObject.transform.localPosition = new Vector3(0f, 0f, 0.1f);
            _glow = glowObject.AddComponent<Light>();
            _glow.color = new Color(1f, 0.45f, 0.1f);
            _glow.shadows = LightShadows.None;
            _glow.range = GlowRange;
            _glow.type = LightType.Point;
            _glow.intensity = FallbackIntensity;
            var dataType = System.Type.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalLightData, Unity.RenderPipelines.HighDefinition.Runtime");
            if (dataType == null) return;
            _glowData = glowObject.GetComponent(dataType);
            if (_glowData == null) _glowData = glowObject.AddComponent(dataType);
            // Kept out of volumetric fog; failures there only log and do not stop the area-light
            // setup.
            SetMember(_glowData, "affectsVolumetric", false);
            SetMember(_glowData, "volumetricDimmer", 0f);
            try
            {
                var shapeType = dataType.Assembly.GetType("UnityEngine.Rendering.HighDefinition.HDLightTypeAndShape");
                var unitType = dataType.Assembly.GetType("UnityEngine.Rendering.HighDefinition.LightUnit");
                var setShape = dataType.GetMethod("SetLightTypeAndShape", new[] { shapeType });
                var setSize = dataType.GetMethod("SetAreaLightSize", new[] { typeof(Vector2) });
                _setIntensity = dataType.GetMethod("SetIntensity", new[] { typeof(float), unitType });
                if (setShape == null || setSize == null || _setIntensity == null)
                    throw new System.MissingMethodException("HDRP area light methods not found");
                setShape.Invoke(_glowData, new object[] { System.Enum.Parse(shapeType, "RectangleArea") });
                // The rectangle matches the screen's size times the door scale.
                var size = new Vector2(PortalVisuals.ScreenWidth, PortalVisuals.ScreenHeight) * PortalVisuals.DoorScale;
                setSize.Invoke(_glowData, new object[] { size });
                _lumenUnit = System.Enum.Parse(unitType, "Lumen");
                _setIntensity.Invoke(_glowData, new object[] { GlowLumens, _lumenUnit });
                _glow.range = GlowRange;
                _glowIsArea = true;
                if (!_loggedGlow)
                {
                    _loggedGlow = true;
                    Plugin.Log.LogInfo("Rift glow: using a rectangle light " + size.ToString());
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Rift glow: rectangle light unavailable, using a soft point light instead (" + e.Message + ")");
                _glowIsArea = false;
                _glow.type = LightType.Point;
                _glow.transform.localPosition = new Vector3(0f, 0f, 0.9f);
            }
        }

        // the one place the rift's brightness meets the light
        void SetGlowLevel(float level, Color color)
        {
            if (_glow == null) return;
            _glow.color = color;
            if (_glowIsArea && _setIntensity != null && _glowData != null)
            {
                try { _setIntensity.Invoke(_glowData, new object[] { GlowLumens * level, _lumenUnit }); }
                catch { _glowIsArea = false; _glow.intensity = FallbackIntensity * level; }
            }
            else _glow.intensity = FallbackIntensity * level;
        }

        /// <summary>
        /// Tries a writable property first, then a field, public or not; if neither exists it logs
        /// once across all portals, while each exception logs every time.
        /// </summary>
        static void SetMember(Component target, string member, object value)
        {
            try
            {
                const System.Reflection.BindingFlags all =
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance;
                var p = target.GetType().GetProperty(member, all);
                if (p != null && p.CanWrite) { p.SetValue(target, value); return; }
                var f = target.GetType().GetField(member, all);
                if (f != null) { f.SetValue(target, value); return; }
                if (!_loggedMissingMember)
                {
                    _loggedMissingMember = true;
                    Plugin.Log.LogWarning("Rift light: HDRP has no setting named " + member);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Rift light setting " + member + " failed: " + e.Message); }
        }

        void ConfigureSparks(ParticleSystem sparks)
        {
            var main = sparks.main;
            main.playOnAwake = true;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.07f);
            main.startColor = new Color(1f, 0.48f, 0.1f, 0.9f);
            main.maxParticles = 400;
            // Local simulation keeps live sparks attached to the doorway as it scales and moves.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            var emission = sparks.emission;
            emission.rateOverTime = SparkBaseRate;
            // sparks are born along the rim of the gate
            var shape = sparks.shape;
            shape.shapeType = ParticleSystemShapeType.BoxEdge;
            // A zero z scale on BoxEdge flattens the emitter to the rectangle outline of the gate.
            shape.scale = new Vector3(1.3416f, 2.9952f, 0f);
            // local-space drift: a slight rise, a short forward pop and a radial spread
            var velocity = sparks.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.y = new ParticleSystem.MinMaxCurve(0.05f, 0.05f);
            velocity.z = new ParticleSystem.MinMaxCurve(0.15f, 0.35f);
            velocity.radial = new ParticleSystem.MinMaxCurve(0.35f, 0.75f);
            var size = sparks.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 1f, 1f, 0f));
            var rendererComponent = sparks.GetComponent<ParticleSystemRenderer>();
            _sparkMat = PortalVisuals.Glow(new Color(1f, 0.45f, 0.08f), 1f);
            rendererComponent.material = _sparkMat;
        }

        // the view camera takes its lighting and fog from the other end's surroundings
        void AnchorVolumes()
        {
            if (_volumesAnchored) return;
            _volumesAnchored = true;
            var cameraData = _view.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
            if (cameraData == null) return;
            var anchor = new GameObject("RiftVolumeAnchor");
            anchor.transform.SetParent(Other.transform, false);
            anchor.transform.localPosition = new Vector3(0f, 0f, 0.6f);
            cameraData.volumeAnchorOverride = anchor.transform;
            Plugin.Log.LogInfo(name + " view takes lighting and fog from " + anchor.transform.position.ToString());
        }

        // layers the view camera leaves out: the player's HUD and overlays
        static int HudLayers()
        {
            int mask = 0;
            foreach (var layerName in new[] { "UI", "HelmetVisor", "ScanNode", "MapRadar" })
            {
                int layer = LayerMask.NameToLayer(layerName);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }

        // the view camera renders the far side's fog and atmosphere even where the player's own
        // camera leaves them out, so the volumes anchored in AnchorVolumes show through
        static void EnableAtmosphere(Camera view, Camera source)
        {
            var data = view.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
            if (data == null) return;
            data.customRenderingSettings = true;
            SetFrame(ref data.renderingPathCustomFrameSettings, ref data.renderingPathCustomFrameSettingsOverrideMask,
                UnityEngine.Rendering.HighDefinition.FrameSettingsField.AtmosphericScattering, true);
            SetFrame(ref data.renderingPathCustomFrameSettings, ref data.renderingPathCustomFrameSettingsOverrideMask,
                UnityEngine.Rendering.HighDefinition.FrameSettingsField.Volumetrics, true);
            SetFrame(ref data.renderingPathCustomFrameSettings, ref data.renderingPathCustomFrameSettingsOverrideMask,
                UnityEngine.Rendering.HighDefinition.FrameSettingsField.ReprojectionForVolumetrics, true);
            if (_loggedAtmosphere) return;
            _loggedAtmosphere = true;
            Plugin.Log.LogInfo("Rift camera renders fog and atmosphere (source camera " + (source != null ? source.name : "none") + ")");
        }

        static void SetFrame(ref UnityEngine.Rendering.HighDefinition.FrameSettings settings,
            ref UnityEngine.Rendering.HighDefinition.FrameSettingsOverrideMask overrides,
            UnityEngine.Rendering.HighDefinition.FrameSettingsField field, bool enabled)
        {
            // The value alone is not used until the override mask also marks the field.
            settings.SetEnabled(field, enabled);
            overrides.mask[(uint)field] = true;
        }

        /// <summary>
        /// Adds HDRP camera data to the view when it is missing and copies the source camera's data
        /// onto it by reflection; it does nothing without the HDRP type or source data.
        /// </summary>
        static void EnsureHdrCamera(Camera camera, Camera source)
        {
            var dataType = System.Type.GetType("UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData, Unity.RenderPipelines.HighDefinition.Runtime");
            if (dataType == null) return;
            var data = camera.GetComponent(dataType);
            if (data == null) data = camera.gameObject.AddComponent(dataType);
            var sourceData = source != null ? source.GetComponent(dataType) : null;
            if (sourceData == null || data == null) return;
            try
            {
                var copyTo = dataType.GetMethod("CopyTo", new[] { dataType });
                if (copyTo != null) copyTo.Invoke(sourceData, new object[] { data });
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Rift camera settings copy failed: " + e.Message); }
        }

        // outdoor weather effects follow the viewer; shift them to the other end while this
        // view looks out there
        public void CarryWeather()
        {
            if (_view == null || Other == null || Other.FacilityInside) return;
            var timeOfDay = TimeOfDay.Instance;
            var player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            var source = player != null ? player.gameplayCamera : null;
            if (timeOfDay == null || timeOfDay.effects == null || source == null) return;
            // Puts back the last shift first, so repeated calls do not stack offsets.
            RestoreWeather();
            var shift = Other.transform.TransformPoint(new Vector3(0f, 0f, 0.6f)) - source.transform.position;
            for (int i = 0; i < timeOfDay.effects.Length; i++)
            {
                var effect = timeOfDay.effects[i];
                if (effect != null && effect.effectEnabled && effect.effectObject != null && effect.effectObject.activeInHierarchy)
                    MoveWeather(effect.effectObject.transform, shift);
            }
            var fog = timeOfDay.foggyWeather;
            // Fog already under a moved effect travelled with its parent, and moving it again
            // would double the shift.
            if (fog != null && fog.isActiveAndEnabled && !UnderMovedWeather(fog.transform))
                MoveWeather(fog.transform, shift);
            if (!_loggedWeather)
            {
                _loggedWeather = true;
                var names = new List<string>();
                for (int i = 0; i < _movedWeather.Count; i++) names.Add(_movedWeather[i].name);
                string fogInfo = fog == null ? "none"
                    : $"{fog.name} active {fog.isActiveAndEnabled}, at {fog.transform.position}, size {fog.parameters.size}, parent {(fog.transform.parent != null ? fog.transform.parent.name : "-")}";
                Plugin.Log.LogInfo($"{name} view carries weather [{string.Join(", ", names)}] (level weather {timeOfDay.currentLevelWeather}, fog weather {fogInfo}, player at {player.transform.position})");
            }
        }

        void MoveWeather(Transform moved, Vector3 shift)
        {
            // The home position is recorded before the shift so RestoreWeather can undo it
            // exactly.
            _movedWeather.Add(moved);
            _weatherHome.Add(moved.position);
            moved.position += shift;
        }

        bool UnderMovedWeather(Transform child)
        {
            for (int i = 0; i < _movedWeather.Count; i++)
                if (_movedWeather[i] != null && child.IsChildOf(_movedWeather[i])) return true;
            return false;
        }

        /// <summary>
        /// Restores in list order, skips destroyed entries and empties both lists; OnDestroy also
        /// calls it so no shift outlives the portal.
        /// </summary>
        public void RestoreWeather()
        {
            for (int i = 0; i < _movedWeather.Count; i++)
                if (_movedWeather[i] != null) _movedWeather[i].position = _weatherHome[i];
            _movedWeather.Clear();
            _weatherHome.Clear();
        }

        void OnDestroy()
        {
            RestoreWeather();
            if (_view != null)
            {
                // The camera leaves Views before it is destroyed, so the map never holds a
                // destroyed key from this portal.
                Views.Remove(_view);
                Destroy(_view.gameObject);
            }
            // The texture's GPU memory is released before the asset is destroyed; the materials
            // cloned in Build belong to this portal and go with it.
            if (_viewTex != null) { _viewTex.Release(); Destroy(_viewTex); }
            foreach (var m in _orangeMats) Destroy(m);
            foreach (var m in _cyanMats) Destroy(m);
            if (_screenMat != null) Destroy(_screenMat);
            if (_sparkMat != null) Destroy(_sparkMat);
        }

        /// <summary>
        /// Time.time at which the current hum drop ends; a new drop can start only after it.
        /// </summary>
        float _dropUntil;
    }
}
