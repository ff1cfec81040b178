/*
 * Synthesizes all of the mod's sound effects in code and plays them as positional one-shots. Each
 * clip is built on its first access and cached in a static field. Every builder fills a mono float
 * buffer sample by sample at Rate, then Finish scales it to a target peak, fades out the
 * transients and wraps it in an AudioClip. The open and close cues share the Chord partial table
 * but keep their own phase arrays, while the hum and strain are plain sums meant to loop. PlayAt
 * spawns a temporary object with a 3D source and destroys it once the clip has finished.
 */
using UnityEngine;

namespace PortalGauntlet;

// Procedurally generated sounds.
public static class PortalAudio
{
    /// <summary>
    /// Rate serves as both the clip's sample rate and the per-sample time step, so changing it
    /// rescales buffer lengths, phase steps and filter coefficients together.
    /// </summary>
    private const int Rate = 44100;
    private const float Tau = Mathf.PI * 2f;

    /// <summary>
    /// Because Unity objects test false once destroyed, a destroyed cached clip counts as missing
    /// and the next property read rebuilds it.
    /// </summary>
    private static AudioClip _open, _hum, _close, _strain, _fizzle, _recharge;

    // Sine partials for the open and close transients; the last two entries
    // are slightly detuned doublers.
    private static readonly float[] ChordFreq = { 55f, 110f, 165f, 220f, 58f, 113.5f };
    /// <summary>
    /// ChordAmp runs parallel to ChordFreq and must keep the same length; Chord scales entries 4
    /// and 5 by its detune argument.
    /// </summary>
    private static readonly float[] ChordAmp = { 0.5f, 0.32f, 0.15f, 0.09f, 0.42f, 0.27f };

    /// <summary>
    /// The first read builds and stores the clip, and every later read returns the stored one.
    /// </summary>
    public static AudioClip Open => _open ? _open : (_open = BuildOpen());
    public static AudioClip Hum => _hum ? _hum : (_hum = BuildHum());
    public static AudioClip Close => _close ? _close : (_close = BuildClose());
    public static AudioClip Strain => _strain ? _strain : (_strain = BuildStrain());
    public static AudioClip Fizzle => _fizzle ? _fizzle : (_fizzle = BuildFizzle());
    public static AudioClip Recharge => _recharge ? _recharge : (_recharge = BuildRecharge());

    /// <summary>
    /// spatialBlend 1 makes the source fully 3D. Linear rolloff runs from full volume at 1.5 m to
    /// silence at maxDistance, and Doppler is off so moving listeners hear no pitch shift. The
    /// caller owns the host.
    /// </summary>
    public static AudioSource MakeSource(GameObject host, float maxDistance)
    {
        var source = host.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1.5f;
        source.maxDistance = maxDistance;
        return source;
    }

    // One-shot cue at a world position, played from a throwaway object.
    public static void PlayAt(AudioClip clip, Vector3 position, float volume, float maxDistance = 22f)
    {
        // A null clip returns before any object is created.
        if (clip == null)
            return;
        var host = new GameObject("PortalSound") { transform = { position = position } };
        var source = MakeSource(host, maxDistance);
        source.clip = clip;
        source.volume = volume;
        source.Play();
        // The host outlives the clip by 0.2 s; the 0.42 s fizzle clip keeps its host alive for
        // about 0.62 s.
        Object.Destroy(host, clip.length + 0.2f);
    }

