using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Actor.Sdk;
#if UNITY_IOS && !UNITY_EDITOR
using System.Runtime.CompilerServices;
#endif

namespace Actor.Presentation
{
    public sealed partial class FordVillage
    {
        // While the council's modal screen is up, the rest of the woods hold still.
        private bool CouncilActive { get { return councilPhase != CouncilPhase.None; } }
        private float CouncilElapsed { get { return councilTime; } }
        private float CouncilRemaining { get { return Mathf.Max(0f, CouncilPhaseLength - councilTime); } }
        private float CouncilPhaseLength { get { switch (councilPhase) { case CouncilPhase.Ringing: return 3f;
            case CouncilPhase.Discussion: return TalkSeconds; case CouncilPhase.Voting: return VoteSeconds;
            case CouncilPhase.Verdict: return 6f; case CouncilPhase.PatrolRinging: return 3f;
            case CouncilPhase.PatrolBriefing: return 8f; default: return 0f; } } }
        private int CouncilDay { get { return 1 + councilDawns; } }
        private bool CouncilBellOpen { get { return WatchRunning && !CouncilActive && councilLastDay != watchDay && Time.timeSinceLevelLoad >= councilReadyAt && timeOfDay >= BellOpens && timeOfDay < BellCloses; } }
        private float CouncilBellProgress { get { return CouncilBellOpen ? 1f : WatchRunning && councilLastDay != watchDay && timeOfDay >= 0.25f && timeOfDay < BellCloses ? Mathf.InverseLerp(0.3f, BellOpens, timeOfDay) : 0f; } }
        private Vector2 CouncilBellDoor { get { foreach (Worksite site in worksites) if (site.trade == 4) return site.door; return new Vector2(float.NegativeInfinity, float.NegativeInfinity); } }
        private bool CouncilBellNear { get { return (CouncilBellDoor - feet).sqrMagnitude <= 1024f; } }
        private bool CouncilCanRing { get { return CouncilBellOpen && CouncilBellNear && ResidentCanAct(localResident) && !ChangingShape && !wolfForm && !CraftOpen; } }
        private string CouncilBellHint { get { return WatchRunning ? councilLastDay == watchDay ? "Следующий звон — завтра" : timeOfDay < 0.25f || timeOfDay >= BellCloses ? "Колокол умолкает до вечера" : CouncilBellOpen ? ResidentCanAct(localResident) ? CouncilBellNear ? "C · созвать сход" : "Сход открыт · к звоннице" : "Нужен здоровый звонарь" : "Звон откроется к вечеру" : WatchFinished ? "Дозор окончен" : "F3 · начать дозор"; } }
        private CouncilSeat CouncilLocalSeat { get { return SeatFor(localResident); } }

        private CouncilSeat SeatFor(Resident person)
        {
            foreach (CouncilSeat seat in CouncilSeats) if (seat.person == person) return seat;
            return null;
        }

        private void ResetCouncil()
        {
            ResetPatrolNight();
            councilPhase = CouncilPhase.None; councilLastDay = councilDawns = 0;
            councilTime = councilReadyAt = 0f; councilExiles.Clear(); councilWitnesses.Clear(); CouncilSeats.Clear(); CouncilCondemned = null;
            councilCaller = null; spectatorIndex = 0;
        }

        private int CouncilTrade(Resident person)
        {
            if (net != null && NetIsHuman(person)) return NetActorTrade(person);
            if (person == localResident) return profession;
            if (person == secondTraveller) return otherPose.job;
            Drawing role = person == watchHunter ? hunterCivilian : person.role;
            return Mathf.Clamp(Array.IndexOf(Professions, role.name), 0, TradeNames.Length - 1);
        }

        private bool TryRingCouncil()
        {
            if (!CouncilCanRing) return false;
            if (NetGuest) { NetSendCommand(NetRing, null); return true; }
            CouncilSeats.Clear();
            int[] traded = new int[TradeNames.Length];
            foreach (Resident person in residents)
            {
                int trade = CouncilTrade(person);
                int lines = traded[trade]++;
                if (ResidentFallen(person)) continue;
                string[] names = CouncilNames[trade];
                string name = lines < names.Length ? names[lines] : TradeNames[trade] + " " + (lines + 1);
                int seat = net != null ? NetPeerOf(person) : 0;
                if (seat > 0 && !string.IsNullOrWhiteSpace(net.GetName(seat)))
                {
                    name = net.GetName(seat);
                    bool repeated = Array.Exists(CouncilNames, list => Array.Exists(list, n => n.Equals(name, StringComparison.OrdinalIgnoreCase)));
                    foreach (KeyValuePair<int, Resident> other in netSeats)
                        if (other.Key != seat && net.GetName(other.Key).Equals(name, StringComparison.OrdinalIgnoreCase)) repeated = true;
                    if (repeated) name = name + " · " + seat;
                }
                CouncilSeats.Add(new CouncilSeat { person = person, trade = trade, name = name, likeness = lines % 3,
                                                   number = CouncilSeats.Count + 1,
                                                   isTraveller = net != null ? seat > 0 : person == localResident || person == secondTraveller });
            }
            if (CouncilSeats.Count < 2) { CouncilSeats.Clear(); return false; }
            councilCaller = localResident; councilLastDay = watchDay;
            councilBeganAt = Time.timeSinceLevelLoad; councilReadyAt = councilBeganAt + BellCooldown;
            CouncilCondemned = null; councilTied = false;
            councilPhase = CouncilPhase.Ringing; councilTime = 0f;
            action = library[Professions[profession]].Find("Work"); actionStart = Time.timeSinceLevelLoad;
            return true;
        }

