using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PortalGauntlet;

// Sound moves like bodies do. Every sound an open rift end is in range of is copied to an invisible
// proxy source at its mirrored place on the far side, muffled, and heard from there.
//
// One shots - footsteps, doors, furniture, item use - are caught at the AudioSource they are
// played on, which is where the game puts all of them, and get a short-lived proxy of their own.
// Sources that keep playing are copied while they play, voices are re-anchored outright, and the
// watchers' noises are relayed in RiftNoisePatch because those are thrown together in code.
[DefaultExecutionOrder(10000)]
public class RiftAudio : MonoBehaviour
{
    /// <summary>
    /// New sources are looked for at most this often, because listing every AudioSource is costly.
    /// A loop may start up to 0.3 s late on the far side.
    /// </summary>
    private const float ScanInterval = 0.3f;

    // A rift does not carry a source heard from farther than this.
    private const float MaxRange = 45f;

    /// <summary>
    /// No more than this many sources are copied at once. A scan stops adding when the cap is
    /// reached.
    /// </summary>
    private const int MaxLoops = 24;

    // The rift is a room in its own right, so sound relayed through one is muffled.
    private const float RiftMuffle = 7000f;

    private static RiftAudio _instance;

    // What a proxy may not be: another proxy, or something the rift is standing in front of.
    // Without this a loop playing through a rift would be copied again by every mouth it spoke
    // from.
    private static readonly HashSet<AudioSource> Proxies = new HashSet<AudioSource>();

    /// <summary>
    /// One copied source, the proxy playing it on the far side, and the rift end it was routed
    /// through.
    /// </summary>
    private class Copy
    {
        public AudioSource Source;
        public AudioSource Proxy;
        public RiftPortal Via;
    }

    private readonly Dictionary<AudioSource, Copy> _loops = new Dictionary<AudioSource, Copy>();
    /// <summary>
    /// Scratch list reused every frame, so entries can be removed after the dictionary is
    /// enumerated.
    /// </summary>
    private readonly List<AudioSource> _drop = new List<AudioSource>();
    private readonly Dictionary<AudioSource, Vector3> _movedVoices = new Dictionary<AudioSource, Vector3>();

    private float _nextScan;

    private static AudioListener _listener;

    /// <summary>
    /// Creates the single relay object once, and it survives scene loads.
    /// </summary>
    public static void Ensure()
    {
        if (_instance != null) return;
        var go = new GameObject("PortalGauntletRiftAudio");
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<RiftAudio>();
    }

    // The listener is looked up only when the cached one is gone or inactive.
    private static Transform Listener()
    {
        if (_listener == null || !_listener.isActiveAndEnabled)
        {
            _listener = StartOfRound.Instance != null ? StartOfRound.Instance.audioListener : null;
            if (_listener == null || !_listener.isActiveAndEnabled)
                _listener = FindObjectOfType<AudioListener>();
        }
        return _listener != null ? _listener.transform : null;
    }

    // True when a rift would carry a sound coming from `source` to the local player. Shared by the
    // watchers' noises and the sources here, so one rule decides what travels at all.
    public static bool TryRelay(Vector3 source, float range, out Vector3 heardAt, out RiftPortal via)
    {
        heardAt = Vector3.zero;
        via = null;
        var listenerT = Listener();
        // With no listener or no open link, nothing is relayed.
        if (listenerT == null || RiftLink.Links.Count == 0) return false;
        // However far the source's own maxDistance reaches, a rift never carries it past MaxRange.
        range = Mathf.Min(range, MaxRange);

        // The nearest rift end the sound can really be heard from, measured on the far side, and
        // only if it is nearer than the sound itself.
        var best = Vector3.Distance(listenerT.position, source) - 1f;
        for (var i = 0; i < RiftLink.Links.Count; i++)
        {
            var link = RiftLink.Links[i];
            if (link == null) continue;
            Consider(link.Wall, source, range, listenerT.position, ref best, ref heardAt, ref via);
            Consider(link.ShipSide, source, range, listenerT.position, ref best, ref heardAt, ref via);
        }
        return via != null;
    }

    private static void Consider(RiftPortal portal, Vector3 source, float range, Vector3 listener,
        ref float best, ref Vector3 heardAt, ref RiftPortal via)
    {
        // An end with no partner, or one already closing, carries nothing.
        if (portal == null || portal.Other == null || portal.IsClosing) return;
        var local = portal.transform.InverseTransformPoint(source);
        // The source must be in front of this end, at most 0.3 m behind its plane, and within
        // range of it.
        if (local.z < -0.3f || local.magnitude > range) return;
        // The listener must likewise be in front of the far end.
        if (portal.Other.transform.InverseTransformPoint(listener).z < -0.3f) return;
        var there = portal.Mirror(source);
        var d = Vector3.Distance(listener, there);
        // Each end is tested against the best so far, so the nearest mirrored place wins across
        // all links.
        if (d < best && d < range) { best = d; heardAt = there; via = portal; }
    }

