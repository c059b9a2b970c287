// Stand-in for UnityEngine's audio (host library not served here): AudioClip keeps its samples;
// AudioSource.PlayClipAtPoint reports the clip, volume and position through Engine.Print.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        // offsetSamples counts sample frames (one value per channel each), as in Unity.
        public bool SetData(float[] data, int offsetSamples) => Move(data, this.data, offsetSamples * channels, true);
        public bool GetData(float[] data, int offsetSamples) => Move(this.data, data, offsetSamples * channels, false);
        static bool Move(float[] from, float[] to, int at, bool into)
        {
            int n = into ? Math.Min(from.Length, to.Length - at) : Math.Min(to.Length, from.Length - at);
            if (at < 0 || n < 0) return false;
            if (into) Array.Copy(from, 0, to, at, n); else Array.Copy(from, at, to, 0, n);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (clip) Engine.Print(string.Format(System.Globalization.CultureInfo.InvariantCulture, "sound {0} volume {1:0.00} at {2}", clip.name, volume, position));
        }
    }
}
