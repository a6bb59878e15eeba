/*
 * Synthesizes every sound effect in code. EnsureBuilt fills each clip property once, either by
 * sampling a per-sound formula through BuildTone or by layering overlapping notes through
 * BuildArpeggio, as mono at 22050 Hz. The formulas mix sine partials, linear pitch sweeps, the Env
 * attack and release ramp, exponential decay and Hash noise, and every sample is clamped to [-1,
 * 1]. A sweep multiplies t by its mean frequency so far (Sweep, or a third of the fraction for a
 * squared one), so the pitch heard runs from the first frequency to the second.
 * Play scales a clip by the configured SFX volume, skips near-silent requests, and creates on
 * first use one persistent 2D AudioSource that all clips share. Until EnsureBuilt has run the
 * clips are null, and Play returns without sound.
 */
using System;
using UnityEngine;

namespace GallaTro.Assets
{
    /// <summary>
    /// Tiny synthesized one-shots (clips built once from math) so the GallaTro has its own
    /// audio language with zero asset files. Played through a cheap cached source on a
    /// DontDestroyOnLoad host, gated by the SFX-volume knob.
    /// </summary>
    internal static class ProceduralAudio
    {
        /// <summary>
        /// Used both to generate samples and in AudioClip.Create, so sample index i sits at time i
        /// / 22050 seconds.
        /// </summary>
        private const int SampleRate = 22050;
        private static bool _built;
        /// <summary>
        /// One shared source; PlayOneShot lets overlapping clips mix on it.
        /// </summary>
        private static AudioSource _player;

        public static AudioClip DropBeacon { get; private set; }
        public static AudioClip CrateLand { get; private set; }
        public static AudioClip CrateHit { get; private set; }
        public static AudioClip CrateShatter { get; private set; }
        public static AudioClip RelicPickup { get; private set; }
        public static AudioClip LegendaryPickup { get; private set; }
        public static AudioClip ShrineTick { get; private set; }
        public static AudioClip ShrineComplete { get; private set; }
        public static AudioClip OrbitalCharge { get; private set; }
        public static AudioClip OrbitalBlast { get; private set; }
        public static AudioClip SingularityPulse { get; private set; }
        public static AudioClip ReflectDing { get; private set; }
        public static AudioClip BlinkWarp { get; private set; }
        public static AudioClip ThunderCrack { get; private set; }
        public static AudioClip DroneZap { get; private set; }