    private static bool Relayable(AudioSource source)
    {
        // A source that is mostly 2D (spatialBlend under 0.5) has no place to mirror. Proxies are
        // never copied again.
        if (source == null || Proxies.Contains(source) || source.spatialBlend < 0.5f) return false;
        if (source.gameObject.name == "PortalSound") return false;
        if (source.GetComponentInParent<RiftPortal>() != null) return false;
        // Voices are moved by RelayVoices rather than copied.
        if (IsVoice(source)) return false;
        return true;
    }

    private static bool IsVoice(AudioSource source)
    {
        var sor = StartOfRound.Instance;
        if (sor == null || sor.allPlayerScripts == null) return false;
        for (var i = 0; i < sor.allPlayerScripts.Length; i++)
            if (sor.allPlayerScripts[i] != null && sor.allPlayerScripts[i].currentVoiceChatAudioSource == source) return true;
        return false;
    }

    private static AudioSource MakeProxy(AudioSource from, Vector3 at, string name)
    {
        var go = new GameObject(name) { transform = { position = at } };
        var proxy = go.AddComponent<AudioSource>();
        proxy.playOnAwake = false;
        proxy.outputAudioMixerGroup = from.outputAudioMixerGroup;
        proxy.spatialBlend = from.spatialBlend;
        proxy.rolloffMode = from.rolloffMode;
        proxy.minDistance = from.minDistance;
        proxy.maxDistance = from.maxDistance;
        if (from.rolloffMode == AudioRolloffMode.Custom)
            proxy.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                from.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        proxy.spread = from.spread;
        proxy.priority = from.priority;
        // Loop proxies are teleported whenever their route shifts, and Doppler would turn those
        // jumps into pitch swoops.
        proxy.dopplerLevel = 0f;
        proxy.reverbZoneMix = from.reverbZoneMix;
        proxy.pitch = from.pitch;
        proxy.volume = from.volume;
        proxy.mute = from.mute;
        go.AddComponent<AudioLowPassFilter>().cutoffFrequency = RiftMuffle;
        // Registering the proxy makes Relayable refuse it, so it is never copied in turn.
        Proxies.Add(proxy);
        return proxy;
    }

    // Plays one shot on the far-side proxy. `volumeScale` is the scale the game asked for; the
    // proxy keeps its original volume and rolloff, so the grade survives and nothing is doubled.
    public static void OneShot(AudioSource source, AudioClip clip, float volumeScale)
    {
        if (clip == null || RiftLink.Links.Count == 0 || !Relayable(source)) return;
        Vector3 heardAt;
        RiftPortal via;
        if (!TryRelay(source.transform.position, source.maxDistance, out heardAt, out via)) return;

        var proxy = MakeProxy(source, heardAt, "RiftEcho");
        proxy.PlayOneShot(clip, volumeScale);

        // One shots can be very long (switches, voice lines), so these cannot wait for a pool.
        Proxies.Remove(proxy);
        // It lives as long as the clip takes at its pitch, plus 0.2 s. A 2 s clip at pitch 0.5
        // lasts 4.2 s, and the 0.05 floor keeps a zero pitch from dividing by zero.
        Object.Destroy(proxy.gameObject,
            clip.length / Mathf.Max(0.05f, Mathf.Abs(proxy.pitch)) + 0.2f);
        LogSound(source, clip);
    }

    // The first sound the rift carries per session is named with its source, once.
    private static bool _loggedSound;

    private static void LogSound(AudioSource source, AudioClip clip)
    {
        if (_loggedSound) return;
        _loggedSound = true;
        Plugin.Log.LogInfo("Rift carries sound " + clip.name + " from " + source.gameObject.name);
    }

    private void LateUpdate()
    {
        if (RiftLink.Links.Count == 0)
        {
            // When no rift is open, every copy goes and moved voices return to their heads.
            if (_loops.Count > 0) ClearLoops();
            RestoreVoices();
            return;
        }

        if (Time.time >= _nextScan)
        {
            _nextScan = Time.time + ScanInterval;
            ScanLoops();
        }
        // Copies and voices follow every frame; only the search for new sources is throttled.
        UpdateLoops();
        RelayVoices();
    }

    private void ScanLoops()
    {
        var all = FindObjectsOfType<AudioSource>();
        // Sources already copied are skipped.
        for (var i = 0; i < all.Length && _loops.Count < MaxLoops; i++)
        {
            var src = all[i];
            if (!src.isPlaying || src.clip == null || _loops.ContainsKey(src)) continue;
            if (!Relayable(src)) continue;
            Vector3 heardAt;
            RiftPortal via;
            if (!TryRelay(src.transform.position, src.maxDistance, out heardAt, out via)) continue;
            var proxy = MakeProxy(src, heardAt, "RiftEchoLoop");
            proxy.clip = src.clip;
            proxy.loop = src.loop;
            // Playback starts at the source's playhead, kept 0.01 s short of the clip's end so the
            // seek stays inside the clip.
            proxy.time = Mathf.Min(src.time, src.clip.length - 0.01f);
            proxy.Play();
            _loops[src] = new Copy { Source = src, Proxy = proxy, Via = via };
            LogSound(src, src.clip);
        }
    }

