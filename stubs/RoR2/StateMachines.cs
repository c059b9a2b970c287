// Stand-in for the game's (RoR2) EntityStateMachine, SkillLocator and GenericSkill (host library not served here):
// machines run their states frame by frame with interrupt priorities; skills keep stock, recharge, and start their
// SkillDef's state on its machine.
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        EntityState _nextState;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (var m in gameObject.GetComponents<EntityStateMachine>()) if (m.customName == customName) return m;
            return null;
        }

        void Start()
        {
            if (state == null) SetState((initialStateType.stateType != null ? initialStateType : mainStateType).Instantiate());
        }

        void FixedUpdate()
        {
            if (_nextState != null) SetState(_nextState);
            state?.FixedUpdate();
        }

        void Update() => state?.Update();

        void SetState(EntityState newState)
        {
            _nextState = null;
            if (newState == null) return;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }

        public void SetNextState(EntityState newNextState)
        {
            if (newNextState == null) return;
            newNextState.outer = this;
            _nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate());

        // The pending state, when there is one, decides.
        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            var s = _nextState ?? state;
            return s == null || s.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        internal bool IsRunning(System.Type type) => type != null && (state?.GetType() == type || _nextState?.GetType() == type);
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
        public struct PassiveSkill { public bool enabled; public string skillNameToken, skillDescriptionToken; public Sprite icon; }
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily _skillFamily;
        public SkillDef skillDef;
        public int stock;
        public float rechargeStopwatch;
        EntityStateMachine _machine;

        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;
        public EntityStateMachine stateMachine =>
            _machine ? _machine : skillDef ? (_machine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName)) : null;

        // The family's default variant becomes the skill.
        void Awake()
        {
            var variants = _skillFamily ? _skillFamily.variants : null;
            if (variants == null || _skillFamily.defaultVariantIndex >= variants.Length) return;
            skillDef = variants[_skillFamily.defaultVariantIndex].skillDef;
            if (skillDef && skillDef.fullRestockOnAssign) stock = maxStock;
        }

        public void AddOneStock() => stock = Mathf.Min(maxStock, stock + 1);

        public bool ExecuteIfReady()
        {
            // cancelSprintingOnActivation is not applied here. In the game, a skill with that flag
            // stops the body sprinting when it is used.
            if (!skillDef || stock < skillDef.requiredStock) return false;
            var m = stateMachine;
            if (!m || !m.SetInterruptState(skillDef.activationState.Instantiate(), skillDef.interruptPriority)) return false;
            stock -= skillDef.stockToConsume;
            if (skillDef.resetCooldownTimerOnUse) rechargeStopwatch = 0f;
            return true;
        }

        // Recharges a stock every baseRechargeInterval; with beginSkillCooldownOnSkillEnd the clock waits while the
        // skill's state is still on its machine.
        void FixedUpdate()
        {
            if (!skillDef || stock >= maxStock) { rechargeStopwatch = 0f; return; }
            if (skillDef.beginSkillCooldownOnSkillEnd && stateMachine && stateMachine.IsRunning(skillDef.activationState.stateType)) return;
            rechargeStopwatch += Time.fixedDeltaTime;
            // The interval is baseRechargeInterval as it stands. The game's GenericSkill recharges
            // on a final interval that the body's cooldown reductions shorten.
            if (rechargeStopwatch < skillDef.baseRechargeInterval) return;
            rechargeStopwatch = 0f;
            stock = Mathf.Min(maxStock, stock + skillDef.rechargeStock);
        }
    }
}
