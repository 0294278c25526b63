// Stand-in for the game's character body rules: CharacterBody (base + level stats, RecalculateStats with
// the StatModifierArgs seam that the R2API stand-in fills, buffs and timed buffs, positions, team),
// buffs (BuffDef/BuffIndex/BuffCatalog), teams, input (InputBankTest), movement (CharacterMotor,
// CharacterDirection, KinematicCharacterMotor) and the item counts (Inventory, ItemDef, RoR2Content.Items).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    // Filled by every onRecalculateStatsModifiers handler, then applied by RecalculateStats.
    public class StatModifierArgs
    {
        public float baseHealthAdd, healthMultAdd, baseDamageAdd, damageMultAdd;
        public float baseMoveSpeedAdd, moveSpeedMultAdd, moveSpeedReductionMultAdd, moveSpeedTotalMult = 1f;
        public float baseAttackSpeedAdd, attackSpeedMultAdd, attackSpeedTotalMult = 1f;
        public float critAdd, critDamageMultAdd, armorAdd;
    }

    public partial class CharacterBody : MonoBehaviour
    {
        private static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody, StatModifierArgs> onRecalculateStatsModifiers;

        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public GameObject _defaultCrosshairPrefab;
        public bool hideCrosshair, isBoss;
        public AnimationCurve spreadBloomCurve;
        public float spreadBloomDecayTime;
        public bool spreadBloomDecayWithAttackSpeed;
        public Transform aimOriginTransform, coreTransform;
        public uint skinIndex;
        public float level = 1f;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseRegen = 1f, levelRegen = 0.2f, baseMaxShield, levelMaxShield;
        public float baseMoveSpeed = 7f, levelMoveSpeed, sprintingSpeedMultiplier = 1.45f, baseJumpPower = 15f, levelJumpPower;
        public float baseDamage = 12f, levelDamage = 2.4f, baseAttackSpeed = 1f, levelAttackSpeed, baseCrit = 1f, levelCrit, baseArmor, levelArmor;

        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float maxShield { get; private set; }
        public float moveSpeed { get; private set; }
        public float jumpPower { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float critMultiplier { get; private set; } = 2f;
        public float armor { get; private set; }
        public float aimTimer { get; private set; }

        [NonSerialized] private int[] buffs = Array.Empty<int>();
        [NonSerialized] private readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        [NonSerialized] private bool statsDirty, statsInitialized, sprinting;
        private class TimedBuff { public BuffIndex buffIndex; public float timer; }

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public Inventory inventory => GetComponent<Inventory>();
        public NetworkInstanceId netId { get { var id = GetComponent<NetworkIdentity>(); return id ? id.netId : default; } }

        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 footPosition
        {
            get { var m = characterMotor; return transform.position + Vector3.down * (m ? m.capsuleHeight * 0.5f : 0f); }
        }
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : transform.position;
        public float radius { get { var m = characterMotor; return m ? m.capsuleRadius : 1f; } }

        public bool isSprinting
        {
            get => sprinting;
            set { if (sprinting != value) { sprinting = value; statsDirty = true; } }
        }

        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);
        private void Start()
        {
            RecalculateStats();
            onBodyStartGlobal?.Invoke(this);
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            aimTimer = Mathf.Max(0f, aimTimer - dt);
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var t = timedBuffs[i];
                t.timer -= dt;
                if (t.timer > 0f) continue;
                timedBuffs.RemoveAt(i);
                RemoveBuff(t.buffIndex);
            }
            if (statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty() => statsDirty = true;

        /// <summary>
        /// The game's RecalculateStats also reads item counts from the inventory. This stub reads
        /// no items: only the level and the onRecalculateStatsModifiers handlers change the
        /// results, and regen, maxShield and jumpPower get no modifiers at all. For example, at
        /// level 3 with no handlers, maxHealth is 100 + 30 × 2 = 160.
        /// </summary>
        public void RecalculateStats()
        {
            statsDirty = false;
            float lv = Mathf.Max(0f, level - 1f);
            var a = new StatModifierArgs();
            onRecalculateStatsModifiers?.Invoke(this, a);
            float oldMaxHealth = maxHealth;
            maxHealth = Mathf.Max(1f, (baseMaxHealth + levelMaxHealth * lv + a.baseHealthAdd) * (1f + a.healthMultAdd));
            regen = baseRegen + levelRegen * lv;
            maxShield = baseMaxShield + levelMaxShield * lv;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * lv + a.baseMoveSpeedAdd) * (1f + a.moveSpeedMultAdd)
                / (1f + a.moveSpeedReductionMultAdd) * a.moveSpeedTotalMult * (sprinting ? sprintingSpeedMultiplier : 1f);
            jumpPower = baseJumpPower + levelJumpPower * lv;
            damage = (baseDamage + levelDamage * lv + a.baseDamageAdd) * (1f + a.damageMultAdd);
            attackSpeed = (baseAttackSpeed + levelAttackSpeed * lv + a.baseAttackSpeedAdd) * (1f + a.attackSpeedMultAdd) * a.attackSpeedTotalMult;
            crit = baseCrit + levelCrit * lv + a.critAdd;
            critMultiplier = 2f + a.critDamageMultAdd;
            armor = baseArmor + levelArmor * lv + a.armorAdd;
            var hc = healthComponent;
            if (!hc) return;
            if (!statsInitialized) { hc.health = maxHealth; hc.shield = maxShield; }
            else if (hc.alive) hc.health = Mathf.Min(maxHealth, hc.health + Mathf.Max(0f, maxHealth - oldMaxHealth));
            statsInitialized = true;
        }

        public bool RollCrit() => Util.CheckRoll(crit);
        public void SetAimTimer(float duration) => aimTimer = duration;

        public int GetBuffCount(BuffIndex index) => index >= 0 && (int)index < buffs.Length ? buffs[(int)index] : 0;
        public int GetBuffCount(BuffDef def) => def ? GetBuffCount(def.buffIndex) : 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;

        public void SetBuffCount(BuffIndex index, int count)
        {
            if (index < 0) return;
            if ((int)index >= buffs.Length) Array.Resize(ref buffs, (int)index + 1);
            var def = BuffCatalog.GetBuffDef(index);
            if (def && !def.canStack) count = Mathf.Min(count, 1);
            count = Mathf.Max(0, count);
            if (buffs[(int)index] == count) return;
            buffs[(int)index] = count;
            statsDirty = true;
        }
        public void AddBuff(BuffIndex index) => SetBuffCount(index, GetBuffCount(index) + 1);
        public void AddBuff(BuffDef def) { if (def) AddBuff(def.buffIndex); }
        public void RemoveBuff(BuffIndex index) => SetBuffCount(index, GetBuffCount(index) - 1);

        public void AddTimedBuff(BuffDef def, float duration)
        {
            if (!def || def.buffIndex < 0) return;
            if (!def.canStack && HasBuff(def))
            {
                foreach (var t in timedBuffs)
                    if (t.buffIndex == def.buffIndex) { t.timer = Mathf.Max(t.timer, duration); return; }
            }
            timedBuffs.Add(new TimedBuff { buffIndex = def.buffIndex, timer = duration });
            AddBuff(def.buffIndex);
        }

        public void ClearTimedBuffs(BuffDef def)
        {
            if (!def) return;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
                if (timedBuffs[i].buffIndex == def.buffIndex) { timedBuffs.RemoveAt(i); RemoveBuff(def.buffIndex); }
        }

        // One process is both server and client here, so the owner's teleport runs at once.
        public void CallRpcTeleportWithLocalAuthority(TeleportHelper.TeleportBodyArgs args) => TeleportHelper.TeleportBody(args);
    }

    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public Color buffColor = Color.white;
        public bool canStack, isDebuff, isHidden;
        public Sprite iconSprite;
    }

    public static class BuffCatalog
    {
        private static BuffDef[] buffDefs = Array.Empty<BuffDef>();
        public static int buffCount => buffDefs.Length;
        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < buffDefs.Length ? buffDefs[(int)index] : null;

        internal static void SetBuffDefs(BuffDef[] defs)
        {
            buffDefs = defs;
            for (int i = 0; i < defs.Length; i++) defs[i].buffIndex = (BuffIndex)i;
        }
    }

    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }

    public partial class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public partial class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public partial class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown, hasPressBeenClaimed;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState)
            {
                if (newState && !down) hasPressBeenClaimed = false;
                wasDown = down;
                down = newState;
            }
        }

        public Vector3 aimDirection = Vector3.forward;
        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;

        public Vector3 aimOrigin { get { var b = GetComponent<CharacterBody>(); return b ? b.aimOrigin : transform.position; } }
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    // Moves its body by velocity every fixed step: gravity in the air, landing on the world layer,
    // move input on the ground (and in the air unless air control is off).
    public partial class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity, moveDirection;
        public float capsuleHeight = 2f, capsuleRadius = 0.5f, mass = 1f, airControl = 0.25f;
        public int jumpCount = 1;
        public bool disableAirControlUntilCollision;
        [NonSerialized] public bool isGrounded;

        public KinematicCharacterMotor Motor
        {
            get { var m = GetComponent<KinematicCharacterMotor>(); return m ? m : gameObject.AddComponent<KinematicCharacterMotor>(); }
        }

        public void ApplyForceImpulse(in PhysForceInfo info)
        {
            Vector3 dv = info.force / (info.massIsOne ? 1f : Mathf.Max(0.01f, mass));
            Vector3 v = velocity + dv;
            float m = dv.magnitude;
            if (info.doNotExceed && m > 0f)
            {
                Vector3 dir = dv / m;
                float along = Vector3.Dot(v, dir);
                if (along > m) v -= dir * (along - m);
            }
            velocity = v;
            if (info.ignoreGroundStick || dv.y > 0f) Motor.ForceUnground();
            if (info.disableAirControlUntilCollision) disableAirControlUntilCollision = true;
        }

        /// <summary>
        /// The game's CharacterMotor moves and collides through KinematicCharacterMotor. This stub
        /// only casts a ray down onto the world layer to land, so walls and ceilings never stop the
        /// body, and jumpCount is never used.
        /// </summary>
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            var body = GetComponent<CharacterBody>();
            var kcm = GetComponent<KinematicCharacterMotor>();
            float speed = body ? body.moveSpeed : 7f;
            Vector3 wish = new Vector3(moveDirection.x, 0f, moveDirection.z) * speed;
            if (kcm && kcm.mustUngroundTimer > 0f) { kcm.mustUngroundTimer -= dt; isGrounded = false; }
            if (isGrounded) { velocity.x = wish.x; velocity.z = wish.z; }
            else if (!disableAirControlUntilCollision)
            {
                velocity.x = Mathf.Lerp(velocity.x, wish.x, airControl * 10f * dt);
                velocity.z = Mathf.Lerp(velocity.z, wish.z, airControl * 10f * dt);
            }
            if (!isGrounded) velocity += Physics.gravity * dt;
            Vector3 old = transform.position, pos = old + velocity * dt;
            float half = capsuleHeight * 0.5f, top = Mathf.Max(old.y, pos.y) + half;
            bool mayLand = velocity.y <= 0f && !(kcm && kcm.mustUngroundTimer > 0f);
            if (mayLand && Physics.Raycast(new Vector3(pos.x, top, pos.z), Vector3.down, out RaycastHit hit, top - pos.y + half + 0.05f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<CharacterBody>() != body)
            {
                pos.y = hit.point.y + half;
                if (!isGrounded) disableAirControlUntilCollision = false;
                isGrounded = true;
                velocity.y = 0f;
            }
            else isGrounded = false;
            transform.position = pos;
        }
    }

    public partial class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Animator modelAnimator;
        public Vector3 moveVector;
        public Vector3 forward
        {
            get => targetTransform ? targetTransform.forward : transform.forward;
            set { var f = new Vector3(value.x, 0f, value.z); if (targetTransform && f.sqrMagnitude > 1e-6f) targetTransform.rotation = Quaternion.LookRotation(f); }
        }
    }

    public enum ItemIndex { None = -1 }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static readonly ItemDef Bear = Make("Bear", 0);
            private static ItemDef Make(string name, int index)
            {
                var d = ScriptableObject.CreateInstance<ItemDef>();
                d.name = name;
                d.itemIndex = (ItemIndex)index;
                return d;
            }
        }
    }

    public partial class Inventory : MonoBehaviour
    {
        [NonSerialized] private int[] itemStacks = new int[1];
        public int GetItemCount(ItemDef def) => def && def.itemIndex >= 0 && (int)def.itemIndex < itemStacks.Length ? itemStacks[(int)def.itemIndex] : 0;
        public void GiveItem(ItemDef def, int count = 1)
        {
            if (!def || def.itemIndex < 0) return;
            if ((int)def.itemIndex >= itemStacks.Length) Array.Resize(ref itemStacks, (int)def.itemIndex + 1);
            itemStacks[(int)def.itemIndex] = Mathf.Max(0, itemStacks[(int)def.itemIndex] + count);
            GetComponent<CharacterBody>()?.MarkAllStatsDirty();
        }
    }
}

namespace KinematicCharacterController
{
    public partial class KinematicCharacterMotor : MonoBehaviour
    {
        [NonSerialized] public float mustUngroundTimer;
        public void ForceUnground(float time = 0.1f) => mustUngroundTimer = Mathf.Max(mustUngroundTimer, time);
    }
}
