using System.Collections.Generic;
using System.IO;

namespace KisameSurvivor.Data
{
    /// <summary>Clips by name, as the animation driver and the effect player look them up.</summary>
    public sealed class KisameClipSet
    {
        public readonly Dictionary<string, KisameClip> Clips = new Dictionary<string, KisameClip>();

        /// <summary>
        /// The file is gzip'd and little-endian: magic "GA01", Int32 clip count, then per clip a
        /// name, float duration in seconds and Int32 channel count, and per channel a bone or
        /// submesh name, Int32 type (0 position, 1 rotation, 2 scale, 3 UV offset, 4 UV scale),
        /// Int32 key count, the key times (floats) and the values (4 floats a key x, y, z, w for
        /// rotation, 3 for every other type). Strings carry a UInt16 byte-length prefix and are
        /// UTF-8. A repeated clip name keeps the last clip.
        /// </summary>
        public static KisameClipSet Load(string path)
        {
            using (BinaryReader br = PackReader.Open(path, "GA01"))
            {
                var set = new KisameClipSet();
                int n = br.ReadInt32();
                for (int c = 0; c < n; c++)
                {
                    var clip = new KisameClip { Name = PackReader.Str(br), Duration = br.ReadSingle() };
                    clip.Channels = new KisameChannel[br.ReadInt32()];
                    for (int i = 0; i < clip.Channels.Length; i++)
                    {
                        var ch = new KisameChannel { Bone = PackReader.Str(br), Type = br.ReadInt32() };
                        int keys = br.ReadInt32();
                        ch.Times = PackReader.Floats(br, keys);
                        ch.Values = PackReader.Floats(br, keys * (ch.Type == 1 ? 4 : 3));
                        clip.Channels[i] = ch;
                    }
                    set.Clips[clip.Name] = clip;
                }
                return set;
            }
        }
    }

    public sealed class KisameClip
    {
        public string Name;
        public float Duration;
        public KisameChannel[] Channels;
    }

    public sealed class KisameChannel
    {
        /// <summary>A bone name, or a submesh name for the UV types.</summary>
        public string Bone;
        public int Type;
        public float[] Times;
        public float[] Values;
    }
}