        public static void EnsureBuilt()
        {
            if (_built)
            {
                return;
            }
            // Set before building, so a repeat call returns at once.
            _built = true;

            // A rising chime (the "vault opens" tone).
            DropBeacon = BuildTone("SV_Beacon", 0.34f, (t, dur) =>
            {
                // Env ramps in over 10 ms and out over the last 250 ms while the pitch sweeps
                // linearly from 540 to 880 Hz; a partial at twice the frequency adds brightness.
                float env = Env(t, dur, 0.010f, 0.25f);
                float f = Sweep(540f, 880f, t, dur);
                return (Mathf.Sin(2f * Mathf.PI * f * t) * 0.65f +
                        Mathf.Sin(4f * Mathf.PI * f * t) * 0.20f) * env * 0.55f;
            });

            // Low thump + short noise burst.
            CrateLand = BuildTone("SV_Land", 0.26f, (t, dur) =>
            {
                // Exponential decay: at 0.1 s the gain is e^-1.5, about 0.22.
                float env = Mathf.Exp(-t * 15f);
                float f = Sweep(145f, 44f, t, dur);
                // t * SampleRate recovers the sample index, so Hash gives a per-sample value in
                // [0, 1), remapped to [-1, 1) noise that decays about twice as fast as the thump.
                float n = (Hash(t * SampleRate) * 2f - 1f) * Mathf.Exp(-t * 32f) * 0.45f;
                return (Mathf.Sin(2f * Mathf.PI * f * t) * 0.85f + n) * env * 0.85f;
            });

            // Soft tick for every damaging hit.
            CrateHit = BuildTone("SV_Hit", 0.11f, (t, dur) =>
            {
                // Two fixed partials plus a little noise under a fast decay, which is down to
                // about 0.06 at 0.1 s.
                float env = Mathf.Exp(-t * 28f);
                return (Mathf.Sin(2f * Mathf.PI * 520f * t) * 0.5f +
                        Mathf.Sin(2f * Mathf.PI * 980f * t) * 0.35f +
                        (Hash(t * SampleRate) * 2f - 1f) * 0.20f) * env * 0.65f;
            });

            // Break: low drop + noise + glassy ring.
            CrateShatter = BuildTone("SV_Shatter", 0.38f, (t, dur) =>
            {
                // Each layer has its own decay, and the whole sum also fades under the slower
                // outer envelope.
                float env = Mathf.Exp(-t * 9f);
                float drop = Mathf.Sin(2f * Mathf.PI * Sweep(190f, 52f, t, dur) * t) * 0.6f;
                float ring = Mathf.Sin(2f * Mathf.PI * 1180f * t) * Mathf.Exp(-t * 18f) * 0.35f;
                float noise = (Hash(t * SampleRate) * 2f - 1f) * Mathf.Exp(-t * 14f) * 0.5f;
                return (drop + ring + noise) * env * 0.8f;
            });

            // Jingle: ascending four-note arpeggio (C5-E5-G5-C6).
            RelicPickup = BuildArpeggio("SV_Pickup", new float[] { 523.25f, 659.25f, 783.99f, 1046.50f }, 0.065f, 0.55f);
            // Legendary jingle: longer sparkling run.
            LegendaryPickup = BuildArpeggio("SV_LegendPickup", new float[] { 440f, 554.37f, 659.25f, 880f, 1108.73f, 1318.50f }, 0.062f, 0.65f);

            // Shrine control: a bright tick while capping, a chord when secured.
            ShrineTick = BuildTone("SV_ShrineTick", 0.09f, (t, dur) =>
            {
                // 5 ms attack, then a release that begins fading 20 ms into the 90 ms clip.
                float env = Env(t, dur, 0.005f, 0.07f);
                return Mathf.Sin(2f * Mathf.PI * 660f * t) * env * 0.4f;
            });
            ShrineComplete = BuildTone("SV_ShrineDone", 0.65f, (t, dur) =>
            {
                // The four partials can sum past 3, so the 0.22 scale keeps the chord mostly
                // inside the clamp.
                float env = Env(t, dur, 0.02f, 0.5f);
                float chord = Mathf.Sin(2f * Mathf.PI * 392f * t) +   // G4
                              Mathf.Sin(2f * Mathf.PI * 493.88f * t) +   // B4
                              Mathf.Sin(2f * Mathf.PI * 587.33f * t) +  // D5
                              Mathf.Sin(2f * Mathf.PI * 784f * t) * 0.7f; // G5
                return chord * 0.22f * env;
            });

            // Orbital sentinel: rising charge then a punchy layered cannon shot.
            OrbitalCharge = BuildTone("SV_OrbitalCharge", 0.85f, (t, dur) =>
            {
                float k = t / dur;
                // SmoothStep over k = t/dur swells the charge across the whole clip, while Env
                // only trims the first 50 ms and last 100 ms. Squaring k makes the pitch rise
                // slowly, then fast: halfway it is 180 + 740 * 0.25 = 365 Hz.
                float env = Mathf.SmoothStep(0f, 1f, k) * Env(t, dur, 0.05f, 0.10f);
                float f = Mathf.Lerp(180f, 920f, k * k / 3f);
                return (Mathf.Sin(2f * Mathf.PI * f * t) * 0.65f +
                        Mathf.Sin(2f * Mathf.PI * (f * 1.5f) * t) * 0.25f) * env * 0.55f;
            });
            OrbitalBlast = BuildTone("SV_OrbitalBlast", 0.70f, (t, dur) =>
            {
                // A fixed 72 Hz tone and its octave, with full-level noise that Env fades over the
                // final 0.52 s.
                float env = Env(t, dur, 0.015f, 0.52f);
                float low = Mathf.Sin(2f * Mathf.PI * 72f * t) * 0.7f;
                float mid = Mathf.Sin(2f * Mathf.PI * 144f * t) * 0.35f;
                float crack = (Hash(t * SampleRate) * 2f - 1f) * 0.45f;
                return (low + mid + crack) * env * 0.70f;
            });

            // Singularity well: deep throbbing pull.
            SingularityPulse = BuildTone("SV_Singularity", 0.45f, (t, dur) =>
            {
                float env = Env(t, dur, 0.03f, 0.32f);
                float f = Sweep(120f, 54f, t, dur);
                // The wobble scales the phase, not the amplitude, so the pitch throbs 16 times a
                // second around the falling base.
                float wobble = 1f + 0.3f * Mathf.Sin(2f * Mathf.PI * 16f * t);
                return Mathf.Sin(2f * Mathf.PI * f * t * wobble) * env * 0.65f;
            });

            // Reflector bounce.
            ReflectDing = BuildTone("SV_Reflect", 0.16f, (t, dur) =>
            {
                // Two high partials at a 2:3 frequency ratio under a fast decay.
                float env = Mathf.Exp(-t * 22f);
                return (Mathf.Sin(2f * Mathf.PI * 1240f * t) * 0.55f + Mathf.Sin(2f * Mathf.PI * 1860f * t) * 0.35f) * env * 0.65f;
            });

            // Blink Rune warp: quick falling flutter.
            BlinkWarp = BuildTone("SV_Blink", 0.22f, (t, dur) =>
            {
                // A single sine falling linearly from 980 to 260 Hz across the clip.
                float env = Env(t, dur, 0.01f, 0.16f);
                float f = Sweep(980f, 260f, t, dur);
                return Mathf.Sin(2f * Mathf.PI * f * t) * env * 0.6f;
            });

            // Thunder Cage open crack.
            ThunderCrack = BuildTone("SV_Thunder", 0.32f, (t, dur) =>
            {
                float env = Mathf.Exp(-t * 11f);
                // Noise at full span mixed with a tone falling from 420 to 70 Hz.
                float crack = (Hash(t * SampleRate) * 2f - 1f) * 0.7f;
                float boom = Mathf.Sin(2f * Mathf.PI * Sweep(420f, 70f, t, dur) * t) * 0.55f;
                return (crack + boom) * env * 0.75f;
            });

            // Sentry drone volley tap.
            DroneZap = BuildTone("SV_Zap", 0.11f, (t, dur) =>
            {
                // Same decay as CrateHit, on a single sine falling from 1120 to 440 Hz.
                float env = Mathf.Exp(-t * 28f);
                float f = Sweep(1120f, 440f, t, dur);
                return Mathf.Sin(2f * Mathf.PI * f * t) * env * 0.45f;
            });
        }

