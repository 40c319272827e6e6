using QuabeTra.ActorProtocol.V1;
using UnityEngine.UIElements;

namespace Actor.World
{
    /// <summary>The gauge of the task being worked: the hold's time, or the calibration's steps.</summary>
    public sealed class TaskInstrument : VisualElement
    {
        readonly SocialOwnTaskWorkObservation work;
        readonly uint durationMs;
        readonly VisualElement fill = new();

        public TaskInstrument(SocialOwnTaskWorkObservation work, uint durationMs)
        {
            this.work = work; this.durationMs = durationMs;
            AddToClassList("task-instrument");
            fill.AddToClassList("task-instrument-fill");
            Add(fill);
        }

        public void SetClock(long nowMs)
        {
            // Hold progress is the share of durationMs already elapsed before the deadline. For
            // example, 4000 ms with 1000 ms left gives 0.75. Steps give StepIndex/StepCount, e.g.
            // 2 of 5 gives 0.4. A zero duration or zero step count shows 0.
            float done = work.Mechanic == SocialTaskMechanic.MaintenanceHold
                ? (durationMs == 0 ? 0 : 1 - (float)(work.DeadlineUnixMs - nowMs) / durationMs)
                : work.StepCount == 0 ? 0 : (float)work.StepIndex / work.StepCount;
            // Clamped so a passed deadline shows full and a time before the start shows empty.
            fill.style.width = Length.Percent(100 * System.Math.Clamp(done, 0, 1));
        }
    }
}
