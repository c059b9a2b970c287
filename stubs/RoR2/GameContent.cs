// Stand-in for the game's (RoR2) own content (host library not served here): the Commando body prefab with every
// component a body has, a human bone rig named in its ChildLocator, a hurtbox, and a small item list whose display
// rules hang on Commando's anchors. Built once, on first use, as prefabs.
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    internal static class GameContent
    {
        internal static readonly List<ItemDef> Items = new List<ItemDef>();
        static GameObject _commando;

        // Built straight as prefabs (Unity stand-in's BuildingPrefabs): no lifecycle, not in the scene.
        internal static GameObject Commando
        {
            get
            {
                if (_commando) return _commando;
                bool was = Object.BuildingPrefabs;
                Object.BuildingPrefabs = true;
                try { return _commando = BuildCommando(); }
                finally { Object.BuildingPrefabs = was; }
            }
        }

        // Commando's anchors: ChildLocator name, bone name, parent anchor, model-space position. Each "L" anchor is
        // mirrored to an "R" one (the body faces +Z, so its left is -X).
        static readonly (string anchor, string bone, string parent, float x, float y, float z)[] Anchors =
        {
            ("Base", "ROOT", null, 0f, 0f, 0f), ("Pelvis", "pelvis", "Base", 0f, 0.95f, 0f),
            ("Stomach", "stomach", "Pelvis", 0f, 1.1f, 0f), ("Chest", "chest", "Stomach", 0f, 1.3f, 0f),
            ("Head", "head", "Chest", 0f, 1.6f, 0f),
            ("UpperArmL", "upper_arm.l", "Chest", -0.2f, 1.42f, 0f), ("LowerArmL", "lower_arm.l", "UpperArmL", -0.3f, 1.15f, 0f),
            ("HandL", "hand.l", "LowerArmL", -0.36f, 0.92f, 0.04f), ("ThighL", "thigh.l", "Pelvis", -0.12f, 0.9f, 0f),
            ("CalfL", "calf.l", "ThighL", -0.13f, 0.5f, 0f), ("FootL", "foot.l", "CalfL", -0.13f, 0.08f, 0.05f),
        };

        // Items and their display rules on Commando: item name, anchor, local position, local angles, uniform scale.
        static readonly (string item, string child, Vector3 pos, Vector3 angles, float scale)[] ItemRules =
        {
            ("Syringe", "HandR", new Vector3(0f, 0.1f, 0.05f), new Vector3(0f, 0f, 90f), 0.3f),
            ("Hoof", "CalfL", new Vector3(0f, 0.25f, -0.08f), new Vector3(80f, 0f, 0f), 0.1f),
            ("Bear", "Chest", new Vector3(0f, 0.15f, -0.22f), new Vector3(0f, 180f, 0f), 0.25f),
            ("Crowbar", "ThighR", new Vector3(0.08f, 0.1f, 0f), new Vector3(0f, 0f, 180f), 0.35f),
            ("CritGlasses", "Head", new Vector3(0f, 0.12f, 0.14f), Vector3.zero, 0.3f),
        };

        static Transform Child(Transform parent, string name, Vector3 position)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.position = position;
            return t;
        }

        static EntityStateMachine Machine(GameObject go, string name, System.Type main)
        {
            var m = go.AddComponent<EntityStateMachine>();
            m.customName = name;
            m.initialStateType = m.mainStateType = new SerializableEntityStateType(main);
            return m;
        }

        // Commando's own skills are placeholders that idle on their machine.
        static GenericSkill Skill(GameObject go, string name, string machine, float recharge)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = name;
            def.activationState = new SerializableEntityStateType(typeof(Idle));
            def.activationStateMachineName = machine;
            def.baseRechargeInterval = recharge;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = name + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(name, false) } };
            var skill = go.AddComponent<GenericSkill>();
            skill._skillFamily = family;
            return skill;
        }

        static ItemDisplayRuleSet BuildItems()
        {
            var set = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            set.name = "idrsCommando";
            var groups = new List<ItemDisplayRuleSet.KeyAssetRuleGroup>();
            foreach (var r in ItemRules)
            {
                var item = ScriptableObject.CreateInstance<ItemDef>();
                item.name = r.item;
                Items.Add(item);
                // Each display's follower prefab is an empty GameObject, unlike the game's item
                // displays, which carry the item's model.
                var rule = new ItemDisplayRule
                {
                    followerPrefab = new GameObject("Display" + r.item), childName = r.child,
                    localPos = r.pos, localAngles = r.angles, localScale = Vector3.one * r.scale,
                };
                groups.Add(new ItemDisplayRuleSet.KeyAssetRuleGroup { keyAsset = item, displayRuleGroup = new DisplayRuleGroup { rules = new[] { rule } } });
            }
            set.keyAssetRuleGroups = groups.ToArray();
            return set;
        }

        static GameObject BuildCommando()
        {
            var rules = BuildItems();
            var root = new GameObject("CommandoBody");
            var body = root.AddComponent<CharacterBody>();
            body.baseNameToken = "COMMANDO_BODY_NAME";
            body.baseMaxHealth = 110f; body.levelMaxHealth = 33f; body.baseRegen = 1f; body.levelRegen = 0.2f;
            body.baseDamage = 12f; body.levelDamage = 2.4f; body.baseAttackSpeed = 1f; body.baseCrit = 1f;
            body.baseMoveSpeed = 7f; body.baseJumpPower = 15f; body.baseJumpCount = 1; body.baseAcceleration = 80f;
            body.sprintingSpeedMultiplier = 1.45f; body.hullClassification = HullClassification.Human;
            var health = root.AddComponent<HealthComponent>();
            health.body = body;
            root.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            root.AddComponent<Inventory>();
            root.AddComponent<InputBankTest>();
            var bodyMachine = Machine(root, "Body", typeof(GenericCharacterMain));
            var weaponMachine = Machine(root, "Weapon", typeof(Idle));
            var skills = root.AddComponent<SkillLocator>();
            skills.primary = Skill(root, "CommandoBodyFirePistol", "Weapon", 0f);
            skills.secondary = Skill(root, "CommandoBodyFireFMJ", "Weapon", 3f);
            skills.utility = Skill(root, "CommandoBodyRoll", "Body", 4f);
            skills.special = Skill(root, "CommandoBodyBarrage", "Weapon", 9f);
            var motor = root.AddComponent<CharacterMotor>();
            motor.Motor = root.AddComponent<KinematicCharacterMotor>();
            var direction = root.AddComponent<CharacterDirection>();
            direction.turnSpeed = 720f;
            var death = root.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            death.idleStateMachine = new[] { weaponMachine };
            root.AddComponent<SfxLocator>();
            var camera = root.AddComponent<CameraTargetParams>();
            camera.cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>();
            camera.cameraParams.name = "ccpStandard";
            camera.cameraParams.data = CharacterCameraParamsData.basic;

            var modelBase = Child(root.transform, "ModelBase", Vector3.zero);
            var mdl = Child(modelBase, "mdlCommandoDualies", Vector3.zero);
            body.aimOriginTransform = Child(root.transform, "AimOrigin", new Vector3(0f, 1.45f, 0f));
            camera.cameraPivotTransform = Child(root.transform, "CameraPivot", new Vector3(0f, 1.6f, 0f));
            direction.targetTransform = modelBase;
            var modelLocator = root.AddComponent<ModelLocator>();
            modelLocator.modelTransform = mdl;
            modelLocator.modelBaseTransform = modelBase;

            var anchors = new Dictionary<string, Transform>();
            var armature = Child(mdl, "CommandoArmature", Vector3.zero);
            foreach (var a in Anchors)
            {
                anchors[a.anchor] = Child(a.parent == null ? armature : anchors[a.parent], a.bone, new Vector3(a.x, a.y, a.z));
                if (!a.anchor.EndsWith("L")) continue;
                string parent = a.parent.EndsWith("L") ? a.parent.Substring(0, a.parent.Length - 1) + "R" : a.parent;
                anchors[a.anchor.Substring(0, a.anchor.Length - 1) + "R"] = Child(anchors[parent], a.bone.Replace(".l", ".r"), new Vector3(-a.x, a.y, a.z));
            }
            var childLocator = mdl.gameObject.AddComponent<ChildLocator>();
            var pairs = new List<ChildLocator.NameTransformPair>();
            foreach (var kv in anchors) pairs.Add(new ChildLocator.NameTransformPair { name = kv.Key, transform = kv.Value });
            childLocator.transformPairs = pairs.ToArray();

            var hurtBoxObject = Child(mdl, "HurtBox", new Vector3(0f, 0.9f, 0f)).gameObject;
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            var capsule = hurtBoxObject.AddComponent<CapsuleCollider>();
            capsule.radius = 0.4f;
            capsule.height = 1.8f;
            capsule.direction = 1;
            var group = mdl.gameObject.AddComponent<HurtBoxGroup>();
            var hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            hurtBox.isBullseye = true;
            hurtBox.healthComponent = health;
            hurtBox.hurtBoxGroup = group;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;

            var model = mdl.gameObject.AddComponent<CharacterModel>();
            model.body = body;
            model.itemDisplayRuleSet = rules;
            model.baseRendererInfos = new CharacterModel.RendererInfo[0];
            model.temporaryOverlays = new List<TemporaryOverlayInstance>();
            mdl.gameObject.AddComponent<ModelSkinController>();
            return root;
        }
    }
}
