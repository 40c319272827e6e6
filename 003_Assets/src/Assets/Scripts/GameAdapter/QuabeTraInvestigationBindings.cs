/*
 * Connects the adapter's investigation state to an actor extension registrar. Register exposes
 * read-only observations, routes commands and creates one event publisher per investigation event
 * type. Publish later forwards server events through those publishers. Observations read from
 * game.Investigation and return null until the adapter holds fresh state and its own investigation
 * state. Every command is handed unchanged to game.SubmitIncident, so no validation happens here.
 * Register must run before Publish, because the publisher fields are only assigned inside
 * Register.
 */
using Actor.Protocol.Core.V1;
using Actor.Sdk;
using QuabeTra.ActorProtocol.V1;
using Google.Protobuf;

namespace Actor.GameAdapter
{
    internal sealed class QuabeTraInvestigationBindings
    {
        /// <summary>
        /// These publisher fields stay null until Register assigns them, and Publish dereferences
        /// them without checks, so a matching event arriving before registration would throw a
        /// NullReferenceException.
        /// </summary>
        private readonly QuabeTraGameAdapter game; private ActorEventPublisher<RoleResultEvent> role;
        private ActorEventPublisher<IncidentStartedEvent> started; private ActorEventPublisher<IncidentChangedEvent> changed;
        private ActorEventPublisher<DiagnosticEvidenceEvent> diagnostic; private ActorEventPublisher<SecurityEvidenceEvent> security;
        private ActorEventPublisher<RepairResultEvent> repair; private ActorEventPublisher<InvestigationResultEvent> report;
        private ActorEventPublisher<IncidentActionResultEvent> action;
        internal QuabeTraInvestigationBindings(QuabeTraGameAdapter game) { this.game=game; }
        /// <summary>
        /// All four observations share this gate. Both the adapter-wide freshness flag and the
        /// investigation's own-state flag must be true, otherwise each observation yields null
        /// instead of a snapshot.
        /// </summary>
        private bool Ready=>game.HasFreshState&&game.Investigation.HasOwnState;
        internal void Register(IActorExtensionRegistrar registry)
        {
            // Clone returns a deep protobuf copy, so a consumer that modifies the returned
            // observation cannot alter the adapter's live role, roster or cooling state.
            registry.RegisterObservation<OwnRoleObservation>("quabetra.own-role","Own server-assigned duty, independent of calibration assignment.",_=>Ready?game.Investigation.Role.Clone():null);
            registry.RegisterObservation<DutyRosterObservation>("quabetra.duty-roster","Public connected crew duties; no hidden alignment.",_=>Ready?game.Investigation.Roster.Clone():null);
            registry.RegisterObservation<CoolingStateObservation>("quabetra.cooling-state","Public alarm and repair/report progress; no cause or private evidence.",_=>Ready?game.Investigation.Cooling.Clone():null);
            // Unlike the other three, this observation returns whatever CaptureOwnView builds,
            // with no Clone call here.
            registry.RegisterObservation<OwnInvestigationViewObservation>("quabetra.own-investigation-view","Only the current owner's role-permitted short-lived source evidence, or an explicit empty view.",_=>Ready?game.Investigation.CaptureOwnView():null);
            // All eight commands share one handler shape, so the command's type alone tells
            // game.SubmitIncident which action was requested. Each is registered with
            // CommandDelivery.Ordered.
            registry.RegisterCommand<SelectRoleCommand>("quabetra.select-role","Request a public unique duty; locked during active investigations.",(_,c)=>game.SubmitIncident(c),CommandDelivery.Ordered);
            registry.RegisterCommand<InspectCoolingCommand>("quabetra.inspect-cooling","Assigned nearby Engineer requests private diagnostic evidence.",(_,c)=>game.SubmitIncident(c),CommandDelivery.Ordered);
            registry.RegisterCommand<InspectSecurityRecordsCommand>("quabetra.inspect-security-records","Assigned nearby Sheriff requests private security records.",(_,c)=>game.SubmitIncident(c),CommandDelivery.Ordered);
            registry.RegisterCommand<RepairCoolingCommand>("quabetra.repair-cooling","Begin a server-timed physical repair using own current diagnostic; completion is a separate event.",(_,c)=>game.SubmitIncident(c),CommandDelivery.Ordered);
            registry.RegisterCommand<CancelCoolingRepairCommand>("quabetra.cancel-cooling-repair","Cancel the caller's active repair lease.",(_,c)=>game.SubmitIncident(c),CommandDelivery.Ordered);
            registry.RegisterCommand<MaintenanceOverrideCommand>("quabetra.maintenance-override","Nearby authorized crew adjusts a public circuit at the maintenance panel.",(_,c)=>game.SubmitIncident(c),CommandDelivery.Ordered);
            registry.RegisterCommand<SubmitInvestigationReportCommand>("quabetra.submit-investigation-report","Nearby Sheriff submits a supported origin report with permitted cross-role citations.",(_,c)=>game.SubmitIncident(c),CommandDelivery.Ordered);
            registry.RegisterCommand<CancelInvestigationCommand>("quabetra.cancel-investigation","An assigned participant cancels the unfinished investigation.",(_,c)=>game.SubmitIncident(c),CommandDelivery.Ordered);
            // Each RegisterEvent result is kept in its own field so Publish can reach the typed
            // publisher that matches the event's message type.
            role=registry.RegisterEvent<RoleResultEvent>("quabetra.role-result","Authoritative role request outcome."); started=registry.RegisterEvent<IncidentStartedEvent>("quabetra.incident-started","Public alarm; contains no hidden cause.");
            changed=registry.RegisterEvent<IncidentChangedEvent>("quabetra.incident-changed","Public server lifecycle transition."); diagnostic=registry.RegisterEvent<DiagnosticEvidenceEvent>("quabetra.diagnostic-evidence","Private expiring Engineering evidence with source provenance.");
            security=registry.RegisterEvent<SecurityEvidenceEvent>("quabetra.security-evidence","Private expiring Sheriff evidence with explicit coverage provenance."); repair=registry.RegisterEvent<RepairResultEvent>("quabetra.repair-result","Server repair outcome; completed alone confirms physical restoration.");
            report=registry.RegisterEvent<InvestigationResultEvent>("quabetra.investigation-result","Server report validation outcome without revealing an answer on rejection."); action=registry.RegisterEvent<IncidentActionResultEvent>("quabetra.incident-action-result","Server maintenance/cancellation outcome.");
        }
        internal void Publish(IMessage value)
        {
            // Dispatch is by runtime type. A message that matches none of the cases falls through
            // and is dropped without error.
            switch(value)
            {
                case RoleResultEvent v: role.Publish(v,game.SelfActorId,v.ServerRevision);break;
                // The two incident lifecycle events carry their revision inside the nested State
                // message, while every other case reads ServerRevision from the event itself. Each
                // publish is stamped with the adapter's own actor id.
                case IncidentStartedEvent v: started.Publish(v,game.SelfActorId,v.State.ServerRevision);break;
                case IncidentChangedEvent v: changed.Publish(v,game.SelfActorId,v.State.ServerRevision);break;
                case DiagnosticEvidenceEvent v: diagnostic.Publish(v,game.SelfActorId,v.ServerRevision);break;
                case SecurityEvidenceEvent v: security.Publish(v,game.SelfActorId,v.ServerRevision);break;
                case RepairResultEvent v: repair.Publish(v,game.SelfActorId,v.ServerRevision);break;
                case InvestigationResultEvent v: report.Publish(v,game.SelfActorId,v.ServerRevision);break;
                case IncidentActionResultEvent v: action.Publish(v,game.SelfActorId,v.ServerRevision);break;
            }
        }
    }
}
