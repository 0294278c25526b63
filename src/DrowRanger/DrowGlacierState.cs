#nullable enable

using EntityStates;
using RoR2;
using UnityEngine.Networking;

namespace DotaHero.DrowRanger {
    /// <summary>Places the glacier once on the server, flagging a refund when no spot is found,
    /// then returns to the main state.</summary>
    public sealed class DrowGlacierState : BaseSkillState {
        public override void OnEnter() {
            base.OnEnter();
            // Placement runs only on the server; a failure flags the loadout for refund.
            if (NetworkServer.active && !DrowGlacier.TryPlace(characterBody)) {
                DrowLoadout.Of(characterBody)?.refundGlacier = true;
            }
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            // Only the authority leaves the state, after a short 0.1-second hold.
            if (isAuthority && fixedAge >= 0.1f) outer.SetNextStateToMain();
        }
    }
}
