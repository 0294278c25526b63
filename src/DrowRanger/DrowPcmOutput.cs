/*
 * Plays mono float sounds through a WinMM output device as 16-bit stereo at 44100 Hz. Play adds a
 * Voice to a shared list. A background thread in Pump mixes the live voices into 441-frame blocks
 * and cycles them through four prepared headers. Mix, Play and SetGain share one lock over that
 * list. ReadWave turns a PCM WAV stream into the mono sample arrays Play expects. When Pump ends,
 * through Dispose or through an error recorded in Error, it stops every voice and releases the
 * device and unmanaged buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DotaHero.DrowRanger
{
    /// <summary>
    /// Small fixed-latency WinMM stereo mixer. A worker thread pumps four 10 ms headers.
    /// </summary>
    internal sealed class DrowPcmOutput : IDisposable
    {
        /// <summary>
        /// Pack 2 keeps the WAVEFORMATEX layout with no padding, so the struct can be passed
        /// straight to waveOutOpen.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct WaveFormat
        {
            public ushort tag, channels;
            public uint rate, bytesPerSecond;
            public ushort blockAlign, bits, extra;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WaveHeader
        {
            public IntPtr data;
            public uint length, recorded;
            public UIntPtr user;
            public uint flags, loops;
            public IntPtr next;
            public UIntPtr reserved;
        }

        [DllImport("winmm.dll")] private static extern uint waveOutOpen(out IntPtr device, uint id, ref WaveFormat format, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(IntPtr device, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutWrite(IntPtr device, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutReset(IntPtr device);
        [DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(IntPtr device, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutClose(IntPtr device);

        internal sealed class Voice
        {
            internal float[] samples;
            internal int cursor;
            internal float left, right;
            /// <summary>
            /// Volatile so Stop can be called from any thread without the lock; Mix on the worker
            /// skips stopped voices and then removes them.
            /// </summary>
            internal volatile bool stopped;
            public bool IsPlaying { get { return !stopped; } }
            public void Stop() { stopped = true; }
        }

        private readonly object gate = new object();
        private readonly List<Voice> voices = new List<Voice>();
        private readonly Thread worker;
        private static readonly uint HeaderSize = (uint)Marshal.SizeOf(typeof(WaveHeader));
        /// <summary>
        /// 441 frames at 44100 Hz is 10 ms; each buffer holds 441 × 4 = 1764 bytes for two 16-bit
        /// channels.
        /// </summary>
        private const int Frames = 441;
        private volatile bool running = true;
        internal volatile string Error;
        private IntPtr device;
        private readonly IntPtr[] headers = new IntPtr[4], buffers = new IntPtr[4];
        private readonly bool[] prepared = new bool[4];
        internal DrowPcmOutput()
        {
            // A failure at any step releases what was already opened, allocated or prepared, then
            // rethrows to the caller.
            try
            {
                // These values follow from 16-bit stereo: blockAlign is 2 channels × 2 bytes = 4,
                // and bytesPerSecond is 44100 × 4 = 176400.
                var format = new WaveFormat { tag = 1, channels = 2, rate = 44100, bytesPerSecond = 176400, blockAlign = 4, bits = 16 };
                // uint.MaxValue is the WinMM wave mapper id; a null callback with flags 0 means
                // Pump detects completion by polling header flags.
                Check(waveOutOpen(out device, uint.MaxValue, ref format, IntPtr.Zero, IntPtr.Zero, 0), "open");
                for (int i = 0; i < headers.Length; i++)
                {
                    buffers[i] = Marshal.AllocHGlobal(Frames * 4);
                    headers[i] = Marshal.AllocHGlobal((int)HeaderSize);
                    Marshal.StructureToPtr(new WaveHeader { data = buffers[i], length = Frames * 4 }, headers[i], false);
                    Check(waveOutPrepareHeader(device, headers[i], HeaderSize), "prepare");
                    prepared[i] = true;
                }
                worker = new Thread(Pump) { IsBackground = true, Name = "Drow PCM output" };
                worker.Start();
            }
            catch { Release(); throw; }
        }
        internal Voice Play(float[] samples, float left, float right)
        {
            if (samples == null || samples.Length == 0) throw new ArgumentException("Empty sound");
            var voice = new Voice { samples = samples, left = left, right = right };
            lock (gate)
            {
                if (!running) { voice.Stop(); return voice; }
                voices.RemoveAll(v => v.stopped);
                // Caps the mix at 40 voices by stopping and dropping the oldest, so a 41st Play
                // evicts voices[0].
                if (voices.Count >= 40) { voices[0].Stop(); voices.RemoveAt(0); }
                voices.Add(voice);
            }
            return voice;
        }
        /// <summary>
        /// Set under the lock so Mix never pairs a new left gain with an old right gain.
        /// </summary>
        internal void SetGain(Voice voice, float left, float right) { lock (gate) { voice.left = left; voice.right = right; } }
        internal void Mix(short[] output)
        {
            lock (gate)
            {
                for (int frame = 0; frame < output.Length / 2; frame++)
                {
                    float l = 0, r = 0;
                    foreach (var voice in voices)
                    {
                        if (voice.stopped) continue;
                        float s = voice.samples[voice.cursor++];
                        l += s * voice.left; r += s * voice.right;
                        if (voice.cursor == voice.samples.Length) voice.Stop();
                    }
                    // Sums are clamped to -1..1 before scaling; two voices at 0.8 with gain 1 sum
                    // to 1.6 and write 32767.
                    output[frame * 2] = (short)(Math.Max(-1, Math.Min(1, l)) * 32767f);
                    output[frame * 2 + 1] = (short)(Math.Max(-1, Math.Min(1, r)) * 32767f);
                }
                voices.RemoveAll(v => v.stopped);
            }
        }
        private void Pump()
        {
            try
            {
                var pcm = new short[Frames * 2];
                var queued = new bool[headers.Length];
                int slot = 0;
                while (running)
                {
                    var header = Marshal.PtrToStructure<WaveHeader>(headers[slot]);
                    // Bit 1 of the header flags is WHDR_DONE; while a queued slot is still
                    // playing, the worker sleeps 2 ms and polls the same slot again, so blocks go
                    // out strictly in ring order.
                    if (queued[slot] && (header.flags & 1) == 0) { Thread.Sleep(2); continue; }
                    Mix(pcm);
                    Marshal.Copy(pcm, 0, buffers[slot], pcm.Length);
                    Check(waveOutWrite(device, headers[slot], HeaderSize), "write");
                    queued[slot] = true;
                    slot = (slot + 1) % headers.Length;
                }
            }
            catch (Exception e) { Error = e.Message; }
            finally
            {
                // Cleared here too so Play returns stopped voices once the worker has ended for
                // any reason.
                running = false;
                lock (gate) { foreach (var voice in voices) voice.Stop(); voices.Clear(); }
                Release();
            }
        }
        /// <summary>
        /// Only signals the worker and waits up to one second; the worker does the cleanup in
        /// Pump's finally block.
        /// </summary>
        public void Dispose() { running = false; if (worker != null) worker.Join(1000); }
        private void Release()
        {
            // Reset comes first so the device hands back every queued header before unprepare; a
            // nonzero reset result ends Release here.
            if (device != IntPtr.Zero && waveOutReset(device) != 0) return;
            // A slot's memory is freed only when it was never prepared or when unprepare succeeds,
            // and freed pointers are zeroed.
            for (int i = 0; i < headers.Length; i++) if (!prepared[i] || waveOutUnprepareHeader(device, headers[i], HeaderSize) == 0)
            { if (headers[i] != IntPtr.Zero) Marshal.FreeHGlobal(headers[i]); if (buffers[i] != IntPtr.Zero) Marshal.FreeHGlobal(buffers[i]); headers[i] = buffers[i] = IntPtr.Zero; }
            if (device != IntPtr.Zero) waveOutClose(device);
            device = IntPtr.Zero;
        }
        internal static float[] ReadWave(Stream stream)
        {
            using (var reader = new BinaryReader(stream))
            {
                if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not RIFF");
                reader.ReadUInt32();
                if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not WAVE");
                ushort channels = 0; byte[] data = null;
                // Walks chunks while a full 8-byte id and size header remains, so chunk order does
                // not matter and unknown chunks are skipped.
                while (stream.Position + 8 <= stream.Length)
                {
                    string id = new string(reader.ReadChars(4)); uint size = reader.ReadUInt32();
                    long next = stream.Position + size;
                    if (next > stream.Length) throw new InvalidDataException("Truncated WAV chunk");
                    if (id == "fmt ")
                    {
                        if (size < 16 || reader.ReadUInt16() != 1) throw new InvalidDataException("Expected PCM WAV");
                        channels = reader.ReadUInt16(); uint rate = reader.ReadUInt32(); reader.ReadUInt32(); reader.ReadUInt16();
                        if ((channels != 1 && channels != 2) || rate != 44100 || reader.ReadUInt16() != 16) throw new InvalidDataException("Expected mono/stereo PCM16 44100 Hz");
                    }
                    else if (id == "data") data = reader.ReadBytes(checked((int)size));
                    // RIFF chunks are padded to even length, so an odd size skips one extra byte.
                    stream.Position = next + (size & 1);
                }
                // The data length must cover whole frames; stereo, for example, needs a multiple
                // of 4 bytes.
                if (channels == 0 || data == null || data.Length == 0 || data.Length % (2 * channels) != 0) throw new InvalidDataException("Missing or incomplete WAV samples");
                var samples = new float[data.Length / (2 * channels)];
                // Channels are averaged into one mono value: mono 16384 gives 0.5, while stereo
                // 16384 and -16384 give 0.25 + -0.25 = 0.
                for (int i = 0; i < samples.Length; i++) for (int c = 0; c < channels; c++) samples[i] += BitConverter.ToInt16(data, (i * channels + c) * 2) / (32768f * channels);
                return samples;
            }
        }
        private static void Check(uint result, string operation)
        { if (result != 0) throw new InvalidOperationException("Drow audio " + operation + " failed (" + result + ")"); }
    }
}
