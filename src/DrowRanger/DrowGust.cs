/*
 * A short movement skill: the authority cancels a running Multishot on the Weapon state machine
 * and launches the body backward and upward, while the server fires the gust wave and grants a 4 s
 * Gust buff. The state returns to main after 0.15 s.
 */
namespace DotaHero.DrowRanger;

using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

public class DrowGust : BaseSkillState
{
    public override void OnEnter()
    {
        base.OnEnter();
        characterBody.SetAimTimer(2f);
        var animator = GetModelAnimator();
        if (animator)
            animator.SetTrigger("Gust");
        if (isAuthority)
        {
            var weapon = DrowProjectileFire.Weapon(gameObject);
            if (weapon && weapon.state is DrowMultishot)
                weapon.SetNextStateToMain();
            if (characterMotor)
            {
                // The takeoff speed v = sqrt(2·g·3) gives a 3-unit apex. The horizontal term
                // divides 10 by the flight time 2v/g, so the body travels about 10 units opposite
                // the aim before it falls back to launch height.
                float v = Mathf.Sqrt(2f * Mathf.Abs(Physics.gravity.y) * 3f);
                var dir = DrowGustGeometry.Direction(GetAimRay().direction);
                characterMotor.Motor.ForceUnground(0.1f);
                characterMotor.disableAirControlUntilCollision = true;
                characterMotor.velocity = -dir * (10f /
                    (2f * v / Mathf.Abs(Physics.gravity.y))) + Vector3.up * v;
            }
        }
        if (NetworkServer.active)
        {
            DrowGustWave.Fire(characterBody, GetAimRay().direction);
            characterBody.AddTimedBuff(DrowRangerBuffs.Gust, 4f);
        }
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (isAuthority && fixedAge >= 0.15f)
            outer.SetNextStateToMain();
    }
}
