/*
 * Builds the player's skinned rig from KisameAssets.Model under a given parent. It makes one
 * GameObject per bone, arranged by parent index and set to the rest pose, and a lookup by bone
 * name. It also sets shortcuts to the hand, head and chest bones, adds a sword trail when a sword
 * bone exists, and makes one skinned renderer per submesh. Meshes are built once and shared by
 * every rig built afterward. Find serves both Build and callers that need a bone by name suffix.
 */
using System.Collections.Generic;
using KisameSurvivor.Data;
using KisameSurvivor.Fx;
using UnityEngine;

namespace KisameSurvivor.Model
{
    /// <summary>
    /// Everything one Build call created. HandR, Head, Chest and SwordTrail are null when no
    /// matching bone was found.
    /// </summary>
    public sealed class KisameRigInstance
    {
        public GameObject Root;
        public Transform[] Bones;          // indexed by pack bone index
        public Dictionary<string, Transform> BoneByName = new Dictionary<string, Transform>();
        public Transform HandR;
        public Transform Head;
        public Transform Chest;
        public SkinnedMeshRenderer[] SubmeshRenderers;   // one per uvmap submesh
        public string[] SubmeshNames;
        public TrailRenderer SwordTrail;
    }

    public static class KisameRig
    {
        /// <summary>
        /// Shared by all rigs; rebuilt only when the pack's submesh count differs from this array's
        /// length.
        /// </summary>
        private static Mesh[] _cached;

        public static KisameRigInstance Build(Transform parent)
        {
            var pack = KisameAssets.Model;
            var inst = new KisameRigInstance();
            var root = new GameObject("KisameRig");
            root.transform.SetParent(parent, false);
            inst.Root = root;

            // Bones hang straight under the rig root, with no outer scale wrapper.
            int n = pack.BoneNames.Length;
            inst.Bones = new Transform[n];
            for (int i = 0; i < n; i++)
            {
                var go = new GameObject(pack.BoneNames[i]);
                inst.Bones[i] = go.transform;
                inst.BoneByName[pack.BoneNames[i]] = go.transform;
            }
            // Second pass, since a parent may come later in the bone list. Bad parent indices fall
            // back to the rig root.
            for (int i = 0; i < n; i++)
            {
                int p = pack.ParentIndex[i];
                inst.Bones[i].SetParent(p >= 0 && p < n ? inst.Bones[p] : root.transform, false);
                inst.Bones[i].localPosition = pack.RestPos[i];
                inst.Bones[i].localRotation = pack.RestRot[i];
                inst.Bones[i].localScale = pack.RestScale[i];
            }

            // Matched by name ending. The leading space keeps " head" from matching a name such as
            // "forehead" that has no space before "head".
            inst.HandR = Find(inst, " r hand");
            inst.Head = Find(inst, " head");
            // Falls back to the plain spine bone when no spine1 exists; Chest is null when neither
            // matches.
            inst.Chest = Find(inst, " spine1") ?? Find(inst, " spine");

            // ---- Meshes: one per submesh ----
            if (_cached == null || _cached.Length != pack.Submeshes.Count)
            {
                _cached = new Mesh[pack.Submeshes.Count];
                for (int i = 0; i < pack.Submeshes.Count; i++)
                    _cached[i] = BuildMesh(pack.Submeshes[i], pack.Bindposes);
            }

            // Sword energy trail (off by default).
            var sword = Find(inst, "samehada");
            // Unity's bool conversion on Transform; the trail is skipped when no bone name ends in
            // "samehada".
            if (sword)
            {
                var trailRoot = new GameObject("SwordTrail");
                trailRoot.transform.SetParent(sword, false);
                // Offset 1.45 units along the sword bone's local Y. Callers turn emitting on when
                // a swing should leave a trail.
                trailRoot.transform.localPosition = new Vector3(0, 1.45f, 0);
                var tr = trailRoot.AddComponent<TrailRenderer>();
                tr.time = 0.18f;
                tr.startWidth = 0.32f;
                tr.endWidth = 0f;
                tr.minVertexDistance = 0.04f;
                tr.alignment = LineAlignment.View;
                tr.sharedMaterial = KisameFx.Trail;
                tr.textureMode = LineTextureMode.Stretch;
                tr.startColor = new Color(1f, 1f, 1f, 0.95f);
                tr.endColor = new Color(0.8f, 0.92f, 1f, 0f);
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tr.emitting = false;
                inst.SwordTrail = tr;
            }

            // ---- Renderers ----
            int subCount = pack.Submeshes.Count;
            inst.SubmeshRenderers = new SkinnedMeshRenderer[subCount];
            inst.SubmeshNames = new string[subCount];
            for (int i = 0; i < subCount; i++)
            {
                var sub = pack.Submeshes[i];
                var child = new GameObject("Mesh_" + sub.Name + "_" + i);
                child.transform.SetParent(root.transform, false);
                var smr = child.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = _cached[i];
                smr.bones = inst.Bones;
                // Chest is preferred; otherwise the first bone, which requires the pack to have at
                // least one bone.
                smr.rootBone = inst.Chest ? inst.Chest : inst.Bones[0];
                // 4 bones/vertex: the pack stores up to four per vertex and the Mesh
                // below uploads them all.
                smr.quality = SkinQuality.Bone4;
                smr.sharedMaterial = KisameAssets.GetMaterial(sub.Name);
                smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                smr.receiveShadows = true;
                smr.updateWhenOffscreen = true;
                // A fixed 2.4-unit cube centred 1 unit up, spanning about -0.2 to 2.2 on Y in
                // root-bone space.
                smr.localBounds = new Bounds(new Vector3(0f, 1.0f, 0f), new Vector3(2.4f, 2.4f, 2.4f));
                inst.SubmeshRenderers[i] = smr;
                inst.SubmeshNames[i] = sub.Name;
            }
            return inst;
        }

        /// <summary>
        /// Returns the first name in dictionary order that ends with suffix; when several match,
        /// only one is returned. A null instance or map gives null.
        /// </summary>
        public static Transform Find(KisameRigInstance inst, string suffix)
        {
            if (inst?.BoneByName == null) return null;
            foreach (var kv in inst.BoneByName)
                if (kv.Key.EndsWith(suffix)) return kv.Value;
            return null;
        }

        /// <summary>
        /// Same layout as the effect mesh builder, minus vertex colors. Triangles are again set
        /// last so they are checked against the vertices already uploaded.
        /// </summary>
        private static Mesh BuildMesh(KisameSubmesh sub, Matrix4x4[] bindposes)
        {
            var mesh = new Mesh();
            mesh.name = sub.Name;
            mesh.indexFormat = sub.Vertices.Length > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32
                                                           : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.vertices = sub.Vertices;
            mesh.normals = sub.Normals;
            mesh.uv = sub.UVs;
            mesh.boneWeights = sub.Weights;
            mesh.bindposes = bindposes;
            mesh.triangles = sub.Triangles;
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