        private void StepCouncil(float dt)
        {
            if (!CouncilActive || dt < 0f) return;
            councilTime += dt;
            switch (councilPhase)
            {
                case CouncilPhase.PatrolRinging:
                    if (councilTime >= 3f) BeginPatrolBriefing();
                    return;
                case CouncilPhase.PatrolBriefing:
                    if (councilTime >= 8f) ReleasePatrolNight();
                    return;
                case CouncilPhase.Ringing:
                    if (councilTime < 3f) return;
                    action = null; timeOfDay = HuntStarts;
                    councilBallot = councilSpeaker = 0;
                    councilPhase = CouncilPhase.Discussion; councilTime = 0f;
                    List<Resident> clearing = new List<Resident>(CouncilSeats.Count);
                    foreach (CouncilSeat seat in CouncilSeats) clearing.Add(seat.person);
                    BeginCouncilClearing(clearing);
                    return;
                case CouncilPhase.Discussion:
                    while (councilSpeaker < CouncilSeats.Count && councilTime >= 1f + councilSpeaker * 19f / CouncilSeats.Count)
                    { CouncilSeat seat = CouncilSeats[councilSpeaker++]; if (!seat.isTraveller) SpeakAtFire(seat); }
                    if (councilTime >= TalkSeconds) { councilPhase = CouncilPhase.Voting; councilTime = 0f; }
                    return;
                case CouncilPhase.Voting:
                    while (councilBallot < CouncilSeats.Count && councilTime >= 1f + councilBallot * 1.05f)
                    { CouncilSeat seat = CouncilSeats[councilBallot++]; if (!seat.isTraveller && seat.ballot == -2) seat.ballot = ChooseBallot(seat); }
                    if (councilTime >= VoteSeconds || (councilTime >= 2f && AllCouncilVotesCast())) StartVerdict();
                    return;
                case CouncilPhase.Verdict:
                    if (councilTime >= 6f) CloseCouncil();
                    return;
            }
        }

        private bool AllCouncilVotesCast()
        {
            foreach (CouncilSeat seat in CouncilSeats) if (seat.ballot == -2) return false;
            return true;
        }

        private bool CouncilVote(int seatIndex)
        {
            CouncilSeat seat = CouncilLocalSeat;
            if (councilPhase != CouncilPhase.Voting || seat == null || seat.ballot != -2 || seatIndex < -1 ||
                seatIndex >= CouncilSeats.Count || seatIndex == seat.number - 1) return false;
            if (NetGuest) { NetSendCommand(NetVote, w => w.Write((sbyte)seatIndex)); return true; }
            seat.ballot = seatIndex;
            return true;
        }

        private bool CouncilSwitchTraveller()
        {
            if (!CouncilActive || secondTraveller == null || SeatFor(secondTraveller) == null) return false;
            ChangeTraveller(); previousFeet = feet; trackedPose = null; return true;
        }

        private static string CouncilAccusationText(CouncilSeat seat) { return "Под подозрением — " + seat.name; }

        private bool CouncilSpeak(string text)
        {
            CouncilSeat speaker = CouncilLocalSeat;
            if (councilPhase != CouncilPhase.Discussion || speaker == null || string.IsNullOrWhiteSpace(text) || Time.timeSinceLevelLoad < speaker.speechUntil - 3.4f)
                return false;
            if (NetGuest) { NetSendCommand(NetSpeak, w => w.Write(text)); return true; }
            StringBuilder safe = new StringBuilder();
            foreach (char c in text.Trim())
                if (safe.Length < 90 && !char.IsControl(c) && c != '<' && c != '>') safe.Append(c);
            string words = safe.ToString().Trim();
            if (words.Length == 0) return false;
            foreach (CouncilSeat seat in CouncilSeats)
                if (speaker != seat && words.Equals(CouncilAccusationText(seat), StringComparison.OrdinalIgnoreCase))
                    speaker.accusation = seat.number - 1;
            SayToCouncil(speaker, words);
            return true;
        }

