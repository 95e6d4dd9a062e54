/*
 * Builds portal sounds from WAVE resources and plays them at each portal in place of the muted
 * vanilla hum. Sfx reads an embedded resource, walks its RIFF chunks, turns 16-bit samples into
 * floats and builds an AudioClip through reflected AudioClip methods, caching the result.
 * PortalSound copies the vanilla source's mixer and spatial settings onto three child sources.
 * Tick is meant to run every frame with the portal's state: a switch on plays the open clip and
 * crossfades into the loop, and a switch off plays the close clip and fades the rest out. If any
 * of the three clips is null, PortalSound.Create returns null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Reflection;

namespace Worldgate
{
    /// Own portal sounds, read from 16-bit PCM WAVE files embedded as resources.
    internal static class Sfx
    {
        /// <summary>
        /// Both methods are looked up by exact signature; if either lookup is null, FromSamples and
        /// Make return null instead of throwing.
        /// </summary>
        static readonly MethodInfo Create = typeof(AudioClip)
            .GetMethod("Create", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) });
        static readonly MethodInfo SetData = typeof(AudioClip)
            .GetMethod("SetData", new[] { typeof(float[]), typeof(int) });

        /// <summary>
        /// Filled by Load; tried makes it a single attempt even when it fails, so a broken resource
        /// is not read again on every property access.
        /// </summary>
        static AudioClip open, loop, close;
        static bool tried;

        /// A clip by resource name, read once and cached.
        readonly static Dictionary<string, AudioClip> named = new Dictionary<string, AudioClip>();
        public static AudioClip Named(string resource)
        {
            // Batch mode returns before caching; elsewhere a failed read is cached as null, so it
            // is attempted only once.
            if (Application.isBatchMode) return null;
            if (!named.TryGetValue(resource, out var c)) named[resource] = c = Make(resource);
            return c;
        }

        public static AudioClip Open  { get { Load(); return open; } }
        public static AudioClip Loop  { get { Load(); return loop; } }
        public static AudioClip Close { get { Load(); return close; } }

        /// A mono 44.1 kHz clip from raw samples.
        public static AudioClip FromSamples(string name, float[] data)
        {
            if (Create == null || SetData == null) return null;
            // Arguments are length in frames, channel count, frequency and the stream flag.
            var c = (AudioClip)Create.Invoke(null, new object[] { name, data.Length, 1, 44100, false });
            SetData.Invoke(c, new object[] { data, 0 });
            return c;
        }

        static void Load()
        {
            if (tried) return;
            tried = true;
            if (Application.isBatchMode) return;
            open = Make("portal_open.wav"); loop = Make("portal_loop.wav"); close = Make("portal_close.wav");
            if (open == null || loop == null || close == null)
                Plugin.Log.LogWarning("Portal Network: the portal sounds could not be read; the vanilla hum stays");
        }

        static AudioClip Make(string resource)
        {
            try
            {
                byte[] b;
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (s == null) return null;
                    b = new byte[s.Length];
                    // Stream.Read may return fewer bytes than asked for, so reading continues
                    // until the buffer is full.
                    for (int got = 0; got < b.Length;)
                    {
                        int n = s.Read(b, got, b.Length - got);
                        if (n <= 0) return null; // A zero-return read loop would spin forever.
                        got += n;
                    }
                }
                // RIFF walk: fmt chunk fixes channels/rate/bits, data is the samples.
                int channels = 0, rate = 0, bits = 0;
                // Offset 12 skips the RIFF id, the file size and the WAVE form type; each chunk
                // then has an 8-byte header of id and length.
                int pos = 12, dataAt = -1, dataLen = 0;
                while (pos + 8 <= b.Length)
                {
                    string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                    int len = BitConverter.ToInt32(b, pos + 4);
                    if (id == "fmt ")
                    {
                        // The fmt body starts at pos + 8, so these are body offsets 2, 4 and 14:
                        // channels, sample rate and bits per sample.
                        channels = BitConverter.ToInt16(b, pos + 10);
                        rate = BitConverter.ToInt32(b, pos + 12);
                        bits = BitConverter.ToInt16(b, pos + 22);
                    }
                    else if (id == "data") { dataAt = pos + 8; dataLen = len; break; }
                    // Odd-length chunks carry one pad byte: a 17-byte chunk advances pos by 8 + 17
                    // + 1 = 26.
                    pos += 8 + len + (len & 1);
                }
                // Only 16-bit data with at least one channel and a rate of 8000 Hz or more is
                // turned into a clip.
                if (dataAt < 0 || bits != 16 || channels < 1 || rate < 8000) return null;
                // Stereo data of 176400 bytes gives 176400 / 2 / 2 = 44100 frames; integer
                // division drops a trailing partial frame.
                int frames = dataLen / 2 / channels;
                var f = new float[frames * channels];
                // Samples stay interleaved and are scaled so -32768 maps to -1.0 and 32767 to just
                // under 1.0.
                for (int i = 0; i < f.Length; i++) f[i] = BitConverter.ToInt16(b, dataAt + i * 2) / 32768f;
                if (Create == null || SetData == null) return null;
                var c = (AudioClip)Create.Invoke(null, new object[] { resource, frames, channels, rate, false });
                SetData.Invoke(c, new object[] { f, 0 });
                return c;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Portal Network: portal sound " + resource + ": " + e.Message); return null; }
        }
    }

    /// The sound at one portal: the vanilla source is muted and three own sources
    /// play the open, loop and close clips.
    internal sealed class PortalSound
    {
        const float Cross = 0.6f; // The hum crossfades in across the tail of the open clip.
        const float Out = 0.4f;   // The close clip is shorter, so its fade is a touch faster.

        readonly AudioSource vanilla;
        readonly AudioSource opening, loop, closing;
        readonly float baseVolume;
        bool wasOn;
        bool first = true;
        float openedAt = -1f, closedAt = -1f;

        float volume => baseVolume * Plugin.SoundVolume.Value;

        public static PortalSound Create(AudioSource vanilla)
        {
            if (Application.isBatchMode || Sfx.Open == null || Sfx.Loop == null || Sfx.Close == null) return null;
            return new PortalSound(vanilla);
        }

        private PortalSound(AudioSource v)
        {
            vanilla = v;
            // A vanilla volume of 0.05 or less is replaced by 0.8, so the own sounds stay audible.
            baseVolume = v.volume > 0.05f ? v.volume : 0.8f;
            opening = Source(v, Sfx.Open, false);
            loop = Source(v, Sfx.Loop, true);
            closing = Source(v, Sfx.Close, false);
            v.mute = true; // The engine keeps driving this source; it stays silent.
        }

        private static AudioSource Source(AudioSource v, AudioClip clip, bool loop)
        {
            // Parenting to the vanilla source keeps each new source at the portal's position.
            var go = new GameObject("WG_Sound");
            go.transform.SetParent(v.transform, false);
            var s = go.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = loop;
            s.playOnAwake = false;
            s.volume = 0f;
            s.outputAudioMixerGroup = v.outputAudioMixerGroup; // Same mixer group as the original.
            s.spatialBlend = v.spatialBlend;
            s.minDistance = v.minDistance;
            s.maxDistance = v.maxDistance;
            s.rolloffMode = v.rolloffMode;
            s.dopplerLevel = v.dopplerLevel;
            s.spread = v.spread;
            if (v.rolloffMode == AudioRolloffMode.Custom)               // Mirror its attenuation curve.
                s.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                                 v.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            return s;
        }

        /// on tells whether the portal effect is active this frame.
        public void Tick(bool on)
        {
            if (vanilla != null) vanilla.mute = true; // OnEnable and prefab changes unmute it.
            float now = Time.time;
            if (first)
            {
                first = false;
                wasOn = on;
                // A portal already active on the first tick skips the open clip: openedAt lies 100
                // s back, so the loop fades in through the after-open branch.
                if (on) { loop.volume = 0f; loop.Play(); openedAt = now - 100f; }
            }
            if (on && !wasOn)
            {
                wasOn = true;
                closing.Stop();
                opening.volume = volume;
                opening.Play();
                loop.volume = 0f;
                loop.Play();
                openedAt = now;
            }
            else if (!on && wasOn)
            {
                wasOn = false;
                closedAt = now;
                // A very short opening gets no close clip.
                if (now - openedAt > Sfx.Open.length * Out) { closing.volume = volume; closing.Play(); }
            }
            if (wasOn)
            {
                float t = now - openedAt;
                float len = Sfx.Open.length;
                if (t < len)
                {
                    // With a 2 s clip, t = 1.4 gives u = 0, t = 1.7 gives u = 0.5 (both sources at
                    // about 0.707 of volume) and t = 2 gives u = 1; the cos/sin pair keeps the
                    // summed power constant.
                    float u = Mathf.Clamp01((t - (len - Cross)) / Cross); // 0 at the Cross-second tail, 1 at the end
                    opening.volume = volume * Mathf.Cos(u * Mathf.PI / 2f);
                    loop.volume = volume * Mathf.Sin(u * Mathf.PI / 2f);
                }
                else
                {
                    // The open clip has ended: stop it and bring the hum to full volume.
                    if (opening.isPlaying) opening.Stop();
                    // The loop reaches full volume in Cross seconds; past 50 s, as after the
                    // first-tick start, it takes one second instead. The same step follows later
                    // changes to the volume setting.
                    loop.volume = Mathf.MoveTowards(loop.volume, volume, Time.deltaTime * volume / (t > 50f ? 1f : Cross));
                }
                // The early return keeps the fade-out below from running while the portal is on.
                return;
            }
            if (closedAt >= 0f)
            {
                // The step uses baseVolume rather than the scaled volume; at full base volume the
                // fade lasts Out seconds. The close clip is left to play to its end.
                float d = Time.deltaTime * baseVolume / Out;
                loop.volume = Mathf.MoveTowards(loop.volume, 0f, d);
                opening.volume = Mathf.MoveTowards(opening.volume, 0f, d);
                if (loop.volume <= 0f && loop.isPlaying) loop.Stop();
                if (opening.volume <= 0f && opening.isPlaying) opening.Stop();
            }
        }
    }
}