    private void UpdateLoops()
    {
        _drop.Clear();
        // Drops are collected and done after the loop, since removing from a dictionary while
        // enumerating it throws.
        foreach (var kv in _loops)
        {
            var info = kv.Value;
            var src = info.Source;
            Vector3 heardAt;
            RiftPortal via;
            // A copy is dropped when either side is gone, the source has stopped, or its nearest
            // route now runs through another end. A later scan may copy it again on the new route.
            if (info.Proxy == null || src == null || !src.isActiveAndEnabled || !src.isPlaying
                || src.clip == null || info.Via == null || info.Via.IsClosing
                || info.Via.Other == null
                || !TryRelay(src.transform.position, src.maxDistance, out heardAt, out via)
                || via != info.Via)
            {
                _drop.Add(kv.Key);
                continue;
            }

            var proxy = info.Proxy;
            proxy.transform.position = heardAt;
            proxy.volume = src.volume;
            proxy.pitch = src.pitch;
            proxy.mute = src.mute;
            proxy.loop = src.loop;
            // A changed clip or a stopped proxy restarts from the source's playhead.
            if (proxy.clip != src.clip || !proxy.isPlaying)
            {
                proxy.clip = src.clip;
                proxy.time = Mathf.Min(src.time, src.clip.length - 0.01f);
                proxy.Play();
            }
            else if (Mathf.Abs(proxy.time - src.time) > 0.2f)
            {
                // Drift over 0.2 s is pulled back. Smaller drift is left alone, so the proxy is
                // not re-seeked every frame.
                proxy.time = Mathf.Min(src.time, src.clip.length - 0.01f);
            }
        }

        for (var i = 0; i < _drop.Count; i++) DropLoop(_drop[i]);
    }

    private void DropLoop(AudioSource key)
    {
        Copy info;
        if (!_loops.TryGetValue(key, out info)) return;
        if (info.Proxy != null)
        {
            Proxies.Remove(info.Proxy);
            Destroy(info.Proxy.gameObject);
        }
        _loops.Remove(key);
    }

    private void ClearLoops()
    {
        _drop.Clear();
        // The keys are copied first because DropLoop removes from _loops.
        _drop.AddRange(_loops.Keys);
        for (var i = 0; i < _drop.Count; i++) DropLoop(_drop[i]);
    }

    // Voice chat is not a one shot and not a noise the game throws: it is one source per player,
    // placed on their head. So while a rift carries it, that source is moved to where the rift
    // lets it be heard, and put back on the player's head once it no longer does.
    private void RelayVoices()
    {
        var sor = StartOfRound.Instance;
        var local = sor != null ? sor.localPlayerController : null;
        if (sor == null || sor.allPlayerScripts == null || local == null) return;

        for (var i = 0; i < sor.allPlayerScripts.Length; i++)
        {
            var p = sor.allPlayerScripts[i];
            var voice = p != null ? p.currentVoiceChatAudioSource : null;
            if (voice == null) continue;

            // Only other living, controlled players with a camera are carried; the local player's
            // voice stays put.
            var theirs = p != local && p.isPlayerControlled && !p.isPlayerDead && p.gameplayCamera != null;
            // The head is taken from the camera, because the voice source itself may already sit
            // at a mirrored place.
            var ownPos = p.gameplayCamera != null ? p.gameplayCamera.transform.position : voice.transform.position;
            Vector3 heardAt;
            RiftPortal via;
            if (theirs && TryRelay(ownPos, voice.maxDistance, out heardAt, out via))
            {
                // Only the first position is recorded. The entry marks the voice as moved until it
                // is put back.
                if (!_movedVoices.ContainsKey(voice)) _movedVoices[voice] = ownPos;
                voice.transform.position = heardAt;
                if (!_loggedVoice)
                {
                    _loggedVoice = true;
                    Plugin.Log.LogInfo("Rift carries " + p.playerUsername + "'s voice");
                }
            }
            else if (_movedVoices.ContainsKey(voice))
            {
                // The voice goes back to the head once no rift carries it, or once the player dies
                // or stops being controlled.
                voice.transform.position = ownPos;
                _movedVoices.Remove(voice);
            }
        }
    }

    private static bool _loggedVoice;

    private void RestoreVoices()
    {
        if (_movedVoices.Count == 0) return;
        var sor = StartOfRound.Instance;
        if (sor != null && sor.allPlayerScripts != null)
        {
            for (var i = 0; i < sor.allPlayerScripts.Length; i++)
            {
                var p = sor.allPlayerScripts[i];
                var voice = p != null ? p.currentVoiceChatAudioSource : null;
                // A voice whose player has no camera is only forgotten, not moved.
                if (voice != null && _movedVoices.ContainsKey(voice) && p.gameplayCamera != null)
                    voice.transform.position = p.gameplayCamera.transform.position;
            }
        }
        _movedVoices.Clear();
    }
}
