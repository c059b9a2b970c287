// Stand-in for the game's (RoR2) CharacterBody, CharacterMaster and Inventory (host library not served here):
// level-1 stats recalculated through R2API.RecalculateStatsAPI whenever buffs change, timed buffs that expire,
// and an item inventory that tells its listeners when it changes.
using System.Collections.Generic;
using R2API;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor;
        public float baseMaxHealth, levelMaxHealth, baseRegen, levelRegen, baseMaxShield, levelMaxShield, baseDamage, levelDamage,
            baseAttackSpeed, levelAttackSpeed, baseCrit, levelCrit, baseArmor, levelArmor, baseMoveSpeed, levelMoveSpeed,
            baseJumpPower, levelJumpPower, baseAcceleration, sprintingSpeedMultiplier;
        public int baseJumpCount;
        public bool autoCalculateLevelStats, rootMotionInMainState, isChampion;
        public HullClassification hullClassification;
        public Transform aimOriginTransform;
        public BodyIndex bodyIndex = BodyIndex.None;
        public CharacterMaster master;

        // Stats at the current level (always 1 here), set by RecalculateStats.
        public float level = 1f, maxHealth, regen, damage, attackSpeed, crit, armor, moveSpeed, jumpPower, acceleration;

        int[] _buffs;
        List<TimedBuff> _timedBuffs;
        class TimedBuff { public BuffIndex index; public float timer; }

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public Inventory inventory => GetComponent<Inventory>();
        public HurtBoxGroup hurtBoxGroup => modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<HurtBoxGroup>() : null;
        /// <summary>
        /// One unit above the root here, whereas the game takes the position of the body's core
        /// transform.
        /// </summary>
        public Vector3 corePosition => transform.position + Vector3.up;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;

        // Buffs currently on the body (count > 0); BuffCatalog.GetBuffDef names them.
        public BuffIndex[] activeBuffsList
        {
            get
            {
                var list = new List<BuffIndex>();
                for (int i = 0; _buffs != null && i < _buffs.Length; i++) if (_buffs[i] > 0) list.Add((BuffIndex)i);
                return list.ToArray();
            }
        }

        void Awake()
        {
            _buffs = new int[BuffCatalog.buffCount];
            _timedBuffs = new List<TimedBuff>();
            RecalculateStats();
            var hc = healthComponent;
            if (hc) hc.health = maxHealth;
        }

        void FixedUpdate()
        {
            for (int i = _timedBuffs.Count - 1; i >= 0; i--)
            {
                var t = _timedBuffs[i];
                t.timer -= Time.fixedDeltaTime;
                if (t.timer > 0f) continue;
                _timedBuffs.RemoveAt(i);
                SetBuffCount(t.index, _buffs[(int)t.index] - 1);
                GameLog.Print($"buff expired: {BuffCatalog.GetBuffDef(t.index).name} on {name} (stacks {_buffs[(int)t.index]})");
            }
        }

        /// <summary>
        /// Only buff hooks through R2API change the result here; items, sprinting and the game's
        /// other modifiers are not applied.
        /// </summary>
        public void RecalculateStats()
        {
            var args = RecalculateStatsAPI.Collect(this);
            float lv = level - 1f;
            maxHealth = baseMaxHealth + levelMaxHealth * lv;
            regen = baseRegen + levelRegen * lv;
            damage = baseDamage + levelDamage * lv;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * lv;
            crit = baseCrit + levelCrit * lv;
            armor = baseArmor + levelArmor * lv;
            jumpPower = baseJumpPower + levelJumpPower * lv;
            acceleration = baseAcceleration;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * lv) * (1f + args.moveSpeedMultAdd) / (1f + args.moveSpeedReductionMultAdd);
            var hc = healthComponent;
            if (hc && hc.health > maxHealth) hc.health = maxHealth;
        }

        public int GetBuffCount(BuffDef buffDef)
            => buffDef && _buffs != null && (uint)buffDef.buffIndex < (uint)_buffs.Length ? _buffs[(int)buffDef.buffIndex] : 0;

        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        // A buff that cannot stack refreshes its timer instead of adding a second stack.
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef || buffDef.buffIndex == BuffIndex.None) return;
            if (_buffs.Length < BuffCatalog.buffCount) System.Array.Resize(ref _buffs, BuffCatalog.buffCount);
            if (!buffDef.canStack)
            {
                var old = _timedBuffs.Find(t => t.index == buffDef.buffIndex);
                if (old != null) { old.timer = Mathf.Max(old.timer, duration); return; }
                if (HasBuff(buffDef)) return;
            }
            _timedBuffs.Add(new TimedBuff { index = buffDef.buffIndex, timer = duration });
            SetBuffCount(buffDef.buffIndex, _buffs[(int)buffDef.buffIndex] + 1);
            GameLog.Print($"buff added: {buffDef.name} on {name} for {duration:0.00} s (stacks {_buffs[(int)buffDef.buffIndex]})");
        }

        void SetBuffCount(BuffIndex index, int count)
        {
            _buffs[(int)index] = count;
            RecalculateStats();
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        /// <summary>
        /// Holds only the boss flag here, while the game's master also manages money, the inventory
        /// and spawning its body.
        /// </summary>
        public bool isBoss;
    }

    public class Inventory : MonoBehaviour
    {
        int[] _stacks = new int[0];
        public event System.Action onInventoryChanged;

        void Awake() { _stacks = new int[ItemCatalog.itemCount]; onInventoryChanged = null; }

        public int GetItemCount(ItemIndex itemIndex) => (uint)itemIndex < (uint)_stacks.Length ? _stacks[(int)itemIndex] : 0;

        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if ((uint)itemIndex >= (uint)ItemCatalog.itemCount) return;
            if (_stacks.Length < ItemCatalog.itemCount) System.Array.Resize(ref _stacks, ItemCatalog.itemCount);
            _stacks[(int)itemIndex] += count;
            onInventoryChanged?.Invoke();
        }
    }

    // Every line the game itself shows goes through here, numbers in the invariant culture.
    internal static class GameLog
    {
        internal static void Print(System.FormattableString line) => Engine.Print("[Game] " + System.FormattableString.Invariant(line));
        internal static string Name(GameObject go) => go ? go.name : "world";
    }
}
