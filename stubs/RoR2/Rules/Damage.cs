// Stand-in for the game's damage rules: HealthComponent (TakeDamage into TakeDamageProcess, whose IL holds
// the item-count `bear` read, the block-chance conversion and roll, and `adaptiveArmorValue` + armor sum that
// the plug-in's IL patch looks for; death raises GlobalEventManager.onCharacterDeathServer), DamageInfo and
// its type/source/colour enums, DamageReport, ProcChainMask, HurtBox(Group), forces, stun, debuff immunity
// (none), Util, LayerIndex, TeleportHelper and the IL.RoR2.HealthComponent.TakeDamageProcess hook event.
using System;
using System.Runtime.CompilerServices;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class HealthComponent : MonoBehaviour
    {
        public struct ItemCounts
        {
            public int bear;
            public ItemCounts(Inventory inventory) => bear = inventory ? inventory.GetItemCount(RoR2Content.Items.Bear) : 0;
        }

        public float health, shield, adaptiveArmorValue;
        [NonSerialized] public ItemCounts itemCounts;

        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f;
        public float fullHealth { get { var b = body; return b ? b.maxHealth : health; } }
        public float combinedHealth => health + shield;

        public void TakeDamage(DamageInfo damageInfo)
        {
            // Unlike the game, which ignores TakeDamage off the server and logs a warning, this
            // stub also applies damage on clients.
            if (damageInfo == null || !alive) return;
            TakeDamageProcess(damageInfo);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            CharacterBody victimBody = body;
            itemCounts = new ItemCounts(victimBody ? victimBody.inventory : null);
            if ((damageInfo.damageType.damageType & DamageType.BypassBlock) == 0 && itemCounts.bear > 0
                && Util.CheckRoll(Util.ConvertAmplificationPercentageIntoReductionPercentage(15f * itemCounts.bear)))
            {
                damageInfo.rejected = true;
                return;
            }
            CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            float damage = damageInfo.damage;
            if (damageInfo.crit) damage *= attackerBody ? attackerBody.critMultiplier : 2f;
            if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0)
            {
                float armor = (victimBody ? victimBody.armor : 0f) + adaptiveArmorValue;
                damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            damage = Mathf.Max(0f, damage);
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0) damage = Mathf.Min(damage, Mathf.Max(0f, combinedHealth - 1f));
            float before = combinedHealth;
            // Shield absorbs first and health takes the rest. The game's barrier, which is drained
            // ahead of shield, does not exist here.
            float toShield = Mathf.Min(shield, damage);
            shield -= toShield;
            health -= damage - toShield;
            if (health > 0f) return;
            health = 0f;
            GlobalEventManager.RaiseCharacterDeath(new DamageReport(damageInfo, this, damage, before));
        }

        public void TakeDamageForce(PhysForceInfo info)
        {
            var motor = GetComponent<CharacterMotor>();
            if (motor) motor.ApplyForceImpulse(info);
        }
    }

    public struct PhysForceInfo
    {
        public Vector3 force;
        public bool massIsOne, ignoreGroundStick, disableAirControlUntilCollision, respectKnockupImmune, doNotExceed;
        public static PhysForceInfo Create() => new PhysForceInfo();
    }

    [Flags]
    public enum DamageType : uint
    {
        Generic = 0, NonLethal = 1, BypassArmor = 2, BypassBlock = 4, WeakPointHit = 16
    }

    [Flags] public enum DamageTypeExtended : ulong { Generic = 0 }

    [Flags]
    public enum DamageSource : uint
    {
        NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8
    }

    public enum DamageColorIndex : byte { Default, Item, WeakPoint, Sniper }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType type, DamageTypeExtended extended, DamageSource source)
        {
            damageType = type; damageTypeExtended = extended; damageSource = source;
        }
        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo(type, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
    }

    public struct ProcChainMask { }

    public class DamageInfo
    {
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public GameObject attacker, inflictor;
        public Vector3 position;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;

        public void ModifyDamageInfo(HurtBox.DamageModifier modifier)
        {
            if (modifier != HurtBox.DamageModifier.SniperTarget || (damageType.damageType & DamageType.WeakPointHit) == 0) return;
            damage *= 1.5f;
            damageColorIndex = DamageColorIndex.Sniper;
        }
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly GameObject attacker;
        public readonly TeamIndex victimTeamIndex, attackerTeamIndex;
        public readonly float damageDealt, combinedHealthBeforeDamage;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            victimBody = victim ? victim.body : null;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            victimTeamIndex = victimBody && victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            attackerTeamIndex = attackerBody && attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
        }
    }

    public partial class GlobalEventManager
    {
        public static readonly GlobalEventManager instance = new GlobalEventManager();
        public static event Action<DamageReport> onCharacterDeathServer;
        internal static void RaiseCharacterDeath(DamageReport report) => onCharacterDeathServer?.Invoke(report);
        /// <summary>
        /// Both hit hooks do nothing here. The game's versions run on-hit item effects such as
        /// procs.
        /// </summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    public partial class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget }
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public DamageModifier damageModifier;
        public bool isBullseye, isSniperTarget;
        public short indexInGroup = -1;
    }

    public partial class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = Array.Empty<HurtBox>();
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public partial class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();
        public bool canBeStunned = true;

        public void SetStun(float duration)
        {
            if (!canBeStunned) return;
            if (targetStateMachine) targetStateMachine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Stun);
            foreach (var machine in idleStateMachine) if (machine) machine.SetNextState(new Idle());
        }
    }

    // No immunity: every debuff lands.
    public partial class ImmuneToDebuffBehavior : MonoBehaviour
    {
        public static bool OverrideDebuff(BuffDef buffDef, CharacterBody body) => false;
    }

    public static partial class Util
    {
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => QuaternionSafeLookRotation(forward, Vector3.up);
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards) =>
            forward.sqrMagnitude > Mathf.Epsilon ? Quaternion.LookRotation(forward, upwards) : Quaternion.identity;

        public static bool HasEffectiveAuthority(GameObject gameObject) =>
            gameObject && HasEffectiveAuthority(gameObject.GetComponent<NetworkIdentity>());
        public static bool HasEffectiveAuthority(NetworkIdentity identity) =>
            identity ? identity.hasAuthority || NetworkServer.active && identity.clientAuthorityOwner == null : NetworkServer.active;

        // Tests set rollOverride to force a roll's result (it receives the percent chance).
        public static Func<float, bool> rollOverride;
        /// <summary>
        /// There is no luck or master argument here, so a roll is never rerolled. The game's
        /// overloads can reroll using the master's luck.
        /// </summary>
        public static bool CheckRoll(float percentChance) => rollOverride != null ? rollOverride(percentChance) :
            percentChance > 0f && (percentChance >= 100f || UnityEngine.Random.value * 100f < percentChance);
        public static float ConvertAmplificationPercentageIntoReductionPercentage(float amplificationPercentage) =>
            (1f - 100f / (100f + amplificationPercentage)) * 100f;
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex projectile = new LayerIndex { intVal = 14 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 22 };

        public static class CommonMasks
        {
            public static readonly LayerMask bullet = world.mask | entityPrecise.mask;
        }
    }

    public static class TeleportHelper
    {
        public struct TeleportBodyArgs
        {
            public CharacterBody body;
            public Vector3 targetPosition;
            public bool resetStateMachines, teleportMinions;
        }

        // targetPosition is where the body's feet land.
        public static void TeleportBody(TeleportBodyArgs args)
        {
            var body = args.body;
            if (!body) return;
            body.transform.position = args.targetPosition + (body.transform.position - body.footPosition);
            var motor = body.characterMotor;
            if (motor) motor.velocity = Vector3.zero;
            if (!args.resetStateMachines) return;
            foreach (var machine in body.GetComponents<EntityStateMachine>()) machine.SetNextStateToMain();
        }
    }
}

namespace IL.RoR2
{
    public static class HealthComponent
    {
        public static event MonoMod.Cil.ILContext.Manipulator TakeDamageProcess
        {
            add => MonoMod.Cil.ILHook.Apply(typeof(global::RoR2.HealthComponent).GetMethod(nameof(TakeDamageProcess),
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic), value);
            remove => MonoMod.Cil.ILHook.Remove(typeof(global::RoR2.HealthComponent).GetMethod(nameof(TakeDamageProcess),
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic), value);
        }
    }
}
