/*
 * Builds Kisame's playable body by cloning the Commando body prefab, emptying its children and
 * adding a new model hierarchy. It then registers the body, its skill slots, a death state, a
 * default skin and a survivor entry with the content system. Build is the only entry point and
 * runs once, after KisameSkills.Init has created the skill defs it assigns. The helpers run in a
 * fixed order because each reads what the one before it set on BodyPrefab: the skin needs the
 * model that RebuildModelHierarchy makes, and the display prefab reuses that skin.
 */
using System.Collections.Generic;
using KisameSurvivor.Model;
using KisameSurvivor.States;
using R2API;
using RoR2;
using UnityEngine;

namespace KisameSurvivor
{
    public static class KisameBody
    {
        public static GameObject BodyPrefab { get; private set; }
        public static GameObject DisplayPrefab { get; private set; }
        public static SurvivorDef SurvivorDef { get; private set; }

        public static void Build()
        {
            var commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            // A failed load throws, so nothing below runs and no partial body or survivor gets
            // registered.
            if (!commando) throw new System.Exception("CommandoBody not found; cannot clone");

            // capture commando rig for item display reuse
            KisameItemDisplays.CaptureFromCommando(commando);

            BodyPrefab = PrefabAPI.InstantiateClone(commando, "KisameBody", true);

            // Strip cloned children. We'll rebuild our own model hierarchy.
            for (int i = BodyPrefab.transform.childCount - 1; i >= 0; i--)
            {
                // Counting down from the last index keeps every remaining child at a valid index
                // as each one is removed, and DestroyImmediate takes effect at once, so no
                // Commando model parts sit beside the new hierarchy.
                Object.DestroyImmediate(BodyPrefab.transform.GetChild(i).gameObject);
            }

            // Silence commando's death and bark sounds.
            var sfx = BodyPrefab.GetComponent<SfxLocator>();
            if (sfx)
            {
                sfx.deathSound = "";
                sfx.barkSound = "";
            }

            ConfigureCharacterBody(BodyPrefab);
            RebuildModelHierarchy(BodyPrefab);

            ContentAddition.AddBody(BodyPrefab);
            // ConfigureSkillLocator reads PrimarySkillDef and the other defs, so KisameSkills.Init
            // must already have run, as the plugin's Awake arranges.
            KisameSkills.ConfigureSkillLocator(BodyPrefab);

            // CharacterDeathBehavior must reference Kisame's own state, not Commando's
            var death = BodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (death)
            {
                // Without this the cloned component would still enter Commando's death state;
                // KisameDeath is registered in KisameSkills.Init so this serializable reference
                // can resolve.
                death.deathState = new EntityStates.SerializableEntityStateType(typeof(KisameDeath));
            }

            DisplayPrefab = BuildDisplayPrefab();

            var skin = BuildSkin();
            Skins.AddSkinToCharacter(BodyPrefab, skin);

            // Share the body's skins with the display prefab
            var bodySkinController = BodyPrefab.GetComponentInChildren<ModelSkinController>();
            var dispSkinController = DisplayPrefab.GetComponentInChildren<ModelSkinController>();
            if (bodySkinController && dispSkinController)
            {
                // Both controllers then hold the same array object, so the lobby display indexes
                // skins exactly as the in-game body does.
                dispSkinController.skins = bodySkinController.skins;
            }

            // The survivor ties body and display prefab together; its name is what OnGameLoaded
            // looks up in SurvivorCatalog, and its tokens come from KisameContent.
            SurvivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            SurvivorDef.name = "Kisame";
            SurvivorDef.cachedName = "Kisame";
            SurvivorDef.bodyPrefab = BodyPrefab;
            SurvivorDef.displayPrefab = DisplayPrefab;
            SurvivorDef.primaryColor = new Color(0.22f, 0.48f, 0.92f);
            SurvivorDef.displayNameToken = "KISAME_NAME";
            SurvivorDef.descriptionToken = "KISAME_DESCRIPTION";
            SurvivorDef.outroFlavorToken = "KISAME_OUTRO_FLAVOR";
            SurvivorDef.mainEndingEscapeFailureFlavorToken = "KISAME_OUTRO_FAILURE";
            SurvivorDef.desiredSortPosition = 17f;

            ContentAddition.AddSurvivorDef(SurvivorDef);

            KisamePlugin.Log.LogInfo("KisameBody + SurvivorDef registered.");
        }

