// Stand-in for the game's entity states and skills: EntityStateMachine (initial/main state, SetNextState,
// interrupt priorities), EntityState/BaseState/BaseSkillState, GenericCharacterMain (movement, jump,
// sprint, held skill buttons into GenericSkill.ExecuteIfReady), Idle, SpawnTeleporterState, StunState,
// NetworkStateMachine (plain list), SkillLocator, GenericSkill (variant, stock, cooldown) and RoR2.Skills.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    public struct SerializableEntityStateType
    {
        private static readonly Dictionary<string, Type> known = new Dictionary<string, Type>();
        public string typeName;

        public SerializableEntityStateType(Type stateType) : this() => this.stateType = stateType;

        public Type stateType
        {
            get
            {
                if (string.IsNullOrEmpty(typeName)) return null;
                lock (known) if (known.TryGetValue(typeName, out var t)) return t;
                return Type.GetType(typeName);
            }
            set
            {
                typeName = value?.AssemblyQualifiedName;
                if (value != null) lock (known) known[typeName] = value;
            }
        }

        internal EntityState Instantiate()
        {
            var t = stateType;
            return t != null && typeof(EntityState).IsAssignableFrom(t) ? (EntityState)Activator.CreateInstance(t) : null;
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge, age;

        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        protected bool isAuthority => Util.HasEffectiveAuthority(gameObject);
        protected CharacterBody characterBody => GetComponent<CharacterBody>();
        protected InputBankTest inputBank => GetComponent<InputBankTest>();
        protected SkillLocator skillLocator => GetComponent<SkillLocator>();
        protected CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        protected ModelLocator modelLocator => GetComponent<ModelLocator>();

        protected T GetComponent<T>() where T : Component => outer ? outer.GetComponent<T>() : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() => age += Time.deltaTime;
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        protected Animator GetModelAnimator()
        {
            var l = modelLocator;
            if (!l) return null;
            if (l.modelAnimator) return l.modelAnimator;
            return l.modelTransform ? l.modelTransform.GetComponentInChildren<Animator>() : null;
        }
    }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f, damageStat, critStat, moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (!body) return;
            attackSpeedStat = body.attackSpeed;
            damageStat = body.damage;
            critStat = body.crit;
            moveSpeedStat = body.moveSpeed;
        }

        protected Ray GetAimRay()
        {
            var bank = inputBank;
            return bank ? bank.GetAimRay() : new Ray(transform.position, transform.forward);
        }

        /// <summary>
        /// No master is passed, so luck never changes the crit roll. In the game, the body's
        /// master's luck applies to it.
        /// </summary>
        protected bool RollCrit() => Util.CheckRoll(critStat);
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }

    public class Idle : EntityState { }

    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var bank = inputBank;
            if (!isAuthority || !bank) return;
            var body = characterBody;
            var motor = characterMotor;
            Vector3 move = bank.moveVector;
            if (motor)
            {
                motor.moveDirection = move;
                // Only a grounded jump works here. The game also allows airborne jumps up to the
                // body's maximum jump count.
                if (bank.jump.justPressed && motor.isGrounded && body)
                {
                    motor.velocity.y = body.jumpPower;
                    motor.Motor.ForceUnground();
                }
            }
            if (body)
            {
                if (bank.sprint.justPressed) body.isSprinting = true;
                if (move.sqrMagnitude < 0.01f) body.isSprinting = false;
            }
            var direction = characterDirection;
            if (direction)
            {
                direction.moveVector = move;
                direction.forward = body && body.aimTimer > 0f || move.sqrMagnitude < 0.01f ? bank.aimDirection : move;
            }
            var skills = skillLocator;
            if (!skills) return;
            HandleSkill(skills.primary, ref bank.skill1);
            HandleSkill(skills.secondary, ref bank.skill2);
            HandleSkill(skills.utility, ref bank.skill3);
            HandleSkill(skills.special, ref bank.skill4);
        }

        public override void OnExit()
        {
            var motor = characterMotor;
            if (motor) motor.moveDirection = Vector3.zero;
            base.OnExit();
        }

        private static void HandleSkill(GenericSkill skill, ref InputBankTest.ButtonState button)
        {
            if (!skill || !button.down || skill.mustKeyPress && button.hasPressBeenClaimed) return;
            if (skill.ExecuteIfReady()) button.hasPressBeenClaimed = true;
        }
    }

    public class SpawnTeleporterState : BaseState
    {
        public static float duration = 1f;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    public class StunState : BaseState
    {
        public float stunDuration = 0.35f;
        public override void OnEnter()
        {
            base.OnEnter();
            var motor = characterMotor;
            if (motor) motor.moveDirection = Vector3.zero;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= stunDuration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
}

namespace RoR2
{
    public partial class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        [NonSerialized] private EntityState current, next;

        public EntityState state => current;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (var m in gameObject.GetComponents<EntityStateMachine>()) if (m.customName == customName) return m;
            return null;
        }

        private void Start()
        {
            if (current == null) SetState(initialStateType.Instantiate() ?? new Idle());
        }

        private void FixedUpdate()
        {
            if (next != null) SetState(next);
            current?.FixedUpdate();
        }

        private void Update() => current?.Update();

        private void OnDestroy()
        {
            var s = current;
            current = next = null;
            s?.OnExit();
        }

        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            next = null;
            newState.outer = this;
            current?.OnExit();
            current = newState;
            newState.OnEnter();
        }

        public void SetNextState(EntityState newNextState)
        {
            if (newNextState == null) return;
            newNextState.outer = this;
            next = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate() ?? new Idle());
        public bool HasPendingState() => next != null;

        public bool CanInterruptState(InterruptPriority priority)
        {
            var s = next ?? current;
            return s == null || s.GetMinimumInterruptPriority() <= priority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(newNextState);
            return true;
        }
    }

    public partial class NetworkStateMachine : MonoBehaviour
    {
        public EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
    }

    public partial class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
        }

        public GenericSkill primary, secondary, utility, special;
        public GenericSkill[] allSkills = Array.Empty<GenericSkill>();
        public PassiveSkill passiveSkill;
    }

    // The slot's skill is its family's default variant unless the host picks another with SetBaseSkill
    // (before Start, or at any time).
    public partial class GenericSkill : MonoBehaviour
    {
        public string skillName, loadoutTitleToken;
        public SkillFamily _skillFamily;
        [NonSerialized] private SkillDef current;
        [NonSerialized] public int stock;
        [NonSerialized] public float rechargeStopwatch;
        [NonSerialized] public SkillDef.BaseSkillInstanceData skillInstanceData;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef => current;
        /// <summary>
        /// This counts only the skill's base stock. The game adds bonus stock granted by the body,
        /// for example from items.
        /// </summary>
        public int maxStock => current ? current.baseMaxStock : 0;
        /// <summary>
        /// This uses the base interval unchanged. The game scales it by the slot's cooldown scale
        /// and subtracts flat cooldown reduction from items.
        /// </summary>
        public float finalRechargeInterval => current ? current.baseRechargeInterval : 0f;
        public bool mustKeyPress => current && current.mustKeyPress;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine => current ? EntityStateMachine.FindByCustomName(gameObject, current.activationStateMachineName) : null;

        private void Start()
        {
            if (!current && _skillFamily) SetBaseSkill(_skillFamily.defaultSkillDef);
        }

        public void SetBaseSkill(SkillDef newSkillDef)
        {
            if (current) current.OnUnassigned(this);
            current = newSkillDef;
            rechargeStopwatch = 0f;
            skillInstanceData = null;
            if (!current) { stock = 0; return; }
            if (current.fullRestockOnAssign) stock = maxStock;
            else stock = Mathf.Min(stock, maxStock);
            skillInstanceData = current.OnAssigned(this);
        }

        private void FixedUpdate()
        {
            if (!current || stock >= maxStock) { rechargeStopwatch = 0f; return; }
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch < finalRechargeInterval) return;
            rechargeStopwatch -= finalRechargeInterval;
            stock = Mathf.Min(maxStock, stock + current.rechargeStock);
        }

        public bool CanExecute() => current && current.CanExecute(this);
        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            current.OnExecute(this);
            return true;
        }
        public void AddOneStock() => stock = Mathf.Min(maxStock, stock + 1);
        public void DeductStock(int count) => stock = Mathf.Max(0, stock - count);
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; }
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public class BaseSkillInstanceData { }

        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public string[] keywordTokens = Array.Empty<string>();
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public float baseRechargeInterval = 1f;
        public bool fullRestockOnAssign = true, mustKeyPress, cancelSprintingOnActivation = true, canceledFromSprinting,
            beginSkillCooldownOnSkillEnd, isCombatSkill = true, resetCooldownTimerOnUse, hideCooldown, hideStockCount;

        public virtual BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => null;
        public virtual void OnUnassigned(GenericSkill skillSlot) { }
        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            var machine = skillSlot.stateMachine;
            return IsReady(skillSlot) && machine && !machine.HasPendingState() && machine.CanInterruptState(interruptPriority);
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            var machine = skillSlot.stateMachine;
            var state = activationState.Instantiate();
            if (machine && state != null)
            {
                if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
                machine.SetInterruptState(state, interruptPriority);
            }
            skillSlot.DeductStock(stockToConsume);
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
            // Unlike the game, no CharacterBody.OnSkillActivated call follows, so item effects
            // triggered by using a skill never fire.
            var body = skillSlot.characterBody;
            if (cancelSprintingOnActivation && body) body.isSprinting = false;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}