        public static void Play(AudioClip clip, float volumeScale = 1f, float pitch = 1f)
        {
            if (clip == null)
            {
                return;
            }
            // Volume is the config value times volumeScale; at or below 0.005 the call returns
            // before any host is created, and values above 1 are clamped for PlayOneShot.
            float volume = GallaTro.Config.GallaTroConfig.SfxVolume * volumeScale;
            if (volume <= 0.005f)
            {
                return;
            }
            EnsureAudioHost();
            if (_player == null)
            {
                return;
            }
            // Pitch is clamped to 0.5–2 and stays set on the shared source until the next Play.
            _player.pitch = Mathf.Clamp(pitch, 0.5f, 2f);
            _player.PlayOneShot(clip, Mathf.Clamp01(volume));
        }

        private static void EnsureAudioHost()
        {
            if (_player != null)
            {
                return;
            }
            GameObject host = new GameObject("GallaTro_AudioHost");
            // Keeps the host across scene loads; if the source is destroyed anyway, Unity's null
            // comparison above reports null and a new host is built.
            UnityEngine.Object.DontDestroyOnLoad(host);
            _player = host.AddComponent<AudioSource>();
            _player.spatialBlend = 0f; // 2D, heard everywhere
            _player.playOnAwake = false;
            // With false, the source goes silent while AudioListener.pause is set.
            _player.ignoreListenerPause = false;
        }

