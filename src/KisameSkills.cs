/*
 * Creates Kisame's two debuffs and four skill definitions and registers them, along with his
 * entity states, through R2API's content system. It also installs the passive: a server damage
 * hook that heals Kisame for part of his primary-skill damage and marks victims with Drain, plus a
 * stat hook that slows anyone holding the water slow buff. Init runs once from the plugin's Awake,
 * before KisameBody.Build calls ConfigureSkillLocator. ConfigureSkillLocator wraps each def in its
 * own one-variant family on the body's four slots.
 */
using EntityStates;
using KisameSurvivor.Data;
using KisameSurvivor.States;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace KisameSurvivor
{
    public static class KisameSkills
    {
        public static SkillDef PrimarySkillDef { get; private set; }
        public static SkillDef SecondarySkillDef { get; private set; }
        public static SkillDef UtilitySkillDef { get; private set; }
        public static SkillDef SpecialSkillDef { get; private set; }
        public static BuffDef DrainBuff { get; private set; }
        public static BuffDef SlowBuff { get; private set; }

        /// <summary>
        /// Buffs come first, then the entity states are registered so the
        /// SerializableEntityStateType references in the defs below point at known states.
        /// </summary>
        public static void Init()
        {
            CreateBuffs();

            ContentAddition.AddEntityState<SamehadaCombo>(out _);
            ContentAddition.AddEntityState<WaterSharkBomb>(out _);
            ContentAddition.AddEntityState<WaterBodyDash>(out _);
            ContentAddition.AddEntityState<GreatSharkBullet>(out _);
            ContentAddition.AddEntityState<KisameDeath>(out _);

            // The primary neither consumes stock nor recharges, so stock never blocks it.
            PrimarySkillDef = CreateSkillDef(
                name: "KisamePrimarySamehada",
                nameToken: "KISAME_PRIMARY_NAME",
                descToken: "KISAME_PRIMARY_DESC",
                icon: KisameAssets.LoadSprite("primary.png"),
                activationState: new SerializableEntityStateType(typeof(SamehadaCombo)),
                machineName: "Weapon",
                rechargeInterval: 0f,
                baseMaxStock: 1,
                rechargeStock: 1,
                stockToConsume: 0,
                isCombatSkill: true,
                mustKeyPress: false,
                cancelSprintingOnActivation: false,
                interruptPriority: InterruptPriority.Any);

            SecondarySkillDef = CreateSkillDef(
                name: "KisameSecondarySharkBomb",
                nameToken: "KISAME_SECONDARY_NAME",
                descToken: "KISAME_SECONDARY_DESC",
                icon: KisameAssets.LoadSprite("secondary.png"),
                activationState: new SerializableEntityStateType(typeof(WaterSharkBomb)),
                machineName: "Weapon",
                rechargeInterval: 4.5f,
                baseMaxStock: 1,
                rechargeStock: 1,
                stockToConsume: 1,
                isCombatSkill: true,
                mustKeyPress: false,
                cancelSprintingOnActivation: false,
                interruptPriority: InterruptPriority.Skill);

            // Water Body runs on the Body state machine, apart from the Weapon machine the other
            // three share; mustKeyPress means holding the key doesn't retrigger it.
            UtilitySkillDef = CreateSkillDef(
                name: "KisameUtilityWaterBody",
                nameToken: "KISAME_UTILITY_NAME",
                descToken: "KISAME_UTILITY_DESC",
                icon: KisameAssets.LoadSprite("utility.png"),
                activationState: new SerializableEntityStateType(typeof(WaterBodyDash)),
                machineName: "Body",
                rechargeInterval: 6f,
                baseMaxStock: 1,
                rechargeStock: 1,
                stockToConsume: 1,
                isCombatSkill: false,
                mustKeyPress: true,
                cancelSprintingOnActivation: true,
                interruptPriority: InterruptPriority.PrioritySkill);

            SpecialSkillDef = CreateSkillDef(
                name: "KisameSpecialDaikodan",
                nameToken: "KISAME_SPECIAL_NAME",
                descToken: "KISAME_SPECIAL_DESC",
                icon: KisameAssets.LoadSprite("special.png"),
                activationState: new SerializableEntityStateType(typeof(GreatSharkBullet)),
                machineName: "Weapon",
                rechargeInterval: 12f,
                baseMaxStock: 1,
                rechargeStock: 1,
                stockToConsume: 1,
                isCombatSkill: true,
                mustKeyPress: true,
                cancelSprintingOnActivation: true,
                interruptPriority: InterruptPriority.PrioritySkill);

            ContentAddition.AddSkillDef(PrimarySkillDef);
            ContentAddition.AddSkillDef(SecondarySkillDef);
            ContentAddition.AddSkillDef(UtilitySkillDef);
            ContentAddition.AddSkillDef(SpecialSkillDef);
        }

        /// <summary>
        /// The hooks subscribed here are static events, so Init must run only once; a second call
        /// would add each handler again and double the heal.
        /// </summary>
        private static void CreateBuffs()
        {
            DrainBuff = ScriptableObject.CreateInstance<BuffDef>();
            DrainBuff.name = "bdKisameDrain";
            DrainBuff.buffColor = new Color(0.15f, 0.35f, 0.85f);
            DrainBuff.canStack = false;
            DrainBuff.isDebuff = true;
            DrainBuff.iconSprite = KisameAssets.LoadSprite("primary.png");
            ContentAddition.AddBuffDef(DrainBuff);

            SlowBuff = ScriptableObject.CreateInstance<BuffDef>();
            SlowBuff.name = "bdKisameWaterSlow";
            SlowBuff.buffColor = new Color(0.45f, 0.75f, 1f);
            SlowBuff.canStack = false;
            SlowBuff.isDebuff = true;
            SlowBuff.iconSprite = KisameAssets.LoadSprite("utility.png");
            ContentAddition.AddBuffDef(SlowBuff);

            // Samehada's Appetite — heal Kisame on damage from his primary skill.
            // Uses DamageSource.Primary as the filter.
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;

            RecalculateStatsAPI.GetStatCoefficients += (sender, args) =>
            {
                if (!sender || !SlowBuff) { return; }
                // Lowers the additive move speed multiplier by 0.45 while the buff is held; a body
                // with no other speed modifiers keeps 1 − 0.45 = 0.55 of its speed. HasBuff makes
                // this apply once however the buff is held.
                if (sender.HasBuff(SlowBuff)) args.moveSpeedMultAdd -= 0.45f;
            };
        }

        /// <summary>
        /// Samehada's leech and Drain application. Reacts only when the damage comes from
        /// the primary skill and the attacker is a Kisame body. Drain is applied only on hits
        /// with a full proc coefficient.
        /// </summary>
        private static void OnServerDamageDealt(DamageReport report)
        {
            var attacker = report?.attackerBody;
            if (!attacker || report.damageInfo == null) return;
            if (report.damageInfo.damageType.damageSource != DamageSource.Primary) return;
            // If the catalog still can't find the prefab the index stays None, and the lookup
            // repeats on the next primary hit.
            if (_kisameIndex == BodyIndex.None)
                _kisameIndex = BodyCatalog.FindBodyIndex(KisameBody.BodyPrefab);
            if (attacker.bodyIndex != _kisameIndex) return;

            var victim = report.victimBody;
            // A missing victim counts as not bossy, so the full 10% rate applies.
            bool bossy = victim && (victim.isChampion || (victim.master && victim.master.isBoss));

            // === Samehada leech ===
            // Heal scales with damageDealt; halved against champions and bosses.
            if (attacker.healthComponent && report.damageDealt > 0f)
            {
                // For example, 200 damage heals 20 against a normal enemy and 10 against a
                // champion or boss; zero-damage events heal nothing.
                float leech = report.damageDealt * (bossy ? 0.05f : 0.10f);
                // default gives an empty proc chain mask, and true marks the heal as non-regen.
                attacker.healthComponent.Heal(leech, default, true);
            }

            // === Drain on direct hit ===
            if (victim && DrainBuff && report.damageInfo.procCoefficient >= 0.99f)
                victim.AddTimedBuff(DrainBuff, 5f);
        }

        /// <summary>
        /// Fills a SkillDef from the arguments and fixed defaults; requiredStock is 0 when the
        /// skill consumes nothing and 1 otherwise, so the primary (stockToConsume 0) activates with
        /// empty stock while the others need one charge.
        /// </summary>
        private static SkillDef CreateSkillDef(
            string name,
            string nameToken,
            string descToken,
            Sprite icon,
            SerializableEntityStateType activationState,
            string machineName,
            float rechargeInterval,
            int baseMaxStock,
            int rechargeStock,
            int stockToConsume,
            bool isCombatSkill,
            bool mustKeyPress,
            bool cancelSprintingOnActivation,
            InterruptPriority interruptPriority)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = name;
            def.name = name;
            def.skillNameToken = nameToken;
            def.skillDescriptionToken = descToken;
            def.icon = icon;
            def.activationState = activationState;
            def.activationStateMachineName = machineName;
            def.baseRechargeInterval = rechargeInterval;
            def.baseMaxStock = baseMaxStock;
            def.rechargeStock = rechargeStock;
            def.requiredStock = stockToConsume > 0 ? 1 : 0;
            def.stockToConsume = stockToConsume;
            def.resetCooldownTimerOnUse = false;
            // Stock refills whenever the def is assigned to a slot, and the cooldown starts only
            // once the skill's state ends, so a long state delays its own recharge.
            def.fullRestockOnAssign = true;
            def.dontAllowPastMaxStocks = false;
            def.beginSkillCooldownOnSkillEnd = true;
            def.cancelSprintingOnActivation = cancelSprintingOnActivation;
            def.forceSprintDuringState = false;
            def.canceledFromSprinting = false;
            def.isCombatSkill = isCombatSkill;
            def.mustKeyPress = mustKeyPress;
            def.interruptPriority = interruptPriority;
            def.keywordTokens = System.Array.Empty<string>();
            return def;
        }

        /// <summary>
        /// Needs Init to have run, and assumes the cloned Commando SkillLocator already has
        /// primary, secondary, utility and special slots; each slot keeps its GenericSkill and gets
        /// a new family.
        /// </summary>
        public static void ConfigureSkillLocator(GameObject bodyPrefab)
        {
            var skillLocator = bodyPrefab.GetComponent<SkillLocator>();

            var passive = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = "KISAME_PASSIVE_NAME",
                skillDescriptionToken = "KISAME_PASSIVE_DESC",
                icon = KisameAssets.LoadSprite("portrait.png"),
            };
            // The passive only names and describes the appetite in the UI; its effect lives in
            // OnServerDamageDealt.
            skillLocator.passiveSkill = passive;

            AssignSkillSlot(skillLocator.primary, PrimarySkillDef, "Primary");
            AssignSkillSlot(skillLocator.secondary, SecondarySkillDef, "Secondary");
            AssignSkillSlot(skillLocator.utility, UtilitySkillDef, "Utility");
            AssignSkillSlot(skillLocator.special, SpecialSkillDef, "Special");
        }

        /// <summary>
        /// Wraps one SkillDef in a fresh single-variant family named after the slot, such as
        /// KisameBodyUtilityFamily, writes it to the slot's backing field and registers it; variant
        /// 0 is the only and default choice, with no unlock.
        /// </summary>
        private static void AssignSkillSlot(GenericSkill slot, SkillDef def, string name)
        {
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = $"KisameBody{name}Family";
            family.variants = new[]
            {
                new SkillFamily.Variant
                {
                    skillDef = def,
                    unlockableDef = null,
                    viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false),
                }
            };
            family.defaultVariantIndex = 0;
            slot._skillFamily = family;
            ContentAddition.AddSkillFamily(family);
        }

        // Kisame's body index, resolved on the first matching damage event.
        private static BodyIndex _kisameIndex = BodyIndex.None;
    }
}
