// Stand-in for the R2API helper library (not served here): content registration read by RoR2Application.LoadGame,
// prefab clones, language tokens, skins, stat hooks and the network compatibility attribute.
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static class ContentAddition
    {
        internal static readonly List<GameObject> Bodies = new List<GameObject>();
        internal static readonly List<SurvivorDef> Survivors = new List<SurvivorDef>();
        internal static readonly List<BuffDef> Buffs = new List<BuffDef>();
        internal static readonly List<System.Type> StateTypes = new List<System.Type>();

        public static bool AddBody(GameObject bodyPrefab) { Bodies.Add(bodyPrefab); return true; }
        public static bool AddSurvivorDef(SurvivorDef survivorDef) { Survivors.Add(survivorDef); return true; }
        // Skills need no catalog here: bodies reach theirs through their GenericSkills.
        public static bool AddSkillDef(SkillDef skillDef) => true;
        public static bool AddSkillFamily(SkillFamily skillFamily) => true;
        public static bool AddBuffDef(BuffDef buffDef) { Buffs.Add(buffDef); return true; }
        public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState
        {
            wasAdded = !StateTypes.Contains(typeof(T));
            if (wasAdded) StateTypes.Add(typeof(T));
            return new SerializableEntityStateType(typeof(T));
        }
    }

    public static class PrefabAPI
    {
        // A prefab deep copy of g named nameToSet.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
            => Object.CloneAsPrefab(g, nameToSet);
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.Strings[key] = value;
    }

    public class SkinDefParamsInfo
    {
        public string Name, NameToken;
        public Sprite Icon;
        public GameObject RootObject;
        public SkinDef[] BaseSkins;
        public CharacterModel.RendererInfo[] RendererInfos;
        public SkinDefParams.GameObjectActivation[] GameObjectActivations;
        public SkinDefParams.MeshReplacement[] MeshReplacements;
        public SkinDefParams.ProjectileGhostReplacement[] ProjectileGhostReplacements;
        public SkinDefParams.MinionSkinReplacement[] MinionSkinReplacements;
    }

    public static class Skins
    {
        public static SkinDef CreateNewSkinDef(SkinDefParamsInfo skin)
        {
            var p = ScriptableObject.CreateInstance<SkinDefParams>();
            p.name = skin.Name + "_params";
            p.rendererInfos = skin.RendererInfos;
            p.gameObjectActivations = skin.GameObjectActivations;
            p.meshReplacements = skin.MeshReplacements;
            p.projectileGhostReplacements = skin.ProjectileGhostReplacements;
            p.minionSkinReplacements = skin.MinionSkinReplacements;
            var def = ScriptableObject.CreateInstance<SkinDef>();
            def.name = skin.Name;
            def.nameToken = skin.NameToken;
            def.icon = skin.Icon;
            def.rootObject = skin.RootObject;
            def.baseSkins = skin.BaseSkins;
            def.skinDefParams = p;
            return def;
        }

        // Appends the skin to the model's ModelSkinController as a new array.
        public static bool AddSkinToCharacter(GameObject bodyPrefab, SkinDef skin)
        {
            var locator = bodyPrefab ? bodyPrefab.GetComponent<ModelLocator>() : null;
            var model = locator ? locator.modelTransform : null;
            if (!model || !skin) return false;
            var controller = model.GetComponent<ModelSkinController>();
            if (!controller) controller = model.gameObject.AddComponent<ModelSkinController>();
            var skins = new List<SkinDef>(controller.skins ?? new SkinDef[0]) { skin };
            controller.skins = skins.ToArray();
            return true;
        }
    }

    public static class RecalculateStatsAPI
    {
        /// <summary>
        /// Only two of the coefficients R2API offers, so hooks can change nothing else here.
        /// </summary>
        public class StatHookEventArgs { public float moveSpeedMultAdd, moveSpeedReductionMultAdd; }
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        internal static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [System.AttributeUsage(System.AttributeTargets.Assembly | System.AttributeTargets.Class)]
    public class NetworkCompatibility : System.Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod,
            VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion)
        { CompatibilityLevel = compatibility; VersionStrictness = versionStrictness; }
    }
}
