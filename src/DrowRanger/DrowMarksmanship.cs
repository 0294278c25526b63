/*
 * An instant skill: on the server it grants a fresh 5 s Marksmanship buff and spawns its effect at
 * the feet, then it returns to main.
 */
namespace DotaHero.DrowRanger;

using EntityStates;
using RoR2;
using UnityEngine.Networking;

public class DrowMarksmanship : BaseSkillState
{
    public override void OnEnter()
    {
        base.OnEnter();
        if (NetworkServer.active)
        {
            // Clearing first restarts the timer instead of stacking a second buff.
            characterBody.ClearTimedBuffs(DrowRangerBuffs.Marksmanship);
            characterBody.AddTimedBuff(DrowRangerBuffs.Marksmanship, 5f);
            DrowPresentation.Spawn(DrowPresentation.Marksmanship, characterBody.footPosition, 1f);
        }
        if (isAuthority)
            outer.SetNextStateToMain();
    }
}
