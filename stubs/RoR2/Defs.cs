// Stand-in for the game's (RoR2) content definitions (host library not served here): plain data assets for items,
// buffs, survivors, skins, item display rules and camera parameters.
using UnityEngine;

namespace RoR2
{
    public class ItemDef : ScriptableObject { public ItemIndex itemIndex = ItemIndex.None; }

    public class UnlockableDef : ScriptableObject { }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor;
        public bool canStack, isDebuff;
        public Sprite iconSprite;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
        public SurvivorIndex survivorIndex = SurvivorIndex.None;
    }

    /// <summary>
    /// Only holds the fields, unlike the game's SkinDef, whose Apply method sets a model's
    /// renderers and meshes from them; nothing here applies a skin.
    /// </summary>
    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public SkinDefParams skinDefParams;
    }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos;
        public GameObjectActivation[] gameObjectActivations;
        public MeshReplacement[] meshReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public struct GameObjectActivation { }
        public struct MeshReplacement { }
        public struct ProjectileGhostReplacement { }
        public struct MinionSkinReplacement { }
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        public KeyAssetRuleGroup[] keyAssetRuleGroups = new KeyAssetRuleGroup[0];
        public struct KeyAssetRuleGroup { public Object keyAsset; public DisplayRuleGroup displayRuleGroup; }
        public DisplayRuleGroup FindDisplayRuleGroup(Object keyAsset)
        {
            foreach (var g in keyAssetRuleGroups) if (g.keyAsset == keyAsset) return g.displayRuleGroup;
            return default;
        }
    }

    public struct DisplayRuleGroup { public ItemDisplayRule[] rules; }

    public struct ItemDisplayRule
    {
        public GameObject followerPrefab;
        public string childName;
        public Vector3 localPos, localAngles, localScale;
    }

    public class CharacterCameraParams : ScriptableObject { public CharacterCameraParamsData data; }

    public struct CharacterCameraParamsData
    {
        public float pivotVerticalOffset;
        public Vector3 idealLocalCameraPos;
        public static CharacterCameraParamsData basic => new CharacterCameraParamsData { pivotVerticalOffset = 1.6f, idealLocalCameraPos = new Vector3(0f, 0f, -5f) };
    }

    public class TemporaryOverlayInstance { }

    public enum HullClassification { Human, Golem, BeetleQueen }
}
