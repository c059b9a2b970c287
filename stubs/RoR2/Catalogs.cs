// Stand-in for the game's (RoR2) loading and catalogs (host library not served here): RoR2Application.LoadGame builds
// the item, body, survivor and buff catalogs from the game's own content plus what R2API.ContentAddition
// registered, then raises onLoad. Language resolves LanguageAPI tokens; LegacyResourcesAPI serves the Commando body.
using System.Collections.Generic;
using System.Linq;
using R2API;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum SurvivorIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum KeyItemIndex { None = -1 }

    public static class RoR2Application
    {
        public static System.Action onLoad;

        // Stand-in only: the game's load. Call once, after the plug-ins' Awake.
        public static void LoadGame()
        {
            var commando = GameContent.Commando;
            ItemCatalog.itemDefs = GameContent.Items.ToArray();
            for (int i = 0; i < ItemCatalog.itemDefs.Length; i++) ItemCatalog.itemDefs[i].itemIndex = (ItemIndex)i;
            // The Commando is the only game body here and always takes index 0; registered bodies
            // follow from 1.
            BodyCatalog.bodyPrefabs = new[] { commando }.Concat(ContentAddition.Bodies).ToArray();
            for (int i = 0; i < BodyCatalog.bodyPrefabs.Length; i++) BodyCatalog.bodyPrefabs[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
            // Only registered survivors are catalogued here, none of the game's own, so the first
            // survivor is always a registered one.
            SurvivorCatalog.survivorDefs = ContentAddition.Survivors.ToArray();
            for (int i = 0; i < SurvivorCatalog.survivorDefs.Length; i++) SurvivorCatalog.survivorDefs[i].survivorIndex = (SurvivorIndex)i;
            BuffCatalog.buffDefs = ContentAddition.Buffs.ToArray();
            for (int i = 0; i < BuffCatalog.buffDefs.Length; i++) BuffCatalog.buffDefs[i].buffIndex = (BuffIndex)i;
            onLoad?.Invoke();
        }
    }

    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : Object
            => path == "Prefabs/CharacterBodies/CommandoBody" ? GameContent.Commando as T : null;
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();
        public static string GetString(string token) => token != null && Strings.TryGetValue(token, out var s) ? s : token;
    }

    public static class BodyCatalog
    {
        internal static GameObject[] bodyPrefabs = new GameObject[0];
        public static BodyIndex FindBodyIndex(string bodyName)
        {
            int i = System.Array.FindIndex(bodyPrefabs, p => p && p.name == bodyName);
            return i < 0 ? BodyIndex.None : (BodyIndex)i;
        }
        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            var body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            return body ? body.bodyIndex : BodyIndex.None;
        }
    }

    public static class SurvivorCatalog
    {
        internal static SurvivorDef[] survivorDefs = new SurvivorDef[0];
        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;
        public static SurvivorIndex FindSurvivorIndex(string survivorName)
        {
            int i = System.Array.FindIndex(survivorDefs, d => d && d.cachedName == survivorName);
            return i < 0 ? SurvivorIndex.None : (SurvivorIndex)i;
        }
    }

    public static class BuffCatalog
    {
        internal static BuffDef[] buffDefs = new BuffDef[0];
        public static int buffCount => buffDefs.Length;
        public static BuffDef GetBuffDef(BuffIndex index) => (uint)index < (uint)buffDefs.Length ? buffDefs[(int)index] : null;
    }

    public static class ItemCatalog
    {
        internal static ItemDef[] itemDefs = new ItemDef[0];
        public static int itemCount => itemDefs.Length;
        public static ItemIndex FindItemIndex(string name)
        {
            int i = System.Array.FindIndex(itemDefs, d => d.name == name);
            return i < 0 ? ItemIndex.None : (ItemIndex)i;
        }
        public static ItemDef GetItemDef(ItemIndex index) => (uint)index < (uint)itemDefs.Length ? itemDefs[(int)index] : null;
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public Node(string name, bool isFolder) { this.name = name; this.isFolder = isFolder; }
        }
    }
}
