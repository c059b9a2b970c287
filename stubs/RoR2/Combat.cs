// Stand-in for the game's (RoR2) combat (host library not served here): teams, hurtboxes, HealthComponent damage
// (armor, crit) and heals reported to GlobalEventManager and printed, deaths handed to CharacterDeathBehavior,
// BlastAttack splash by team, and the physics layers the game uses.
using System.Collections.Generic;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster }
    public enum DamageColorIndex { Default }
    [System.Flags] public enum DamageType : uint { Generic = 0 }
    public enum DamageTypeExtended : ulong { Generic = 0 }
    [System.Flags] public enum DamageSource { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8 }
    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }
    public struct ProcChainMask { }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageTypeCombo damageTypeCombo, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            damageType = damageTypeCombo.damageType;
            this.damageTypeExtended = damageTypeCombo.damageTypeExtended | damageTypeExtended;
            this.damageSource = damageSource;
        }
        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo { damageType = damageType };
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public Vector3 position, force;
        public ProcChainMask procChainMask;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public CharacterBody attackerBody, victimBody;
        public HealthComponent victim;
        public float damageDealt;
    }

    public static class GlobalEventManager
    {
        public static event System.Action<DamageReport> onServerDamageDealt;
        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
    }

    public static class FriendlyFireManager
    {
        // No friendly fire: a splash proceeds only against another team.
        public static bool ShouldSplashHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            var team = victim && victim.body && victim.body.teamComponent ? victim.body.teamComponent.teamIndex : TeamIndex.None;
            return team != attackerTeamIndex;
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public CharacterBody body;
        public float health;
        public float fullHealth => body ? body.maxHealth : 0f;
        public bool alive => health > 0f;

        // Armor scales damage by 100 / (100 + armor) (negative armor: 2 - 100 / (100 - armor)); a crit doubles it.
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive) return;
            float armor = body ? body.armor : 0f;
            // Only armor and a fixed double for crits shape the damage here. The game's
            // HealthComponent also spends shield and barrier before health, and it scales crits by
            // the attacker's crit multiplier rather than a fixed 2.
            float dmg = damageInfo.damage * (damageInfo.crit ? 2f : 1f) * (armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor));
            dmg = Mathf.Max(0f, dmg);
            health = Mathf.Max(0f, health - dmg);
            var attacker = damageInfo.attacker;
            GameLog.Print($"damage: {GameLog.Name(attacker)} -> {name} {dmg:0.00} (source {damageInfo.damageType.damageSource}{(damageInfo.crit ? ", crit" : "")}), hp {health:0.00}/{fullHealth:0.00}");
            GlobalEventManager.ServerDamageDealt(new DamageReport
            {
                damageInfo = damageInfo, victim = this, victimBody = body, damageDealt = dmg,
                attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null,
            });
            if (alive) return;
            GameLog.Print($"death: {name} (killed by {GameLog.Name(attacker)})");
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
        }

        /// <summary>
        /// procChainMask and nonRegen are ignored here. In the game, a heal with nonRegen set is
        /// scaled by the target's healing-increase items.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            GameLog.Print($"heal: {name} +{health - before:0.00}, hp {health:0.00}/{fullHealth:0.00}");
            return health - before;
        }
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine;

        public void OnDeath()
        {
            if (deathStateMachine) deathStateMachine.SetNextState(deathState.Instantiate());
            if (idleStateMachine != null) foreach (var m in idleStateMachine) if (m) m.SetNextState(new Idle());
        }
    }

    public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex; }

    public class TeamFilter : MonoBehaviour { public TeamIndex teamIndex; }

    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak, Barrier }
        public bool isBullseye, isSniperTarget;
        public DamageModifier damageModifier;
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public int indexInGroup;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes;
        public HurtBox mainHurtBox;
        public int bullseyeCount;
        int _deactivators;

        // While above zero, the hurtboxes' GameObjects are inactive, so physics queries skip them.
        public int hurtBoxesDeactivatorCounter
        {
            get => _deactivators;
            set
            {
                bool wasOn = _deactivators <= 0, on = value <= 0;
                _deactivators = value;
                if (wasOn != on && hurtBoxes != null) foreach (var hb in hurtBoxes) if (hb) hb.gameObject.SetActive(on);
            }
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public DamageTypeCombo damageType;
        public FalloffModel falloffModel;
        public DamageColorIndex damageColorIndex;
        public AttackerFiltering attackerFiltering;

        static readonly Collider[] Hits = new Collider[128];

        // Hits each live HealthComponent of another team whose hurtbox is in the radius, once.
        public void Fire()
        {
            // falloffModel is ignored here, so every victim takes the full baseDamage whatever its
            // distance. In the game, Linear and SweetSpot falloff lower the damage away from the
            // centre. The game's Fire also returns a result listing the hits, which this one does
            // not.
            int n = Physics.OverlapSphereNonAlloc(position, radius, Hits, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            var victims = new List<HurtBox>();
            for (int i = 0; i < n; i++)
            {
                var hb = Hits[i] ? Hits[i].GetComponent<HurtBox>() : null;
                var hc = hb ? hb.healthComponent : null;
                if (!hc || !hc.alive || victims.Exists(v => v.healthComponent == hc)) continue;
                if (attackerFiltering == AttackerFiltering.NeverHitSelf && attacker && hc.gameObject == attacker) continue;
                if (!FriendlyFireManager.ShouldSplashHitProceed(hc, teamIndex)) continue;
                victims.Add(hb);
            }
            foreach (var hb in victims)
                hb.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage, crit = crit, damageType = damageType,
                    procCoefficient = procCoefficient, damageColorIndex = damageColorIndex, position = hb.transform.position,
                    force = (hb.transform.position - position).normalized * baseForce + bonusForce,
                });
        }
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex projectile = new LayerIndex { intVal = 14 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 22 };
    }

    public static class Util
    {
        /// <summary>
        /// effectOriginMaster is ignored here, unlike the game, where the master's luck grants
        /// extra rolls.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster = null)
            => percentChance > 0f && Random.Range(0f, 100f) < percentChance;
    }
}
