/*
 * Each frame, copies the owning body's motion, attack rates, aim buff and death into animator
 * parameters, mirrors motion into a secondary-motion component, and sets layer 1's weight from an
 * air blend. Awake finds the components, Start seeds the parameters and forces Idle, and Update
 * does the per-frame sync. If the body was missing at Awake, Update can still find it later
 * through the CharacterModel.
 */
using RoR2;
using UnityEngine;

namespace DotaHero.DrowRanger
{
    public class DrowAnimatorDriver : MonoBehaviour
    {
        CharacterBody body;
        Animator animator;
        float smoothedSpeed;
        bool logged, dead;
        DrowSecondaryMotion secondary;

        void Awake() {
            animator = GetComponent<Animator>();
            body = GetComponentInParent<CharacterBody>();
            // Reuses an existing secondary-motion component or adds one, so Update can always
            // write to it.
            secondary = GetComponent<DrowSecondaryMotion>() ?? gameObject.AddComponent<DrowSecondaryMotion>();
        }

        void Start() {
            if (animator == null) return;
            animator.enabled = true;
            animator.SetFloat("AttackSpeed", body ? body.attackSpeed : 1);
            animator.SetBool("Grounded", !body || !body.characterMotor || body.characterMotor.isGrounded);
            if (animator.runtimeAnimatorController != null) {
                animator.Play("Idle", 0, 0);
            } else Log.Error($"Drow model has no runtime animator controller on {name}.");
        }

        void Update() {
            if (!body) body = GetComponentInParent<CharacterModel>()?.body;
            if (body == null || animator == null) return;
            var velocity = body.characterMotor ? body.characterMotor.velocity : Vector3.zero;
            // Horizontal speed as a fraction of move speed, clamped to 0..1. For example, velocity
            // (3,0,4) at moveSpeed 7 gives 5/7 ≈ 0.71. Move speeds below 1 count as 1.
            var horizontalSpeed = Mathf.Clamp01(new Vector2(velocity.x, velocity.z).magnitude / Mathf.Max(1, body.moveSpeed));
            // Eases toward the target at rate 12 per second, so at 60 fps each frame closes a
            // fifth of the gap.
            smoothedSpeed = Mathf.Lerp(smoothedSpeed, horizontalSpeed, Time.deltaTime * 12);
            animator.SetFloat("Speed", smoothedSpeed);
            animator.SetBool("Grounded", body.characterMotor == null || body.characterMotor.isGrounded);
            animator.SetFloat("VerticalSpeed", velocity.y);
            var loadout = DrowLoadout.Of(body);
            // Without a positive loadout rate, plays at 0.84 of body attack speed, so 1.5 becomes
            // 1.26, and never goes below 0.01.
            animator.SetFloat("AttackSpeed", loadout && loadout.AttackPlaybackRate > 0 ? loadout.AttackPlaybackRate : Mathf.Max(0.01f, body.attackSpeed * 0.84f));
            animator.SetFloat("MultishotSpeed", loadout ? loadout.VolleyPlaybackRate : 1);
            animator.SetBool("Marksmanship", body.HasBuff(DrowRangerBuffs.SteadyAim));
            // The dead flag makes the Death trigger fire only once.
            if (!dead && body.healthComponent && !body.healthComponent.alive) {
                dead = true;
                animator.SetTrigger("Death");
            }
            secondary.velocity = velocity;
            secondary.grounded = !body.characterMotor || body.characterMotor.isGrounded;
            secondary.dead = dead;
            var inAir = airBlend.Update(!body.characterMotor || body.characterMotor.isGrounded, dead, horizontalSpeed, Time.deltaTime);
            if (animator.layerCount > 1) animator.SetLayerWeight(1, inAir);
            // Logs the animator setup only on the first synced frame.
            if (!logged) {
                logged = true;
                var info = animator.GetCurrentAnimatorStateInfo(0);
                Log.Info($"animator: controller={(animator.runtimeAnimatorController ? animator.runtimeAnimatorController.name : "null")}, avatar={(animator.avatar ? animator.avatar.name : "null")}, " +
                    $"enabled={animator.isActiveAndEnabled}, idle={info.IsName("Idle")}, speed={smoothedSpeed:0.00}, " +
                    $"layers={animator.layerCount}, updateMode={animator.updateMode}");
            }
        }

        readonly DrowAirBlend airBlend = new();
    }
}
