/*
 * Reuses Commando's item display rule set on this rig. For each Commando ChildLocator anchor it
 * records the rotation relative to the model root and the world scale relative to the root, then
 * creates one child transform per anchor on a matching rig bone. CaptureFromCommando must succeed
 * before Attach does anything. Attach adds the new transforms to the caller's pair list, replacing
 * pairs that have the same name. Refresh rebuilds the item displays on a CharacterModel and
 * restores its equipment and key item displays.
 */
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KisameSurvivor.Model
{
    /// <summary>
    /// Takes Commando's ItemDisplayRuleSet and re-homes each attachment to a bone of this rig.
    /// Commando's anchors are mapped onto the rig's bones by name; unmapped anchors go on the chest.
    /// Each display is scaled by the head-height ratio between the two models, expressed in
    /// world space so every intermediate bone's scale divides out, and by BuildFactor.
    /// </summary>
    public static class KisameItemDisplays
    {
        /// <summary>
        /// Set only by a successful capture; null until then.
        /// </summary>
        public static ItemDisplayRuleSet RuleSet { get; private set; }

        /// <summary>
        /// Keyed by Commando ChildLocator name. Only the x component of lossyScale is recorded, so
        /// scaling is treated as uniform.
        /// </summary>
        static readonly Dictionary<string, BoneFrame> _commandoFrames = new Dictionary<string, BoneFrame>();
        /// <summary>
        /// World-space height of Commando's head above its model root, with a 1.6 fallback when no
        /// Head child is found.
        /// </summary>
        static float _commandoHeight;
        /// <summary>
        /// Makes the scale ratio get logged on the first Attach only.
        /// </summary>
        static bool _loggedRatio;
        /// <summary>Extra scale applied to the item attachments relative to the Commando set.</summary>
        const float BuildFactor = 0.9f;

        // Matched by suffix against the rig's bone names.
        static readonly Dictionary<string, string> BoneMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Base"] = "trall", ["Root"] = "trall",
            ["Pelvis"] = "pelvis", ["Stomach"] = "spine", ["Chest"] = "spine1",
            ["Neck"] = "neck", ["Head"] = "head",
            ["ShoulderL"] = "l clavicle", ["ShoulderR"] = "r clavicle",
            ["UpperArmL"] = "l upperarm", ["UpperArmR"] = "r upperarm",
            ["LowerArmL"] = "l forearm", ["LowerArmR"] = "r forearm",
            ["HandL"] = "l hand", ["HandR"] = "r hand",
            ["GunL"] = "l hand", ["GunR"] = "r hand",
            ["MuzzleLeft"] = "l hand", ["MuzzleRight"] = "r hand",
            ["ThighL"] = "l thigh", ["ThighR"] = "r thigh",
            ["CalfL"] = "l calf", ["CalfR"] = "r calf",
            ["FootL"] = "l foot", ["FootR"] = "r foot",
            ["ToeL"] = "l toe0", ["ToeR"] = "r toe0",
        };

        struct BoneFrame
        {
            public Quaternion Rotation;
            public float Scale;
        }

        /// <summary>
        /// Returns the first bone whose name ends in a space plus the suffix: "head" matches "X
        /// head" but not "forehead". "trall" matches with no space. If several bones match,
        /// dictionary order decides. Returns null when none match.
        /// </summary>
        static Transform FindBone(KisameRigInstance rig, string suffix)
        {
            foreach (KeyValuePair<string, Transform> kv in rig.BoneByName)
            {
                if (kv.Key.EndsWith(" " + suffix, StringComparison.Ordinal) || (kv.Key.EndsWith(suffix, StringComparison.Ordinal) && suffix == "trall"))
                    return kv.Value;
            }
            return null;
        }

        /// <summary>Capture anchors + the rule set from the real Commando prefab. Call once.</summary>
        public static void CaptureFromCommando(GameObject commandoBody)
        {
            Transform modelTransform = commandoBody ? commandoBody.GetComponent<ModelLocator>()?.modelTransform : null;
            CharacterModel cm = modelTransform ? modelTransform.GetComponent<CharacterModel>() : null;
            ChildLocator cl = modelTransform ? modelTransform.GetComponent<ChildLocator>() : null;
            // If any of these pieces is missing, a warning is logged and RuleSet stays null, which
            // turns Attach into a no-op.
            if (!cm || !cl || !cm.itemDisplayRuleSet)
            {
                KisamePlugin.Log.LogWarning("Commando item display rules not found; Kisame will not show items.");
                return;
            }
            RuleSet = cm.itemDisplayRuleSet;

            // Stores anchor rotations relative to the model root so Attach can reapply them under
            // any model orientation.
            Quaternion inv = Quaternion.Inverse(modelTransform.rotation);
            // The 1e-6 floor prevents division by zero when the root has zero scale.
            float refScale = Mathf.Max(1e-6f, modelTransform.lossyScale.x);
            foreach (ChildLocator.NameTransformPair p in cl.transformPairs)
            {
                if (!p.transform || string.IsNullOrEmpty(p.name)) continue;
                // A repeated anchor name overwrites the earlier entry.
                _commandoFrames[p.name] = new BoneFrame
                {
                    Rotation = inv * p.transform.rotation,
                    Scale = p.transform.lossyScale.x / refScale
                };
            }
            Transform head = cl.FindChild("Head");
            // Local y times root scale gives world height: local 1.5 at root scale 1.2 gives 1.8.
            _commandoHeight = head ? modelTransform.InverseTransformPoint(head.position).y * refScale : 1.6f;
            KisamePlugin.Log.LogInfo($"Item displays: {_commandoFrames.Count} Commando anchors, Commando head height {_commandoHeight:0.00}");
        }

        /// <summary>Create display transforms on the rig and register them with childLocator.</summary>
        public static void Attach(Transform modelRoot, KisameRigInstance rig, List<ChildLocator.NameTransformPair> pairs)
        {
            // The 0.01 minimum on Commando's height keeps the ratio below from blowing up.
            if (!RuleSet || rig == null || _commandoFrames.Count == 0 || _commandoHeight < 0.01f) return;

            // Reset the root bone to identity before measuring.
            if (rig.Bones.Length > 0 && rig.Bones[0])
            {
                rig.Bones[0].localPosition = Vector3.zero;
                rig.Bones[0].localRotation = Quaternion.identity;
                rig.Bones[0].localScale = Vector3.one;
            }

            Transform head = FindBone(rig, "head");
            if (!head) return;
            float refScale = Mathf.Max(1e-6f, modelRoot.lossyScale.x);
            float headHeight = modelRoot.InverseTransformPoint(head.position).y * refScale;
            // Example: a 1.9 head height against Commando's 1.6 gives 1.1875, times 0.9 gives
            // about 1.07.
            float ratio = headHeight / _commandoHeight * BuildFactor;

            if (!_loggedRatio)
            {
                _loggedRatio = true;
                KisamePlugin.Log.LogInfo($"Item displays: Kisame/Commando scale {ratio:0.00} (build factor {BuildFactor})");
            }

            // Anchors without a mapped bone sit on the chest.
            Transform chestFallback = FindBone(rig, "spine1");

            foreach (KeyValuePair<string, BoneFrame> kv in _commandoFrames)
            {
                Transform parent = null;
                if (BoneMap.TryGetValue(kv.Key, out string suffix))
                    parent = FindBone(rig, suffix);
                // Anchors that are unmapped, or whose mapped bone is missing, fall back to spine1.
                // If spine1 is also missing, the anchor is skipped.
                if (!parent) parent = chestFallback;
                if (!parent) continue;

                GameObject go = new GameObject("IDRS_" + kv.Key);
                Transform t = go.transform;
                t.SetParent(parent, false);
                // Model root rotation times the stored relative rotation puts the anchor in the
                // same orientation to the model as on Commando.
                t.rotation = modelRoot.rotation * kv.Value.Rotation;
                float parentScale = Mathf.Max(1e-6f, parent.lossyScale.x);
                // Dividing by the parent's world scale cancels the scales of all bones in between,
                // so world scale = anchor scale × ratio × root scale. Example: 1 × 1.07 × 1 with
                // parent lossy 0.01 gives local scale 107.
                t.localScale = Vector3.one * (kv.Value.Scale * ratio * refScale / parentScale);

                // Replaces any pair with the same name, including the Base, Chest, Head and HandR
                // pairs the caller adds, so that name resolves to the new display transform.
                pairs.RemoveAll(p => p.name == kv.Key);
                pairs.Add(new ChildLocator.NameTransformPair { name = kv.Key, transform = t });
            }
        }

        /// <summary>
        /// Re-runs ItemDisplay setup while keeping the current equipment/key-item displays.
        /// </summary>
        public static void Refresh(CharacterModel model, CharacterBody body)
        {
            Inventory inventory = body ? body.inventory : null;
            if (!model || !model.itemDisplayRuleSet || !inventory) return;

            // The current equipment and key item are recorded first so they can be restored after
            // the rebuild.
            EquipmentIndex equipment = model.currentEquipmentDisplayIndex;
            KeyItemIndex keyItem = model.currentKeyItemDisplayIndex;

            model.DisableAllItemDisplays();
            // Both are cleared to None before the item rebuild and set back afterwards, so they
            // are applied again on the current anchors instead of keeping their earlier display.
            if (equipment != EquipmentIndex.None) model.SetEquipmentDisplay(EquipmentIndex.None);
            if (keyItem != KeyItemIndex.None) model.SetKeyItemDisplay(KeyItemIndex.None);

            model.UpdateItemDisplay(inventory);

            if (equipment != EquipmentIndex.None) model.SetEquipmentDisplay(equipment);
            if (keyItem != KeyItemIndex.None) model.SetKeyItemDisplay(keyItem);
        }
    }
}
