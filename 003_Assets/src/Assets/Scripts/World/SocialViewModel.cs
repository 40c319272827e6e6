using System;
using Actor.Networking;
using QuabeTra.ActorProtocol.V1;

namespace Actor.World
{
    /// <summary>What the social HUD shows this frame, read from the owner's permitted state.</summary>
    public sealed class SocialViewModel
    {
        public SocialPhase Phase { get; }
        public bool Alive { get; }
        public bool Human { get; }
        /// <summary>
        /// Discussion, Voting and VoteResolution all count as a meeting.
        /// </summary>
        public bool Meeting => Phase is SocialPhase.Discussion or SocialPhase.Voting or SocialPhase.VoteResolution;
        public bool Terminal => Phase == SocialPhase.GameOver;
        public string Heading { get; }
        public string Assignment { get; }
        public string Countdown { get; }
        public string Cooldown { get; }

        public SocialViewModel(NetworkSocialMatch owner, long nowMs)
        {
            Phase = owner.State.Phase;
            Alive = owner.Own.Life == SocialLife.Alive;
            Human = owner.Human;
            Heading = Phase switch
            {
                SocialPhase.WaitingForPlayers => "Boarding", SocialPhase.RoleAssignment => "Assignments",
                SocialPhase.Exploration => "Exploration", SocialPhase.Discussion => "Emergency meeting", SocialPhase.Voting => "Vote",
                SocialPhase.VoteResolution => "Vote result", SocialPhase.GameOver => "Expedition over", _ => ""
            };
            Assignment = owner.Own.Assigned ? AssignmentLabel(owner.Own.Alignment, owner.Own.Duty) : "Unassigned";
            long left = Seconds(owner.State.PhaseEndsAtUnixMs, nowMs);
            // Shown as minutes and zero-padded seconds, e.g. 75 s left gives "1:15". A deadline of
            // 0 or less hides the countdown.
            Countdown = owner.State.PhaseEndsAtUnixMs > 0 ? left / 60 + ":" + (left % 60).ToString("00") : "";
            // Only a living impostor sees a cooldown. Everyone else gets an empty string.
            Cooldown = owner.Own.Alignment != SocialAlignment.Impostor || !Alive ? ""
                : owner.Own.KillReadyAtUnixMs > nowMs ? "Eliminate in " + Seconds(owner.Own.KillReadyAtUnixMs, nowMs) + "s" : "Eliminate ready";
        }

        /// <summary>
        /// Rounds up to whole seconds and never goes below 0. For example, 1001 ms left gives 2,
        /// 1000 ms gives 1, and a deadline already passed gives 0.
        /// </summary>
        public static long Seconds(long endsAtMs, long nowMs) => Math.Max(0, (endsAtMs - nowMs + 999) / 1000);

        /// <summary>
        /// Only Engineer and Sheriff get their duty appended, e.g. "Crew · Sheriff". Any other crew
        /// duty shows plain "Crew".
        /// </summary>
        public static string AssignmentLabel(SocialAlignment alignment, CrewRole duty) =>
            alignment == SocialAlignment.Impostor ? "Impostor" : duty is CrewRole.Engineer or CrewRole.Sheriff ? "Crew · " + duty : "Crew";
    }
}