        /// <summary>
        /// Overwrites Commando's tokens, portrait and every base and per-level stat on the cloned
        /// CharacterBody; it does not check for null, so the clone must carry a CharacterBody.
        /// </summary>
        private static void ConfigureCharacterBody(GameObject prefab)
        {
            var cb = prefab.GetComponent<CharacterBody>();
            cb.baseNameToken = "KISAME_NAME";
            cb.subtitleNameToken = "KISAME_SUBTITLE";
            cb.portraitIcon = Data.KisameAssets.LoadSprite("portrait.png").texture;
            cb.bodyColor = new Color(0.22f, 0.48f, 0.92f);

            // Stats (140 HP, 20 Armor, 1% crit base).
            cb.baseMaxHealth = 140f;
            // With automatic level stats off these per-level values are used as given, added once
            // per level past the first: at level 3 maximum health is 140 + 2 × 42 = 224 and damage
            // 12 + 2 × 2.4 = 16.8.
            cb.levelMaxHealth = 42f;
            cb.baseRegen = 1.25f;
            cb.levelRegen = 0.25f;
            cb.baseMaxShield = 0f;
            cb.levelMaxShield = 0f;
            cb.baseDamage = 12f;
            cb.levelDamage = 2.4f;
            cb.baseAttackSpeed = 1f;
            cb.levelAttackSpeed = 0f;
            cb.baseCrit = 1f;
            cb.levelCrit = 0f;
            cb.baseArmor = 20f;
            cb.levelArmor = 0f;
            cb.baseMoveSpeed = 7f;
            cb.levelMoveSpeed = 0f;
            cb.baseJumpPower = 15f;
            cb.levelJumpPower = 0f;
            cb.baseJumpCount = 1;
            cb.baseAcceleration = 70f;
            // Sprinting multiplies move speed, so the base 7 becomes 7 × 1.45 = 10.15 before item
            // bonuses.
            cb.sprintingSpeedMultiplier = 1.45f;

            cb.autoCalculateLevelStats = false;
            cb.rootMotionInMainState = false;
            cb.hullClassification = HullClassification.Human;
            cb.isChampion = false;
        }

        /// <summary>
        /// Puts a ModelBase pivot holding mdlKisame and one hurt box under the body, adds camera
        /// and aim transforms at the root, then repoints the cloned ModelLocator,
        /// CharacterDirection and CameraTargetParams at these new transforms, since their old
        /// targets were among the destroyed children.
        /// </summary>
        private static GameObject RebuildModelHierarchy(GameObject bodyPrefab)
        {
            var cb = bodyPrefab.GetComponent<CharacterBody>();

            // ModelBase is the pivot the character direction rotates.
            var modelBase = new GameObject("ModelBase").transform;
            modelBase.SetParent(bodyPrefab.transform, false);
            modelBase.localPosition = Vector3.zero;
            modelBase.localRotation = Quaternion.identity;

            var camParent = new GameObject("CameraPivot").transform;
            camParent.SetParent(bodyPrefab.transform, false);
            // pivotVerticalOffset below is read from this local position, so moving the pivot also
            // moves the camera's vertical offset.
            camParent.localPosition = new Vector3(0f, 1.35f, 0f);

            var aimOrigin = new GameObject("AimOrigin").transform;
            aimOrigin.SetParent(bodyPrefab.transform, false);
            aimOrigin.localPosition = new Vector3(0f, 1.45f, 0f);
            cb.aimOriginTransform = aimOrigin;

            // model root; KisameModelController handles the visual model
            var mdl = new GameObject("mdlKisame");
            mdl.transform.SetParent(modelBase, false);
            mdl.transform.localPosition = Vector3.zero;
            mdl.transform.localRotation = Quaternion.identity;
            mdl.transform.localScale = Vector3.one;

            var childLocator = mdl.AddComponent<ChildLocator>();

            // The model starts with no renderer infos, so CharacterModel has no renderers to tint
            // or hide; KisameItemDisplays.RuleSet must already hold the rules captured from
            // Commando at the top of Build.
            var characterModel = mdl.AddComponent<CharacterModel>();
            characterModel.body = cb;
            characterModel.itemDisplayRuleSet = KisameItemDisplays.RuleSet;
            characterModel.autoPopulateLightInfos = true;
            characterModel.invisibilityCount = 0;
            characterModel.temporaryOverlays = new List<TemporaryOverlayInstance>();
            characterModel.baseRendererInfos = System.Array.Empty<CharacterModel.RendererInfo>();

            var modelSkinController = mdl.AddComponent<ModelSkinController>();
            modelSkinController.skins = System.Array.Empty<SkinDef>();

            mdl.AddComponent<KisameAnimDriver>();
            var modelController = mdl.AddComponent<KisameModelController>();
            modelController.IsLobbyDisplay = false;

            // HurtBox under the model
            var hurtboxGo = new GameObject("MainHurtBox");
            hurtboxGo.layer = LayerIndex.entityPrecise.intVal;
            hurtboxGo.transform.SetParent(mdl.transform, false);
            hurtboxGo.transform.localPosition = new Vector3(0f, 0.95f, 0f);
            var capsule = hurtboxGo.AddComponent<CapsuleCollider>();
            // Direction 1 is Unity's Y axis, so this 1.7-high capsule centred 0.95 above the model
            // root spans about 0.1 to 1.8 units up, with a 0.4 radius.
            capsule.radius = 0.40f;
            capsule.height = 1.7f;
            capsule.direction = 1;

            // The group and its single hurt box reference each other: indexInGroup 0 matches the
            // box's slot in hurtBoxes, and bullseyeCount 1 matches the one box flagged isBullseye;
            // adding boxes means keeping these indices and counts consistent.
            var hbg = mdl.AddComponent<HurtBoxGroup>();
            var hb = hurtboxGo.AddComponent<HurtBox>();
            hb.isBullseye = true;
            hb.isSniperTarget = true;
            hb.damageModifier = HurtBox.DamageModifier.Normal;
            hb.healthComponent = bodyPrefab.GetComponent<HealthComponent>();
            hb.hurtBoxGroup = hbg;
            hb.indexInGroup = 0;
            hbg.mainHurtBox = hb;
            hbg.bullseyeCount = 1;
            hbg.hurtBoxes = new HurtBox[] { hb };
            bodyPrefab.GetComponent<HealthComponent>().body = cb;

            childLocator.transformPairs = new ChildLocator.NameTransformPair[]
            {
                new ChildLocator.NameTransformPair { name = "MainHurtbox", transform = hurtboxGo.transform },
            };

            // ModelLocator — use ModelBase as the model base.
            var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
            modelLocator.modelTransform = mdl.transform;
            modelLocator.modelBaseTransform = modelBase;
            modelLocator.dontDetatchFromParent = false;
            modelLocator.normalizeToFloor = false;

            // CharacterDirection rotates ModelBase toward the look direction.
            var cdir = bodyPrefab.GetComponent<CharacterDirection>();
            if (cdir)
            {
                // CharacterDirection turns ModelBase rather than mdlKisame, so the model keeps an
                // identity local rotation; animator and root-motion references are cleared because
                // the new model has no Animator.
                cdir.targetTransform = modelBase;
                cdir.overrideAnimatorForwardTransform = null;
                cdir.rootMotionAccumulator = null;
                cdir.modelAnimator = null;
                cdir.driveFromRootRotation = false;
                cdir.turnSpeed = 720f;
            }

            var camParams = bodyPrefab.GetComponent<CameraTargetParams>();
            if (camParams)
            {
                camParams.cameraPivotTransform = camParent;
                // A new CharacterCameraParams asset named ccpKisame takes over; it starts from the
                // clone's existing camera data, or the basic preset when there is none, then
                // overrides the pivot height and camera offset.
                var ccp = ScriptableObject.CreateInstance<CharacterCameraParams>();
                ccp.name = "ccpKisame";
                // Start from the existing camera data (or the basic preset) and adjust pivot and position.
                var data = camParams.cameraParams ? camParams.cameraParams.data : CharacterCameraParamsData.basic;
                data.pivotVerticalOffset = camParent.localPosition.y;
                // The camera sits 1.6 units to the right, 0.2 up and 6.2 behind the pivot.
                data.idealLocalCameraPos = new Vector3(1.6f, 0.20f, -6.2f);
                ccp.data = data;
                camParams.cameraParams = ccp;
            }

            return mdl;
        }

