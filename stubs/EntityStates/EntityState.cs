// Stand-in for the game's EntityStates (host library not served here): the state base classes an
// EntityStateMachine runs, the body's main state (movement, skills and jump from the InputBankTest), Idle and the
// generic death state.
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Frozen, Vehicle, Death }

    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(System.Type stateType) { this.stateType = stateType; }
        public System.Type stateType { get; set; }
        internal EntityState Instantiate() => stateType == null ? null : (EntityState)System.Activator.CreateInstance(stateType);
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge, age;

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        /// <summary>
        /// Always true here; in the game it follows the object's network authority.
        /// </summary>
        protected bool isAuthority => true;
        protected CharacterBody characterBody => GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        protected InputBankTest inputBank => GetComponent<InputBankTest>();
        protected SkillLocator skillLocator => GetComponent<SkillLocator>();
        protected HealthComponent healthComponent => GetComponent<HealthComponent>();
        protected ModelLocator modelLocator => GetComponent<ModelLocator>();

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() => age += Time.deltaTime;
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        protected T GetComponent<T>() where T : Component => outer.GetComponent<T>();
        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        protected Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
        protected TeamIndex GetTeam()
        {
            var team = GetComponent<TeamComponent>();
            return team ? team.teamIndex : TeamIndex.None;
        }
        /// <summary>
        /// Does nothing here, unlike the game, where it turns the body toward the aim for the
        /// duration.
        /// </summary>
        protected void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false) { }
    }

    public class BaseState : EntityState
    {
        protected float damageStat => characterBody ? characterBody.damage : 0f;
        protected float attackSpeedStat => characterBody ? characterBody.attackSpeed : 1f;
        protected float critStat => characterBody ? characterBody.crit : 0f;
        protected bool RollCrit() => Util.CheckRoll(critStat, characterBody ? characterBody.master : null);
    }

    public class BaseSkillState : BaseState { }

    public class Idle : EntityState { }

    // The body's main state: walks and faces along the move input, runs held skills (mustKeyPress ones only on the
    // press) and jumps on the press while grounded.
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var input = inputBank;
            if (!input) return;
            var motor = characterMotor;
            if (motor) motor.moveDirection = input.moveVector;
            if (characterDirection) characterDirection.moveVector = input.moveVector;
            var skills = skillLocator;
            if (skills)
            {
                Use(skills.primary, input.skill1);
                Use(skills.secondary, input.skill2);
                Use(skills.utility, input.skill3);
                Use(skills.special, input.skill4);
            }
            if (input.jump.justPressed && motor && motor.isGrounded && characterBody) motor.Jump(characterBody.jumpPower);
        }

        static void Use(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (skill && skill.skillDef && (skill.skillDef.mustKeyPress ? button.justPressed : button.down)) skill.ExecuteIfReady();
        }
    }

    public class GenericCharacterDeath : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            PlayDeathAnimation();
        }

        /// <summary>
        /// Plays nothing here, unlike the game, which plays the body's death animation.
        /// </summary>
        public virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
