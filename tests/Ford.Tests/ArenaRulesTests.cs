/*
 * Tests that call the rule engines directly. SocialMatchAuthority, CooperativeAuthority and
 * IncidentAuthority are given participant poses through Refresh, commands through Execute and
 * timer steps through Tick, each at an explicit millisecond time offset from T0. Results come back
 * as deliveries addressed to recipients: the Last helpers pick them by recipient and payload type,
 * and Reason reads refusal codes. The broadcast tests build views with BroadcastViewProjector and
 * check them with BroadcastPresentationRules. The station-signal tests call the static validation
 * and creation rules. No time is read from the clock, so every timeout is reached by passing a
 * later time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Actor.Networking;
using Actor.Protocol.Standard.Communication.V1;
using Google.Protobuf;
using QuabeTra.ActorProtocol.V1;
using Xunit;

public class ArenaRulesTests
{
    /// <summary>
    /// A fixed Unix-millisecond base. Every time in these tests is T0 plus an offset, so results
    /// don't depend on when a test runs.
    /// </summary>
    const long T0 = 1_800_000_000_000;
    /// <summary>
    /// One random match id shared by every test in the class. Context and the commands use it, and
    /// a fresh Id() stands for a foreign match.
    /// </summary>
    static readonly string Match = Guid.NewGuid().ToString("N");
    static string Id() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Returns the payload of the last delivery to `to` whose payload is a T. LINQ's Last throws
    /// when there is none, so a missing event fails the test. Each authority has its own Delivery
    /// type, hence three overloads.
    /// </summary>
    static T Last<T>(IEnumerable<SocialMatchAuthority.Delivery> d, string to) => d.Where(x => x.Recipient == to).Select(x => x.Payload).OfType<T>().Last();
    static T Last<T>(IEnumerable<CooperativeAuthority.Delivery> d, string to) => d.Where(x => x.Recipient == to).Select(x => x.Payload).OfType<T>().Last();
    static T Last<T>(IEnumerable<IncidentAuthority.Delivery> d, string to) => d.Where(x => x.Recipient == to).Select(x => x.Payload).OfType<T>().Last();
    /// <summary>
    /// Reads the reason_code field through protobuf reflection, so one helper serves any reply
    /// message type that declares that field.
    /// </summary>
    static string Reason(IMessage reply) => (string)reply.Descriptor.FindFieldByName("reason_code").Accessor.GetValue(reply);

    // Four players waiting on the bridge, 0.2 apart; every point in the radius is in line of sight.
    static SocialMatchAuthority WaitingMatch(out string[] ids)
    {
        // No configuration, and a sight delegate that ignores its arguments and always returns
        // true, so only distance and rules can refuse an action here.
        var social = new SocialMatchAuthority(Match, null, 7, (_, _, _) => true);
        var kinds = new[] { "meeting", "life-support", "task", "task", "task" };
        // The five terminals t0 to t4 sit in the hall at x 50 to 54, y 50, far from the players.
        // Range(2, 3) yields 2, 3 and 4, so task2 to task4 are on the three task terminals.
        social.SetWorld(kinds.Select((kind, i) => new SocialMatchAuthority.Terminal { Id = "t" + i, Room = "hall", Kind = kind, X = 50 + i, Y = 50 }),
            Enumerable.Range(2, 3).Select(i => new SocialMatchAuthority.TaskDefinition { Id = "task" + i, TerminalId = "t" + i }));
        ids = new[] { "a", "b", "c", "d" };
        // The players are placed once, at T0, before anyone is ready.
        social.Refresh(Poses(ids, ""), T0);
        return social;
    }

    /// <summary>
    /// Player i stands in the bridge room at x = 0.2·i (0, 0.2, 0.4, 0.6), except `apart`, which
    /// goes to x = 3; an empty string matches no one. JoinOrder follows the array index.
    /// </summary>
    static IEnumerable<SocialMatchAuthority.Participant> Poses(string[] ids, string apart) => ids.Select((id, i) =>
        new SocialMatchAuthority.Participant { Id = id, Name = id.ToUpper() + "name", Room = "bridge", X = id == apart ? 3 : 0.2 * i, JoinOrder = i });

    /// <summary>
    /// Reads the phase revision from the authority at call time, so a context built after a phase
    /// change carries the new revision. The expiry is 5 s after `at`, and each context gets a fresh
    /// correlation id.
    /// </summary>
    static SocialActionContext Context(SocialMatchAuthority social, long at) => new SocialActionContext
    { MatchId = Match, ConnectionGeneration = 1, CorrelationId = Id(), PhaseRevision = social.State().PhaseRevision, ExpiresAtUnixMs = at + 5000 };

    [Fact]
    public void ASocialMatchGoesFromWaitingPlayersThroughAKillAReportAndAVoteToAWinner()
    {
        var social = WaitingMatch(out var ids);
        // Readying all four at one time moves the match straight to role assignment; the tick one
        // second later begins exploration.
        foreach (var id in ids) social.Execute(id, new SocialReadyCommand { Context = Context(social, T0), Ready = true }, T0);
        Assert.Equal(SocialPhase.RoleAssignment, social.Phase);
        Assert.All(ids, id => Assert.True(social.OwnState(id).Assigned));
        social.Tick(T0 + 1000);
        Assert.Equal(SocialPhase.Exploration, social.Phase);

        // Single also asserts that exactly one of the four got the impostor role.
        var impostor = ids.Single(id => social.OwnState(id).Alignment == SocialAlignment.Impostor);
        var crew = ids.Where(id => id != impostor).ToArray();
        long at = T0 + 30_000;
        var kill = social.Execute(impostor, new SocialKillCommand { Context = Context(social, at), TargetActorId = crew[0] }, at);
        Assert.True(Last<SocialActionResultEvent>(kill, impostor).Completed);
        Assert.Equal(SocialLife.Dead, social.OwnState(crew[0]).Life);
        // The victim's presentation leaves the attacker empty, while crew[1], who can see the
        // spot, is told who attacked.
        Assert.Equal("", Last<SocialKillPresentationEvent>(kill, crew[0]).AttackerActorId);
        Assert.Equal(impostor, Last<SocialVisibleAttackEvent>(kill, crew[1]).AttackerActorId);

        var body = social.BodyStates().Single();
        var report = social.Execute(crew[1], new SocialReportBodyCommand { Context = Context(social, at), BodyId = body.BodyId }, at);
        Assert.Equal("body_reported", Last<SocialActionResultEvent>(report, crew[1]).ReasonCode);
        Assert.Equal(SocialPhase.Discussion, social.Phase);

        at += 90_000;
        social.Tick(at);
        Assert.Equal(SocialPhase.Voting, social.Phase);
        var meeting = social.Meeting(crew[1]).MeetingId;
        // crew[0] is dead, so only crew[1] and crew[2] vote, both for the impostor. The impostor's
        // skip is the third ballot, which is why the summary counts 3 votes.
        foreach (var voter in crew.Skip(1))
        {
            var vote = new SocialCastVoteCommand { Context = Context(social, at), MeetingId = meeting, CandidateActorId = impostor };
            Assert.True(Last<SocialActionResultEvent>(social.Execute(voter, vote, at), voter).Accepted);
        }
        social.Execute(impostor, new SocialCastVoteCommand { Context = Context(social, at), MeetingId = meeting, Skip = true }, at);

        // Sixty seconds after voting opened, the tick resolves it: two votes against one skip
        // eject the impostor. No impostor is left, so the match ends.
        var end = social.Tick(at + 60_000);
        Assert.True(social.IsTerminal);
        var summary = Last<SocialMatchEndedEvent>(end, crew[2]).Summary;
        Assert.Equal(SocialAlignment.Crew, summary.WinningSide);
        Assert.Equal("impostors_eliminated", summary.WinReason);
        Assert.Equal(SocialLife.Ejected, summary.Players.Single(p => p.ActorId == impostor).Life);
        Assert.Equal((1u, 1u, 1u, 3u), (summary.Kills, summary.BodyReports, summary.Meetings, summary.Votes));
    }

    [Fact]
    public void TheSocialMatchRefusesActionsOutOfPhaseOutOfRangeOrNotPermitted()
    {
        var social = WaitingMatch(out var ids);
        // Takes the last delivery to the actor, whatever its payload type, and reads its reason
        // code.
        string Refusal(string actor, IMessage command, long at) => Reason(social.Execute(actor, command, at).Last(d => d.Recipient == actor).Payload);
        // While players are still waiting, a kill is refused as target_unavailable. The ready
        // commands that follow still start the match.
        Assert.Equal("target_unavailable", Refusal("a", new SocialKillCommand { Context = Context(social, T0), TargetActorId = "b" }, T0));
        // The copy constructor changes only the match id, so the refusal comes from that field
        // alone.
        Assert.Equal("match_mismatch", Refusal("a", new SocialReadyCommand { Context = new SocialActionContext(Context(social, T0)) { MatchId = Id() }, Ready = true }, T0));
        foreach (var id in ids) social.Execute(id, new SocialReadyCommand { Context = Context(social, T0), Ready = true }, T0);
        social.Tick(T0 + 1000);

        long at = T0 + 30_000;
        var impostor = ids.Single(id => social.OwnState(id).Alignment == SocialAlignment.Impostor);
        var crew = ids.Where(id => id != impostor).ToArray();
        // Once exploring: a ready command is out of phase, a vote finds no ballot without an open
        // meeting, and a crew member's kill is refused with the same code as an impossible target.
        Assert.Equal("phase_unavailable", Refusal(crew[0], new SocialReadyCommand { Context = Context(social, at), Ready = true }, at));
        Assert.Equal("ballot_unavailable", Refusal(crew[0], new SocialCastVoteCommand { Context = Context(social, at), MeetingId = "m1", CandidateActorId = impostor }, at));
        Assert.Equal("target_unavailable", Refusal(crew[0], new SocialKillCommand { Context = Context(social, at), TargetActorId = crew[1] }, at));
        // Revision 1 is no longer current once the match has moved past waiting, so the kill is
        // refused as phase_changed.
        var stale = new SocialKillCommand { Context = new SocialActionContext(Context(social, at)) { PhaseRevision = 1 }, TargetActorId = crew[0] };
        Assert.Equal("phase_changed", Refusal(impostor, stale, at));
        // An expiry 60 s ahead is refused as action_expired, while the 5 s expiry from Context is
        // accepted elsewhere.
        var early = new SocialKillCommand { Context = new SocialActionContext(Context(social, at)) { ExpiresAtUnixMs = at + 60_000 }, TargetActorId = crew[0] };
        Assert.Equal("action_expired", Refusal(impostor, early, at));
        Assert.Equal("body_unavailable", Refusal(crew[0], new SocialReportBodyCommand { Context = Context(social, at), BodyId = "nobody" }, at));

        // The impostor is moved to x 3, at least 2.4 from everyone else. Sight is always true
        // here, so the refusal that follows comes from distance, and the target stays alive.
        social.Refresh(Poses(ids, impostor), at);
        Assert.Equal("target_unavailable", Refusal(impostor, new SocialKillCommand { Context = Context(social, at), TargetActorId = crew[0] }, at));
        Assert.Equal(SocialLife.Alive, social.OwnState(crew[0]).Life);
        // Two living crew members still can't talk on "discussion" while the match is in
        // exploration.
        Assert.False(social.CanCommunicate(crew[0], crew[1], "discussion"));
    }

    // A started match on one deck: the meeting console at 0, life support at 5, three maintenance panels at 10, 10.5 and 11;
    // everyone placed by Move (0.2 apart unless given a place); sight is cut while `walls` says so.
    sealed class Deck
    {
        /// <summary>
        /// The sight delegate reads this field on every check, so setting it between two commands
        /// changes line of sight for the next one.
        /// </summary>
        internal bool walls;
        internal readonly SocialMatchAuthority social;
        internal readonly string[] ids = { "a", "b", "c", "d" };
        internal readonly string impostor;
        internal readonly string[] crew;
        internal Deck(int taskThreshold = 8)
        {
            // taskThreshold goes into the configuration. The default 8 is never reached by these
            // tests; the task test passes 2.
            social = new SocialMatchAuthority(Match, new SocialMatchAuthority.Configuration { TaskThreshold = taskThreshold }, 7, (_, _, _) => !walls);
            // Y is left unset, so every terminal and player lies on one line and only x distances
            // matter.
            var places = new[] { ("meeting", 0.0), ("life-support", 5.0), ("task", 10.0), ("task", 10.5), ("task", 11.0) };
            social.SetWorld(places.Select((p, i) => new SocialMatchAuthority.Terminal { Id = "t" + i, Room = "deck", Kind = p.Item1, X = p.Item2 }),
                Enumerable.Range(2, 3).Select(i => new SocialMatchAuthority.TaskDefinition { Id = "task" + i, TerminalId = "t" + i }));
            // Players are placed at T0, readied and ticked into exploration; the roles are read
            // only after that.
            Move(T0);
            foreach (var id in ids) social.Execute(id, new SocialReadyCommand { Context = Context(social, T0), Ready = true }, T0);
            social.Tick(T0 + 1000);
            impostor = ids.Single(id => social.OwnState(id).Alignment == SocialAlignment.Impostor);
            crew = ids.Where(id => id != impostor).ToArray();
        }
        /// <summary>
        /// Each call places all four players. A player named in places gets that x; anyone else
        /// goes back to 0.2·i, so leaving someone out moves them off their terminal. Example:
        /// Move(at, ("b", 5)) puts a at 0, b at 5, c at 0.4 and d at 0.6.
        /// </summary>
        internal void Move(long at, params (string id, double x)[] places) => social.Refresh(ids.Select((id, i) => new SocialMatchAuthority.Participant
            { Id = id, Name = id.ToUpper() + "name", Room = "deck", X = places.Where(p => p.id == id).Select(p => p.x).DefaultIfEmpty(0.2 * i).First(), JoinOrder = i }), at);
        /// <summary>
        /// Returns the actor's last action result, which carries ReasonCode, Accepted and
        /// Completed.
        /// </summary>
        internal SocialActionResultEvent Do(string actor, IMessage command, long at) => Last<SocialActionResultEvent>(social.Execute(actor, command, at), actor);
        /// <summary>
        /// An empty candidate is sent as a skip. Each voter's meeting id comes from their own view,
        /// and every ballot must be accepted.
        /// </summary>
        internal void Vote(long at, params (string voter, string candidate)[] ballots)
        {
            foreach (var (voter, candidate) in ballots)
                Assert.True(Do(voter, new SocialCastVoteCommand { Context = Context(social, at), MeetingId = social.Meeting(voter).MeetingId, CandidateActorId = candidate, Skip = candidate == "" }, at).Accepted);
        }
    }

    [Fact]
    public void TheImpostorEliminatesOnlyInSightAVoteTieOrASkipMajorityEjectsNoOneAndParityWins()
    {
        var deck = new Deck();
        var (social, impostor, crew) = (deck.social, deck.impostor, deck.crew);
        // The kill comes 31 s after T0, once the match is in exploration.
        long at = T0 + 31_000;
        deck.walls = true;
        // The same kill is refused while walls is true and completes once it is false, so line of
        // sight alone decides.
        Assert.Equal("target_unavailable", deck.Do(impostor, new SocialKillCommand { Context = Context(social, at), TargetActorId = crew[0] }, at).ReasonCode);
        deck.walls = false;
        Assert.True(deck.Do(impostor, new SocialKillCommand { Context = Context(social, at), TargetActorId = crew[0] }, at).Completed);
        Assert.True(deck.Do(crew[1], new SocialReportBodyCommand { Context = Context(social, at), BodyId = social.BodyStates().Single().BodyId }, at).Accepted);

        // A tie between two candidates, with a skip beside them.
        social.Tick(at += 90_000);
        // Two crew members vote for each other and the impostor skips: one ballot each for two
        // candidates and one skip.
        deck.Vote(at, (crew[1], crew[2]), (crew[2], crew[1]), (impostor, ""));
        social.Tick(at += 60_000);
        // The tie ejects no one, and EjectedActorId is empty.
        Assert.Equal(("no_ejection", ""), (social.Meeting(crew[1]).Resolution, social.Meeting(crew[1]).EjectedActorId));
        social.Tick(at += 1000);

        // A candidate with fewer ballots than the skips.
        deck.Move(at, (crew[1], 0));
        Assert.Equal("meeting_started", deck.Do(crew[1], new SocialCallMeetingCommand { Context = Context(social, at) }, at).ReasonCode);
        social.Tick(at += 90_000);
        // One vote for the impostor against two skips gives no ejection.
        deck.Vote(at, (crew[1], impostor), (crew[2], ""), (impostor, ""));
        social.Tick(at += 60_000);
        Assert.Equal("no_ejection", social.Meeting(crew[1]).Resolution);
        Assert.Equal(SocialLife.Alive, social.OwnState(impostor).Life);
        social.Tick(at += 1000);

        at += 30_000;
        // With no places, everyone goes back to the default spacing, within reach of the impostor.
        deck.Move(at);
        // crew[0] and crew[1] are now dead, leaving one impostor and one crew member alive: parity
        // ends the match for the impostor.
        Assert.True(deck.Do(impostor, new SocialKillCommand { Context = Context(social, at), TargetActorId = crew[1] }, at).Completed);
        Assert.True(social.IsTerminal);
        Assert.Equal((SocialAlignment.Impostor, "parity"), (social.Summary().WinningSide, social.Summary().WinReason));
    }

    [Fact]
    public void LifeSupportIsSabotagedAtItsTerminalAndRepairedThereUnrepairedTheImpostorWinsAndTheCrewWinsByTasks()
    {
        var deck = new Deck();
        var (social, impostor, crew) = (deck.social, deck.impostor, deck.crew);
        // 91 s after T0, well into exploration.
        long at = T0 + 91_000;
        // The impostor is still at the default spacing (x ≤ 0.6), away from life support t1 at x
        // 5, so sabotage is refused.
        Assert.Equal("sabotage_unavailable", deck.Do(impostor, new SocialSabotageCommand { Context = Context(social, at), TerminalEntityId = "t1" }, at).ReasonCode);
        deck.Move(at, (impostor, 5));
        // crew[0], not moved and not the impostor, is refused too; only the impostor standing on
        // t1 starts the sabotage.
        Assert.Equal("sabotage_unavailable", deck.Do(crew[0], new SocialSabotageCommand { Context = Context(social, at), TerminalEntityId = "t1" }, at).ReasonCode);
        Assert.Equal("sabotage_started", deck.Do(impostor, new SocialSabotageCommand { Context = Context(social, at), TerminalEntityId = "t1" }, at).ReasonCode);
        var emergency = social.Emergency().EmergencyId;
        // crew[0] is still away from t1, so the repair is refused.
        Assert.Equal("repair_unavailable", deck.Do(crew[0], new SocialRepairEmergencyCommand { Context = Context(social, at), EmergencyId = emergency }, at).ReasonCode);
        // Both now stand at life support, 0.2 apart: the impostor may not repair, and crew[0]
        // starts the work.
        deck.Move(at, (impostor, 5), (crew[0], 5.2));
        Assert.Equal("repair_unavailable", deck.Do(impostor, new SocialRepairEmergencyCommand { Context = Context(social, at), EmergencyId = emergency }, at).ReasonCode);
        Assert.Equal("work_started", deck.Do(crew[0], new SocialRepairEmergencyCommand { Context = Context(social, at), EmergencyId = emergency }, at).ReasonCode);
        // The Refresh 12 s later finishes the repair. Both positions are repeated because Move
        // would otherwise send them back to the default spacing.
        deck.Move(at += 12_000, (impostor, 5), (crew[0], 5.2));
        Assert.False(social.Emergency().Active);
        // Straight after a repair, a new sabotage is refused; 90 s later it is accepted.
        Assert.Equal("sabotage_unavailable", deck.Do(impostor, new SocialSabotageCommand { Context = Context(social, at), TerminalEntityId = "t1" }, at).ReasonCode);

        // The next sabotage, left alone, runs out.
        at += 90_000;
        deck.Move(at, (impostor, 5));
        Assert.Equal("sabotage_started", deck.Do(impostor, new SocialSabotageCommand { Context = Context(social, at), TerminalEntityId = "t1" }, at).ReasonCode);
        // No one repairs the second emergency, and the tick 150 s later ends the match for the
        // impostor.
        social.Tick(at + 150_000);
        Assert.Equal((SocialAlignment.Impostor, "sabotage_expired"), (social.Summary().WinningSide, social.Summary().WinReason));

        // Two panels held to the end win the crew a match that needs two tasks.
        var tasks = new Deck(taskThreshold: 2);
        at = T0 + 2000;
        // crew[0] stands on t2 (task2) at x 10 and crew[1] on t4 (task4) at x 11.
        tasks.Move(at, (tasks.crew[0], 10), (tasks.crew[1], 11));
        Assert.Equal("work_started", tasks.Do(tasks.crew[0], new SocialWorkTaskCommand { Context = Context(tasks.social, at), TaskId = "task2" }, at).ReasonCode);
        Assert.Equal("work_started", tasks.Do(tasks.crew[1], new SocialWorkTaskCommand { Context = Context(tasks.social, at), TaskId = "task4" }, at).ReasonCode);
        // Both are held in place 12 s, completing two tasks, which meets the threshold of 2.
        tasks.Move(at + 12_000, (tasks.crew[0], 10), (tasks.crew[1], 11));
        Assert.Equal((SocialAlignment.Crew, "tasks_completed"), (tasks.social.Summary().WinningSide, tasks.social.Summary().WinReason));
    }

    // The coordinator stands at the diagnostic panel in the main hall, the technician at the calibration lever in engineering.
    static CooperativeAuthority Calibration(out string coordinator, out string technician)
    {
        // The two coordinate pairs passed to SetTerminals are the spots where the coordinator and
        // technician are placed below.
        var coop = new CooperativeAuthority(Match);
        coordinator = Id(); technician = Id();
        coop.SetTerminals(true, 1.0, -0.65, true, 0.25, -6.54);
        coop.Refresh(new[]
        {
            new CooperativeAuthority.Participant { Id = coordinator, Name = "Coordinator", Room = "main-hall", X = 1.0, Y = -0.65 },
            new CooperativeAuthority.Participant { Id = technician, Name = "Technician", Room = "engineering", X = 0.25, Y = -6.54 }
        }, T0);
        return coop;
    }

    [Fact]
    public void ACalibrationTaskIsStartedInspectedAndSubmittedByCoordinatorAndTechnician()
    {
        var coop = Calibration(out var coordinator, out var technician);
        // Each partner gets an assignment event; the task id is read from the coordinator's copy.
        var start = coop.Execute(coordinator, new StartCalibrationCommand { CorrelationId = "c1", MatchId = Match, TechnicianActorId = technician }, T0);
        Assert.Equal(CalibrationRole.Technician, Last<CalibrationAssignmentEvent>(start, technician).Role);
        var task = Last<CalibrationAssignmentEvent>(start, coordinator).TaskId;

        // Inspecting the diagnostic returns the authorization code and moves the task to
        // AwaitingAuthorization.
        var inspect = coop.Execute(coordinator, new InspectDiagnosticCommand { CorrelationId = "c2", MatchId = Match, TaskId = task }, T0 + 500);
        var diagnostic = Last<DiagnosticResultEvent>(inspect, coordinator);
        Assert.True(diagnostic.Accepted);
        Assert.Equal(CalibrationStatus.AwaitingAuthorization, coop.Progress().Status);

        var message = new SendMessageCommand { CorrelationId = "c3", MatchId = Match, RecipientActorId = technician, ChannelId = "direct", TtlMs = 60_000 };
        message.Text = "Code: " + diagnostic.AuthorizationCode;
        var sent = coop.Execute(coordinator, message, T0 + 1000);
        Assert.Equal(MessageDeliveryStage.ServerAccepted, Last<MessageDeliveryResultEvent>(sent, coordinator).Stage);
        // The event is round-tripped through bytes so the test checks it survives serialization.
        // The message with the code is marked Sensitive.
        var received = MessageReceivedEvent.Parser.ParseFrom(Last<MessageReceivedEvent>(sent, technician).ToByteArray());
        Assert.True(received.Sensitive);
        // The technician's acknowledgement reaches the sender as a ClientReceived receipt.
        var receipt = Last<MessageDeliveryResultEvent>(coop.Acknowledge(technician, received.MessageId, received.MatchId, T0 + 1200), coordinator);
        Assert.Equal(MessageDeliveryStage.ClientReceived, receipt.Stage);

        // The code is cut from the received text, not taken from the diagnostic event, so
        // completion depends on the message having been delivered.
        var code = received.Text.Substring("Code: ".Length);
        var submit = new SubmitCalibrationCommand { CorrelationId = "c4", MatchId = Match, TaskId = task, AuthorizationCode = code };
        var result = Last<CalibrationResultEvent>(coop.Execute(technician, submit, T0 + 1500), technician);
        Assert.True(result.Accepted);
        Assert.Equal(CalibrationStatus.Completed, result.Status);
        Assert.Equal("calibration_completed", coop.StateFor(coordinator).ReasonCode);
    }

    [Fact]
    public void CalibrationRefusesWrongPartnersRangesAndOrder()
    {
        var coop = Calibration(out var coordinator, out var technician);
        string Refusal(string actor, IMessage command, long at) => Reason(coop.Execute(actor, command, at).Last(d => d.Recipient == actor).Payload);
        // The calibration refuses a foreign match, the coordinator as their own partner, and the
        // technician starting while not at the diagnostic panel.
        Assert.Equal("match_mismatch", Refusal(coordinator, new StartCalibrationCommand { CorrelationId = "r1", MatchId = Id(), TechnicianActorId = technician }, T0));
        Assert.Equal("distinct_partner_required", Refusal(coordinator, new StartCalibrationCommand { CorrelationId = "r2", MatchId = Match, TechnicianActorId = coordinator }, T0));
        Assert.Equal("diagnostic_out_of_range", Refusal(technician, new StartCalibrationCommand { CorrelationId = "r3", MatchId = Match, TechnicianActorId = coordinator }, T0));
        coop.Execute(coordinator, new StartCalibrationCommand { CorrelationId = "r4", MatchId = Match, TechnicianActorId = technician }, T0);
        var task = coop.StateFor(technician).TaskId;

        // A second start is refused while the first task is active.
        Assert.Equal("task_already_active", Refusal(coordinator, new StartCalibrationCommand { CorrelationId = "r5", MatchId = Match, TechnicianActorId = technician }, T0 + 500));
        Assert.Equal("coordinator_required", Refusal(technician, new InspectDiagnosticCommand { CorrelationId = "r6", MatchId = Match, TaskId = task }, T0 + 500));
        // The technician may not inspect, and a submit before any inspection is refused.
        Assert.Equal("diagnostic_required", Refusal(technician, new SubmitCalibrationCommand { CorrelationId = "r7", MatchId = Match, TaskId = task, AuthorizationCode = "x" }, T0 + 1000));
        var inspect = coop.Execute(coordinator, new InspectDiagnosticCommand { CorrelationId = "r8", MatchId = Match, TaskId = task }, T0 + 1000);
        var code = Last<DiagnosticResultEvent>(inspect, coordinator).AuthorizationCode;
        var submit = new SubmitCalibrationCommand { CorrelationId = "r9", MatchId = Match, TaskId = task, AuthorizationCode = code };
        // After inspection, the correct code is still refused until a message carrying it has been
        // delivered.
        Assert.Equal("authorization_not_delivered", Refusal(technician, submit, T0 + 1500));
        // Sending the code on the station-wide channel is rejected outright, and no one receives
        // it.
        var broadcast = coop.Execute(coordinator, new SendMessageCommand { CorrelationId = "r10", MatchId = Match, ChannelId = "station", Text = code, TtlMs = 60_000 }, T0 + 1500);
        Assert.Equal("authorization_requires_private_partner", Last<MessageDeliveryResultEvent>(broadcast, coordinator).ReasonCode);
        Assert.Equal(MessageDeliveryStage.Rejected, Last<MessageDeliveryResultEvent>(broadcast, coordinator).Stage);
        Assert.DoesNotContain(broadcast, d => d.Payload is MessageReceivedEvent);

        coop.Execute(coordinator, new SendMessageCommand { CorrelationId = "r11", MatchId = Match, RecipientActorId = technician, ChannelId = "direct", Text = code, TtlMs = 60_000 }, T0 + 2000);
        // A direct message sent at +2 s and never acknowledged is reported to the sender as
        // client_ack_timeout on the tick at +12 s.
        Assert.Equal("client_ack_timeout", Last<MessageDeliveryResultEvent>(coop.Tick(T0 + 12_000), coordinator).ReasonCode);
        // An unacknowledged message doesn't count as delivery. The copy constructor reuses the
        // submit with a new correlation id.
        Assert.Equal("authorization_not_delivered", Refusal(technician, new SubmitCalibrationCommand(submit) { CorrelationId = "r12" }, T0 + 12_000));
        // 300 s after the start, the authorization has expired.
        Assert.Equal("authorization_expired", Refusal(coordinator, new InspectDiagnosticCommand { CorrelationId = "r13", MatchId = Match, TaskId = task }, T0 + 300_000));
    }

    [Fact]
    public void AnEmptyMessageIsRejectedThreeWrongCodesFailTheCalibrationAndTheTechnicianMayCancel()
    {
        var coop = Calibration(out var coordinator, out var technician);
        // A text of a single space is rejected as invalid_text and delivered to no one.
        var empty = coop.Execute(coordinator, new SendMessageCommand { CorrelationId = "w0", MatchId = Match, ChannelId = "station", Text = " ", TtlMs = 60_000 }, T0);
        Assert.Equal((MessageDeliveryStage.Rejected, "invalid_text"), (Last<MessageDeliveryResultEvent>(empty, coordinator).Stage, Last<MessageDeliveryResultEvent>(empty, coordinator).ReasonCode));
        Assert.DoesNotContain(empty, d => d.Payload is MessageReceivedEvent);

        coop.Execute(coordinator, new StartCalibrationCommand { CorrelationId = "w1", MatchId = Match, TechnicianActorId = technician }, T0);
        var task = coop.StateFor(technician).TaskId;
        var code = Last<DiagnosticResultEvent>(coop.Execute(coordinator, new InspectDiagnosticCommand { CorrelationId = "w2", MatchId = Match, TaskId = task }, T0), coordinator).AuthorizationCode;
        var sent = coop.Execute(coordinator, new SendMessageCommand { CorrelationId = "w3", MatchId = Match, RecipientActorId = technician, ChannelId = "direct", Text = code, TtlMs = 60_000 }, T0);
        // Acknowledged at T0, so the code counts as delivered before the first submit.
        coop.Acknowledge(technician, Last<MessageReceivedEvent>(sent, technician).MessageId, Match, T0);
        CalibrationResultEvent Submit(string id, string value, long at) => Last<CalibrationResultEvent>(coop.Execute(technician, new SubmitCalibrationCommand { CorrelationId = id, MatchId = Match, TaskId = task, AuthorizationCode = value }, at), technician);
        // The first wrong code leaves 2 attempts, so a task starts with three.
        Assert.Equal("invalid_authorization", Submit("w4", code + "0", T0 + 1000).ReasonCode);
        Assert.Equal(2u, coop.StateFor(technician).AttemptsRemaining);
        // The correct code one second after a failure is refused on cooldown. It doesn't use an
        // attempt: the wrong codes at +3 s and +5 s are the ones that exhaust the three.
        Assert.Equal("attempt_cooldown", Submit("w5", code, T0 + 2000).ReasonCode);
        // Changes only the first character, so the code keeps its length but is certain to be
        // wrong.
        Assert.Equal("invalid_authorization", Submit("w6", (code[0] == '0' ? "1" : "0") + code.Substring(1), T0 + 3000).ReasonCode);
        var last = Submit("w7", "", T0 + 5000);
        Assert.Equal((CalibrationStatus.Failed, "attempts_exhausted"), (last.Status, coop.StateFor(coordinator).ReasonCode));

        // After a failure a new calibration may start, and the technician can cancel it.
        coop.Execute(coordinator, new StartCalibrationCommand { CorrelationId = "w8", MatchId = Match, TechnicianActorId = technician }, T0 + 6000);
        var next = coop.StateFor(technician).TaskId;
        var cancel = coop.Execute(technician, new CancelCalibrationCommand { CorrelationId = "w9", MatchId = Match, TaskId = next }, T0 + 6500);
        Assert.True(Last<CalibrationResultEvent>(cancel, technician).Accepted);
        Assert.Equal((CalibrationStatus.Cancelled, "participant_cancelled"), (coop.StateFor(coordinator).Status, coop.StateFor(coordinator).ReasonCode));
    }

    // The engineer stands at the cooling panel in engineering, the sheriff at the security terminal in the main hall.
    static IncidentAuthority Incident(out string engineer, out string sheriff)
    {
        // The incident uses circuit alpha and a natural delay of 1000 ms. The cooling failure
        // shows up on the tick at T0 + 1000.
        var incident = new IncidentAuthority(Match, new IncidentAuthority.ScenarioConfiguration { NaturalDelayMs = 1000, ActiveCircuit = "alpha" });
        engineer = Id(); sheriff = Id();
        // The engineer is placed at engineering and the sheriff in the main hall.
        incident.Refresh(new[]
        {
            new IncidentAuthority.Participant { Id = engineer, Name = "Engineer", Room = "engineering", X = -0.25, Y = -6.54 },
            new IncidentAuthority.Participant { Id = sheriff, Name = "Sheriff", Room = "main-hall", X = -1, Y = -0.65 }
        }, T0);
        return incident;
    }

    [Fact]
    public void TheCoolingIncidentGoesFromFailureThroughRepairAndReportToResolved()
    {
        var incident = Incident(out var engineer, out var sheriff);
        // Roles must be chosen before the incident starts; afterwards selection is locked.
        incident.Execute(engineer, new SelectRoleCommand { CorrelationId = "i1", MatchId = Match, Role = CrewRole.Engineer }, T0);
        incident.Execute(sheriff, new SelectRoleCommand { CorrelationId = "i2", MatchId = Match, Role = CrewRole.Sheriff }, T0);
        var started = incident.Tick(T0 + 1000);
        Assert.Equal(CoolingStatus.Failure, Last<IncidentStartedEvent>(started, sheriff).State.CoolingStatus);
        var id = incident.IncidentId;

        long at = T0 + 2000;
        var inspect = incident.Execute(engineer, new InspectCoolingCommand { CorrelationId = "i3", MatchId = Match, IncidentId = id }, at);
        var diagnostic = Last<DiagnosticEvidenceEvent>(inspect, engineer).Evidence;
        Assert.Equal("alpha", diagnostic.CircuitRef);
        // Only the engineer receives the diagnostic; the sheriff's own view has none.
        Assert.Null(incident.OwnView(sheriff).Diagnostic);
        // The repair must cite the diagnostic's evidence id.
        var fix = new RepairCoolingCommand { CorrelationId = "i4", MatchId = Match, IncidentId = id, DiagnosticEvidenceId = diagnostic.Provenance.EvidenceId };
        var repair = incident.Execute(engineer, fix, at);
        Assert.Equal("repair_started", Last<RepairResultEvent>(repair, engineer).ReasonCode);
        Assert.Equal(CoolingStatus.Repairing, incident.State().CoolingStatus);
        // The tick 2 s after the repair started completes it.
        Assert.True(Last<RepairResultEvent>(incident.Tick(at + 2000), engineer).Completed);
        Assert.Equal(CoolingStatus.Restored, incident.State().CoolingStatus);

        at += 3000;
        var records = incident.Execute(sheriff, new InspectSecurityRecordsCommand { CorrelationId = "i5", MatchId = Match, IncidentId = id }, at);
        var security = Last<SecurityEvidenceEvent>(records, sheriff).Evidence;
        // The text cites the diagnostic evidence id. ValidateEvidenceMessage returns an empty
        // string for an allowed message, and OnDeliveredEvidence records the delivery, with no
        // message sent through the authority.
        var text = "Diagnostic " + diagnostic.Provenance.EvidenceId;
        Assert.Equal("", incident.ValidateEvidenceMessage(engineer, sheriff, "direct", id, text, true));
        incident.OnDeliveredEvidence(engineer, sheriff, id, text, at);

        // Picks the controller-check record for the diagnosed circuit.
        var record = security.Records.First(r => r.CircuitRef == diagnostic.CircuitRef && r.Action == AuditAction.ControllerCheck);
        var report = new SubmitInvestigationReportCommand { CorrelationId = "i6", MatchId = Match, IncidentId = id, ProposedOrigin = ProposedOrigin.MechanicalFailure };
        // The report cites three ids: the diagnostic, the security evidence and one record from
        // it.
        report.SupportingEvidenceIds.Add(new[] { diagnostic.Provenance.EvidenceId, security.Provenance.EvidenceId, record.RecordId });
        var result = Last<InvestigationResultEvent>(incident.Execute(sheriff, report, at), sheriff);
        Assert.Equal("report_validated", result.ReasonCode);
        Assert.Equal(IncidentStatus.Resolved, result.IncidentStatus);
        Assert.Equal("incident_resolved", incident.State().ReasonCode);
    }

    [Fact]
    public void TheIncidentRefusesOtherRolesOutOfRangeAndOutOfOrder()
    {
        var incident = Incident(out var engineer, out var sheriff);
        string Refusal(string actor, IMessage command, long at) => Reason(incident.Execute(actor, command, at).Last(d => d.Recipient == actor).Payload);
        string Select(string actor, CrewRole role, long at) => Refusal(actor, new SelectRoleCommand { CorrelationId = Id(), MatchId = Match, Role = role }, at);
        // Before the incident starts there is no incident id, so inspection finds nothing.
        Assert.Equal("incident_not_found", Refusal(engineer, new InspectCoolingCommand { CorrelationId = "x1", MatchId = Match }, T0));
        Select(engineer, CrewRole.Engineer, T0);
        Assert.Equal("role_unavailable", Select(sheriff, CrewRole.Engineer, T0));
        Select(sheriff, CrewRole.Sheriff, T0);
        // The sheriff has no maintenance permission.
        Assert.Equal("maintenance_permission_required", Refusal(sheriff, new MaintenanceOverrideCommand { CorrelationId = "x2", MatchId = Match, CircuitRef = "alpha" }, T0));
        incident.Tick(T0 + 1000);
        var id = incident.IncidentId;
        Assert.True(incident.Active);

        long at = T0 + 2000;
        Assert.Equal("role_selection_locked", Select(engineer, CrewRole.Crew, at));
        Assert.Equal("match_mismatch", Refusal(engineer, new InspectCoolingCommand { CorrelationId = "x3", MatchId = Id(), IncidentId = id }, at));
        Assert.Equal("engineer_required", Refusal(sheriff, new InspectCoolingCommand { CorrelationId = "x4", MatchId = Match, IncidentId = id }, at));
        // A repair citing an unknown evidence id is refused.
        Assert.Equal("diagnostic_evidence_required", Refusal(engineer, new RepairCoolingCommand { CorrelationId = "x5", MatchId = Match, IncidentId = id, DiagnosticEvidenceId = Id() }, at));
        var inspect = incident.Execute(engineer, new InspectCoolingCommand { CorrelationId = "x6", MatchId = Match, IncidentId = id }, at);
        var diagnostic = Last<DiagnosticEvidenceEvent>(inspect, engineer).Evidence;
        var text = "see " + diagnostic.Provenance.EvidenceId;
        // Evidence may only go engineer to sheriff, as a sensitive direct message.
        Assert.Equal("evidence_requires_sensitive_direct", incident.ValidateEvidenceMessage(engineer, sheriff, "direct", id, text, false));
        Assert.Equal("evidence_recipient_not_permitted", incident.ValidateEvidenceMessage(sheriff, engineer, "direct", id, text, true));

        var records = incident.Execute(sheriff, new InspectSecurityRecordsCommand { CorrelationId = "x7", MatchId = Match, IncidentId = id }, at);
        var security = Last<SecurityEvidenceEvent>(records, sheriff).Evidence;
        var report = new SubmitInvestigationReportCommand { CorrelationId = "x8", MatchId = Match, IncidentId = id, ProposedOrigin = ProposedOrigin.MechanicalFailure };
        report.SupportingEvidenceIds.Add(new[] { diagnostic.Provenance.EvidenceId, security.Provenance.EvidenceId, security.Records[0].RecordId });
        // The report is refused until OnDeliveredEvidence has recorded the diagnostic's delivery,
        // even with all three ids cited.
        Assert.Equal("diagnostic_reference_not_delivered", Refusal(sheriff, report, at));

        // Moving the engineer into the main hall puts the cooling panel out of range.
        incident.Refresh(new[]
        {
            new IncidentAuthority.Participant { Id = engineer, Name = "Engineer", Room = "main-hall", X = -1, Y = -0.65 },
            new IncidentAuthority.Participant { Id = sheriff, Name = "Sheriff", Room = "main-hall", X = -1, Y = -0.65 }
        }, at + 1000);
        Assert.Equal("cooling_out_of_range", Refusal(engineer, new InspectCoolingCommand { CorrelationId = "x9", MatchId = Match, IncidentId = id }, at + 1000));
        // 300 s after the start the incident expires, and the engineer's view drops the
        // diagnostic.
        incident.Tick(T0 + 1000 + 300_000);
        Assert.Equal(IncidentStatus.Expired, incident.State().IncidentStatus);
        Assert.Null(incident.OwnView(engineer).Diagnostic);
    }

    [Fact]
    public void ACrewOverrideOfTheFailingCircuitIsReportedAsManualInterferenceAndOnlyItsHoldersCancel()
    {
        var incident = Incident(out var engineer, out var sheriff);
        // A third participant with no selected role, standing at engineering.
        var crew = Id();
        incident.Refresh(new[]
        {
            new IncidentAuthority.Participant { Id = engineer, Name = "Engineer", Room = "engineering", X = -0.25, Y = -6.54 },
            new IncidentAuthority.Participant { Id = sheriff, Name = "Sheriff", Room = "main-hall", X = -1, Y = -0.65 },
            new IncidentAuthority.Participant { Id = crew, Name = "Crew", Room = "engineering", X = -0.25, Y = -6.54 }
        }, T0);
        string Refusal(string actor, IMessage command, long at) => Reason(incident.Execute(actor, command, at).Last(d => d.Recipient == actor).Payload);
        incident.Execute(engineer, new SelectRoleCommand { CorrelationId = "m1", MatchId = Match, Role = CrewRole.Engineer }, T0);
        incident.Execute(sheriff, new SelectRoleCommand { CorrelationId = "m2", MatchId = Match, Role = CrewRole.Sheriff }, T0);
        // The crew member's override, made before the incident starts, is accepted, unlike the
        // sheriff's earlier.
        Assert.Equal("accepted", Refusal(crew, new MaintenanceOverrideCommand { CorrelationId = "m3", MatchId = Match, CircuitRef = "alpha" }, T0 + 500));
        incident.Tick(T0 + 1000);
        var id = incident.IncidentId;

        long at = T0 + 2000;
        var diagnostic = Last<DiagnosticEvidenceEvent>(incident.Execute(engineer, new InspectCoolingCommand { CorrelationId = "m4", MatchId = Match, IncidentId = id }, at), engineer).Evidence;
        var security = Last<SecurityEvidenceEvent>(incident.Execute(sheriff, new InspectSecurityRecordsCommand { CorrelationId = "m5", MatchId = Match, IncidentId = id }, at), sheriff).Evidence;
        incident.OnDeliveredEvidence(engineer, sheriff, id, "Diagnostic " + diagnostic.Provenance.EvidenceId, at);
        // Exactly one flow-adjustment record, naming the crew member and circuit alpha.
        var adjustment = security.Records.Single(r => r.Action == AuditAction.FlowAdjustment);
        Assert.Equal((crew, "alpha"), (adjustment.ActorId, adjustment.CircuitRef));
        // Every report cites the same three ids, so only the proposed origin and the timing differ
        // between them.
        SubmitInvestigationReportCommand Report(string correlation, ProposedOrigin origin)
        {
            var report = new SubmitInvestigationReportCommand { CorrelationId = correlation, MatchId = Match, IncidentId = id, ProposedOrigin = origin };
            report.SupportingEvidenceIds.Add(new[] { diagnostic.Provenance.EvidenceId, security.Provenance.EvidenceId, adjustment.RecordId });
            return report;
        }
        // Mechanical failure doesn't fit the recorded adjustment. A second report 1 s later is
        // refused on cooldown; at 2 s, manual interference is validated.
        Assert.Equal("report_not_supported", Refusal(sheriff, Report("m6", ProposedOrigin.MechanicalFailure), at));
        Assert.Equal("report_cooldown", Refusal(sheriff, Report("m7", ProposedOrigin.ManualInterference), at + 1000));
        Assert.Equal("report_validated", Refusal(sheriff, Report("m8", ProposedOrigin.ManualInterference), at + 2000));
        Assert.True(incident.State().ReportValidated);

        var cancel = new CancelInvestigationCommand { CorrelationId = "m9", MatchId = Match, IncidentId = id };
        // Only incident participants may cancel; the engineer can.
        Assert.Equal("incident_participant_required", Refusal(crew, cancel, at + 2000));
        Assert.Equal("accepted", Refusal(engineer, new CancelInvestigationCommand(cancel) { CorrelationId = "m10" }, at + 2000));
        Assert.Equal((IncidentStatus.Cancelled, "participant_cancelled"), (incident.State().IncidentStatus, incident.State().ReasonCode));
    }

    // The observer's camera rests on the main hall (0, -0.94); a wall stands west of x = -1.5.
    static readonly Func<float, float, float, float, bool> Sight = (x, y, tx, ty) => tx > -1.5f;
    /// <summary>
    /// The scope starts at view epoch 1, and each call gives a new session and observer.
    /// </summary>
    static BroadcastScope Scope() => new BroadcastScope { MatchId = Match, BroadcastSessionId = Id(), ObserverId = Id(), ConnectionGeneration = 1, ViewEpoch = 1 };
    /// <summary>
    /// Each watched actor gets a fresh id and stands in the main hall.
    /// </summary>
    static BroadcastViewProjector.Actor Watched(string name, float x, float y, bool alive = true) => new BroadcastViewProjector.Actor { Id = Id(), Name = name, Room = "main-hall", X = x, Y = y, Alive = alive };
    /// <summary>
    /// An exploration-phase observation with a 3.5 visibility radius.
    /// </summary>
    static SocialMatchStateObservation Exploring() => new SocialMatchStateObservation { MatchId = Match, Phase = SocialPhase.Exploration, PhaseRevision = 3, VisibilityRadius = 3.5f, TaskThreshold = 8 };

    [Fact]
    public void ABroadcastViewShowsTheObserverOnlyWhatItsCameraMaySee()
    {
        var scope = Scope();
        var projector = new BroadcastViewProjector(scope, Sight, T0);
        // From the camera: Seen is about 0.5 away, Far 5.94 (beyond 3.5), Walled is at x -2 behind
        // the wall, and Dead is about 1.15 away but not alive.
        var seen = Watched("Seen", 0.5f, -1f);
        var far = Watched("Far", 0, 5);
        var walled = Watched("Walled", -2, -0.94f);
        var dead = Watched("Dead", 1, -1.5f, false);
        // The first body lies where Dead fell; the second is at (0, 6), 6.94 from the camera.
        var bodies = new[]
        {
            new BroadcastViewProjector.Body { Id = Id(), Victim = dead.Id, Name = "Dead", X = 1, Y = -1.5f },
            new BroadcastViewProjector.Body { Id = Id(), Victim = Id(), Name = "Gone", X = 0, Y = 6 }
        };
        var summary = new SocialMatchSummary { MatchId = Match, WinningSide = SocialAlignment.Impostor, WinReason = "parity" };
        var meeting = new SocialMeetingObservation { MatchId = Match, MeetingId = Id() };
        meeting.Participants.Add(new SocialMeetingParticipant { ActorId = seen.Id, DisplayName = "Seen", Life = SocialLife.Alive });
        // A meeting and a summary are supplied during exploration, to check they are withheld.
        var built = projector.Build(Exploring(), null, meeting, new[] { seen, far, walled, dead }, bodies, summary, T0);

        // The view is round-tripped through bytes before it is checked.
        var view = BroadcastView.Parser.ParseFrom(built.ToByteArray());
        Assert.True(BroadcastPresentationRules.ValidView(view, scope));
        // Only Seen appears as an actor; Dead is left out as an actor but its body is shown.
        Assert.Equal(new[] { seen.Id }, view.Actors.Select(a => a.ActorId));
        Assert.Equal(new[] { bodies[0].Id }, view.Bodies.Select(b => b.BodyId));
        Assert.Equal(4, view.CameraTargets.Count);
        // Meeting participants, the winning side and the final players are all empty even though
        // they were supplied.
        Assert.Empty(view.Meeting.Participants);
        Assert.Equal(SocialAlignment.Unspecified, view.WinningSide);
        Assert.Empty(view.FinalPlayers);
        Assert.DoesNotContain(view.Facts, f => new[] { far.Id, walled.Id }.Any(hidden => f.ActorId == hidden || f.SubjectIds.Contains(hidden)));

        // Presenting only the actor-seen fact: ForCognition keeps just that fact and no camera
        // targets.
        var shown = view.Facts.First(f => f.Predicate == "actor-seen");
        var ack = new BroadcastPresentationAck { Scope = view.Scope, RenderedSequence = view.Sequence, FrameCounter = 1, Width = 1280, Height = 720 };
        ack.PresentedEvidence.Add(new BroadcastEvidenceRef { EvidenceId = shown.EvidenceId, Version = shown.Version });
        var cognition = BroadcastPresentationRules.ForCognition(view, ack, new Dictionary<string, ulong>());
        Assert.Equal(new[] { shown.EvidenceId }, cognition.Facts.Select(f => f.EvidenceId));
        Assert.Empty(cognition.CameraTargets);
        // Confirming the presentation marks Seen as recently seen; Walled, never shown, is not.
        Assert.True(projector.ConfirmPresented(BroadcastPresentationAck.Parser.ParseFrom(ack.ToByteArray()), T0 + 100));
        Assert.True(projector.SeenActorRecently(seen.Id, T0 + 100));
        Assert.False(projector.SeenActorRecently(walled.Id, T0 + 100));
    }

    [Fact]
    public void BroadcastRulesRefuseForeignScopesUnpresentedFactsAndEarlyOrUnknownViewChanges()
    {
        var scope = Scope();
        // A scope with view epoch 0 is rejected when the projector is built.
        Assert.Throws<ArgumentException>(() => new BroadcastViewProjector(new BroadcastScope(scope) { ViewEpoch = 0 }, Sight, T0));
        var projector = new BroadcastViewProjector(scope, Sight, T0);
        var noBodies = new BroadcastViewProjector.Body[0];
        var elsewhere = new SocialMatchStateObservation { MatchId = Id() };
        // Building from an observation of another match throws.
        Assert.Throws<ArgumentException>(() => projector.Build(elsewhere, null, null, new BroadcastViewProjector.Actor[0], noBodies, null, T0));
        var view = projector.Build(Exploring(), null, null, new[] { Watched("Seen", 0.5f, -1f) }, noBodies, null, T0);

        // A view checked against another observer's scope fails, and so does a view whose winning
        // side was altered.
        Assert.False(BroadcastPresentationRules.ValidView(view, new BroadcastScope(scope) { ObserverId = Id() }));
        Assert.False(BroadcastPresentationRules.ValidView(new BroadcastView(view) { WinningSide = SocialAlignment.Crew }, scope));
        var ack = new BroadcastPresentationAck { Scope = view.Scope, RenderedSequence = view.Sequence, FrameCounter = 1, Width = 1280, Height = 720 };
        // An ack that presents no evidence can't be acknowledged when the third argument is true.
        Assert.False(BroadcastPresentationRules.CanAcknowledge(view, ack, true));
        // An ack one sequence ahead is refused, and so is one citing an evidence id the view
        // doesn't hold.
        Assert.False(projector.ConfirmPresented(new BroadcastPresentationAck(ack) { RenderedSequence = view.Sequence + 1 }, T0));
        ack.PresentedEvidence.Add(new BroadcastEvidenceRef { EvidenceId = Id(), Version = 1 });
        Assert.False(BroadcastPresentationRules.CanAcknowledge(view, ack, false));
        Assert.False(projector.ConfirmPresented(ack, T0));

        // Reads projector.Scope on each call, so after the accepted change later calls carry epoch
        // 2. Each selection expires 1 s after `at`.
        BroadcastViewSelectionResultEvent Select(string anchor, long at, string focus = "") => projector.Select(new BroadcastSelectViewCommand
            { Scope = projector.Scope, CorrelationId = Id(), AnchorId = anchor, FocusActorId = focus, ExpiresAtUnixMs = at + 1000 }, at);
        // "security" is refused at +1 s but accepted at +9 s. "reactor" is refused, and so is a
        // focus on a visible actor. The accepted selection raises the epoch to 2, and another
        // change 1 s later is refused.
        Assert.False(Select("security", T0 + 1000).Accepted);
        Assert.False(Select("reactor", T0 + 9000).Accepted);
        Assert.False(Select("security", T0 + 9000, view.Actors[0].ActorId).Accepted);
        var selected = Select("security", T0 + 9000);
        Assert.True(selected.Accepted);
        Assert.Equal(2ul, selected.Scope.ViewEpoch);
        Assert.False(Select("storage", T0 + 10_000).Accepted);
    }

    [Fact]
    public void AStationSignalFromTheMainHallConsoleGoesToTheWholeStation()
    {
        // Console, owner and hall are all true, the squared distance is 2.25, the fifth argument
        // is 10, and both ready times (8 and 9.5) are at or below it. The kind is UrgentRecall, so
        // nothing is refused.
        Assert.Equal(StationSignalRules.Rejection.None, StationSignalRules.Validate(true, true, true, 1.5 * 1.5, 10, 8, 9.5, (byte)StationSignalKind.UrgentRecall));
        var signal = StationSignalRules.Create(StationSignalKind.UrgentRecall, "actor-1", T0, 3);
        Assert.Equal(StationSignalAudience.StationWide, signal.Audience);
        Assert.Equal(StationSignalRules.MainHall, signal.TargetRoomId);
        Assert.Equal("All available personnel must return to Main Hall immediately.", signal.Message);
        Assert.Equal(("actor-1", 3ul), (signal.SourceActorId, signal.ServerRevision));
        // A different kind and revision give a different signal id.
        Assert.NotEqual(signal.SignalId, StationSignalRules.Create(StationSignalKind.RoutineNotice, "actor-1", T0, 4).SignalId);
    }

    [Fact]
    public void StationSignalsAreRefusedAwayFromTheConsoleOrTooSoon()
    {
        // The defaults pass every check, so each case below changes one argument. The fifth
        // argument stays at 10.
        StationSignalRules.Rejection Check(bool console = true, bool owner = true, bool hall = true, double distance = 1, double ownerReady = 0, double stationReady = 0, byte kind = 1)
            => StationSignalRules.Validate(console, owner, hall, distance, 10, ownerReady, stationReady, kind);
        Assert.Equal(StationSignalRules.Rejection.Unavailable, Check(console: false));
        Assert.Equal(StationSignalRules.Rejection.NotAuthorized, Check(owner: false));
        Assert.Equal(StationSignalRules.Rejection.NotAuthorized, Check(hall: false));
        Assert.Equal(StationSignalRules.Rejection.InvalidAction, Check(kind: 3));
        // A squared distance of 1.61² is too far (1.5² passes), and infinity is too far as well.
        Assert.Equal(StationSignalRules.Rejection.TooFar, Check(distance: 1.61 * 1.61));
        Assert.Equal(StationSignalRules.Rejection.TooFar, Check(distance: double.PositiveInfinity));
        // A ready time after 10 counts as cooldown, whether the owner's or the station's.
        Assert.Equal(StationSignalRules.Rejection.Cooldown, Check(ownerReady: 12));
        Assert.Equal(StationSignalRules.Rejection.Cooldown, Check(stationReady: 10.5));
        // Revision 0 throws ArgumentException, and an Unspecified kind throws
        // ArgumentOutOfRangeException.
        Assert.Throws<ArgumentException>(() => StationSignalRules.Create(StationSignalKind.RoutineNotice, "actor-1", T0, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => StationSignalRules.Create(StationSignalKind.Unspecified, "actor-1", T0, 1));
    }
}
