/*
 * Builds a throwaway copy of the shipped build and assets in a temp folder, lets tests add or
 * overwrite files, and runs the entry assembly there under dotnet, returning its standard output.
 * Pack writes the gzip-compressed model, clip and effect formats and small WAV files byte by byte,
 * and its cut argument drops trailing bytes to make truncated inputs. Steps and Damage slice that
 * output per step and pull out damage numbers. Put overwrites, so calls made after the constructor
 * replace shipped files, and Dispose deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace KisameSurvivor.Tests
{
    /// <summary>
    /// A fresh copy of the plug-in folder in a temp folder, user files added to it, and one run of
    /// the start there as its own process.
    /// </summary>
    public sealed class Start : IDisposable
    {
        /// <summary>
        /// These are copied from AppContext.BaseDirectory, and File.Copy throws if any is missing
        /// there.
        /// </summary>
        private static readonly string[] Shipped =
            { "Example.dll", "Example.runtimeconfig.json", "Example.deps.json", "KisameSurvivor.dll", "HostStubs.dll" };

        /// <summary>
        /// The field initializer runs before the constructor body, so each instance gets its own
        /// new folder before anything is copied into it.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("kisame-").FullName;

        public Start()
        {
            string from = AppContext.BaseDirectory;
            foreach (var f in Shipped) File.Copy(Path.Combine(from, f), Path.Combine(Dir, f));
            // Paths stay relative to the base folder, so shipped assets land under Dir/assets.
            foreach (var f in Directory.GetFiles(Path.Combine(from, "assets"), "*", SearchOption.AllDirectories))
                Put(Path.GetRelativePath(from, f), File.ReadAllBytes(f));
        }

        /// <summary>
        /// Creates any missing folders and overwrites an existing file; returning this lets calls
        /// chain.
        /// </summary>
        public Start Put(string rel, byte[] data)
        {
            string path = Path.Combine(Dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return this;
        }

        public Start Config(string voiceLanguage) =>
            Put("BepInEx/config/com.modauthor.kisamesurvivor.cfg", Encoding.UTF8.GetBytes($"[Audio]\nVoiceLanguage = {voiceLanguage}\n"));

        /// <summary>Every variant 1..n of a sound, as the audio may pick any of them.</summary>
        public Start Sound(string stem, int n, short bits = 16)
        {
            // For example, stem voice/jp/hurt_m with n 4 writes hurt_m_1.wav to hurt_m_4.wav.
            for (int i = 1; i <= n; i++) Put($"audio/{stem}_{i}.wav", Pack.Wav(bits));
            return this;
        }

        /// <summary>An effect set of one submesh "m" whose clips each scroll its UV offset.</summary>
        public Start Effect(string set, params string[] clips)
        {
            Put($"assets/fx/{set}.gmdl.gz", Pack.Model(new[] { "root" }, "m", 6));
            // Each clip lasts 0.5 and has one channel on m with keys at 0 and 0.5, carrying six
            // values, three per key.
            Put($"assets/fx/{set}.ganm.gz", Pack.Clips(clips.Select(c => (c, 0.5f, new[] { ("m", 3, new[] { 0f, 0.5f }, new[] { 0f, 0f, 0f, 1f, 1f, 0f }) })).ToArray()));
            return Put($"assets/fx/{set}.mat.tsv", Encoding.UTF8.GetBytes("m\t\t0\t0\t0\t1\t1\t0\t0.5\n"));
        }

        public string Run(params string[] steps)
        {
            // Both streams are redirected, and both are read asynchronously before the wait, so a
            // full pipe cannot stall the child.
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(Dir, "Example.dll"));
            foreach (var s in steps) psi.ArgumentList.Add(s);
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEndAsync();
            // After 60 s the process is killed along with its children, and the test fails.
            if (!p.WaitForExit(60000))
            {
                p.Kill(true);
                Assert.Fail("the start did not end within 60 s");
            }
            // A nonzero exit fails with both streams in the message, and any "[Error" in the
            // output also fails.
            Assert.True(p.ExitCode == 0, $"exit {p.ExitCode}: {err.Result}{output.Result}");
            Assert.DoesNotContain("[Error", output.Result);
            // Turning CRLF into LF lets patterns written with \n match on every platform.
            return output.Result.Replace("\r\n", "\n");
        }

        /// <summary>What each step printed: [0] is the load, [i] the i-th step.</summary>
        public static string[] Steps(string output) => ("\n" + output).Split("\n> ");

        /// <summary>The numbers after "damage: Kisame -> {victim}" with the given source, in order.</summary>
        public static float[] Damage(string output, string source, string victim = @"\w+") =>
            Regex.Matches(output, $@"damage: Kisame -> {victim} ([\d.]+) \(source {source}\)")
                 .Select(m => F(m.Groups[1].Value)).ToArray();

        /// <summary>
        /// The invariant culture parses "40.8" with a dot whatever the machine's locale.
        /// </summary>
        public static float F(string number) => float.Parse(number, System.Globalization.CultureInfo.InvariantCulture);

        public void Dispose()
        {
            // An IOException, such as a file still held open, leaves the folder behind rather than
            // failing the test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    /// <summary>Files in the formats the plug-in reads (see the loaders' doc comments).</summary>
    public static class Pack
    {
        /// <summary>
        /// Runs write into memory, drops the last cut bytes and gzips the rest; with cut 0, ..^0
        /// keeps everything.
        /// </summary>
        public static byte[] Gz(Action<BinaryWriter> write, int cut = 0)
        {
            var raw = new MemoryStream();
            // leaveOpen is true so raw can still be read after the writer flushes on dispose.
            using (var w = new BinaryWriter(raw, Encoding.UTF8, true)) write(w);
            var data = raw.ToArray()[..^cut];
            var ms = new MemoryStream();
            // The gzip stream is disposed before ToArray so its final block and trailer are
            // already in ms.
            using (var gz = new GZipStream(ms, CompressionLevel.Fastest)) gz.Write(data);
            return ms.ToArray();
        }

        public static void Str(BinaryWriter w, string s)
        {
            var b = Encoding.UTF8.GetBytes(s);
            // BinaryWriter is little-endian, so "root" becomes 04 00 followed by its four bytes.
            w.Write((ushort)b.Length);
            w.Write(b);
        }

        private static void Floats(BinaryWriter w, int n, Func<int, float> f)
        {
            for (int i = 0; i < n; i++) w.Write(f(i));
        }

        /// <summary>
        /// GM01: bone i has parent i-1, rest position (i, 0, 0) and bindpose floats 100 i + k; one
        /// submesh of a fan of <paramref name="verts"/> vertices, with colours (1, 2, 3, 4) when asked.
        /// </summary>
        public static byte[] Model(string[] bones, string sub, int verts, bool colors = false, string magic = "GM01", int cut = 0) => Gz(w =>
        {
            w.Write(Encoding.ASCII.GetBytes(magic));
            w.Write(bones.Length);
            for (int i = 0; i < bones.Length; i++)
            {
                Str(w, bones[i]);
                // The first bone's parent is -1.
                w.Write(i - 1);
                Floats(w, 3, k => k == 0 ? i : 0f);
                Floats(w, 4, k => k == 3 ? 1f : 0f);
                Floats(w, 3, k => 1f);
                Floats(w, 16, k => 100 * i + k);
            }
            w.Write(1);
            Str(w, sub);
            w.Write(verts);
            // A fan of verts vertices has verts - 2 triangles, so 6 vertices give 12 indices.
            w.Write(3 * (verts - 2));
            w.Write((byte)(colors ? 1 : 0));
            // k/3 is integer division, so vertex v sits at (cos v, 0, sin v) on the unit circle, v
            // radians round.
            Floats(w, verts * 3, k => k % 3 == 0 ? MathF.Cos(k / 3) : k % 3 == 1 ? 0f : MathF.Sin(k / 3));
            Floats(w, verts * 3, k => k % 3 == 1 ? 1f : 0f);
            Floats(w, verts * 2, k => 0.5f);
            for (int i = 0; i < verts; i++)
            {
                w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                Floats(w, 4, k => k == 0 ? 1f : 0f);
            }
            if (colors) for (int i = 0; i < verts; i++) w.Write(new byte[] { 1, 2, 3, 4 });
            // Fan triangles are (0, i - 1, i) for each i from 2, written as ints.
            for (int i = 2; i < verts; i++) { w.Write(0); w.Write(i - 1); w.Write(i); }
        }, cut);

        /// <summary>GA01: clips of (name, duration, channels of (bone, type, key times, values)).</summary>
        public static byte[] Clips((string Name, float Duration, (string, int, float[], float[])[] Channels)[] clips, string magic = "GA01", int cut = 0) => Gz(w =>
        {
            w.Write(Encoding.ASCII.GetBytes(magic));
            w.Write(clips.Length);
            foreach (var c in clips)
            {
                Str(w, c.Name);
                w.Write(c.Duration);
                w.Write(c.Channels.Length);
                foreach (var (bone, type, times, values) in c.Channels)
                {
                    Str(w, bone);
                    w.Write(type);
                    // Only the key count is written, and the values follow with no count of their
                    // own.
                    w.Write(times.Length);
                    foreach (var t in times) w.Write(t);
                    foreach (var v in values) w.Write(v);
                }
            }
        }, cut);

        /// <summary>FM01: one triangle per named mesh, no texture.</summary>
        public static byte[] Fx(string magic, params string[] meshes) => Gz(w =>
        {
            w.Write(Encoding.ASCII.GetBytes(magic));
            w.Write(meshes.Length);
            foreach (var m in meshes)
            {
                Str(w, m);
                // An empty texture name.
                Str(w, "");
                w.Write(3);
                w.Write(3);
                // The three positions are (0,0,0), (1,0,0) and (0,1,0).
                Floats(w, 9, k => k == 3 || k == 7 ? 1f : 0f);
                Floats(w, 9, k => k % 3 == 1 ? 1f : 0f);
                Floats(w, 6, k => 0f);
                for (uint i = 0; i < 3; i++) w.Write(i);
            }
        });

        /// <summary>A mono 8 kHz RIFF/WAVE file of 8 silent samples.</summary>
        public static byte[] Wav(short bits)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                // The RIFF size of 36 + 16 counts the 36 header bytes after the size field plus 16
                // data bytes.
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + 16); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // PCM format 1, one channel at 8000 Hz, and a byte rate of 8000 * bits / 8, for
                // example 16000 at 16 bits.
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000 * bits / 8);
                w.Write((short)(bits / 8)); w.Write(bits);
                // 16 zero bytes of data are 8 samples at 16 bits but 16 samples at 8 bits.
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(16); w.Write(new byte[16]);
            }
            return ms.ToArray();
        }
    }
}
