/*
 * Plays the mod's sound clips by mixing them itself on a background thread and feeding stereo
 * 16-bit 44.1 kHz buffers to the Windows wave-out device through winmm. LoadAll opens the device
 * and decodes every .pcm file in a folder on a worker task into a dictionary that Play and Length
 * read. Play picks a clip, derives gain and pan from the camera and queues a Voice. The mix thread
 * refills whichever buffers the device has marked done, summing and clipping all queued voices.
 * The Voices list also serves as the lock for the queue and for the running flag during shutdown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RoR2;
using UnityEngine;

namespace SlayerMod
{
    // Slayer's sounds, mixed on its own thread straight to the Windows wave-out device.
    public static class SlayerAudio
    {
        /// <summary>
        /// Each buffer holds 1024 stereo frames, about 23 ms at 44100 Hz, so four buffers queue
        /// roughly 93 ms of sound ahead of the device.
        /// </summary>
        private const int OutputRate = 44100;
        private const int BufferFrames = 1024;
        private const int BufferCount = 4;
        /// <summary>
        /// Every header block is allocated and zeroed at this size and passed as the size to each
        /// waveOut call.
        /// </summary>
        private const int HeaderSize = 48;
        private const int FlagsOffset = 24;       // dwFlags in the wave header
        private const int WhdrDone = 1;
        /// <summary>
        /// Passed as the device id so the system's wave mapper chooses the output device.
        /// </summary>
        private const uint WaveMapper = 0xFFFFFFFF;

        /// <summary>
        /// Interleaved 16-bit samples plus the channel count and sample rate read from the file's
        /// first eight bytes.
        /// </summary>
        private class Clip
        {
            public short[] Samples;
            public int Channels;
            public int Rate;
        }

        /// <summary>
        /// Position is a fractional frame index into the clip, advanced by the rate ratio per
        /// output frame; Left and Right are channel gains fixed when the voice is queued.
        /// </summary>
        private class Voice
        {
            public Clip Clip;
            public double Position;
            public float Left;
            public float Right;
        }

        private static RoR2.ConVar.BaseConVar _masterVolume;
        private static RoR2.ConVar.BaseConVar _sfxVolume;

        /// <summary>
        /// Replaced as a whole and not changed in place once assigned, so any thread reading it
        /// sees either the old or the new dictionary.
        /// </summary>
        private static volatile Dictionary<string, Clip> Clips = new Dictionary<string, Clip>();
        /// <summary>
        /// Scratch list reused by Pick so that choosing a variant doesn't allocate.
        /// </summary>
        private static readonly List<Clip> Variants = new List<Clip>();
        private static readonly List<Voice> Voices = new List<Voice>();
        private static readonly object LoadLock = new object();
        private static IntPtr _device;
        private static volatile bool _running;
        /// <summary>
        /// Largest absolute output sample, 0 to 1, since ReadPeak last cleared it.
        /// </summary>
        private static volatile float _peak;

        public static float ReadPeak()
        {
            // Reading and then clearing makes each call report only what was mixed since the
            // previous call.
            float peak = _peak;
            _peak = 0f;
            return peak;
        }

        public static int ActiveVoices
        {
            get { lock (Voices) { return Voices.Count; } }
        }

        public static bool DeviceOpen => _running;

        // Decoded on a worker thread so that loading the clips doesn't stall the game.
        public static void LoadAll(string dir)
        {
            // The device is opened only while no handle is held, so later calls only reload clips.
            if (!_running && _device == IntPtr.Zero)
            {
                OpenDevice();
            }
            Task.Run(() =>
            {
                try
                {
                    System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                    Dictionary<string, Clip> clips = new Dictionary<string, Clip>();
                    foreach (string path in Directory.GetFiles(dir, "*.pcm"))
                    {
                        byte[] bytes = File.ReadAllBytes(path);
                        // A file is a 4-byte rate, a 4-byte channel count, then 16-bit samples; a
                        // 100-byte file gives 46 samples, and an odd trailing byte is dropped by
                        // the division.
                        Clip clip = new Clip
                        {
                            Rate = BitConverter.ToInt32(bytes, 0),
                            Channels = BitConverter.ToInt32(bytes, 4),
                            Samples = new short[(bytes.Length - 8) / 2],
                        };
                        Buffer.BlockCopy(bytes, 8, clip.Samples, 0, clip.Samples.Length * 2);
                        // The key is the file name without extension, so shoota.pcm becomes
                        // shoota, which Pick treats as a lettered variant of shoot.
                        clips[Path.GetFileNameWithoutExtension(path)] = clip;
                    }
                    // The lock keeps overlapping LoadAll calls from dropping each other's clips;
                    // names loaded by this call replace older entries of the same name.
                    lock (LoadLock)
                    {
                        // merge rather than replace - clips loaded while this is in
                        // flight are already playable
                        foreach (KeyValuePair<string, Clip> existing in Clips)
                        {
                            if (!clips.ContainsKey(existing.Key))
                            {
                                clips[existing.Key] = existing.Value;
                            }
                        }
                        Clips = clips;
                    }
                    SlayerPlugin.Log.LogInfo($"audio: {clips.Count} clips in {watch.ElapsedMilliseconds} ms " +
                        $"on a worker, device open: {_running}");
                }
                catch (Exception e)
                {
                    // On failure the previous dictionary stays published.
                    SlayerPlugin.Log.LogError($"audio: couldn't load clips: {e}");
                }
            });
        }

        /// <summary>
        /// Laid out to match WAVEFORMATEX; OpenDevice fills it for PCM (tag 1), two channels of 16
        /// bits, so one frame is 4 bytes and 44100 frames make 176400 bytes a second.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct WaveFormat
        {
            public ushort Tag;
            public ushort Channels;
            public uint SamplesPerSec;
            public uint AvgBytesPerSec;
            public ushort BlockAlign;
            public ushort BitsPerSample;
            public ushort ExtraSize;
        }

        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern int waveOutOpen(out IntPtr device, uint id, ref WaveFormat format,
            IntPtr callback, IntPtr instance, uint flags);

        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern int waveOutPrepareHeader(IntPtr device, IntPtr header, int size);

        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern int waveOutWrite(IntPtr device, IntPtr header, int size);

        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern int waveOutReset(IntPtr device);

        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern int waveOutClose(IntPtr device);

        private static void OpenDevice()
        {
            WaveFormat format = new WaveFormat
            {
                Tag = 1,
                Channels = 2,
                SamplesPerSec = OutputRate,
                AvgBytesPerSec = OutputRate * 4,
                BlockAlign = 4,
                BitsPerSample = 16,
            };
            // No callback is registered, so MixLoop learns that a buffer has finished only by
            // polling its done flag.
            int result = waveOutOpen(out _device, WaveMapper, ref format, IntPtr.Zero, IntPtr.Zero, 0);
            // The running flag stays false on failure, so Play does nothing and no mix thread
            // starts.
            if (result != 0)
            {
                SlayerPlugin.Log.LogWarning($"waveOutOpen failed ({result}); Slayer's sounds are disabled");
                return;
            }
            _running = true;
            // Hooked to quitting so the device is reset and closed when the game exits.
            Application.quitting += Close;
            // A background thread doesn't keep the process alive on exit.
            new Thread(MixLoop) { IsBackground = true, Name = "SlayerAudio" }.Start();
        }

        private static void Close()
        {
            // This is cleared first so the mix loop stops submitting before the device is reset
            // and closed; the lock waits out a submission already under way.
            lock (Voices) _running = false;
            if (_device != IntPtr.Zero)
            {
                waveOutReset(_device);
                waveOutClose(_device);
                _device = IntPtr.Zero;
            }
        }

        // Headers are written by hand at the 64-bit wave header's offsets: the buffer
        // pointer at 0, the buffer length at 8 and the flags at 24 (WHDR_DONE is 1).
        private static void MixLoop()
        {
            // 1024 frames times two channels times two bytes gives 4096 bytes per buffer.
            int bufferBytes = BufferFrames * 4;
            IntPtr[] headers = new IntPtr[BufferCount];
            float[] mix = new float[BufferFrames * 2];
            short[] output = new short[BufferFrames * 2];
            for (int i = 0; i < BufferCount; i++)
            {
                // The header is zeroed first so every field not written below starts clear before
                // it is prepared.
                headers[i] = System.Runtime.InteropServices.Marshal.AllocHGlobal(HeaderSize);
                for (int b = 0; b < HeaderSize; b++)
                {
                    System.Runtime.InteropServices.Marshal.WriteByte(headers[i], b, 0);
                }
                IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(bufferBytes);
                System.Runtime.InteropServices.Marshal.WriteIntPtr(headers[i], 0, buffer);
                System.Runtime.InteropServices.Marshal.WriteInt32(headers[i], 8, bufferBytes);
                waveOutPrepareHeader(_device, headers[i], HeaderSize);
                // mark it as played so the loop below hands it into the mix
                System.Runtime.InteropServices.Marshal.WriteInt32(headers[i], FlagsOffset,
                    System.Runtime.InteropServices.Marshal.ReadInt32(headers[i], FlagsOffset) | WhdrDone);
            }
            // Close clears the flag, ending this loop after the current pass.
            while (_running)
            {
                bool wrote = false;
                foreach (IntPtr header in headers)
                {
                    // The driver sets the done bit once it has played a buffer; while the bit is
                    // clear the device still owns that buffer.
                    int flags = System.Runtime.InteropServices.Marshal.ReadInt32(header, FlagsOffset);
                    if ((flags & WhdrDone) == 0)
                    {
                        continue;
                    }
                    Mix(mix, output);
                    // The count is in shorts: 2048 of them fill the 4096-byte buffer.
                    System.Runtime.InteropServices.Marshal.Copy(output, 0,
                        System.Runtime.InteropServices.Marshal.ReadIntPtr(header, 0), output.Length);
                    // The done bit is cleared before the write so later passes skip this buffer
                    // until the driver sets it again.
                    System.Runtime.InteropServices.Marshal.WriteInt32(header, FlagsOffset,
                        System.Runtime.InteropServices.Marshal.ReadInt32(header, FlagsOffset) & ~WhdrDone);
                    lock (Voices)
                    {
                        // Checked under the lock so no write lands after Close has begun resetting
                        // the device.
                        if (_running) waveOutWrite(_device, header, HeaderSize);
                    }
                    wrote = true;
                }
                // With every buffer queued the thread naps 3 ms, far less than the 23 ms one
                // buffer plays.
                if (!wrote)
                {
                    Thread.Sleep(3);
                }
            }
        }

        private static void Mix(float[] mix, short[] output)
        {
            Array.Clear(mix, 0, mix.Length);
            lock (Voices)
            {
                // Walking backwards lets RemoveAt drop a finished voice without skipping the next
                // one.
                for (int i = Voices.Count - 1; i >= 0; i--)
                {
                    if (MixVoice(Voices[i], mix))
                    {
                        Voices.RemoveAt(i);
                    }
                }
            }
            float peak = 0f;
            for (int i = 0; i < mix.Length; i++)
            {
                // Clamping before the cast makes overlapping loud voices saturate instead of
                // wrapping; a sum of 1.3 becomes 32767.
                float sample = Math.Max(-1f, Math.Min(1f, mix[i]));
                peak = Math.Max(peak, Math.Abs(sample));
                output[i] = (short)(sample * 32767f);
            }
            if (peak > _peak)
            {
                _peak = peak;
            }
        }

        // Linear resampling keeps clips recorded at other rates in tune on the 44.1k
        // stream; true when the clip is done.
        private static bool MixVoice(Voice voice, float[] mix)
        {
            Clip clip = voice.Clip;
            int frames = clip.Samples.Length / clip.Channels;
            // A 22050 Hz clip gives a step of 0.5, so each source frame spans two output frames.
            double step = (double)clip.Rate / OutputRate;
            for (int i = 0; i < mix.Length; i += 2)
            {
                int frame = (int)voice.Position;
                // Interpolation needs the following frame as well, so the voice ends once no next
                // frame exists.
                if (frame + 1 >= frames)
                {
                    return true;
                }
                float t = (float)(voice.Position - frame);
                int a = frame * clip.Channels;
                int b = a + clip.Channels;
                // Mono clips read channel 0 for both sides.
                int right = clip.Channels > 1 ? 1 : 0;
                // At Position 10.25 the output is 75% of frame 10 plus 25% of frame 11, scaled to
                // the -1..1 range.
                mix[i] += (clip.Samples[a] + (clip.Samples[b] - clip.Samples[a]) * t) / 32768f * voice.Left;
                mix[i + 1] += (clip.Samples[a + right] + (clip.Samples[b + right] - clip.Samples[a + right]) * t)
                    / 32768f * voice.Right;
                voice.Position += step;
            }
            return false;
        }

        // Looked up on first use - the convar may not be registered yet when this class
        // is loaded. The setting is 0-100; without it the volume stays full.
        private static float Setting(ref RoR2.ConVar.BaseConVar convar, string name)
        {
            if (convar == null)
            {
                convar = RoR2.Console.instance?.FindConVar(name);
            }
            // An unreadable value also yields full volume.
            if (convar == null || !float.TryParse(convar.GetString(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float value))
            {
                return 1f;
            }
            // A setting of 50 gives 0.5; 150 clamps to 1.
            return Mathf.Clamp01(value * 0.01f);
        }

        // A clip's length in seconds, 0 when it isn't loaded.
        public static float Length(string name)
        {
            // Only exact names count, not variants; 88200 stereo samples at 44100 Hz give 1
            // second.
            return Clips.TryGetValue(name, out Clip clip)
                ? (float)clip.Samples.Length / (clip.Channels * clip.Rate)
                : 0f;
        }

        // `volume` 0-1. The sound fades out between 12 and 102 units from the camera and
        // is panned by how far it lies to the camera's side.
        public static void Play(string name, Vector3 position, float volume = 1f)
        {
            if (!_running)
            {
                return;
            }
            Clip clip = Pick(name);
            if (clip == null)
            {
                return;
            }
            float gain = volume * Setting(ref _masterVolume, "volume_master")
                * Setting(ref _sfxVolume, "volume_sfx");
            float pan = 0f;
            Camera cam = Camera.main;
            if (cam != null)
            {
                Vector3 offset = position - cam.transform.position;
                // Full gain up to 12 units; at 57 units gain is 1 - 45/90 = 0.5; from 102 units on
                // it is 0.
                gain *= Mathf.Clamp01(1f - (offset.magnitude - 12f) / 90f);
                // Skips normalising an offset of nearly zero length, leaving the sound centred.
                if (offset.sqrMagnitude > 0.01f)
                {
                    // Pan runs from -0.5 to 0.5; at 0.5 the right side keeps full gain and the
                    // left drops to half.
                    pan = Vector3.Dot(offset.normalized, cam.transform.right) * 0.5f;
                }
            }
            // Voices too quiet to hear are never queued.
            if (gain <= 0.001f)
            {
                return;
            }
            // The mix thread walks and trims this list, so additions take the same lock.
            lock (Voices)
            {
                Voices.Add(new Voice
                {
                    Clip = clip,
                    Left = gain * Mathf.Min(1f, 1f - pan),
                    Right = gain * Mathf.Min(1f, 1f + pan),
                });
            }
        }

        // `name` is a base name; without an exact match a random lettered variant
        // (namea ... namef) is chosen, or failing those name_a / name_b
        private static Clip Pick(string name)
        {
            // An exact name match wins over any variant.
            if (Clips.TryGetValue(name, out Clip single))
            {
                return single;
            }
            Variants.Clear();
            for (char variant = 'a'; variant <= 'f'; variant++)
            {
                if (Clips.TryGetValue(name + variant, out Clip lettered))
                {
                    Variants.Add(lettered);
                }
            }
            // Underscore variants are tried only when no lettered variant exists.
            if (Variants.Count == 0)
            {
                foreach (string suffix in new[] { "_a", "_b" })
                {
                    if (Clips.TryGetValue(name + suffix, out Clip tagged))
                    {
                        Variants.Add(tagged);
                    }
                }
            }
            // Range's upper bound is exclusive for ints, so every found variant is equally likely;
            // null when none matched.
            return Variants.Count > 0 ? Variants[UnityEngine.Random.Range(0, Variants.Count)] : null;
        }
    }
}