        private static void SayToCouncil(CouncilSeat seat, string words) { seat.spoken = words; seat.speechUntil = Time.timeSinceLevelLoad + 5f; }

        private void RememberCouncilWitness(Resident suspect, CouncilSight sight)
        {
            if (!WatchRunning || CouncilActive || suspect == null) return;
            Vector2 eyes = suspect == localResident ? feet : suspect.at;
            float reach = sight == CouncilSight.Attack ? 96f : 76f;
            foreach (Resident witness in residents)
            {
                if (witness == suspect || ResidentFallen(witness) || (witness.at - eyes).sqrMagnitude > reach * reach ||
                    !OpenSegment(witness.at, eyes)) continue;
                Witness existing;
                bool hadSight = councilWitnesses.TryGetValue(witness, out existing);
                bool namedSuspect = hadSight && existing.suspect == suspect &&
                                    (existing.sight == CouncilSight.Change || existing.sight == CouncilSight.Attack);

                if (sight == CouncilSight.Attack && !namedSuspect) { if (!hadSight) councilWitnesses[witness] = new Witness { sight = CouncilSight.UnknownWolf }; }
                else if (sight == CouncilSight.Rune && namedSuspect) { }
                else councilWitnesses[witness] = new Witness { suspect = suspect, sight = sight };
            }
        }

        private void SpeakAtFire(CouncilSeat speaker)
        {
            Witness witness;
            if (councilWitnesses.TryGetValue(speaker.person, out witness))
            {
                if (witness.sight == CouncilSight.UnknownWolf) { SayToCouncil(speaker, "Я видел шерсть в темноте. Лица не разглядел."); return; }
                CouncilSeat implicated = SeatFor(witness.suspect);
                if (implicated != null && implicated != speaker)
                {
                    speaker.accusation = implicated.number - 1;
                    string testimony = witness.sight == CouncilSight.Change ? " — я видел, как проступили клыки!"
                        : witness.sight == CouncilSight.Attack ? " — я узнал этого волка у места нападения."
                        : " — я видел руну в руках у алтаря.";
                    SayToCouncil(speaker, implicated.name + testimony);
                    return;
                }
            }
            if (speaker.person == watchHunter && councilRandom.Next(3) != 0)
            { int suspect = councilRandom.Next(CouncilSeats.Count - 1); if (suspect >= speaker.number - 1) suspect++; speaker.accusation = suspect; SayToCouncil(speaker, "А где был " + CouncilSeats[suspect].name + " перед звоном?"); return; }
            SayToCouncil(speaker, CouncilAlibis[speaker.trade]);
        }

        private int ChooseBallot(CouncilSeat voter)
        {
            if (voter.accusation >= 0) return voter.accusation;
            // No testimony: vote with the current majority.
            int[] piles = new int[CouncilSeats.Count];
            foreach (CouncilSeat seat in CouncilSeats) if (seat.accusation >= 0 && seat.accusation != voter.number - 1) piles[seat.accusation]++;
            int best = -1, bestCount = 0, tied = 0;
            for (int i = 0; i < piles.Length; i++)
            {
                int count = piles[i];
                if (count == 0 || count < bestCount) continue;
                if (count > bestCount) { bestCount = count; tied = 0; }
                if (councilRandom.Next(++tied) == 0) best = i;
            }
            return bestCount >= 2 || (bestCount == 1 && councilRandom.Next(2) == 0) ? best : -1;
        }

        private void StartVerdict()
        {
            CouncilCondemned = CountCouncilBallots(CouncilSeats, councilRandom, out councilTied);
            councilPhase = CouncilPhase.Verdict; councilTime = 0f;
            if (CouncilCondemned != null)
            {
                Resident stander = null; float nearest = float.PositiveInfinity;
                Vector2 lever = CouncilLeverApproach;
                foreach (CouncilSeat seat in CouncilSeats)
                    if (seat != CouncilCondemned)
                    {
                        float distance = (CouncilSeatPosition(seat.person) - lever).sqrMagnitude;
                        if (IsWoundedResident(seat.person)) distance += 1e7f;
                        if (distance < nearest) { nearest = distance; stander = seat.person; }
                    }
                StageCouncilExile(CouncilCondemned.person, stander, CouncilDay);
            }
        }