        private static AudioClip BuildTone(string name, float duration, Func<float, float, float> generator)
        {
            // Length is duration × 22050 rounded, with a floor of 64 samples; 0.34 s gives 7497.
            int samples = Mathf.Max(64, Mathf.RoundToInt(SampleRate * duration));
            float[] data = new float[samples];
            for (int i = 0; i < samples; i++)
            {
                // t is the sample's time in seconds; the duration is passed too, so generators can
                // sweep or fade relative to the end.
                float t = i / (float)SampleRate;
                data[i] = Mathf.Clamp(generator(t, duration), -1f, 1f);
            }
            AudioClip clip = AudioClip.Create(name, samples, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>Ascending arpeggio: each note a soft bell that overlaps into the next.</summary>
        private static AudioClip BuildArpeggio(string name, float[] notes, float noteLen, float gain)
        {
            // Total length is every note slot plus a 0.12 s tail; four notes of 0.065 s give 0.38
            // s, or 8379 samples.
            float total = notes.Length * noteLen + 0.12f;
            int samples = Mathf.RoundToInt(SampleRate * total);
            float[] data = new float[samples];
            for (int n = 0; n < notes.Length; n++)
            {
                float start = n * noteLen;
                float f = notes[n];
                // Each note rings 0.11 s past its slot and overlaps the next note's start; last is
                // capped at the buffer size so no write runs past the end.
                float len = noteLen + 0.11f;
                int first = Mathf.RoundToInt(start * SampleRate);
                int last = Mathf.Min(samples, Mathf.RoundToInt((start + len) * SampleRate));
                for (int i = first; i < last; i++)
                {
                    float nt = (i - first) / (float)SampleRate;
                    // The release spans 78% of the note's length, so each bell starts fading once
                    // 22% of its length has passed.
                    float env = Env(nt, len, 0.006f, len * 0.78f);
                    float tone = (Mathf.Sin(2f * Mathf.PI * f * nt) * 0.75f +
                                  Mathf.Sin(4f * Mathf.PI * f * nt) * 0.22f) * env * gain;
                    // Notes are added into the buffer, so overlapping bells sum, and the sum is
                    // clamped to [-1, 1].
                    data[i] = Mathf.Clamp(data[i] + tone, -1f, 1f);
                }
            }
            AudioClip clip = AudioClip.Create(name, samples, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// The frequency to multiply t by for a linear sweep from one frequency to another across
        /// dur: the mean frequency so far, the Lerp at half the fraction, so the pitch heard at t
        /// is the Lerp at the full fraction.
        /// </summary>
        private static float Sweep(float from, float to, float t, float dur)
        {
            return Mathf.Lerp(from, to, t / (2f * dur));
        }

        /// <summary>
        /// Multiplies a linear ramp from 0 to 1 over the attack time by a linear ramp that reaches
        /// 0 at dur, and a zero length skips that ramp. With attack 0.01, t = 0.005 gives 0.5.
        /// </summary>
        private static float Env(float t, float dur, float attack, float release)
        {
            float inEnv = attack > 0f ? Mathf.Clamp01(t / attack) : 1f;
            float outEnv = release > 0f ? Mathf.Clamp01((dur - t) / release) : 1f;
            return inEnv * outEnv;
        }

        /// <summary>
        /// Returns the fractional part, a value in [0, 1); the same input always gives the same
        /// output, so the noise is identical on every build.
        /// </summary>
        private static float Hash(float n)
        {
            float x = Mathf.Sin(n * 12.9898f) * 43758.5453f;
            return x - Mathf.Floor(x);
        }
    }
}
