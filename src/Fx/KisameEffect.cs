/*
 * Loads effect sets from the fx asset folder into a per-set cache and spawns animated effect
 * GameObjects from them. Spawn calls Load, builds a bone hierarchy in the model pack's rest pose
 * and adds one skinned renderer per submesh, using material settings from the .mat.tsv table. It
 * then attaches a KisameAnimDriver to move the bones and a KisameEffectPlayer to animate texture
 * offset and scale. The player works on its own material copies, samples its channels every frame,
 * and destroys a one-shot effect shortly after its clip ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using KisameSurvivor.Data;
using KisameSurvivor.Model;
using UnityEngine;

namespace KisameSurvivor.Fx
{
    /// <summary>
    /// In-game effect meshes. Instances the .gmdl/.ganm/.mat.tsv effect assets
    /// through our own rig+driver.
    /// </summary>
    public static class KisameEffect
    {
        /// <summary>
        /// Keyed by set name; holds null for sets that were missing or failed, so Load tries each
        /// set name only once.
        /// </summary>
        private static readonly Dictionary<string, Asset> Assets = new Dictionary<string, Asset>();

        /// <summary>
        /// One loaded effect set. Meshes[i] is built from Pack.Submeshes[i], so renderer, mesh and
        /// submesh share one index.
        /// </summary>
        private sealed class Asset
        {
            public KisameModelPack Pack;
            public KisameClipSet Clips;
            public Mesh[] Meshes;
            /// <summary>
            /// Keyed by the first column, the submesh name, with the other eight columns in order.
            /// mat[0] is diffuse, mat[1] blend, mat[2..5] ox/oy/sx/sy, mat[6] nodepth and mat[7]
            /// light. A repeated submesh name keeps its last line.
            /// </summary>
            public readonly Dictionary<string, string[]> Mats = new Dictionary<string, string[]>();
        }

        private static Asset Load(string set)
        {
            // A cached null also returns here, so a failed set is not read from disk again.
            if (Assets.TryGetValue(set, out Asset cached)) return cached;
            Asset asset = null;
            try
            {
                string dir = Path.Combine(KisameAssets.AssetRoot, "fx");
                string gmdl = Path.Combine(dir, set + ".gmdl.gz");
                // With no .gmdl.gz file the asset stays null and that null is cached; no warning
                // is logged.
                if (File.Exists(gmdl))
                {
                    asset = new Asset
                    {
                        Pack = KisameModelPack.Load(gmdl),
                        Clips = KisameClipSet.Load(Path.Combine(dir, set + ".ganm.gz")),
                    };
                    // The .ganm.gz and .mat.tsv files must exist once the .gmdl.gz does. If either
                    // is missing, the exception goes to the catch below.
                    foreach (var line in File.ReadAllLines(Path.Combine(dir, set + ".mat.tsv")))
                    {
                        var c = line.Split('\t');
                        // submesh, diffuse, blend, ox, oy, sx, sy, nodepth, light
                        if (c.Length >= 9) asset.Mats[c[0]] = new[] { c[1], c[2], c[3], c[4], c[5], c[6], c[7], c[8] };
                    }
                    // Meshes are built once per set and shared by every instance Spawn creates.
                    asset.Meshes = new Mesh[asset.Pack.Submeshes.Count];
                    for (int i = 0; i < asset.Meshes.Length; i++)
                        asset.Meshes[i] = BuildMesh(asset.Pack.Submeshes[i], asset.Pack.Bindposes);
                    KisamePlugin.Log.LogInfo($"Effect '{set}': {asset.Pack.BoneNames.Length} nodes, {asset.Pack.Submeshes.Count} meshes, {asset.Clips.Clips.Count} clips");
                }
            }
            catch (Exception e)
            {
                // Any failure while reading, parsing or building drops the whole set, and the null
                // is cached below.
                KisamePlugin.Log.LogWarning($"Effect '{set}' failed to load: {e.Message}");
                asset = null;
            }
            Assets[set] = asset;
            return asset;
        }

        /// <summary>
        /// Unlike the rig's version, this copies vertex colors when the submesh has them.
        /// </summary>
        private static Mesh BuildMesh(KisameSubmesh sub, Matrix4x4[] bindposes)
        {
            var mesh = new Mesh { name = "KisameFx_" + sub.Name };
            // 16-bit indices reach only 65535, so submeshes above 65000 vertices switch to 32-bit.
            mesh.indexFormat = sub.Vertices.Length > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32
                                                           : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.vertices = sub.Vertices;
            mesh.normals = sub.Normals;
            mesh.uv = sub.UVs;
            mesh.boneWeights = sub.Weights;
            if (sub.Colors != null) mesh.colors32 = sub.Colors;
            mesh.bindposes = bindposes;
            // Triangles go in after the vertices because Unity checks each index against the
            // vertex count when they are assigned.
            mesh.triangles = sub.Triangles;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Spawn an effect instance; returns null when the set or clip is missing.</summary>
        public static GameObject Spawn(string set, string clip, Vector3 position, Quaternion rotation,
                                       float scale, bool loop)
        {
            var asset = Load(set);
            // Nothing is created before this check, so a null return leaves no objects behind.
            if (asset == null || !asset.Clips.Clips.ContainsKey(clip)) return null;

            var go = new GameObject("KisameEffect_" + set + "_" + clip);
            go.transform.SetPositionAndRotation(position, rotation);
            go.transform.localScale = Vector3.one * scale;

            // Bone hierarchy (same mapping the player rig uses).
            var pack = asset.Pack;
            // Every bone GameObject is created before any parenting, because a parent index may
            // point to a bone later in the list.
            var rig = new KisameRigInstance { Root = go, Bones = new Transform[pack.BoneNames.Length] };
            for (int i = 0; i < rig.Bones.Length; i++)
            {
                var bgo = new GameObject(pack.BoneNames[i]);
                rig.Bones[i] = bgo.transform;
                rig.BoneByName[pack.BoneNames[i]] = bgo.transform;
            }
            for (int i = 0; i < rig.Bones.Length; i++)
            {
                int p = pack.ParentIndex[i];
                // A negative or out-of-range parent index attaches the bone to the effect root.
                // Passing false keeps the rest values below as local values.
                rig.Bones[i].SetParent(p >= 0 && p < rig.Bones.Length ? rig.Bones[p] : go.transform, false);
                rig.Bones[i].localPosition = pack.RestPos[i];
                rig.Bones[i].localRotation = pack.RestRot[i];
                rig.Bones[i].localScale = pack.RestScale[i];
            }

            var renderers = new SkinnedMeshRenderer[pack.Submeshes.Count];
            for (int i = 0; i < renderers.Length; i++)
            {
                var sub = pack.Submeshes[i];
                var child = new GameObject("Mesh_" + sub.Name);
                child.transform.SetParent(go.transform, false);
                var smr = child.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = asset.Meshes[i];
                smr.bones = rig.Bones;
                // All renderers share the same bone array, so one driver moves every submesh.
                smr.rootBone = rig.Bones.Length > 0 ? rig.Bones[0] : go.transform;
                smr.quality = SkinQuality.Bone4;
                smr.updateWhenOffscreen = true;
                smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                smr.receiveShadows = false;

                // With no table row the defaults below stand: no texture, blend 0, depth read on,
                // light 0.5.
                asset.Mats.TryGetValue(sub.Name, out string[] mat);
                Texture tex = null;
                int blend = 0;
                bool zread = true;
                float lightF = 0.5f;
                var ci = CultureInfo.InvariantCulture;
                if (mat != null)
                {
                    if (!string.IsNullOrEmpty(mat[0])) tex = KisameAssets.LoadTexture("fx", mat[0] + ".png", true);
                    // TryParse writes its out value even on failure, so an unparsable blend
                    // becomes 0 and an unparsable light becomes 0 rather than 0.5.
                    int.TryParse(mat[1], out blend);
                    // Depth read stays on only when the nodepth column is exactly "0"; any other
                    // text turns it off.
                    zread = mat[6] == "0";
                    float.TryParse(mat[7], NumberStyles.Float, ci, out lightF);
                }
                if (tex) tex.wrapMode = TextureWrapMode.Repeat;
                // Blend-2 planes, bare quads and nor_* normal-map layers stay hidden.
                string mainDiffuse = mat != null ? mat[0] : "";
                // A hidden renderer still gets a material and stays in the renderers array, so the
                // player keeps animating it.
                if (blend == 2 || sub.Vertices.Length <= 4 || mainDiffuse.StartsWith("1efc_nor_"))
                    smr.enabled = false;
                smr.sharedMaterial = KisameFx.EffectMaterial("KisameEffect_" + set + "_" + sub.Name,
                                                             tex, blend, zread, lightF);
                if (mat != null)
                {
                    // These four columns are parsed with float.Parse in invariant culture, so a
                    // value like "0.5" works and a malformed one throws out of Spawn.
                    float ox = float.Parse(mat[2], ci);
                    float oy = float.Parse(mat[3], ci);
                    float sx = float.Parse(mat[4], ci);
                    float sy = float.Parse(mat[5], ci);
                    // V offset is negated, so oy 0.25 gives offset y -0.25. The player negates
                    // sampled offsets the same way.
                    smr.sharedMaterial.mainTextureOffset = new Vector2(ox, -oy);
                    smr.sharedMaterial.mainTextureScale = new Vector2(sx, sy);
                }
                renderers[i] = smr;
            }

            var driver = go.AddComponent<KisameAnimDriver>();
            driver.Setup(rig, pack, asset.Clips);
            driver.Play(clip, loop, 1f, 0f, true);

            // Must come after the static offsets above: Init takes renderer.material copies, which
            // start from the current shared material.
            var player = go.AddComponent<KisameEffectPlayer>();
            player.Init(asset.Clips.Clips[clip], pack, renderers, loop);
            return go;
        }

    }

    /// <summary>Drives per-submesh UV offset/scale from the .ganm material channels and
    /// destroys the instance when a one-shot clip ends.</summary>
    public sealed class KisameEffectPlayer : MonoBehaviour
    {
        /// <summary>
        /// Arrays are indexed like the renderers passed to Init. Slots without a matching channel
        /// stay null and are skipped in Update.
        /// </summary>
        private KisameClip _clip;
        private Material[] _mats;
        private KisameChannel[] _offset;
        private KisameChannel[] _scale;
        private bool _loop;
        /// <summary>
        /// Seconds since spawn, accumulated from Time.deltaTime.
        /// </summary>
        private float _age;

        public void Init(KisameClip clip, KisameModelPack pack, SkinnedMeshRenderer[] renderers, bool loop)
        {
            _clip = clip;
            _loop = loop;
            int n = renderers.Length;
            _mats = new Material[n];
            _offset = new KisameChannel[n];
            _scale = new KisameChannel[n];
            for (int i = 0; i < n; i++)
            {
                _mats[i] = renderers[i].material;   // per-instance copy
                string name = pack.Submeshes[i].Name;
                // Channels are matched to submeshes by name through their Bone field. Type 3 is
                // offset and type 4 is scale, and the last matching channel wins.
                foreach (var ch in clip.Channels)
                {
                    if (ch.Bone != name) continue;
                    if (ch.Type == 3) _offset[i] = ch;
                    else if (ch.Type == 4) _scale[i] = ch;
                }
            }
        }

        /// <summary>
        /// Values hold three floats per key. Times are clamped to the first and last keys, and
        /// between keys the result is a linear blend. For times [0,1,2] and t=1.5, hi stops at 2
        /// and lo is 1, so u=0.5 halfway between Values[3..5] and Values[6..8].
        /// </summary>
        private static Vector3 Sample(KisameChannel ch, float t)
        {
            int n = ch.Times.Length;
            if (n == 0) return Vector3.zero;
            if (n == 1 || t <= ch.Times[0]) return new Vector3(ch.Values[0], ch.Values[1], ch.Values[2]);
            if (t >= ch.Times[n - 1]) return new Vector3(ch.Values[(n - 1) * 3], ch.Values[(n - 1) * 3 + 1], ch.Values[(n - 1) * 3 + 2]);
            // Linear scan for the first key at or after t; hi stays at most n-1 because the end
            // case returned already.
            int hi = 1; while (hi < n - 1 && ch.Times[hi] < t) hi++;
            int lo = hi - 1;
            // The 1e-5 floor avoids dividing by zero when two keys share a time.
            float u = (t - ch.Times[lo]) / Mathf.Max(1e-5f, ch.Times[hi] - ch.Times[lo]);
            var a = new Vector3(ch.Values[lo * 3], ch.Values[lo * 3 + 1], ch.Values[lo * 3 + 2]);
            var b = new Vector3(ch.Values[hi * 3], ch.Values[hi * 3 + 1], ch.Values[hi * 3 + 2]);
            return Vector3.Lerp(a, b, u);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // A clip of zero or very short length is treated as 0.05 s so the modulo below never
            // divides by zero.
            float dur = Mathf.Max(0.05f, _clip.Duration);
            // A one-shot effect lives 0.05 s past its clip. For a 1.2 s clip it is destroyed once
            // age passes 1.25 s.
            if (!_loop && _age > dur + 0.05f)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            // Looping wraps age into the clip, so age 2.5 on a 1.0 s clip samples t=0.5. One-shot
            // holds the last frame.
            float t = _loop ? (_age % dur) : Mathf.Min(_age, dur);
            for (int i = 0; i < _mats.Length; i++)
            {
                var m = _mats[i];
                if (m == null) continue;
                if (_offset[i] != null)
                {
                    var o = Sample(_offset[i], t);
                    m.mainTextureOffset = new Vector2(o.x, -o.y);
                }
                if (_scale[i] != null)
                {
                    var s = Sample(_scale[i], t);
                    m.mainTextureScale = new Vector2(s.x, s.y);
                }
            }
        }

        // The per-instance copies from Init go with the effect.
        private void OnDestroy()
        {
            // Materials made through renderer.material are not freed with the GameObject, so each
            // copy is destroyed here.
            foreach (var m in _mats) if (m) UnityEngine.Object.Destroy(m);
        }
    }
}
