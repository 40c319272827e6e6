using System;
using System.Linq;
using Actor.Networking;
using Actor.UI;
using QuabeTra.ActorProtocol.V1;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UIElements;

namespace Actor.World
{
    /// <summary>The sheet of the incident terminal the player opened: NetworkInvestigation's requests, each as the terminal offers it
    /// (the authority refuses what the player's role or place does not allow, and the sheet shows its reason).</summary>
    public sealed class IncidentClientUI : MonoBehaviour
    {
        NetworkInvestigation owner; CooperativeClientUI cooperation;
        IncidentTerminal2D opened; VisualElement sheet, content;
        string signature = "", evidence = "", explanation = "", cited = "";
        void Awake() { owner = GetComponent<NetworkInvestigation>(); cooperation = GetComponent<CooperativeClientUI>(); }
        public void ShowTerminal(IncidentTerminal2D terminal)
        {
            // Closing first removes any sheet still open and clears the signature, so the new
            // terminal's sheet is built on the next Update.
            CloseTerminal();
            opened = terminal;
            sheet = ArenaUI.Panel(terminal.DisplayName, "action-sheet", ArenaUI.ScreenLayer);
            ArenaUI.Button("Close", CloseTerminal, "quiet", sheet);
            var scroll = new ScrollView(); sheet.Add(scroll); content = scroll.contentContainer;
        }
        /// <summary>
        /// The typed evidence, explanation and cited record are kept when the sheet closes; only
        /// the signature is reset.
        /// </summary>
        public void CloseTerminal() { sheet?.RemoveFromHierarchy(); sheet = null; opened = null; signature = ""; }
        Vector2 Position => GetComponent<CapsuleCollider2D>().bounds.center;
        string Match => NetworkManager.Singleton.GetComponent<MatchSession>().MatchId;
        string Incident => owner.Cooling.IncidentId;
        /// <summary>
        /// Each submit gets a fresh id: 32 hex digits with no hyphens.
        /// </summary>
        string Correlation() => Guid.NewGuid().ToString("N");
        void Update()
        {
            if (opened == null) return;
            // The sheet closes when the player is no longer human-controlled or leaves the
            // terminal's reach. Squared distances are compared, so the File radius 1.25 becomes
            // 1.5625.
            if (!owner.Human || (Position - opened.InteractionPoint).sqrMagnitude > opened.Radius * opened.Radius) { CloseTerminal(); return; }
            var view = owner.CaptureOwnView();
            // Rebuild key: the sheet is redrawn only when one of these parts changes. The evidence
            // and explanation text is left out, so typing into the fields never rebuilds them.
            var next = owner.Role.Role + "|" + owner.Cooling + "|" + view + "|" + owner.LastAction + "|" + cited;
            if (next == signature) return; signature = next;
            content.Clear();
            ArenaUI.Text(owner.Role.Role + " · cooling " + owner.Cooling.CoolingStatus + " · incident " + owner.Cooling.IncidentStatus, "body", content);
            ArenaUI.Text("Last · " + (owner.LastAction.Length > 0 ? owner.LastAction : "none"), "muted", content);
            if (opened.Kind == IncidentTerminal2D.TerminalKind.File)
            {
                // The buttons below use this snapshot until the next rebuild.
                var diagnostic = view.Diagnostic;
                ArenaUI.Button("Inspect cooling", () => owner.Submit(new InspectCoolingCommand { IncidentId = Incident, CorrelationId = Correlation(), MatchId = Match }), "primary", content);
                // With no diagnostic yet, an empty evidence id is sent and the authority decides.
                ArenaUI.Button("Repair cooling", () => owner.Submit(new RepairCoolingCommand { IncidentId = Incident, DiagnosticEvidenceId = diagnostic?.Provenance.EvidenceId ?? "", CorrelationId = Correlation(), MatchId = Match }), parent: content);
                ArenaUI.Button("Cancel repair", () => owner.Submit(new CancelCoolingRepairCommand { IncidentId = Incident, CorrelationId = Correlation(), MatchId = Match }), parent: content);
                ArenaUI.Button("Prepare evidence message", () =>
                {
                    // The message goes to the first Sheriff in the roster. Nothing is prepared
                    // without both a diagnostic and a Sheriff.
                    var sheriff = owner.Roster.Entries.FirstOrDefault(e => e.Role == CrewRole.Sheriff);
                    if (diagnostic != null && sheriff != null)
                        cooperation.PrepareMessage(sheriff.ActorId, "Diagnostic evidence " + diagnostic.Provenance.EvidenceId + " · circuit " + diagnostic.CircuitRef, true, Incident);
                }, parent: content);
                // Each foreach iteration has its own variable, so every button keeps its own
                // circuit.
                foreach (var circuit in new[] { "alpha", "beta" })
                    ArenaUI.Button("Maintenance override · " + circuit, () => owner.Submit(new MaintenanceOverrideCommand { CircuitRef = circuit, CorrelationId = Correlation(), MatchId = Match }), parent: content);
            }
            else
            {
                var security = view.Security;
                ArenaUI.Button("Read security records", () => owner.Submit(new InspectSecurityRecordsCommand { IncidentId = Incident, CorrelationId = Correlation(), MatchId = Match }), "primary", content);
                // The evidence id is trimmed and limited to 64 characters. The explanation is kept
                // untrimmed, up to 512.
                ArenaUI.Field("Diagnostic evidence", evidence, value => evidence = value.Trim(), 64, content);
                ArenaUI.Field("Explanation", explanation, value => explanation = value, 512, content);
                foreach (var origin in new[] { ProposedOrigin.MechanicalFailure, ProposedOrigin.ManualInterference, ProposedOrigin.InsufficientEvidence })
                    ArenaUI.Button("Report " + origin, () =>
                    {
                        var report = new SubmitInvestigationReportCommand { IncidentId = Incident, ProposedOrigin = origin, Explanation = explanation, CorrelationId = Correlation(), MatchId = Match };
                        // Empty ids are dropped, so a missing typed id, security snapshot or
                        // citation adds nothing. The order is typed id, security snapshot, cited
                        // record.
                        report.SupportingEvidenceIds.Add(new[] { evidence, security?.Provenance.EvidenceId ?? "", cited }.Where(id => id.Length > 0));
                        owner.Submit(report);
                    }, parent: content);
                if (security != null)
                    foreach (var record in security.Records)
                        ArenaUI.Button((record.RecordId == cited ? "✓ " : "Cite ") + record.CircuitRef + " · " + record.Action + " · "
                            + (record.ActorId.Length > 0 ? owner.Roster.Entries.FirstOrDefault(e => e.ActorId == record.ActorId)?.DisplayName ?? record.ActorId : "no one")
                            + (record.InteractionConfirmed ? " · confirmed" : " · unconfirmed"), () => cited = record.RecordId, parent: content);
            }
            ArenaUI.Button("Cancel investigation", () => owner.Submit(new CancelInvestigationCommand { IncidentId = Incident, CorrelationId = Correlation(), MatchId = Match }), parent: content);
            // Role selection is offered at both kinds of terminal.
            foreach (var role in new[] { CrewRole.Crew, CrewRole.Engineer, CrewRole.Sheriff })
                ArenaUI.Button("Be " + role, () => owner.Submit(new SelectRoleCommand { Role = role, CorrelationId = Correlation(), MatchId = Match }), parent: content);
            if (opened.Kind == IncidentTerminal2D.TerminalKind.File && view.Diagnostic != null)
                ArenaUI.Text("Diagnostic " + view.Diagnostic.Provenance.EvidenceId + " · circuit " + view.Diagnostic.CircuitRef + " · wear " + view.Diagnostic.EquipmentWear.ToString("0.00"), "body", content);
        }
        /// <summary>
        /// Disabling closes the sheet so it does not remain on screen without an owner.
        /// </summary>
        void OnDisable() => CloseTerminal();
    }
}
