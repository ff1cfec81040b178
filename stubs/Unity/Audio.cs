// Stand-in for UnityEngine's audio (AudioSource, AudioClip, AudioListener, AudioLowPassFilter, AnimationCurve):
// sources keep time with the frames, no sound is made; written for this mod's stand-in host, not Unity's code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum AudioRolloffMode { Linear = 1, Custom }
    public enum AudioSourceCurveType { CustomRolloff }

    public class AudioClip : Object
    {
        float[] _data = new float[0];
        public int samples, channels, frequency;
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        /// <summary>
        /// The stream argument is ignored, and every clip gets a zeroed buffer of lengthSamples
        /// times channels floats.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(data, 0, _data, offsetSamples * channels, Mathf.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

    }

    public class AudioSource : Behaviour
    {
        readonly List<(AudioClip clip, float until)> _oneShots = new List<(AudioClip, float)>();
        bool _playing;
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, time, spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f, spread, reverbZoneMix = 1f;
        public int priority = 128;
        public bool loop, mute, playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        AnimationCurve _rolloff = new AnimationCurve();

        public bool isPlaying => _playing && clip != null;
        // What the source is sounding now: its clip while it plays and the one-shots not yet finished.
        public IEnumerable<AudioClip> Sounding => (isPlaying ? new[] { clip } : new AudioClip[0]).Concat(_oneShots.Select(s => s.clip));

        public void Play()
        {
            _playing = true;
            if (clip != null && time >= clip.length) time = 0f;
        }

        public void Stop() { _playing = false; time = 0f; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        /// <summary>
        /// volumeScale is ignored here, whereas Unity scales the one-shot's loudness by it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null) _oneShots.Add((clip, Time.time + clip.length / Mathf.Max(0.05f, Mathf.Abs(pitch))));
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _rolloff = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => _rolloff;

        void Awake()
        {
            if (playOnAwake && clip != null) Play();
        }

        void Update()
        {
            _oneShots.RemoveAll(s => s.until <= Time.time);
            if (!isPlaying) return;
            time += Time.deltaTime * Mathf.Abs(pitch);
            if (time < clip.length) return;
            if (loop) time %= Mathf.Max(clip.length, 1e-3f);
            else Stop();
        }
    }

    public class AudioListener : Behaviour { }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
