// Stand-in for UnityEngine's Transform (host library not served here): parenting with local and world position,
// rotation and scale computed through the full parent chain (TRS matrices), children.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Vector3 lp;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = Vector3.one;
        [System.NonSerialized] internal Transform p;
        [System.NonSerialized] internal List<Transform> kids = new List<Transform>();

        internal Transform() { }

        public Transform parent { get => p; set => SetParent(value, true); }
        public void SetParent(Transform parent) => SetParent(parent, true);
        // worldPositionStays keeps the world pose (scale as far as it can be kept); false keeps the local values.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, p)) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            // Unlike Unity, reparenting here sends no OnTransformParentChanged or
            // OnTransformChildrenChanged message to any behaviour.
            p?.kids.Remove(this);
            p = parent;
            parent?.kids.Add(this);
            if (worldPositionStays)
            {
                rotation = wr;
                position = wp;
                if (parent is null) ls = ws;
                else
                {
                    Vector3 s = parent.lossyScale;
                    ls = new Vector3(s.x != 0f ? ws.x / s.x : ls.x, s.y != 0f ? ws.y / s.y : ls.y, s.z != 0f ? ws.z / s.z : ls.z);
                }
            }
            // A scene object put under a prefab becomes part of that prefab.
            if (!(parent is null) && parent.go.prefab && !go.prefab)
            {
                var tree = new List<GameObject>();
                go.Tree(tree);
                foreach (var g in tree) g.prefab = true;
            }
        }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Matrix4x4 localToWorldMatrix => p is null ? Matrix4x4.TRS(lp, lr, ls) : p.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => p is null ? lp : p.TransformPoint(lp);
            set => lp = p is null ? value : p.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => p is null ? lr : p.rotation * lr;
            set => lr = p is null ? value : Quaternion.Inverse(p.rotation) * value;
        }
        public Vector3 lossyScale
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(rotation), Vector3.one) * localToWorldMatrix;
                return new Vector3(m.m00, m.m11, m.m22);
            }
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public int childCount => kids.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, while Unity
        /// throws a UnityException.
        /// </summary>
        public Transform GetChild(int index) => kids[index];
        public Transform root => p is null ? this : p.root;
    }
}
