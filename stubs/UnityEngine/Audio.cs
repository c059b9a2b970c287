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

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        // offsetSamples counts sample frames (one value per channel each), as in Unity.
        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length - at);
            if (at < 0 || n < 0) return false;
            Array.Copy(data, 0, this.data, at, n);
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
