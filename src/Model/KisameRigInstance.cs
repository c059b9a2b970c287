using KisameSurvivor.Data;
using System.Collections.Generic;
using UnityEngine;

namespace KisameSurvivor.Model
{
    /// <summary>
    /// Bones[i] is driven with pack bone i by the animation driver, so the two orders must match.
    /// </summary>
    public sealed class KisameRigInstance
    {
        public GameObject Root;
        public Transform[] Bones;
        public SkinnedMeshRenderer[] SubmeshRenderers;
        public string[] SubmeshNames;
        public Dictionary<string, Transform> BoneByName = new Dictionary<string, Transform>();
        public Transform HandR;
        public Transform Head;
        public Transform Chest;
        public TrailRenderer SwordTrail;
    }
}
