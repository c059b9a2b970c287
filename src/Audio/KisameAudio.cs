using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace KisameSurvivor.Audio
{
    /// <summary>
    /// Kisame's voice lines and sound effects, read as 16-bit PCM WAV files from the plug-in's
    /// audio/ folder: audio/voice/&lt;lang&gt;/&lt;name&gt;_&lt;n&gt;.wav and audio/sfx/&lt;name&gt;_&lt;n&gt;.wav, n in
    /// 1..variants. A missing or unreadable file plays nothing and is logged once.
    /// </summary>
    public static class KisameAudio
    {
        private static string _dir;
        /// <summary>
        /// Keyed by path relative to the plug-in folder. A failed load is stored as null, so the
        /// file is not read or logged again.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Cache = new Dictionary<string, AudioClip>();
        private static float _lastVoice = float.NegativeInfinity;

        /// <summary>"jp" or "en"; the plug-in sets it from its config after Init.</summary>
        public static string Lang = "jp";

        public static void Init(string pluginDir)
        {
            _dir = Path.Combine(pluginDir, "audio");
        }

        /// <summary>
        /// Skipped while less than cooldown seconds have passed since the last voice line started,
        /// or when the chance roll fails. Only a line that plays restarts the cooldown.
        /// </summary>
        public static void Voice(string name, int variants, float volume, float cooldown, float chance, Vector3 position)
        {
            if (Time.time - _lastVoice < cooldown || UnityEngine.Random.value > chance) return;
            if (Play($"voice/{Lang}/{name}", variants, volume, position)) _lastVoice = Time.time;
        }

        public static void Sfx(string name, int variants, float volume, Vector3 position)
        {
            Play($"sfx/{name}", variants, volume, position);
        }

        private static bool Play(string stem, int variants, float volume, Vector3 position)
        {
            var clip = Load($"{stem}_{UnityEngine.Random.Range(1, Mathf.Max(1, variants) + 1)}.wav");
            if (!clip) return false;
            AudioSource.PlayClipAtPoint(clip, position, volume);
            return true;
        }

        private static AudioClip Load(string rel)
        {
            if (Cache.TryGetValue(rel, out var cached)) return cached;
            AudioClip clip = null;
            try
            {
                clip = Decode(File.ReadAllBytes(Path.Combine(_dir, rel)), "audio/" + rel);
            }
            catch (Exception e)
            {
                KisamePlugin.Log.LogWarning($"Sound audio/{rel} not played: {e.Message}");
            }
            Cache[rel] = clip;
            return clip;
        }

        /// <summary>
        /// RIFF/WAVE with a PCM fmt chunk (format 1, 16 bits) and a data chunk; other chunks are
        /// skipped. Samples stay interleaved, as AudioClip.SetData takes them.
        /// </summary>
        private static AudioClip Decode(byte[] b, string name)
        {
            using (var br = new BinaryReader(new MemoryStream(b)))
            {
                if (new string(br.ReadChars(4)) != "RIFF") throw new InvalidDataException("not a RIFF file");
                br.ReadInt32();
                if (new string(br.ReadChars(4)) != "WAVE") throw new InvalidDataException("not a WAVE file");
                int channels = 0, rate = 0;
                while (true)
                {
                    string id = new string(br.ReadChars(4));
                    int size = br.ReadInt32();
                    if (id == "fmt ")
                    {
                        int format = br.ReadInt16();
                        channels = br.ReadInt16();
                        rate = br.ReadInt32();
                        br.ReadBytes(6);
                        int bits = br.ReadInt16();
                        if (format != 1 || bits != 16) throw new InvalidDataException("not 16-bit PCM");
                        br.ReadBytes(size - 16);
                    }
                    else if (id == "data")
                    {
                        if (channels == 0) throw new InvalidDataException("data before fmt");
                        var data = new float[size / 2];
                        for (int i = 0; i < data.Length; i++) data[i] = br.ReadInt16() / 32768f;
                        var clip = AudioClip.Create(name, data.Length / channels, channels, rate, false);
                        clip.SetData(data, 0);
                        return clip;
                    }
                    // Chunks are word-aligned: an odd size carries one pad byte.
                    else br.ReadBytes(size + (size & 1));
                }
            }
        }
    }
}
