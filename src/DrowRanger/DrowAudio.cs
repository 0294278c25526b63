/*
 * Plays the mod's embedded WAV clips through its own PCM output on Windows players, panned and
 * attenuated against the active scene camera. Init loads the prefixed resources into a clip table
 * and adds a driver whose Update calls Tick. Play starts a voice and records it, and Tick drops
 * finished voices and recomputes the gains of the rest. Shutdown stops every voice and disposes
 * the output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace DotaHero.DrowRanger
{
    internal static class DrowAudio
    {
        static DrowPcmOutput output;
        sealed class PositionedVoice
        {
            internal DrowPcmOutput.Voice voice;
            internal Vector3 position;
            internal Transform parent;
            internal float gain;
        }
        static readonly Dictionary<string, float[]> clips = new();
        static readonly List<PositionedVoice> voices = new();
        /// <summary>
        /// Holds the cached product of the game's master and SFX volumes, and the unscaled time
        /// when it is next refreshed.
        /// </summary>
        static float nextVolumeUpdate, gameVolume = 1;

        public static void Init() {
            // Skips batch mode and every platform other than the Windows player, leaving output
            // null so that Play and Tick do nothing.
            if (Application.isBatchMode || Application.platform != RuntimePlatform.WindowsPlayer) return;
            try {
                var assembly = typeof(DrowAudio).Assembly;
                foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith("DrowAudio."))) {
                    // Strips the 10-character prefix and the last four characters, so a resource
                    // named DrowAudio.arrow_1.wav is stored as arrow_1.
                    clips[name[10..^4]] = DrowPcmOutput.ReadWave(assembly.GetManifestResourceStream(name));
                }
                output = new();
                DotaHeroPlugin.instance.gameObject.AddComponent<DrowAudioDriver>();
                Log.Info($"Dota audio: {clips.Count} original WAV samples; Windows PCM output ready.");
            }
            catch (Exception error) { Shutdown(); Log.Error($"Dota audio unavailable: {error}"); }
        }

        public static DrowPcmOutput.Voice Play(string sound, Vector3 position, float volume = 1, Transform parent = null) {
            var listener = Listener();
            if (output == null || !listener) return null;
            // Random.Range with ints excludes its upper bound, so these pick arrow_1 to arrow_4,
            // frost_arrow1 to frost_arrow4, and arrow_impact_1 to arrow_impact_3. Any other name
            // is used as given.
            string key = sound == "arrow" ? $"arrow_{UnityEngine.Random.Range(1, 5)}" : sound == "frost" ? $"frost_arrow{UnityEngine.Random.Range(1, 5)}" : sound == "impact" ? $"arrow_impact_{UnityEngine.Random.Range(1, 4)}" : sound;
            if (!clips.TryGetValue(key, out var samples)) return null;
            var positioned = new PositionedVoice { position = position, parent = parent, gain = volume };
            Gains(positioned, listener, out var left, out var right);
            positioned.voice = output.Play(samples, left, right);
            voices.Add(positioned);
            return positioned.voice;
        }

        public static DrowPcmOutput.Voice PlayVariant(string prefix, Vector3 position, float volume, Transform parent) {
            var keys = clips.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
            return keys.Length == 0 ? null : Play(keys[UnityEngine.Random.Range(0, keys.Length)], position, volume, parent);
        }

        internal static void Tick() {
            if (output == null) return;
            if (output.Error != null) { Log.Error(output.Error); Shutdown(); return; }
            var listener = Listener();
            voices.RemoveAll(v => !v.voice.IsPlaying);
            foreach (var voice in voices) {
                if (voice.parent) voice.position = voice.parent.position;
                Gains(voice, listener, out var left, out var right);
                output.SetGain(voice.voice, left, right);
            }
        }
        static Transform Listener() {
            foreach (var rig in CameraRigController.readOnlyInstancesList) if (rig.sceneCam && rig.sceneCam.isActiveAndEnabled) return rig.sceneCam.transform;
            return null;
        }
        static void Gains(PositionedVoice voice, Transform listener, out float left, out float right) {
            left = right = 0;
            if (!listener) return;
            var delta = voice.position - listener.position;
            var distance = delta.magnitude;
            // Gain is full within 8 units, then scales by 8/distance times a linear fade that
            // reaches zero at 70. At 16 units, that is 0.5 × (1 − 16/70) ≈ 0.39 of the voice gain.
            var gain = voice.gain * Volume * Mathf.Clamp01(1 - distance / 70f) * Mathf.Min(1, 8 / Mathf.Max(1, distance));
            // Uses a constant-power pan: side 0 gives both ears √0.5 ≈ 0.71, and side 1 gives left
            // 0 and right 1.
            var side = Mathf.Clamp(Vector3.Dot(listener.right, delta.normalized), -1, 1);
            left = gain * Mathf.Sqrt((1 - side) * 0.5f);
            right = gain * Mathf.Sqrt((1 + side) * 0.5f);
        }
        static float Volume {
            get {
                // The console variables are read at most every 0.25 s of unscaled time.
                if (Time.unscaledTime >= nextVolumeUpdate) {
                    nextVolumeUpdate = Time.unscaledTime + 0.25f;
                    gameVolume = ReadVolume("volume_master") * ReadVolume("volume_sfx");
                    var muteUnfocused = RoR2.Console.instance ? RoR2.Console.instance.FindConVar("audio_focused_only") : null;
                    // Volume is silenced when the window is unfocused and the focused-only setting
                    // is not "0".
                    if (!Application.isFocused && muteUnfocused != null && muteUnfocused.GetString() != "0") gameVolume = 0;
                }
                return gameVolume * DrowRangerConfig.SoundVolume.Value;
            }
        }
        static float ReadVolume(string name) {
            var value = RoR2.Console.instance ? RoR2.Console.instance.FindConVar(name) : null;
            // Values are percentages, so "50" gives 0.5. A missing or unparsable variable counts
            // as full volume.
            return value != null && float.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) ? Mathf.Clamp01(percent / 100) : 1;
        }
        internal static void Shutdown() {
            foreach (var voice in voices) voice.voice.Stop();
            voices.Clear();
            output?.Dispose();
            output = null;
        }
    }

    public sealed class DrowAudioDriver : MonoBehaviour
    {
        void Update() => DrowAudio.Tick();
        void OnDestroy() => DrowAudio.Shutdown();
        void OnApplicationQuit() => DrowAudio.Shutdown();
    }

    public class DrowEffectSound : MonoBehaviour
    {
        public string sound;
        public float volume = 1;
        /// <summary>
        /// Waits one frame before reading the position, so a position set right after enabling is
        /// the one heard.
        /// </summary>
        void OnEnable() { StartCoroutine(PlayNextFrame()); }
        IEnumerator<object> PlayNextFrame() {
            yield return null;
            DrowAudio.Play(sound, transform.position, volume);
        }
    }
}