    // An upward sweep of the summed partials with fading tremolo, low-passed,
    // plus a low falling ping once the sweep settles.
    private static AudioClip BuildOpen()
    {
        const float duration = 1.45f;
        var data = new float[Mathf.CeilToInt(duration * Rate)];
        var phase = new float[ChordFreq.Length];
        float vibPhase = 0f, lp = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            float t = i / (float)Rate;
            // s runs from 0 to 1 over the first 0.4 s. The pitch uses the ease-out 1-(1-s)², so at
            // t = 0.2 s (s = 0.5) the pitch factor is 0.5 + 0.5×0.75 = 0.875.
            float s = Mathf.Clamp01(t / 0.4f);
            float pitch = Mathf.Lerp(0.5f, 1f, 1f - (1f - s) * (1f - s));
            // The tremolo depth stays full until 0.4 s and then decays; at 0.65 s it is e^-1 ≈
            // 0.37.
            float vibStrength = t < 0.4f ? 1f : Mathf.Exp(-(t - 0.4f) * 4f);
            // tanh soft-clips the summed partials into (-1, 1) before the tremolo and envelope
            // apply.
            float tone = (float)System.Math.Tanh(Chord(phase, pitch, vibStrength * 0.7f) * 1.2f);

            vibPhase += Tau * Mathf.Lerp(2f, 7f, s) / Rate;
            float tremolo = 1f - 0.6f * vibStrength * (0.5f + 0.5f * Mathf.Sin(vibPhase));
            float level = Mathf.SmoothStep(0.2f, 1f, s) * (t < 0.9f ? 1f : Mathf.Exp(-(t - 0.9f) * 5f));

            float dt = t - 0.4f;
            // The ping starts at 0.4 s with a 30 ms attack. Its frequency term begins at 36 + 18 =
            // 54 and falls toward 36.
            float ping = dt >= 0f
                ? Mathf.Sin(Tau * (36f + 18f * Mathf.Exp(-dt * 9f)) * dt) * Mathf.Clamp01(dt / 0.03f) * Mathf.Exp(-dt * 3.5f) * 0.7f
                : 0f;

            lp = LowPass(lp, tone * tremolo * level, 1400f);
            // The 60 ms fade-in covers the whole sample. The ping is added after the low-pass, so
            // it is not filtered.
            data[i] = (lp + ping) * Mathf.Clamp01(t / 0.06f);
        }
        return Finish("RiftOpen", data, 0.92f);
    }

    // A steady loop of fixed sine partials around 345.57.
    private static AudioClip BuildHum()
    {
        const float duration = 4f;
        // The loops use RoundToInt where the transients use CeilToInt; 4 s comes out at exactly
        // 176,400 samples.
        var data = new float[Mathf.RoundToInt(duration * Rate)];
        for (int i = 0; i < data.Length; i++)
        {
            float t = i / (float)Rate;
            float tone =
                Mathf.Sin(345.5752f * t) * 0.55f +
                Mathf.Sin(691.1504f * t) * 0.32f +
                Mathf.Sin(1036.7256f * t) * 0.14f +
                Mathf.Sin(1382.3008f * t) * 0.09f +
                Mathf.Sin(1391.7256f * t) * 0.09f +
                Mathf.Sin(2766.1724f * t) * 0.035f;
            data[i] = tone;
        }
        return Finish("RiftHum", data, 0.8f);
    }

    // Detuned partial pairs driven through tanh, as if the rift is fighting to
    // hold, with a thin high crackle on top.
    private static AudioClip BuildStrain()
    {
        const float duration = 4f;
        var data = new float[Mathf.RoundToInt(duration * Rate)];
        for (int i = 0; i < data.Length; i++)
        {
            float t = i / (float)Rate;
            float tone =
                Mathf.Sin(345.5752f * t) * 0.45f +
                Mathf.Sin(364.42474f * t) * 0.40f +
                Mathf.Sin(691.1504f * t) * 0.30f +
                Mathf.Sin(713.14154f * t) * 0.26f +
                Mathf.Sin(1038.2964f * t) * 0.14f;
            float crackle = (Mathf.Sin(5529.203f * t) + Mathf.Sin(5554.336f * t)) * 0.05f;
            // The tone is clipped at a gain of 2.2, while the crackle is added afterwards and is
            // not saturated.
            float clean = (float)System.Math.Tanh(tone * 2.2f) * 0.7f;
            data[i] = clean + crackle;
        }
        return Finish("RiftStrain", data, 0.85f);
    }

    // A falling sweep of the same partials with a low ping, damped cleanly.
    private static AudioClip BuildClose()
    {
        const float duration = 1.35f;
        var data = new float[Mathf.CeilToInt(duration * Rate)];
        var phase = new float[ChordFreq.Length];
        float vibPhase = 0f, lp = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            float t = i / (float)Rate;
            // The pitch falls quadratically from 1.15 to 0.4 over 0.32 s; at t = 0.16 s it is 1.15
            // - 0.75×0.25 ≈ 0.96. After that it decays exponentially from 0.4.
            float pitch = t < 0.32f
                ? Mathf.Lerp(1.15f, 0.4f, (t / 0.32f) * (t / 0.32f))
                : 0.4f * Mathf.Exp(-(t - 0.32f) * 0.9f);
            float tone = (float)System.Math.Tanh(Chord(phase, pitch, 1f) * 1.4f);

            // The tremolo rate rises from 9 to 14 Hz during the drop, then eases down to 3 Hz over
            // the next 0.6 s.
            vibPhase += Tau * (t < 0.32f ? Mathf.Lerp(9f, 14f, t / 0.32f) : Mathf.Lerp(14f, 3f, Mathf.Clamp01((t - 0.32f) / 0.6f))) / Rate;
            float tremolo = 1f - 0.6f * (0.5f + 0.5f * Mathf.Sin(vibPhase));

            // The envelope climbs from 0.8 to 1, then steps down to 0.75 at 0.32 s and decays
            // exponentially from there.
            float env = t < 0.32f ? Mathf.Lerp(0.8f, 1f, t / 0.32f) : Mathf.Exp(-(t - 0.32f) * 2.8f) * 0.75f;

            float dt = t - 0.32f;
            float ping = dt >= 0f
                ? Mathf.Sin(Tau * (32f + 22f * Mathf.Exp(-dt * 10f)) * dt) * Mathf.Clamp01(dt / 0.025f) * Mathf.Exp(-dt * 3.8f) * 0.8f
                : 0f;

            lp = LowPass(lp, tone * tremolo * env, 1200f);
            data[i] = (lp + ping) * Mathf.Clamp01(t / 0.03f);
        }
        return Finish("RiftClose", data, 0.95f);
    }

    // The partials summed as sines; the last two entries are the detuned
    // doublers, scaled by `detune`.
    private static float Chord(float[] phase, float pitch, float detune)
    {
        float result = 0f;
        for (int i = 0; i < ChordFreq.Length; i++)
        {
            // Accumulating phase per partial, rather than computing it from t, lets the pitch
            // change without jumps. The wrap keeps each phase small so float precision holds, and
            // the caller's array carries the phases across samples.
            phase[i] += Tau * ChordFreq[i] * pitch / Rate;
            if (phase[i] > Tau)
                phase[i] -= Tau;
            // The i >= 4 test hardcodes where the doublers sit, so any new partial must go before
            // them in both arrays.
            result += Mathf.Sin(phase[i]) * (i >= 4 ? ChordAmp[i] * detune : ChordAmp[i]);
        }
        return result;
    }

    // A short failure cue: filtered noise over a falling square tone, gated by
    // a flutter and quickly decaying.
    private static AudioClip BuildFizzle()
    {
        const float duration = 0.42f;
        var data = new float[Mathf.CeilToInt(duration * Rate)];
        // The fixed seed makes the noise identical on every build.
        var random = new System.Random(41);
        float lp = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            float t = i / (float)Rate;
            lp = LowPass(lp, Noise(random), 3000f);
            // Falling square tone.
            float square = Mathf.Sign(Mathf.Sin(Tau * Mathf.Lerp(150f, 70f, t / duration) * t)) * 0.25f;
            // Perlin noise sampled at 60 units per second gates the level between full and a
            // quarter whenever it crosses 0.4.
            float flutter = Mathf.PerlinNoise(t * 60f, 0.5f) > 0.4f ? 1.0f : 0.25f;
            // A 10 ms attack is followed by an e^(-7t) decay, which leaves about 0.05 of the level
            // at the 0.42 s end.
            data[i] = (lp * 1.3f + square) * flutter * Mathf.Exp(-t * 7f) * Mathf.Clamp01(t / 0.010f);
        }
        return Finish("RiftFizzle", data, 0.60f);
    }

    // Recharge sweeps up into a bright sparkle: the gauntlet coming back to life.
    private static AudioClip BuildRecharge()
    {
        const float duration = 1.1f;
        var data = new float[Mathf.CeilToInt(duration * Rate)];
        float phase = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            float t = i / (float)Rate;
            // Smoothstep glides the pitch from 220 to 880 over 0.7 s, after which it holds at 880.
            float pitch = Mathf.Lerp(220f, 880f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.7f)));
            phase += Tau * pitch / Rate;
            float tone = (Mathf.Sin(phase) + 0.3f * Mathf.Sin(phase * 2f))
                * Mathf.Clamp01(t / 0.05f)
                * (t < 0.7f ? 0.5f : 0.5f * Mathf.Exp(-(t - 0.7f) * 12f));
            // Sparkle: a few high clean partials over the sweep.
            float dt = Mathf.Max(0f, t - 0.68f);
            // The sparkle enters 20 ms before the tone starts to decay at 0.7 s.
            float sparkle = t >= 0.68f
                ? (Mathf.Sin(8293.805f * dt) + 0.5f * Mathf.Sin(12440.707f * dt)) * Mathf.Exp(-dt * 7f) * 0.45f
                : 0f;
            data[i] = tone + sparkle;
        }
        return Finish("RiftRecharge", data, 0.70f);
    }

    private static float Noise(System.Random random)
    {
        // Returns a value uniform in [-1, 1).
        return (float)(random.NextDouble() * 2.0 - 1.0);
    }

    private static float LowPass(float previous, float input, float cutoff)
    {
        // This is a one-pole low-pass. At a 1400 Hz cutoff, alpha = 1 - e^(-2π×1400/44100) ≈ 0.18,
        // so each output moves 18% of the way toward its input. Alpha is recomputed on every call.
        float alpha = 1f - Mathf.Exp(-Tau * cutoff / Rate);
        return previous + alpha * (input - previous);
    }

    // Normalize and write a mono clip. Held loops get no fade (they must splice
    // cleanly onto themselves); transients get a short end fade to avoid a click.
    private static AudioClip Finish(string name, float[] data, float level)
    {
        // The 0.0001 floor avoids dividing by zero, and a silent buffer stays silent. After
        // scaling, the loudest sample equals level.
        float peak = 0.0001f;
        for (int i = 0; i < data.Length; i++)
            peak = Mathf.Max(peak, Mathf.Abs(data[i]));
        float gain = level / peak;
        for (int i = 0; i < data.Length; i++)
            data[i] *= gain;
        // The fade is 441 samples (10 ms) for every current transient; only buffers shorter than
        // 1,764 samples get a quarter-length fade.
        int fade = Mathf.Min(data.Length / 4, Rate / 100);
        // Loops are recognised by name alone, so renaming the hum or strain clip would give it an
        // end fade.
        if (name != "RiftHum" && name != "RiftStrain")
        {
            for (int i = 0; i < fade; i++)
                data[data.Length - 1 - i] *= i / (float)fade;
        }
        // The clip is mono and not streamed; SetData at offset 0 fills it from the whole buffer.
        var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}
