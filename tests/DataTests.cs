/*
 * These tests check the binary pack loaders by writing bytes from Pack to a temporary file and
 * loading that file. Wrong magic and truncated data must fail with the right exception, and good
 * data must come back field by field. A second test holds the hand-written clip table in
 * KisameClipData against the clip pack shipped under assets. A third test drives two
 * KisameEffectPlayer objects, one one-shot and one looping, through Engine.Step. It then reads the
 * texture scrolling on each renderer's own material and checks that the one-shot and its material
 * copy are destroyed after the clip ends.
 */
using System;
using System.IO;
using System.Linq;
using KisameSurvivor.Data;
using KisameSurvivor.Fx;
using UnityEngine;
using Xunit;

namespace KisameSurvivor.Tests
{
    /// <summary>The data loaders, the clip table and the effect player, in this process.</summary>
    public class DataTests
    {
        /// <summary>
        /// The loaders take a file path rather than bytes, so the data goes through a temporary
        /// file. The finally block deletes it even when load throws, which happens in every case of
        /// the wrong-magic and truncated-file test.
        /// </summary>
        private static T Load<T>(Func<string, T> load, byte[] data)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, data);
                return load(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// The first channel, on bone "b", has type 1, two key times and 8 values, which is 4 per
        /// key. The second, on bone "m", has type 3, one key time and 3 values. Rotation[1..] keeps
        /// only the "m" channel, which is why the Idle clip below has a single channel on bone "m".
        /// </summary>
        private static readonly (string, int, float[], float[])[] Rotation =
            { ("b", 1, new[] { 0f, 1f }, new[] { 0f, 0f, 0f, 1f, 0f, 1f, 0f, 0f }), ("m", 3, new[] { 0.5f }, new[] { 7f, 8f, 9f }) };

        /// <summary>
        /// Each case pairs a format with the magic actually written and a cut count. A wrong magic
        /// with cut 0 must give InvalidDataException. The right magic with a non-zero cut, which
        /// the test name calls a truncated file, must give EndOfStreamException.
        /// </summary>
        [Theory]
        [InlineData("GM01", "GMXX", 0, typeof(InvalidDataException))]
        [InlineData("GM01", "GM01", 1, typeof(EndOfStreamException))]
        [InlineData("GA01", "GAXX", 0, typeof(InvalidDataException))]
        [InlineData("GA01", "GA01", 20, typeof(EndOfStreamException))]
        public void PackLoadersThrowOnAWrongMagicOrATruncatedFile(string format, string magic, int cut, Type thrown)
        {
            // The format string only chooses the loader. The magic and cut arguments are what make
            // each pack bad.
            Action load = format == "GM01"
                ? () => Load(KisameModelPack.Load, Pack.Model(new[] { "root" }, "m", 4, true, magic, cut))
                : () => Load(KisameClipSet.Load, Pack.Clips(new[] { ("Idle", 1f, Rotation) }, magic, cut));
            Assert.Throws(thrown, load);
        }

        [Fact]
        public void PackLoadersReadTheDocumentedLayout()
        {
            var model = Load(KisameModelPack.Load, Pack.Model(new[] { "root", "kisame r hand" }, "body", 5, colors: true));
            Assert.Equal(new[] { "root", "kisame r hand" }, model.BoneNames);
            Assert.Equal(new[] { -1, 0 }, model.ParentIndex);
            Assert.Equal(new Vector3(1f, 0f, 0f), model.RestPos[1]);
            // These bindpose numbers are whatever Pack.Model writes for bone 1. The test only
            // requires that the loader puts them in these matrix slots.
            Assert.Equal((101f, 104f, 115f), (model.Bindposes[1].m01, model.Bindposes[1].m10, model.Bindposes[1].m33));
            var sub = model.Submeshes.Single();
            // There are 9 triangle indices for 5 vertices, and the last index must be 4, so the
            // loader has to keep the index list in order.
            Assert.Equal(("body", 5, 9, 4), (sub.Name, sub.Vertices.Length, sub.Triangles.Length, sub.Triangles[^1]));
            Assert.Equal(new Color32(1, 2, 3, 4), sub.Colors[4]);
            // Without the colors flag, Colors must stay null rather than become an empty array.
            Assert.Null(Load(KisameModelPack.Load, Pack.Model(new[] { "root" }, "m", 3)).Submeshes[0].Colors);

            var set = Load(KisameClipSet.Load, Pack.Clips(new[] { ("Run", 0.8f, Rotation), ("Idle", 2f, Rotation[1..]) }));
            var run = set.Clips["Run"];
            Assert.Equal((0.8f, 8, 3), (run.Duration, run.Channels[0].Values.Length, run.Channels[1].Type));
            Assert.Equal(new[] { 7f, 8f, 9f }, run.Channels[1].Values);
            Assert.Equal("m", set.Clips["Idle"].Channels.Single().Bone);
        }

        [Fact]
        public void ClipTableAgreesWithTheShippedClipPack()
        {
            // The pack is read from the test binary's output folder, so this test needs
            // assets/kisame.ganm.gz copied beside it.
            var shipped = KisameClipSet.Load(Path.Combine(AppContext.BaseDirectory, "assets", "kisame.ganm.gz")).Clips;
            foreach (var clip in new[] { "Idle", "Run", "Fall", "Jump", "Land", "Hurt", "Death", "Sheath" }) Assert.True(shipped.ContainsKey(clip), clip);
            // The hit counts here must agree with KisameClipData. Primary1 through Primary4 give
            // 1+1+2+1 = 5 hits, the five damage values JobTests expects from a full primary combo.
            // Utility has no timed hit.
            foreach (var (clip, hits) in new[] { ("Primary1", 1), ("Primary2", 1), ("Primary3", 2), ("Primary4", 1), ("Secondary", 1), ("Utility", 0), ("Special", 1) })
            {
                // Durations must match the shipped clips to 4 decimal places. Each hit time must
                // lie between 0.01 and the clip's duration, so no hit lands on frame zero or after
                // the clip ends.
                Assert.Equal(shipped[clip].Duration, KisameClipData.Duration(clip), 4);
                Assert.Equal(hits, KisameClipData.Hits(clip).Length);
                Assert.All(KisameClipData.Hits(clip), t => Assert.InRange(t, 0.01f, KisameClipData.Duration(clip)));
            }
        }

        [Fact]
        public void EffectPlayerScrollsItsOwnMaterialAndDestroysOnlyAOneShotAndItsCopyAfterItsClip()
        {
            // The asserts below fit Engine.Step advancing 1/60 s. After 30 steps, or 0.5 s, the
            // type 3 channel is halfway between keys (0, 0) and (1, 0.5), giving an expected
            // offset of x 0.5 and y -0.25, with the second value's sign flipped. The type 4
            // channel has one key, (2, 3), which becomes mainTextureScale.
            var clip = new KisameClip
            {
                Name = "Play", Duration = 1f, Channels = new[]
                {
                    new KisameChannel { Bone = "m", Type = 3, Times = new[] { 0f, 1f }, Values = new[] { 0f, 0f, 0f, 1f, 0.5f, 0f } },
                    new KisameChannel { Bone = "m", Type = 4, Times = new[] { 0f }, Values = new[] { 2f, 3f, 0f } },
                },
            };
            // The channels' bone "m" matches this submesh name, which is how the player pairs the
            // clip with the renderer.
            var pack = new KisameModelPack { Submeshes = new() { new KisameSubmesh { Name = "m" } } };
            // The cast picks the Material(Shader) constructor, because a bare null would be
            // ambiguous with Material(Material).
            var shared = new Material((Shader)null);
            (GameObject, SkinnedMeshRenderer) Spawn(bool loop)
            {
                var go = new GameObject("fx");
                var smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMaterial = shared;
                go.AddComponent<KisameEffectPlayer>().Init(clip, pack, new[] { smr }, loop);
                return (go, smr);
            }
            var (once, onceRenderer) = Spawn(false);
            var (looping, loopRenderer) = Spawn(true);

            for (int f = 0; f < 30; f++) Engine.Step();
            Assert.Equal(0.5f, onceRenderer.material.mainTextureOffset.x, 3);
            Assert.Equal(-0.25f, onceRenderer.material.mainTextureOffset.y, 3);
            Assert.Equal(new Vector2(2f, 3f), onceRenderer.material.mainTextureScale);
            // The shared material must still have its default offset, which proves the player
            // wrote to the renderer's own copy and not to the asset.
            Assert.Equal(default(Vector2), shared.mainTextureOffset);
            // The copy is kept so it can be checked after its owner is destroyed.
            var copy = onceRenderer.material;

            // 36 more steps make 66, or 1.1 s, which is past the one-shot's 1 s duration. The
            // looping clip wraps back to 0.1 s, giving the 0.1 offset asserted below.
            for (int f = 0; f < 36; f++) Engine.Step();
            // The ! operator relies on Unity's Object truth test, under which a destroyed object
            // counts as false.
            Assert.True(!once, "the one-shot outlived its clip");
            Assert.True(!copy, "the one-shot's material copy outlived it");
            Assert.True(shared);
            Assert.True(looping);
            Assert.Equal(0.1f, loopRenderer.material.mainTextureOffset.x, 3);
        }
    }
}