        private static CouncilSeat CountCouncilBallots(List<CouncilSeat> seats, System.Random lots, out bool tie)
        {
            int abstain = 0;
            foreach (CouncilSeat seat in seats) seat.votes = 0;
            foreach (CouncilSeat seat in seats)
            {
                // A vote that never came is an abstention: it supports nobody.
                if (seat.ballot == -2) seat.ballot = -1;
                if (seat.ballot == -1) abstain++;
                else seats[seat.ballot].votes++;
            }
            var led = new List<CouncilSeat>();
            int lead = 0;
            foreach (CouncilSeat seat in seats)
                if (seat.votes > abstain && seat.votes >= lead)
                    { if (seat.votes > lead) { led.Clear(); lead = seat.votes; } led.Add(seat); }
            tie = led.Count > 1;
            return led.Count != 0 ? led[lots.Next(led.Count)] : null;
        }

        private void ResumeVillageTimers()
        {
            float held = Mathf.Max(0f, Time.timeSinceLevelLoad - councilBeganAt);
            // Every timer shares the clock that was stashed.
            foreach (PocketOwner owner in pocketOwners.Values)
            {
                Ahead(ref owner.nextErrand); Ahead(ref owner.markEnd); Ahead(ref owner.snareEnd);
                Ahead(ref owner.fedEnd); Ahead(ref owner.shotReady); Ahead(ref owner.lungeReady);
                if (owner.wounded) owner.hurtAt += held;
            }
            foreach (WatchSnare snare in watchSnares) { snare.laid += held; if (snare.sprung >= 0f) snare.sprung += held; }
            foreach (MarkPrint print in hearthPrints) print.born += held;
            foreach (DustCircle dust in dustCircles) dust.sown += held;
            foreach (WatchBolt arrow in watchBolts) arrow.fired += held;
            foreach (Worksite site in worksites) Ahead(ref site.ready);
            Ahead(ref bellUntil); Ahead(ref hunterStrike); Ahead(ref hunterRepath);
        }

        private void CloseCouncil()
        {
            FinishCouncilClearing();
            ResumeVillageTimers();
            councilCaller = null; councilPhase = CouncilPhase.None; councilTime = 0f; timeOfDay = HuntStarts;
            if (CouncilCondemned == null) { TellRunes("Никого не изгнали · начинается охота", Time.timeSinceLevelLoad); return; }
            Resident exile = CouncilCondemned.person; councilExiles.Add(exile); PocketOwner exiledPocket = Owner(exile);
            exiledPocket.bag.Stow(); exiledPocket.wounded = exiledPocket.patrolBleeding = false; exiledPocket.lost = true;
            exile.figure.enabled = exile.breath.enabled = false;
            if (exiledPocket.hand) exiledPocket.hand.enabled = false;
            if (exile == localResident && secondTraveller != null && !ResidentFallen(secondTraveller)) { ChangeTraveller(); previousFeet = feet; }
            if (exile == (rivalTraveller ?? watchHunter)) { EndWatch(Vigil.VillageWins, "На сходе изгнали оборотня"); return; }
            if (CouncilSeats.Count <= 3) { EndWatch(Vigil.WolfWins, "Оборотень сравнялся с деревней числом голосов"); return; }
            TellRunes(CouncilCondemned.name + " изгнан со схода · начинается охота", Time.timeSinceLevelLoad);
        }

        private void CouncilDawn() { councilDawns++; AgeCouncilEffigies(CouncilDay); }
        private bool CouncilSpectating { get { return councilExiles.Contains(localResident); } }
        private Resident ObservedSurvivor()
        {
            for (int offset = 0; offset < residents.Count; offset++)
            {
                Resident candidate = residents[(spectatorIndex + offset) % residents.Count];
                if (!ResidentFallen(candidate)) return candidate;
            }
            return null;
        }
        private void CycleCouncilObserver()
        {
            Resident observed = ObservedSurvivor();
            spectatorIndex = (residents.IndexOf(observed) + 1) % residents.Count;
        }
        private bool CouncilTyping { get { return councilPen != null || phoneCouncil ||
            // The device committing the keypad may fire a tap in this same
            // frame, after its state already reads as closed.
            councilTextKeyFrame == Time.frameCount; } }

        private static void DrawCouncilStamp(int stamp, float x, float y)
        {
            if (!councilStamps)
            {
                councilStamps = Resources.Load<Texture2D>(HearthArt + (QualitySettings.activeColorSpace == ColorSpace.Linear ? "CouncilStampsLinear" : "CouncilStamps"));
            }
            GUI.DrawTextureWithTexCoords(new Rect(Mathf.Round(x), Mathf.Round(y), 20, 20), councilStamps, new Rect(stamp / 7f, 0, 1 / 7f, 1));
        }
        private static Rect BellDial(float w) { return new Rect(w - 102, 48f, 66, 26); }
    }
}