        /// <summary>
        /// Makes the single default skin with no renderer, mesh or object changes; it reaches
        /// mdlKisame through the ModelLocator, so it needs RebuildModelHierarchy to have run.
        /// </summary>
        private static SkinDef BuildSkin()
        {
            var mdl = BodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject;
            var icon = Data.KisameAssets.LoadSprite("portrait.png");

            return Skins.CreateNewSkinDef(new SkinDefParamsInfo
            {
                Name = "skinKisameDefault",
                NameToken = "KISAME_SKIN_NAME",
                Icon = icon,
                RootObject = mdl,
                BaseSkins = System.Array.Empty<SkinDef>(),
                RendererInfos = System.Array.Empty<CharacterModel.RendererInfo>(),
                GameObjectActivations = System.Array.Empty<SkinDefParams.GameObjectActivation>(),
                MeshReplacements = System.Array.Empty<SkinDefParams.MeshReplacement>(),
                ProjectileGhostReplacements = System.Array.Empty<SkinDefParams.ProjectileGhostReplacement>(),
                MinionSkinReplacements = System.Array.Empty<SkinDefParams.MinionSkinReplacement>(),
            });
        }

        /// <summary>
        /// Assembles the lobby model in the scene with the same component set as mdlKisame, but no
        /// body, hurt box or child entries, then clones it into a prefab.
        /// </summary>
        private static GameObject BuildDisplayPrefab()
        {
            var display = new GameObject("KisameDisplay");
            var childLocator = display.AddComponent<ChildLocator>();
            childLocator.transformPairs = System.Array.Empty<ChildLocator.NameTransformPair>();

            var characterModel = display.AddComponent<CharacterModel>();
            characterModel.autoPopulateLightInfos = true;
            characterModel.invisibilityCount = 0;
            characterModel.temporaryOverlays = new List<TemporaryOverlayInstance>();
            characterModel.baseRendererInfos = System.Array.Empty<CharacterModel.RendererInfo>();

            var modelSkinController = display.AddComponent<ModelSkinController>();
            modelSkinController.skins = System.Array.Empty<SkinDef>();

            display.AddComponent<KisameAnimDriver>();
            var modelController = display.AddComponent<KisameModelController>();
            modelController.IsLobbyDisplay = true;

            // Unlike the body, this clone is not registered for networking; the scene original is
            // destroyed at the end of the frame, leaving only the prefab.
            var prefab = PrefabAPI.InstantiateClone(display, "KisameDisplay", registerNetwork: false);
            Object.Destroy(display);
            return prefab;
        }
    }
}
