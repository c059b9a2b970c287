// Stand-in for the game's (RoR2.Skills) SkillDef and SkillFamily (host library not served here): plain data that
// GenericSkill reads.
using EntityStates;
using UnityEngine;

namespace RoR2.Skills
{
    /// <summary>
    /// Fields only, unlike the game's SkillDef, whose virtual methods such as CanExecute and
    /// OnExecute GenericSkill calls.
    /// </summary>
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public string[] keywordTokens;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public float baseRechargeInterval;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool resetCooldownTimerOnUse, fullRestockOnAssign = true, dontAllowPastMaxStocks, beginSkillCooldownOnSkillEnd,
            cancelSprintingOnActivation, forceSprintDuringState, canceledFromSprinting, isCombatSkill, mustKeyPress;
        public InterruptPriority interruptPriority;
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants;
        public uint defaultVariantIndex;
        public struct Variant { public SkillDef skillDef; public UnlockableDef unlockableDef; public ViewablesCatalog.Node viewableNode; }
    }
}
