using System;
using System.Collections.Generic;

namespace KisameSurvivor.Data
{
    /// <summary>
    /// Length and hit times, in clip seconds, of each action clip; the skill states divide both by
    /// their playback speed. The lengths match the clips in assets/kisame.ganm.gz.
    /// </summary>
    public static class KisameClipData
    {
        static readonly Dictionary<string, (float Duration, float[] Hits)> Table = new Dictionary<string, (float, float[])>
        {
            ["Primary1"] = (1.0f, new[] { 0.45f }),
            ["Primary2"] = (1.0f, new[] { 0.45f }),
            // 290 % dealt as two cuts of 145 %.
            ["Primary3"] = (1.2f, new[] { 0.4f, 0.75f }),
            ["Primary4"] = (1.4f, new[] { 0.7f }),
            ["Secondary"] = (1.2f, new[] { 0.5f }),
            // The dash strikes whatever it passes on its own, so its clip marks no hits.
            ["Utility"] = (0.5f, new float[0]),
            ["Special"] = (1.5f, new[] { 0.7f }),
        };

        // A clip not in the table lasts 1 s and has no hits, so a state playing it still ends.
        public static float Duration(string clip) => Table.TryGetValue(clip, out var e) ? e.Duration : 1f;

        public static float[] Hits(string clip) => Table.TryGetValue(clip, out var e) ? e.Hits : Array.Empty<float>();
    }
}
