/*
 * Exposes the adapter's social match state to an actor extension registrar as observations,
 * commands and events. Each observation clones a slice of game.Social and passes it through
 * Capture so the privacy probe sees it; it returns null until fresh own social state exists.
 * Commands go unchanged to game.SubmitSocial with ordered delivery. Publish is called later with
 * incoming server messages: it reports each one to the probe, picks the publisher for its type and
 * stamps it with the adapter's actor id and a revision whose source differs per event. Register
 * must run first, because only Register assigns the publisher fields.
 */
using System;
using Actor.Protocol.Core.V1;
using Actor.Sdk;
using QuabeTra.ActorProtocol.V1;
using Google.Protobuf;

namespace Actor.GameAdapter
{
    internal sealed class QuabeTraSocialBindings
    {
        // Each bound adapter field is distinct because every declared Social protocol message remains independent.
        private readonly QuabeTraGameAdapter game;
        /// <summary>
        /// These publishers are assigned only in Register. Until then they are null, and Publish
        /// would throw on any event of a matching type.
        /// </summary>
        private ActorEventPublisher<SocialActionResultEvent> ActionResult;
        private ActorEventPublisher<SocialMatchChangedEvent> MatchChanged;
        private ActorEventPublisher<SocialOwnStateChangedEvent> OwnStateChanged;
        private ActorEventPublisher<SocialMeetingChangedEvent> MeetingChanged;
        private ActorEventPublisher<SocialEmergencyChangedEvent> EmergencyChanged;
        private ActorEventPublisher<SocialVisibleAttackEvent> VisibleAttack;
        private ActorEventPublisher<SocialVisibleActivityEvent> VisibleActivity;
        private ActorEventPublisher<SocialMatchEndedEvent> MatchEnded;
        private ActorEventPublisher<SocialKillPresentationEvent> KillPresentation;
        internal QuabeTraSocialBindings(QuabeTraGameAdapter game) { this.game=game; }
        /// <summary>
        /// Unlike the investigation gate, this one also checks that game.Social exists, so the
        /// observation lambdas never dereference a null Social once Ready is true.
        /// </summary>
        private bool Ready=>game.HasFreshState&&game.Social!=null&&game.Social.HasOwnState;
        /// <summary>
        /// Passes the value to SocialPrivacyProbe.ObserveAdapterCapture and returns the same
        /// reference unchanged. The class and IMessage constraints let it wrap any protobuf
        /// message, and each observation applies it to a fresh copy rather than to live state.
        /// </summary>
        private static T Capture<T>(T value) where T:class,IMessage
        {
            Actor.Networking.SocialPrivacyProbe.ObserveAdapterCapture(value);
            return value;
        }
        internal void Register(IActorExtensionRegistrar registry)
        {
            registry.RegisterObservation<SocialMatchStateObservation>("quabetra.social-match","Recipient-permitted authoritative social-match projection; private session data.",_=>Ready?Capture(game.Social.State.Clone()):null);
            registry.RegisterObservation<SocialOwnStateObservation>("quabetra.social-own-state","Recipient-permitted authoritative social-own-state projection; private session data.",_=>Ready?Capture(game.Social.Own.Clone()):null);
            // The visible-world observation is built by CaptureWorld instead of a Clone call, but
            // it still goes through Capture.
            registry.RegisterObservation<SocialVisibleWorldObservation>("quabetra.social-visible-world","Recipient-permitted authoritative social-visible-world projection; private session data.",_=>Ready?Capture(game.Social.CaptureWorld()):null);
            registry.RegisterObservation<SocialMeetingObservation>("quabetra.social-meeting","Recipient-permitted authoritative social-meeting projection; private session data.",_=>Ready?Capture(game.Social.Meeting.Clone()):null);
            registry.RegisterObservation<SocialOwnTasksObservation>("quabetra.social-tasks","Recipient-permitted authoritative social-tasks projection; private session data.",_=>Ready?Capture(game.Social.Tasks.Clone()):null);
            registry.RegisterObservation<SocialEmergencyStateObservation>("quabetra.social-emergency","Recipient-permitted authoritative social-emergency projection; private session data.",_=>Ready?Capture(game.Social.Emergency.Clone()):null);
            registry.RegisterObservation<SocialPostgameObservation>("quabetra.social-postgame",
                "Recipient-permitted authoritative social-postgame projection; private session data.",
                _ => Ready ? Capture(game.Social.Postgame.Clone()) : null);
            // Beyond Ready, the waiting roster is returned only when it belongs to the current
            // match and is addressed to this actor. For example, a roster left over from an
            // earlier match ID, or one targeted at another actor, yields null instead of being
            // exposed.
            registry.RegisterObservation<SocialWaitingPlayersObservation>("quabetra.social-waiting-players",
                "Own-targeted public readiness roster; explicitly empty outside WaitingForPlayers.",
                _ => Ready && game.Social.Waiting.MatchId == game.Social.State.MatchId &&
                     game.Social.Waiting.RecipientActorId == game.SelfActorId
                    ? Capture(game.Social.Waiting.Clone())
                    : null);
            // Task work is gated by the same match and recipient checks. The work ID is not
            // checked, so a prompt with an empty work ID still passes through as long as the match
            // and recipient agree.
            registry.RegisterObservation<SocialOwnTaskWorkObservation>("quabetra.social-task-work",
                "Own authoritative work prompt and timing; an empty work ID explicitly clears the previous work.",
                _ => Ready && game.Social.TaskWork.MatchId == game.Social.State.MatchId &&
                     game.Social.TaskWork.RecipientActorId == game.SelfActorId
                    ? Capture(game.Social.TaskWork.Clone())
                    : null);
            // Every social command shares this handler shape, so the command's type tells
            // SubmitSocial which action is meant. Each is registered with CommandDelivery.Ordered.
            registry.RegisterCommand<SocialReadyCommand>("quabetra.social-ready","Request social-ready through authoritative life, phase, permission and physical validation.",(_,command)=>game.SubmitSocial(command),CommandDelivery.Ordered);
            registry.RegisterCommand<SocialKillCommand>("quabetra.social-kill","Request social-kill through authoritative life, phase, permission and physical validation.",(_,command)=>game.SubmitSocial(command),CommandDelivery.Ordered);
            registry.RegisterCommand<SocialReportBodyCommand>("quabetra.social-report-body","Request social-report-body through authoritative life, phase, permission and physical validation.",(_,command)=>game.SubmitSocial(command),CommandDelivery.Ordered);
            registry.RegisterCommand<SocialCallMeetingCommand>("quabetra.social-call-meeting","Request social-call-meeting through authoritative life, phase, permission and physical validation.",(_,command)=>game.SubmitSocial(command),CommandDelivery.Ordered);
            registry.RegisterCommand<SocialCastVoteCommand>("quabetra.social-cast-vote","Request social-cast-vote through authoritative life, phase, permission and physical validation.",(_,command)=>game.SubmitSocial(command),CommandDelivery.Ordered);
            registry.RegisterCommand<SocialWorkTaskCommand>("quabetra.social-work-task","Request social-work-task through authoritative life, phase, permission and physical validation.",(_,command)=>game.SubmitSocial(command),CommandDelivery.Ordered);
            registry.RegisterCommand<SocialSabotageCommand>("quabetra.social-sabotage","Request social-sabotage through authoritative life, phase, permission and physical validation.",(_,command)=>game.SubmitSocial(command),CommandDelivery.Ordered);
            registry.RegisterCommand<SocialRepairEmergencyCommand>("quabetra.social-repair-emergency","Request social-repair-emergency through authoritative life, phase, permission and physical validation.",(_,command)=>game.SubmitSocial(command),CommandDelivery.Ordered);
            registry.RegisterCommand<SocialCancelWorkCommand>("quabetra.social-cancel-work","Request social-cancel-work through authoritative life, phase, permission and physical validation.",(_,command)=>game.SubmitSocial(command),CommandDelivery.Ordered);
            // The task step goes through the same SubmitSocial path. The revision and connection
            // generation it carries are not inspected here.
            registry.RegisterCommand<SocialTaskStepCommand>(
                "quabetra.social-task-step",
                "Submit the displayed own work step with its exact revision and current connection generation; await the authoritative receipt.",
                (_, command) => game.SubmitSocial(command),
                CommandDelivery.Ordered);
            // Each event name gets its own publisher, kept in a field so Publish can route that
            // message type to it.
            ActionResult=registry.RegisterEvent<SocialActionResultEvent>("quabetra.social-action-result","Authoritative recipient-permitted social-action-result event.");
            MatchChanged=registry.RegisterEvent<SocialMatchChangedEvent>("quabetra.social-match-changed","Authoritative recipient-permitted social-match-changed event.");
            OwnStateChanged=registry.RegisterEvent<SocialOwnStateChangedEvent>("quabetra.social-own-state-changed","Authoritative recipient-permitted social-own-state-changed event.");
            MeetingChanged=registry.RegisterEvent<SocialMeetingChangedEvent>("quabetra.social-meeting-changed","Authoritative recipient-permitted social-meeting-changed event.");
            EmergencyChanged=registry.RegisterEvent<SocialEmergencyChangedEvent>("quabetra.social-emergency-changed","Authoritative recipient-permitted social-emergency-changed event.");
            VisibleAttack=registry.RegisterEvent<SocialVisibleAttackEvent>("quabetra.social-visible-attack","Authoritative recipient-permitted social-visible-attack event.");
            VisibleActivity=registry.RegisterEvent<SocialVisibleActivityEvent>("quabetra.social-visible-activity","Authoritative recipient-permitted social-visible-activity event.");
            MatchEnded=registry.RegisterEvent<SocialMatchEndedEvent>("quabetra.social-match-ended","Authoritative recipient-permitted social-match-ended event.");
            KillPresentation=registry.RegisterEvent<SocialKillPresentationEvent>("quabetra.social-kill-presentation",
                "Own-targeted cosmetic presentation for an already-permitted attack; no additional witness or attacker disclosure.");
        }
        /// <summary>
        /// Routes a server message to its typed publisher. Types without a case are ignored after
        /// the probe call.
        /// </summary>
        internal void Publish(IMessage value)
        {
            // The probe sees every incoming value before any publishing happens, including types
            // that no case below handles.
            Actor.Networking.SocialPrivacyProbe.ObserveAdapterCapture(value);
            switch(value)
            {
                // Revision sources differ by event. The action result uses its own PhaseRevision,
                // the match, own-state and emergency changes use their State's ServerRevision, and
                // the meeting change uses its State's PhaseRevision.
                case SocialActionResultEvent typed:ActionResult.Publish(typed,game.SelfActorId,typed.PhaseRevision);break;
                case SocialMatchChangedEvent typed:MatchChanged.Publish(typed,game.SelfActorId,typed.State.ServerRevision);break;
                case SocialOwnStateChangedEvent typed:OwnStateChanged.Publish(typed,game.SelfActorId,typed.State.ServerRevision);break;
                case SocialMeetingChangedEvent typed:MeetingChanged.Publish(typed,game.SelfActorId,typed.State.PhaseRevision);break;
                case SocialEmergencyChangedEvent typed:EmergencyChanged.Publish(typed,game.SelfActorId,typed.State.ServerRevision);break;
                // Visible attack and activity events carry an ObservedRevision, which is used
                // directly as the revision.
                case SocialVisibleAttackEvent typed:VisibleAttack.Publish(typed,game.SelfActorId,typed.ObservedRevision);break;
                case SocialVisibleActivityEvent typed:VisibleActivity.Publish(typed,game.SelfActorId,typed.ObservedRevision);break;
                // The match-ended event takes its revision from the adapter's current social
                // state, not from the message. It therefore carries whatever phase revision
                // game.Social holds when Publish runs.
                case SocialMatchEndedEvent typed:MatchEnded.Publish(typed,game.SelfActorId,game.Social.State.PhaseRevision);break;
                case SocialKillPresentationEvent typed:
                    // The kill presentation is published only when social state exists, its match
                    // ID equals the current match and it targets this actor; otherwise it is
                    // dropped. As with match-ended, its revision comes from the adapter's current
                    // phase revision.
                    if(game.Social!=null&&typed.MatchId==game.Social.State.MatchId&&typed.RecipientActorId==game.SelfActorId)
                        KillPresentation.Publish(typed,game.SelfActorId,game.Social.State.PhaseRevision);
                    break;
            }
        }
    }
}
