using RoR2;

namespace DotaHero.Modules.BaseStates
{
    /// <summary>
    /// Shows a timed state whose cast window runs from 20% to 90% of its 1.5 s base duration.
    /// </summary>
    public class ExampleTimedSkillState : BaseTimedSkillState
    {
        // The base duration of this skillstate.
        public override float TimedBaseDuration => 1.5f;
        // The time as a percent where the state begins, this is useful for being able to play 2 animations sequentially.
        public override float TimedBaseCastStartPercentTime => 0.2f;
        // The time as a percent that the state ends, use this to end a state early or prevent an animation from looping.
        public override float TimedBaseCastEndPercentTime => 0.9f;

        /// <summary>
        /// Fires once when the cast window opens, 0.3 s into the base duration (0.2 × 1.5).
        /// </summary>
        protected override void OnCastEnter() {}
        // This fires every frame of the cast time period.
        protected override void OnCastFixedUpdate() {}

        // This fires one time at the end of the cast time period.
        protected override void OnCastExit() {}
    }

    /// <summary>
    /// Sets no end percent, so the base class decides when the cast window closes.
    /// </summary>
    public class ExampleDelayedSkillState : BaseTimedSkillState
    {
        // The base duration of this skillstate.
        public override float TimedBaseDuration => 1.5f;
        // The time as a percent where the state begins, this is useful for being able to play 2 animations sequentially.
        public override float TimedBaseCastStartPercentTime => 0.2f;

        protected override void OnCastEnter() {}
    }
}
