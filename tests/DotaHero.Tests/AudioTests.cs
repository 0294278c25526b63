/*
 * Exercises the plug-in's wave reader, its software stereo mixer and its sound playback inside the
 * hosted game. Wave builds a 16-bit PCM wave file in memory, with every header field open to
 * override so that each rejection can be triggered. The mixer tests take the output's private gate
 * lock by reflection, then call Mix by hand on a small buffer and compare it with Scaled values.
 * AudioInGameTests reaches DrowAudio's static output and clip table by reflection, adds a test
 * tone, and reads each ear's gain back from one mixed stereo frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using DotaHero.DrowRanger;
using RoR2;
using Xunit;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace DotaHero.Tests;

public class AudioTests
{
    /// <summary>
    /// Writes the RIFF tag, the RIFF size, the kind tag, a 16-byte fmt chunk, then the data chunk.
    /// Both sizes are counted as two bytes per sample whatever bits says. Three samples give a RIFF
    /// size of 42, a data length of 6 and a 50-byte file.
    /// </summary>
    static byte[] Wave(short[] pcm, ushort channels = 1, uint rate = 44100, ushort bits = 16, ushort format = 1,
        string riff = "RIFF", string kind = "WAVE", int declaredExtra = 0)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the writer is disposed, and disposing the
        // writer flushes it.
        using (var w = new BinaryWriter(stream, Encoding.ASCII, true))
        {
            w.Write(Encoding.ASCII.GetBytes(riff)); w.Write(36 + pcm.Length * 2); w.Write(Encoding.ASCII.GetBytes(kind));
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write(format); w.Write(channels); w.Write(rate);
            // The byte rate and block align come from the same arguments, so a mono 16-bit file at
            // 44100 declares 88200 bytes a second and 2 bytes a frame.
            w.Write(rate * channels * bits / 8); w.Write((ushort)(channels * bits / 8)); w.Write(bits);
            // declaredExtra makes the data chunk claim more bytes than follow, which simulates a
            // file cut short.
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(pcm.Length * 2 + declaredExtra);
            foreach (var s in pcm) w.Write(s);
        }
        return stream.ToArray();
    }

    static float[] Read(byte[] wave) => DrowPcmOutput.ReadWave(new MemoryStream(wave));

    /// <summary>
    /// Gives the 16-bit sample the tests expect for a mixed value: it clamps to [-1, 1], scales by
    /// 32767 and truncates toward zero, so 0.5 gives 16383.
    /// </summary>
    static short Scaled(float v) => (short)(Math.Max(-1, Math.Min(1, v)) * 32767f);

    // Holding the output's lock keeps its pump thread from mixing while a test mixes by hand.
    static object Gate(DrowPcmOutput output) =>
        typeof(DrowPcmOutput).GetField("gate", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(output);

    [Fact]
    public void ReadWaveDecodesMonoAndStereoPcm16At44100()
    {
        // The expected values show division by 32768: 16384 reads as 0.5 and -32768 as -1. In the
        // stereo case, (16384 + 0) / 2 gives 0.25 and (-16384 - 16384) / 2 gives -0.5.
        Assert.Equal(new[] { 0.5f, -1f, 0f }, Read(Wave(new short[] { 16384, -32768, 0 })));
        // Stereo frames are averaged into one channel.
        Assert.Equal(new[] { 0.25f, -0.5f }, Read(Wave(new short[] { 16384, 0, -16384, -16384 }, channels: 2)));
    }

    [Fact]
    public void ReadWaveRejectsOtherFormatsAndBrokenFiles()
    {
        // Each bad file differs from an accepted one in one way: the RIFX tag, a non-WAVE kind,
        // format code 3, a 48000 rate, 8 bits, three channels, a data chunk claiming 100 bytes too
        // many, no samples at all, or stereo with an odd sample count, which leaves a partial
        // frame.
        var one = new short[] { 1, 2 };
        foreach (var bad in new[]
        {
            Wave(one, riff: "RIFX"), Wave(one, kind: "AVI "), Wave(one, format: 3), Wave(one, rate: 48000),
            Wave(one, bits: 8), Wave(one, channels: 3), Wave(one, declaredExtra: 100), Wave(new short[0]),
            Wave(new short[] { 1, 2, 3 }, channels: 2),
        })
            Assert.Throws<InvalidDataException>(() => Read(bad));
    }

    [Fact]
    public void EverySoundTheCodePlaysIsEmbeddedAndReadable()
    {
        // Seventeen names: six fixed ones, arrow_1 to arrow_4, frost_arrow1 to frost_arrow4 with
        // no underscore, and arrow_impact_1 to arrow_impact_3. Each must be a DrowAudio.<name>.wav
        // resource in the plug-in assembly.
        var names = new[] { "multishot_channel", "attack_arc_layer", "arcana_hud_death", "arc_reload", "silence", "marksmanship_target" }
            .Concat(Enumerable.Range(1, 4).SelectMany(i => new[] { $"arrow_{i}", $"frost_arrow{i}" }))
            .Concat(Enumerable.Range(1, 3).Select(i => $"arrow_impact_{i}"));
        var assembly = typeof(DrowPcmOutput).Assembly;
        foreach (var name in names)
            using (var stream = assembly.GetManifestResourceStream($"DrowAudio.{name}.wav"))
            {
                // The name is the failure message, so a missing resource says which one it is.
                Assert.True(stream != null, name);
                Assert.NotEmpty(DrowPcmOutput.ReadWave(stream));
            }
    }

    [Fact]
    public void MixerAddsVoicesByGainClipsStopsAtTheEndAndKeepsFortyVoices()
    {
        using var output = new DrowPcmOutput();
        // Without the lock, the pump could advance or finish voices between a Play and the Mix
        // that checks it.
        lock (Gate(output))
        {
            // Eight shorts hold four interleaved stereo frames, left then right.
            var pcm = new short[8];
            // The two gains are left then right. Frame 0 is left 0.25 × 1 + 0.5 × 0.5 = 0.5 and
            // right 0.25 × 0.5 + 0.5 × -1 = -0.375.
            var a = output.Play(Enumerable.Repeat(0.25f, 100).ToArray(), 1f, 0.5f);
            var b = output.Play(Enumerable.Repeat(0.5f, 100).ToArray(), 0.5f, -1f);
            output.Mix(pcm);
            Assert.Equal(Scaled(0.25f + 0.25f), pcm[0]);
            Assert.Equal(Scaled(0.125f - 0.5f), pcm[1]);
            a.Stop(); b.Stop();

            // Gains of 2 and -2 push 0.9 to ±1.8, which clamps to 32767 and -32767, not -32768.
            var loud = output.Play(Enumerable.Repeat(0.9f, 100).ToArray(), 2f, -2f);
            output.Mix(pcm);
            Assert.Equal(new short[] { 32767, -32767 }, pcm[..2]);
            loud.Stop();

            // Three samples fill three frames, or six shorts; the last frame is zero-filled and
            // the voice reports finished.
            var shortVoice = output.Play(new[] { 0.5f, 0.5f, 0.5f }, 1f, 1f);
            output.Mix(pcm);
            Assert.Equal(new[] { Scaled(0.5f), Scaled(0.5f), Scaled(0.5f), Scaled(0.5f), Scaled(0.5f), Scaled(0.5f), (short)0, (short)0 }, pcm);
            Assert.False(shortVoice.IsPlaying);

            var longSound = new float[44100];
            // The list is empty here, since a, b and loud were stopped and shortVoice ran out.
            // Playing 41 one-second voices drops the oldest, voices[0]. One more play drops the
            // next oldest, voices[1], and leaves voices[2] playing.
            var voices = Enumerable.Range(0, 41).Select(_ => output.Play(longSound, 1f, 1f)).ToList();
            Assert.False(voices[0].IsPlaying);
            Assert.All(voices.Skip(1), v => Assert.True(v.IsPlaying));
            output.Play(longSound, 1f, 1f);
            Assert.False(voices[1].IsPlaying);
            Assert.True(voices[2].IsPlaying);
        }
    }

    /// <summary>
    /// On Linux, .NET's Environment.SetEnvironmentVariable does not reach the C library's
    /// environment, so the variable is set and removed through libc directly.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")] static extern int SetNativeEnv(string name, string value, int overwrite);
    [DllImport("libc", EntryPoint = "unsetenv")] static extern int UnsetNativeEnv(string name);

    [Fact]
    public void OutputWritesTheMixedPcmToTheDevice()
    {
        // On other platforms the test returns at once and passes without checking anything.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return;
        var path = Path.Combine(Path.GetTempPath(), $"drow-winmm-{Guid.NewGuid():N}.pcm");
        // The stand-in device reads DROW_WINMM_OUT from the native environment when opened.
        SetNativeEnv("DROW_WINMM_OUT", path, 1);
        try
        {
            // A rising ramp of 300 distinct values makes the expected byte run unlikely to match
            // anywhere by chance.
            var samples = Enumerable.Range(1, 300).Select(k => k / 1024f).ToArray();
            DrowPcmOutput.Voice voice;
            using (var output = new DrowPcmOutput())
            {
                voice = output.Play(samples, 1f, 0.5f);
                var clock = Stopwatch.StartNew();
                while (voice.IsPlaying && clock.ElapsedMilliseconds < 3000) Thread.Sleep(5);
                Thread.Sleep(30);
            }
            Assert.False(voice.IsPlaying);
            var written = File.ReadAllBytes(path);
            // Output arrives in whole blocks of 441 frames of 4 bytes each, which is 10 ms at
            // 44100.
            Assert.Equal(0, written.Length % (441 * 4));
            // With gains 1 and 0.5, each frame is Scaled(s) on the left and Scaled(s × 0.5) on the
            // right, as little-endian shorts. The run must appear unbroken, even across block
            // boundaries.
            var expected = samples.SelectMany(s => BitConverter.GetBytes(Scaled(s)).Concat(BitConverter.GetBytes(Scaled(s * 0.5f)))).ToArray();
            Assert.True(written.AsSpan().IndexOf(expected) >= 0, "the voice's frames are in the device output");
        }
        finally
        {
            // The finally removes the variable and the file even when an assertion fails, so a
            // later output opened in this process does not write to the deleted path.
            UnsetNativeEnv("DROW_WINMM_OUT");
            File.Delete(path);
        }
    }
}

/// <summary>
/// The shared collection runs the game once for these tests, and xUnit does not run tests of one
/// collection in parallel with each other.
/// </summary>
[Collection("game")]
public class AudioInGameTests
{
    /// <summary>
    /// The helpers read private fields: DrowAudio's static output and clips, and the voices list of
    /// a given output.
    /// </summary>
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    static object Get(Type type, string field, object from = null) => type.GetField(field, Any).GetValue(from);
    static DrowPcmOutput Output => (DrowPcmOutput)Get(typeof(DrowAudio), "output");
    static Dictionary<string, float[]> Clips => (Dictionary<string, float[]>)Get(typeof(DrowAudio), "clips");
    static List<DrowPcmOutput.Voice> Voices(DrowPcmOutput output) => (List<DrowPcmOutput.Voice>)Get(typeof(DrowPcmOutput), "voices", output);

    /// <summary>
    /// xUnit constructs the class for each test, so every test starts from a reset host with the
    /// camera at the origin facing +z. In Heard, x is therefore to the right and z straight ahead.
    /// </summary>
    public AudioInGameTests()
    {
        Host.Reset();
        Host.Camera.transform.position = Vector3.zero;
        Host.Camera.transform.rotation = Quaternion.identity;
    }

    // A steady tone put into the plug-in's clip table, played at (x, 0, z) before the scene camera
    // and mixed for one frame; returns each ear's gain as the output heard it.
    static (float left, float right) Heard(float x, float z, float volume = 1f)
    {
        // One second of constant 0.5, so a single mixed frame reads the gains directly.
        Clips["test_tone"] = Enumerable.Repeat(0.5f, 44100).ToArray();
        try
        {
            var voice = DrowAudio.Play("test_tone", new Vector3(x, 0f, z), volume);
            var pcm = new short[2];
            Output.Mix(pcm);
            // Stopping the voice keeps the tone from sounding on or taking a place among the
            // output's voices.
            voice.Stop();
            // Dividing by 16383.5, half of 32767, turns a sample back into a gain. A gain of 1
            // gives 16383, which reads as about 0.99997.
            return (pcm[0] / 16383.5f, pcm[1] / 16383.5f);
        }
        finally { Clips.Remove("test_tone"); }
    }

    [Fact]
    public void PlayedSoundsFadeWithDistanceAndPanToTheirSide()
    {
        // Straight ahead at 4, 20 and 50 m, both ears match and the gain falls with distance but
        // is still above zero at 50 m. At 75 m nothing is heard.
        var near = Heard(0f, 4f); var mid = Heard(0f, 20f); var far = Heard(0f, 50f);
        Assert.Equal(near.left, near.right);
        Assert.True(near.left > mid.left && mid.left > far.left && far.left > 0f, $"{near} {mid} {far}");
        Assert.Equal((0f, 0f), Heard(0f, 75f));
        var right = Heard(10f, 0f);
        Assert.Equal(0f, right.left);
        Assert.True(right.right > 0f);
        // At 10 m to one side, only that ear hears the sound. The mirrored position gives the same
        // gain, swapped to the other ear.
        Assert.Equal((right.right, 0f), Heard(-10f, 0f));
    }

    [Fact]
    public void ConfigVolumeAndGameVolumeConvarsScaleTheGainAndZeroSilences()
    {
        var config = DrowRangerConfig.SoundVolume;
        float before = config.Value;
        var console = RoR2.Console.instance;
        try
        {
            config.Value = 1f;
            float full = Heard(0f, 10f).left;
            config.Value = 0.5f;
            // The 1e-3 tolerance absorbs 16-bit rounding; config volume scales the gain in
            // proportion.
            Assert.Equal(full / 2, Heard(0f, 10f).left, 1e-3f);
            config.Value = 0f;
            Assert.Equal((0f, 0f), Heard(0f, 10f));
            config.Value = 1f;
            // Convars are re-read every 0.25 s of unscaled time.
            console.FindConVar("volume_sfx").SetString("50");
            // Each 0.3 s wait outlasts the 0.25 s re-read interval, so the new convar value is in
            // force before the next Heard. volume_sfx 50 halves the gain.
            Host.Wait(0.3f);
            Assert.Equal(full / 2, Heard(0f, 10f).left, 1e-3f);
            // With audio_focused_only at the "1" the finally restores, losing focus silences the
            // output. Setting the convar to "0" brings the halved gain back.
            UnityEngine.Application.isFocused = false;
            Host.Wait(0.3f);
            Assert.Equal(0f, Heard(0f, 10f).left);
            console.FindConVar("audio_focused_only").SetString("0");
            Host.Wait(0.3f);
            Assert.Equal(full / 2, Heard(0f, 10f).left, 1e-3f);
        }
        finally
        {
            config.Value = before;
            UnityEngine.Application.isFocused = true;
            console.FindConVar("volume_sfx").SetString("100");
            console.FindConVar("audio_focused_only").SetString("1");
            // The last wait lets the restored values be re-read before another test in the
            // collection plays sounds.
            Host.Wait(0.3f);
        }
    }

    // The voice cues the output was given while the world ran, oldest first; the test holds the
    // mixer's lock meanwhile, so no voice finishes and leaves the output before it is read.
    static string[] VoiceCues(Action run)
    {
        var output = Output;
        lock (typeof(DrowPcmOutput).GetField("gate", Any).GetValue(output))
        {
            // A snapshot of the voices before run; Except then keeps only those added during it.
            var before = Voices(output).ToList();
            run();
            // Inverts the clip table, keyed by the sample arrays themselves, so a voice's samples
            // field finds its clip name by reference.
            var names = Clips.ToDictionary(c => c.Value, c => c.Key);
            // Arrow and impact sounds are dropped, leaving only the three named cues, in the order
            // their voices were added.
            return Voices(output).Except(before).Select(v => names[v.samples])
                .Where(n => n is "attack_arc_layer" or "arc_reload" or "arcana_hud_death").ToArray();
        }
    }

    [Fact]
    public void ArcanaVoicePlaysAttackThenReloadAndTheDeathCueOnce()
    {
        // With skin index 1, a single primary press at a monster 20 m away must add the attack cue
        // and then the reload cue. A fatal hit must add the death cue exactly once within a
        // second.
        Host.Skin = 1;
        var player = Host.Spawn();
        Host.Enemy(20f);
        Assert.Equal(new[] { "attack_arc_layer", "arc_reload" }, VoiceCues(() => { Host.Hold("primary", 0f); Host.Wait(1f); }));
        Assert.Equal(new[] { "arcana_hud_death" },
            VoiceCues(() => { player.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f }); Host.Wait(1f); }));
    }

    [Fact]
    public void DefaultSkinHasNoVoiceCues()
    {
        // After Reset, with no skin chosen, the same press adds none of the three cues.
        Host.Spawn();
        Host.Enemy(20f);
        Assert.Empty(VoiceCues(() => { Host.Hold("primary", 0f); Host.Wait(1f); }));
    }
}
