// Stand-in for the game's (RoR2) model components (host library not served here): CharacterModel shows item
// displays from its ItemDisplayRuleSet on its ChildLocator's transforms when the body's inventory changes;
// ModelLocator, ModelSkinController, SfxLocator and CameraTargetParams are plain data.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays, hideOnDeath;
        }

        // One live item display: the item it shows and its instance (parented under the rule's child).
        public struct ParentedPrefabDisplay { public ItemIndex itemIndex; public string childName; public GameObject instance; }

        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public RendererInfo[] baseRendererInfos;
        public bool forceUpdate, autoPopulateLightInfos;
        public int invisibilityCount;
        public List<TemporaryOverlayInstance> temporaryOverlays;
        public EquipmentIndex currentEquipmentDisplayIndex = EquipmentIndex.None;
        public KeyItemIndex currentKeyItemDisplayIndex = KeyItemIndex.None;
        public List<ParentedPrefabDisplay> parentedPrefabDisplays = new List<ParentedPrefabDisplay>();
        Inventory _inventory;

        void Awake() => parentedPrefabDisplays = new List<ParentedPrefabDisplay>();

        void Start()
        {
            _inventory = body ? body.inventory : null;
            if (!_inventory) return;
            _inventory.onInventoryChanged += OnInventoryChanged;
            UpdateItemDisplay(_inventory);
        }

        void OnInventoryChanged() { if (this) UpdateItemDisplay(_inventory); }

        public void UpdateItemDisplay(Inventory inventory)
        {
            if (!itemDisplayRuleSet || !inventory) return;
            var locator = GetComponent<ChildLocator>();
            for (int i = 0; i < ItemCatalog.itemCount; i++)
            {
                var index = (ItemIndex)i;
                bool has = inventory.GetItemCount(index) > 0, shown = parentedPrefabDisplays.Exists(d => d.itemIndex == index);
                if (has == shown) continue;
                if (!has) { RemoveDisplays(d => d.itemIndex == index); continue; }
                var rules = itemDisplayRuleSet.FindDisplayRuleGroup(ItemCatalog.GetItemDef(index)).rules;
                if (rules == null) continue;
                foreach (var rule in rules)
                {
                    var parent = locator ? locator.FindChild(rule.childName) : null;
                    if (!parent || !rule.followerPrefab) continue;
                    var go = Instantiate(rule.followerPrefab);
                    go.transform.SetParent(parent, false);
                    go.transform.localPosition = rule.localPos;
                    go.transform.localRotation = Quaternion.Euler(rule.localAngles);
                    go.transform.localScale = rule.localScale;
                    parentedPrefabDisplays.Add(new ParentedPrefabDisplay { itemIndex = index, childName = rule.childName, instance = go });
                }
            }
        }

        void RemoveDisplays(System.Predicate<ParentedPrefabDisplay> match)
        {
            foreach (var d in parentedPrefabDisplays) if (match(d) && d.instance) Destroy(d.instance);
            parentedPrefabDisplays.RemoveAll(match);
        }

        public void DisableAllItemDisplays() => RemoveDisplays(d => true);
        /// <summary>
        /// Only the index is recorded here. The game's CharacterModel also spawns the equipment's
        /// display prefab from its rule set.
        /// </summary>
        public void SetEquipmentDisplay(EquipmentIndex newEquipmentIndex) => currentEquipmentDisplayIndex = newEquipmentIndex;
        public void SetKeyItemDisplay(KeyItemIndex newKeyItemIndex) => currentKeyItemDisplayIndex = newKeyItemIndex;
    }

    public class ChildLocator : MonoBehaviour
    {
        public struct NameTransformPair { public string name; public Transform transform; }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];

        public Transform FindChild(string childName)
        {
            if (transformPairs != null) foreach (var p in transformPairs) if (p.name == childName) return p.transform;
            return null;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform;
        public bool dontDetatchFromParent, normalizeToFloor;
    }

    public class ModelSkinController : MonoBehaviour { public SkinDef[] skins = new SkinDef[0]; }

    public class SfxLocator : MonoBehaviour { public string deathSound, barkSound; }

    public class CameraTargetParams : MonoBehaviour
    {
        public Transform cameraPivotTransform;
        public CharacterCameraParams cameraParams;
    }
}
