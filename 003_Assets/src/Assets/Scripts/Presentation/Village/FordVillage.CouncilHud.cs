/*
 * Draws the village council's HUD and turns keys, clicks and taps into council actions: the
 * evening bell dial before a meeting, then the phase banner, identity badge, discussion bar,
 * voting tray and verdict band. UpdateCouncilHudInput runs each frame, and the static layout
 * helpers give it the same rectangles the drawing methods paint, so hit-tests line up with what is
 * shown. The typed reply is shared state (councilDraft, councilPen, phoneCouncil) that
 * BeginCouncilDraft opens, WriteCouncilCharacter and the backspace handling edit, SendCouncilDraft
 * submits and CloseCouncilDraft tears down. Whenever the phase or local seat changes, the input
 * method discards the draft and pending vote. Speech bubbles are placed by SpeechPosition, which
 * scores spots against the face and flame rectangles that ProtectFacesAndFire rebuilds from the
 * current camera projection.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Actor.Presentation;

public sealed partial class FordVillage
{
    private void DrawCouncilBellDial(float w, Vector2 pointer)
    {
        // Two short leather bars stand 15 and 12 pixels either side of the dial's centre, rising 4
        // pixels above its top edge, and are drawn before the panel.
        var dial = BellDial(w);
        Bar(dial.center.x - 15f, dial.y - 4f, 2f, 5f, HudLeather);
        Bar(dial.center.x + 12f, dial.y - 4f, 2f, 5f, HudLeather);
        HudPanel(dial);
        bool hot = CouncilBellOpen;
        float settle = Mathf.Sin(Time.unscaledTime * 5f);
        // While the bell can be rung, the stamp swings with a sine of unscaled time: frame 0 below
        // -0.55, frame 2 above 0.55, otherwise frame 1 (a sine of 0.8 gives 2). A closed bell
        // always shows frame 3.
        DrawCouncilStamp(hot ? settle < -0.55f ? 0 : settle > 0.55f ? 2 : 1 : 3,
            dial.x + 3f, dial.y + 2f);
        if (hot)
        {
            HudText(dial.x + 24f, dial.y + 3f, "Сход", HudGold, 16);
            if (CouncilCanRing) KeyCap(dial.xMax - 6f, dial.y - 3f, "C");
        }
        else HudText(dial.x + 24f, dial.y + 3f, "Сход", HudMuted, 16);
        Bar(dial.x + 25f, dial.y + 20f, 32f, 2f, HudLeather);
        // The fill is 32 pixels scaled by the clamped progress, so a progress of 0.5 fills 16
        // pixels and values outside 0 to 1 never overflow the track.
        Bar(dial.x + 25f, dial.y + 20f, Mathf.Round(32f * Mathf.Clamp01(CouncilBellProgress)),
            2f, hot ? HudGold : HudRim);
        // The hover title advertises the C key only when a meeting can actually be called, and the
        // hint always appends the bell's evening window.
        if (dial.Contains(pointer))
            Hover(CouncilCanRing ? "C   Созвать сход" : "Вечерний колокол",
                CouncilBellHint + " · 14:53–18:00");
    }

    // The pen is opened on demand rather than following the reply buttons always —
    // a child pressing the council's first reply by accident would otherwise start
    // writing instantly.
    private void BeginCouncilDraft(Keyboard keys, string opening = "")
    {
        // With no physical keyboard and no touch input there is no way to type, so no draft is
        // opened.
        if (keys == null && !MobileTouchActive) return;
        // Any earlier draft is torn down first, which also unsubscribes a previous handler so
        // characters are never appended twice.
        CloseCouncilDraft();
        councilDraft = opening;
        // The phone keyboard is tried first; if it opens, text arrives through PollPhoneKeyboard
        // rather than the onTextInput event.
        if (OpenPhoneKeyboard(opening, "Реплика у костра", CouncilDraftLimit, code: false))
        {
            phoneCouncil = true;
            councilTextKeyFrame = Time.frameCount;
            return;
        }
        // The desktop fallback needs a real keyboard; on touch without a phone keyboard nothing is
        // opened.
        if (keys == null) return;
        councilPen = keys;
        // Each subscription here is paired with the unsubscribe in CloseCouncilDraft.
        councilPen.onTextInput += WriteCouncilCharacter;
        councilTextKeyFrame = Time.frameCount;
    }

    private void WriteCouncilCharacter(char letter)
    {
        // Control characters are dropped because backspace and Enter are handled as key presses in
        // UpdateCouncilHudInput; text past CouncilDraftLimit is ignored rather than truncated.
        if (councilPhase != CouncilPhase.Discussion || councilPen == null ||
            char.IsControl(letter) || councilDraft.Length >= CouncilDraftLimit) return;
        // The card's typeface is the fixture's lettering; only characters that face
        // can draw are accepted, so the stored, spoken line always matches what the
        // child saw being written.
        LoadLettering();
        // LoadLettering runs before the lookup so the glyph table exists even if nothing has been
        // drawn yet.
        if (glyphs.ContainsKey(letter)) councilDraft += letter;
    }

    private void CloseCouncilDraft()
    {
        if (phoneCouncil)
        {
            ClosePhoneKeyboard();
            councilTextKeyFrame = Time.frameCount;
        }
        // Unsubscribing here is what stops a closed pen from still writing into councilDraft.
        if (councilPen != null)
        {
            councilPen.onTextInput -= WriteCouncilCharacter;
            councilTextKeyFrame = Time.frameCount;
        }
        councilPen = null;
        // Closing discards any unsent text; a draft survives only while the pen or phone keyboard
        // stays open.
        councilDraft = "";
    }

    private void OnDisable()
    {
        // Dropping the onTextInput subscription here means a disabled village no longer receives
        // keyboard characters.
        CloseCouncilDraft();
        EditLobbyField(LobbyField.None);
    }

    private void SendCouncilDraft()
    {
        // A blank draft simply closes; otherwise the draft closes only when the message is
        // accepted, so refused text stays in the box to be sent again.
        if (string.IsNullOrWhiteSpace(councilDraft) || TryCouncilMessage(councilDraft.Trim()))
            CloseCouncilDraft();
    }

    private bool TryCouncilMessage(string words)
    {
        bool sent = CouncilSpeak(words);
        // On refusal a deadline 1.3 seconds ahead in unscaled time is stored; DrawCouncilBark
        // shows its waiting caption until then, and a successful send clears it to zero.
        councilWaitForVoice = sent ? 0f : Time.unscaledTime + 1.3f;
        return sent;
    }

    // ---- the viewer's layout: identity and bell ribbon across the arc, speech
    // at the flame, the travellers' lines at their heads (drawn where each head
    // projects to screen, so they follow the walk in real time), and the voting
    // tray along the foot.

    private static Rect CouncilBark(float w, float h) => new(
        Mathf.Floor((w - Mathf.Min(w - 18f, 472f)) * 0.5f),
        h - (MobileTouchActive ? 86f : 67f),
        Mathf.Min(w - 18f, 472f),
        MobileTouchActive ? 78f : 57f);

    /// <summary>
    /// The typing line sits 7 pixels inside the bar's sides and 5 from its top, taller on touch
    /// screens.
    /// </summary>
    private static Rect CouncilLine(Rect r) => new(
        r.x + 7f, r.y + 5f, r.width - 14f, MobileTouchActive ? 32f : 22f);

    private static Rect CouncilReply(Rect r, int index)
    {
        // Three equal reply buttons share the width after 14 pixels of margin and two 3-pixel
        // gaps: for a 472-wide bar each cell is floor(452 / 3) = 150, so the third starts 7 + 306
        // pixels in.
        float cell = Mathf.Floor((r.width - 20f) / 3f);
        return new Rect(r.x + 7f + (cell + 3f) * index,
            r.y + (MobileTouchActive ? 41f : 30f), cell, MobileTouchActive ? 32f : 20f);
    }

    private bool UpdateCouncilHudInput(Keyboard keys, Mouse mouse,
        float w, float h, float scale)
    {
        // Without a mouse the pointer is parked far off screen so every Contains test below fails.
        var pointer = mouse == null
            ? new Vector2(-1000f, -1000f) : HudPoint(mouse.position.ReadValue(), scale);
        bool pressed = mouse?.leftButton.wasPressedThisFrame ?? false;
        // Outside a meeting the HUD only offers ringing the bell; true is returned only when a
        // ring succeeds.
        if (!CouncilActive)
        {
            // A pen never survives the meeting it was written for.
            if (councilHudPhase != CouncilPhase.None)
            {
                CloseCouncilDraft();
                councilHudPhase = CouncilPhase.None;
            }
            // The bell cannot be rung while the watch is stopped or the craft panel or help is
            // open.
            if (!WatchRunning || CraftOpen || hudHelp) return false;
            if ((keys?.cKey.wasPressedThisFrame == true
                || (pressed && BellDial(w).Contains(pointer))) && TryRingCouncil())
            {
                // The frame of a successful ring is recorded in hudClosedOn before input is
                // reported as consumed.
                hudClosedOn = Time.frameCount;
                return true;
            }
            return false;
        }
        // A new phase or a different local seat invalidates the draft, the pending choice and the
        // waiting caption, so nothing carries over from one step or traveller to the next.
        if (councilHudPhase != councilPhase
            || !ReferenceEquals(councilHudOwner, CouncilLocalSeat))
        {
            CloseCouncilDraft();
            councilChoice = Uncast;
            councilWaitForVoice = 0f;
            councilHudPhase = councilPhase;
            councilHudOwner = CouncilLocalSeat;
        }
        // While the phone keyboard is open and PollPhoneKeyboard reports it has the frame, nothing
        // else in the council HUD reacts.
        if (PollPhoneKeyboard(phoneCouncil)) return true;
        // F2 belongs to the whole viewer, not one step of it: during the bell's
        // warning the child is still choosing whose round it is, and the first
        // reply made afterwards must already speak with that name.
        if (keys?.f2Key.wasPressedThisFrame == true
            || (pressed && secondTraveller != null && CouncilIdentity(w).Contains(pointer)))
        {
            CloseCouncilDraft();
            CouncilSwitchTraveller();
            return true;
        }
        // Either Enter key confirms; it sends an open draft, opens a closed one, or seals a vote,
        // depending on the phase.
        bool confirm = keys?.enterKey.wasPressedThisFrame == true
            || keys?.numpadEnterKey.wasPressedThisFrame == true;
        var youth = CouncilLocalSeat;
        if (councilPhase == CouncilPhase.Discussion && youth != null)
        {
            var bark = CouncilBark(w, h);
            // These checks apply only while a desktop pen is open; they run before the line-click
            // test so a send or Esc is not also read as a fresh click.
            if (councilPen != null)
            {
                if (keys?.escapeKey.wasPressedThisFrame == true)
                {
                    CloseCouncilDraft();
                    return true;
                }
                if (confirm || (pressed && CouncilSendButton(bark).Contains(pointer)))
                {
                    SendCouncilDraft();
                    return true;
                }
                // Backspace is handled here because WriteCouncilCharacter rejects control
                // characters; [..^1] drops the last character.
                if (keys?.backspaceKey.wasPressedThisFrame == true && councilDraft.Length > 0)
                    councilDraft = councilDraft[..^1];
                // A click anywhere outside the typing line closes the pen and throws the draft
                // away.
                if (pressed && !CouncilLine(bark).Contains(pointer)) CloseCouncilDraft();
            }
            // With no pen open, Enter or a click on the line opens one; on touch the existing text
            // is handed back to the phone keyboard instead of starting empty.
            if (confirm || (pressed && CouncilLine(bark).Contains(pointer) && councilPen == null))
            {
                // The send button lies inside the typing line's rectangle, so on touch it must be
                // tested before the line opens a new draft.
                if (MobileTouchActive && councilDraft.Length > 0
                    && CouncilSendButton(bark).Contains(pointer))
                    SendCouncilDraft();
                else
                    BeginCouncilDraft(keys, MobileTouchActive ? councilDraft : "");
                return true;
            }
            if (pressed)
            {
                // A quick reply is sent directly, bypassing the draft; if it is refused, the
                // waiting caption appears.
                for (int i = 0; i < ReplyWords.Length; i++)
                    if (CouncilReply(bark, i).Contains(pointer))
                    {
                        TryCouncilMessage(ReplyWords[i]);
                        return true;
                    }
                // Clicking another villager's figure opens a draft prefilled with the accusation
                // text naming them; one's own figure is ignored.
                if (CouncilSeatAt(pointer) is { } named && !ReferenceEquals(named, youth))
                    BeginCouncilDraft(keys, CouncilAccusationText(named));
            }
        }
        // Voting input is read only until the local seat's ballot is cast; observers without a
        // seat cannot vote.
        if (councilPhase == CouncilPhase.Voting && youth != null && youth.ballot == Uncast)
        {
            var tray = CouncilTray(w, h, CouncilSeats.Count);
            // Digits 1 to 9 select the first nine seats in order, skipping one's own seat; larger
            // councils are reachable only by clicking.
            if (keys != null)
                for (int i = 0; i < CouncilSeats.Count && i < 9; i++)
                    if (keys[Key.Digit1 + i].wasPressedThisFrame
                        && !ReferenceEquals(CouncilSeats[i], youth)) councilChoice = i;
            if (keys?.digit0Key.wasPressedThisFrame == true) councilChoice = Abstain;
            if (pressed)
                for (int i = 0; i <= CouncilSeats.Count; i++)
                {
                    if (!CouncilCard(tray, CouncilSeats.Count, i).Contains(pointer)) continue;
                    int seat = i == CouncilSeats.Count ? Abstain : i;
                    // Clicking one's own card swallows the click without changing the choice.
                    if (seat >= 0 && ReferenceEquals(CouncilSeats[seat], youth)) return true;
                    // A click selects a card and a second click on the same card casts it;
                    // choosing a different card only moves the selection.
                    if (councilChoice == seat) CouncilVote(seat);
                    else councilChoice = seat;
                    return true;
                }
            // The cast button is checked only after no card was hit, and it does nothing until a
            // choice exists.
            if (confirm || (pressed && CouncilCastButton(tray).Contains(pointer)))
                if (councilChoice != Uncast) CouncilVote(councilChoice);
        }
        // During a meeting every frame reports true, even when no control was hit.
        return true;
    }

    // The second traveller keeps the same corner once the bell has rung — on the
    // right, beside the bell when it still warns — so neither identity moves.
    private static Rect CouncilIdentity(float w) => new(Mathf.Floor(w) - 120f, 7f, 113f, 36f);

    // One painted face on a plank.
    private static Rect CouncilPortraitAt(float centerX, float top)
        => new(Mathf.Round(centerX - 12f), Mathf.Round(top), 24f, 24f);

    /// <summary>
    /// The badge portrait is centred 18 pixels in from the left edge and vertically in the badge.
    /// </summary>
    private static Rect CouncilIdentityPortrait(Rect badge)
        => CouncilPortraitAt(badge.x + 18f, badge.center.y - 12f);

    private static Rect CouncilBallotPortrait(Rect card)
        => CouncilPortraitAt(card.center.x, card.y + 5f);

    private static Rect CouncilVerdictPortrait(Rect verdict)
        => CouncilPortraitAt(verdict.x + 25f, verdict.center.y - 12f);

    /// <summary>
    /// The button is carved from the right end of the typing line at the same height, 46 pixels
    /// wide or 70 on touch, which is why it overlaps the line's hit area.
    /// </summary>
    private static Rect CouncilSendButton(Rect bark)
    {
        var line = CouncilLine(bark);
        float buttonW = MobileTouchActive ? 70f : 46f;
        return new Rect(line.xMax - buttonW, line.y, buttonW, line.height);
    }

    /// <summary>
    /// Columns fit 59-pixel slots after 14 pixels of margin, at least two, but never more than the
    /// cards: a 500-wide tray with 8 seats gives min(9, floor(486 / 59) = 8) = 8.
    /// </summary>
    private static int CouncilColumns(float width, int seats)
        => Mathf.Min(seats + 1, Mathf.Max(2,
            Mathf.FloorToInt((width - 14f) / 59f)));

    private static Rect CouncilTray(float w, float h, int seats)
    {
        // The tray grows by 69 pixels per card up to the screen width less 16: for 8 seats on an
        // 800-wide HUD it is 9 * 69 + 14 = 635, which fits 9 columns in one row, so it is 33 + 52
        // = 85 tall on desktop.
        float width = Mathf.Min(w - 16f, (seats + 1) * 69f + 14f);
        int rows = Mathf.CeilToInt((seats + 1f) / CouncilColumns(width, seats));
        float height = (MobileTouchActive ? 45f : 33f) + rows * 52f;
        return new Rect(Mathf.Floor((w - width) * 0.5f), h - 8f - height, width, height);
    }

    private static Rect CouncilCard(Rect tray, int seats, int index)
    {
        int columns = CouncilColumns(tray.width, seats);
        // Cards share the inner width equally and any leftover is split as a left margin: in a
        // 635-wide tray with 9 columns each slot is 69, leaving a 7-pixel margin.
        float width = Mathf.Floor((tray.width - 12f) / columns);
        float left = Mathf.Floor((tray.width - columns * width) * 0.5f);
        // Cards fill rows left to right; each row is 52 pixels down for a 50-pixel card, matching
        // the per-row height in CouncilTray.
        return new Rect(tray.x + left + index % columns * width,
            tray.y + 5f + index / columns * 52, width - 2f, 50f);
    }

    private static Rect CouncilCastButton(Rect tray) => new(
        tray.xMax - 117f, tray.yMax - (MobileTouchActive ? 37f : 24),
        111f, MobileTouchActive ? 32f : 19f);

    /// <summary>
    /// Screen points come from the village camera, so HUD elements placed with them follow the
    /// figures as they move.
    /// </summary>
    private Vector3 CouncilScreenPoint(Vector3 world) => villageCamera.WorldToScreenPoint(world);

    /// <summary>
    /// The head is taken 0.94 world units along the camera's up vector from the figure's position
    /// and the sole at the position itself; both are converted to HUD coordinates.
    /// </summary>
    private void CouncilHead(CouncilSeat seat, out Vector2 head, out Vector2 sole)
    {
        var portrait = CouncilPortraitFigure(seat.person);
        var at = portrait.transform.position;
        var up = CouncilScreenPoint(at + villageCamera.transform.up * 0.94f);
        var under = CouncilScreenPoint(at);
        head = HudPoint(up, HudScale);
        sole = HudPoint(under, HudScale);
    }

    /// <summary>
    /// The first seat whose figure box contains the pointer wins; seats without a portrait figure
    /// are skipped and null means no figure was hit.
    /// </summary>
    private CouncilSeat CouncilSeatAt(Vector2 pointer)
    {
        foreach (var seat in CouncilSeats)
        {
            if (!CouncilPortraitFigure(seat.person)) continue;
            CouncilHead(seat, out var head, out var sole);
            float h = sole.y - head.y;
            // The box spans head to sole and is two thirds as wide as tall, at least 14 wide and
            // 10 tall: a 60-pixel figure gives a box about 40 wide.
            float w = Mathf.Max(14f, h * 0.67f);
            if (new Rect(head.x - w * 0.5f, head.y, w, Mathf.Max(10f, h)).Contains(pointer)) return seat;
        }
        return null;
    }

    // ---- drawing ----

    private void DrawCouncilHud(float w, float h, Vector2 pointer)
    {
        var phase = councilPhase;
        string word = phase switch
        {
            CouncilPhase.Ringing => "Вечерний звон",
            CouncilPhase.Discussion => "Круг у огня",
            CouncilPhase.Voting => "Чаша голосов",
            _ => "Слово схода"
        };
        var youth = CouncilLocalSeat;
        var id = CouncilIdentity(w);
        // During the bell's warning the identity badge is hidden, so the banner stays centred.
        bool idShown = phase != CouncilPhase.Ringing
            && (youth != null || secondTraveller != null);
        // With the badge shown, the banner may shrink so it ends 9 pixels before the badge.
        float barW = idShown ? Mathf.Min(196f, id.x - 9f) : 196f;
        float barLeft = Mathf.Round((w - barW) * 0.5f);
        // A long traveller identity narrows the remaining plank but keeps the
        // formal bell-banner shape; it never interrupts the central Circle.
        if (idShown) barLeft = Mathf.Max(4f, Mathf.Min(barLeft, id.x - barW - 5f));
        var bar = new Rect(barLeft, 7f, barW, 31f);
        HudPanel(bar);
        // While ringing, the stamp cycles through frames 0 to 2 with a fast sine in scaled time;
        // discussion shows frame 4 and later phases frame 5.
        DrawCouncilStamp(phase == CouncilPhase.Ringing ? 1 + Mathf.RoundToInt(Mathf.Sin(Time.time * 9f))
            : phase == CouncilPhase.Discussion ? 4 : 5,
            barLeft + 6f, 11f);
        HudText(barLeft + 30f, 12f, word, HudPaper, 16);
        // Seconds are rounded up, so 0.2 seconds left still reads as 1.
        int seconds = Mathf.CeilToInt(CouncilRemaining);
        HudText(bar.xMax - 31f, 12f, seconds + "с", HudGold, 16);
        float span = CouncilRemaining + CouncilElapsed;
        Bar(barLeft + 10f, 32f, barW - 20f, 1f, HudLeather);
        // The gold line shows the share of time remaining: 30 seconds left after 90 elapsed fills
        // a quarter of the track. The 0.01 floor avoids dividing by zero when both are zero.
        Bar(barLeft + 10f, 32f, Mathf.Round((barW - 20f) * Mathf.Clamp01(CouncilRemaining
            / Mathf.Max(span, 0.01f))), 1f, HudGold);

        // The ringing phase shows only the banner and a caption; identity, speech and trays wait
        // for the bell to finish.
        if (phase == CouncilPhase.Ringing)
        {
            FloatingCaption(w * 0.5f, h - 40f, "Деревня собирается у лесного костра",
                HudPaper, w - 20f);
            return;
        }

        if (idShown)
        {
            HudPanel(id);
            float idText = id.x + 35f;
            if (youth != null)
            {
                DrawCouncilFace(youth, CouncilIdentityPortrait(id));
                // The name sits higher when the F2 keycap needs the lower half of the badge.
                HudText(idText, id.y + (secondTraveller != null ? 2f : 10f),
                    FitInk(youth.name, id.xMax - idText - 4f), HudPaper, 16);
            }
            if (secondTraveller != null)
            {
                KeyCap(idText + 10f, id.y + 19f, "F2");
                if (id.Contains(pointer)) Hover("Сменить путника", "F2   У каждого свой голос");
            }
        }

        // The speech arc is pulled back above whichever tray is open so it never
        // sits beneath it.
        float speechBottom = h - 14f;
        if (phase == CouncilPhase.Discussion && youth != null)
            speechBottom = CouncilBark(w, h).y - 4f;
        if (phase == CouncilPhase.Voting) speechBottom = CouncilTray(w, h, CouncilSeats.Count).y - 4f;
        DrawCouncilSpeech(w, speechBottom, phase, pointer);

        if (phase == CouncilPhase.Discussion && youth != null)
            DrawCouncilBark(w, h, pointer);
        else if (phase == CouncilPhase.Voting)
            DrawCouncilBallots(w, h, pointer);
        else if (phase == CouncilPhase.Verdict)
            DrawCouncilVerdict(w, h);
    }

    private static Rect CouncilFaceUV(int trade, int likeness)
    {
        // The portrait sheet is a 6 by 3 grid: trade picks the column, likeness the row, both
        // clamped into range.
        int column = Mathf.Clamp(trade, 0, 5);
        int row = Mathf.Clamp(likeness, 0, 2);
        // Texture coordinates start at the bottom, so row 0 maps to the top band: trade 2,
        // likeness 0 gives (2/6, 2/3, 1/6, 1/3).
        return new Rect(column / 6f,
            (2 - row) / 3f,
            1f / 6f, 1f / 3f);
    }

    private static void DrawCouncilFace(CouncilSeat seat, Rect frame)
    {
        // The sheet is loaded once into a static field, choosing the variant that matches the
        // project's active color space.
        if (!councilPortraits)
            councilPortraits = Resources.Load<Texture2D>(HearthArt
                + (QualitySettings.activeColorSpace == ColorSpace.Linear
                    ? "CouncilPortraitsLinear" : "CouncilPortraits"));
        GUI.DrawTextureWithTexCoords(frame, councilPortraits,
            CouncilFaceUV(seat.trade, seat.likeness));
    }

    private void DrawCouncilBark(float w, float h, Vector2 pointer)
    {
        var bark = CouncilBark(w, h);
        HudPanel(bark);
        if (Time.unscaledTime < councilWaitForVoice)
            FloatingCaption(w * 0.5f, bark.y - 20f, "Дайте прозвучать своей реплике",
                HudGold, bark.width);
        var line = CouncilLine(bark);
        Bar(line.x, line.y, line.width, line.height, HudSocket);
        // One beveled inlay, not a socket with a stray rule drawn over its rim:
        // a 1px HudRim top edge is the lid of a 2px SOCKET box —
        // the same reading as the hearth stands and the spelling response box.
        Bar(line.x + 1f, line.y + 1f, line.width - 2f, 1f, HudRim);
        DrawCouncilStamp(4, line.x + 3f, line.y + 1f);
        // The line counts as open while a pen or phone keyboard is active, and on touch also while
        // unsent text remains.
        bool open = councilPen != null || phoneCouncil
            || (MobileTouchActive && councilDraft.Length > 0);
        string shown = open ? councilDraft
            : "Написать у костра";
        var send = CouncilSendButton(bark);
        float ink = send.x - line.x - 28f;
        // Open text loses characters from the front until it fits, keeping the newest letters and
        // the caret visible; the placeholder is fitted by FitInk instead.
        if (open) while (shown.Length > 0 && HudMeasure(shown, 16) > ink - 4f) shown = shown[1..];
        else shown = FitInk(shown, ink);
        HudText(line.x + 26f, MobileTouchActive ? line.center.y - 8f : line.y + 3f,
            shown, open ? HudPaper : HudMuted, 16);
        // The caret blinks at 2 Hz, showing during even half-seconds of unscaled time.
        if (open && (Mathf.FloorToInt(Time.unscaledTime * 2f) & 1) == 0)
            Bar(line.x + 27f + HudMeasure(shown, 16), line.y + 6f, 1f, 11f, HudGold);
        // On touch with text waiting, the button reads as a send label; otherwise the Enter keycap
        // is shown.
        if (MobileTouchActive && councilDraft.Length > 0)
            HudCenter(send.center.x, line.center.y - 8f, "Сказать", HudGold);
        else KeyCap(send.center.x, line.y + 4f, "Enter");
        if (line.Contains(pointer))
            Hover(councilPen != null ? "Отправить реплику" : "Написать у костра",
                councilPen != null ? "Enter   Отправить · Esc   Свернуть" : "Щелчок по жителю предложит его имя для схода");
        for (int i = 0; i < ReplyWords.Length; i++)
        {
            var b = CouncilReply(bark, i); bool on = b.Contains(pointer);
            Bar(b.x, b.y, b.width, b.height, on ? HudLeather : HudSocket);
            DrawFitting(ReplyIcons[i], b.x + 3f, MobileTouchActive ? b.center.y - 10f : b.y, 1);
            HudText(b.x + 25f, MobileTouchActive ? b.center.y - 8f : b.y + 1f, FitInk(ReplyLabels[i], b.width - 26f),
                HudPaper, 16);
            if (on) Hover("Сказать", ReplyWords[i]);
        }
    }

    private void DrawCouncilBallots(float w, float h, Vector2 pointer)
    {
        int seats = CouncilSeats.Count;
        var tray = CouncilTray(w, h, seats);
        var youth = CouncilLocalSeat;
        // After casting, the card marked is the actual ballot; before that it is the pending
        // choice.
        var mark = youth != null && youth.ballot != Uncast ? youth.ballot : councilChoice;
        // CouncilBallotPending not CouncilAbstain in both: the honest observer seat
        // also answers CouncilAbstain (-1) and would be shown as having cast.
        bool decided = youth == null || youth.ballot != Uncast;
        HudPanel(tray);
        int cast = 0;
        for (int i = 0; i <= seats; i++)
        {
            bool white = i == seats;
            var seat = white ? null : CouncilSeats[i];
            // Only seats with a ballot other than Uncast are counted for the cast-out-of-total
            // readout.
            if (seat != null && seat.ballot != Uncast) cast++;
            int value = white ? Abstain : i;
            bool mine = seat != null && ReferenceEquals(seat, youth);
            var card = CouncilCard(tray, seats, i);
            bool chosen = mark == value;
            // The frame states the outcome and the face the author.
            var frame = chosen ? HudGold : HudLeather;
            Bar(card.x + 1f, card.y, card.width - 2f, card.height, frame);
            Bar(card.x, card.y + 2f, card.width, card.height - 4f, frame);
            Bar(card.x + 2f, card.y + 2f, card.width - 4f, card.height - 4f,
                card.Contains(pointer) && !mine && !decided ? HudLeather : HudSocket);
            if (white) DrawCouncilStamp(6, card.center.x - 10f, card.y + 7f);
            else DrawCouncilFace(seat, CouncilBallotPortrait(card));
            if (mine) Diamond(card.x + 8f, card.y + 8f, HudJade);
            else HudText(card.x + 4f, card.y + 1f, white ? "0" : seat.number.ToString(), HudMuted, 16);
            if (chosen)
            {
                Diamond(card.xMax - 8f, card.y + 8f, HudGold);
                Bar(card.xMax - 9f, card.y + 7f, 2f, 1f, HudInk);
            }
            HudCenter(card.center.x, card.y + 32f, FitInk(white ? "Никто" : seat.name, card.width - 4f),
                mine ? HudJade : HudPaper);
            if (card.Contains(pointer))
            {
                // The hover line prefers, in order, the white stone's rule, the seat's last spoken
                // words, then a note for one's own card; after deciding, other cards show no hint.
                string why = white
                    ? "Если белых камней не меньше, чем у лидера, все остаются"
                    : !string.IsNullOrEmpty(seat.spoken) ? "«" + seat.spoken + "»"
                    : mine ? "Это ваш портрет" : decided ? null
                    : chosen ? "Ещё один щелчок — опустить камень" : "Выбрать для голосования";
                Hover(white ? "Белый камень" : $"{seat.name} · {TradeNames[seat.trade]}", why);
            }
        }
        var cast_ = CouncilCastButton(tray);
        // Sealing is offered only while undecided and after some card is chosen.
        bool sealable = !decided && mark != Uncast;
        Bar(cast_.x, cast_.y, cast_.width, cast_.height, sealable ? HudLeather : HudSocket);
        if (sealable)
        {
            if (MobileTouchActive)
                HudCenter(cast_.center.x, cast_.center.y - 8f, "Подать голос", HudGold);
            else HudText(cast_.x + 4f, cast_.y + 1f, "Подать", HudGold, 16);
            KeyCap(cast_.xMax - 26f, cast_.y + 2f, "Enter");
        }
        else if (youth != null && decided) HudCenter(cast_.center.x, cast_.y + 1f, "Подано", HudJade);
        else HudCenter(cast_.center.x, cast_.y + 1f, youth == null ? "Наблюдение" : "Выбрать",
            HudMuted);
        DrawCouncilStamp(5, tray.x + 6f, cast_.y - 1f);
        string result = cast + " / " + seats;
        HudText(tray.x + 30f, cast_.y + 1f, result, HudGold, 16);
        // Any mark below zero that is not Uncast reads as keeping everyone; non-negative marks
        // name the seat.
        string state = decided ? "Ждём остальных" : mark == Uncast ? "Кому отдать камень?" : mark < 0 ? "Оставить всех" : "За изгнание · " + CouncilSeats[mark].name;
        // The state text starts 12 pixels after the measured tally, and FitInk trims it to end
        // before the cast button.
        float stateLeft = tray.x + 42f + HudMeasure(result, 16);
        HudText(stateLeft, cast_.y + 1f, FitInk(state, cast_.x - stateLeft - 6f), HudMuted, 16);
    }

    private void DrawCouncilVerdict(float w, float h)
    {
        var condemned = CouncilCondemned;
        float width = Mathf.Min(w - 20f, 316f);
        var band = new Rect(Mathf.Floor((w - width) * 0.5f), h - 63f, width, 52f);
        HudPanel(band);
        if (condemned == null) DrawCouncilStamp(6, band.x + 15f, band.y + 16f);
        else DrawCouncilFace(condemned, CouncilVerdictPortrait(band));
        int white = 0;
        // Only ballots equal to Abstain count as white stones.
        foreach (var seat in CouncilSeats) if (seat.ballot == Abstain) white++;
        string headline = condemned == null ? "Деревня оставляет всех"
            : "Изгнание · " + condemned.name;
        float verdictText = band.x + 48f;
        HudText(verdictText, band.y + 6f, FitInk(headline, band.width - 53f),
            HudPaper, 16);
        // Without a condemned seat the tally counts white stones; otherwise it shows that seat's
        // votes, labelled as a drawn lot when councilTied is set.
        string tally = condemned == null ? "Белых камней · " + white
            : councilTied ? "Жребий · голосов " + condemned.votes : "Голосов · " + condemned.votes;
        HudText(verdictText, band.y + 28f, FitInk(tally, band.width - 53f),
            HudGold, 16);
    }

    // Wrapped once per speech and width; the cached lines are reused until either changes.
    private CouncilLetter WrapCouncilSpeech(CouncilSeat seat, float width)
    {
        // The cache is indexed by seat number minus one and grows as needed, so seat numbers are
        // assumed to start at 1.
        int index = seat.number - 1;
        while (councilLetters.Count <= index) councilLetters.Add(new CouncilLetter());
        var entry = councilLetters[index]; string words = seat.spoken;
        // A cache hit needs both the same speech text and the same width limit.
        if (entry.words == words && entry.limit == width) return entry;
        entry.lines.Clear(); entry.words = words; entry.limit = width; entry.widest = 0f;
        // Greedy wrap: glyph widths accumulate until the next would pass the limit, at least one
        // character per row, and rows break at the last space found after the row start unless the
        // text ends. With 10-pixel glyphs and a 40 limit, "ab cd" stops at the d, breaks at the
        // space, and yields "ab" then "cd".
        for (int at = 0; at < words.Length;)
        {
            int scan = at; int space = -1; float run = 0f;
            while (scan < words.Length)
            {
                float stride = lettering.widths[Glyph(words[scan])];
                if (run + stride > width && scan > at) break;
                if (words[scan] == ' ') space = scan;
                run += stride; scan++;
            }
            int end = scan < words.Length && space > at ? space : scan;
            string row = words.Substring(at, end - at).TrimEnd();
            entry.lines.Add(row); entry.widest = Mathf.Max(entry.widest, HudMeasure(row, 16));
            at = end;
            while (at < words.Length && words[at] == ' ') at++;
        }
        return entry;
    }

    private static float IntersectionArea(Rect a, Rect b)
    {
        float across = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
        float down = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
        // Negative extents mean the rectangles do not overlap, giving zero area.
        return Mathf.Max(0f, across) * Mathf.Max(0f, down);
    }

    // Each speech tries lifted and shifted spots around its traveller's head and
    // keeps the one nearest to it that covers the fire, the faces and the other
    // speeches least; a spot below the head is penalised.
    private Rect SpeechPosition(Vector2 head, float width, float height, float w, float bottom)
    {
        var rect = new Rect(0f, 0f, width, height);
        float score = float.PositiveInfinity;
        // 43 keeps bubbles below the top banner, which ends at 38; bubbles taller than the space
        // above bottom still get 43 as their lowest top.
        float floor = Mathf.Max(43f, bottom - height);
        // 5 lifts times 7 sideways shifts gives 35 candidate spots.
        for (int lift = -2; lift <= 2; lift++)
            for (int spot = -3; spot <= 3; spot++)
            {
                float left = Mathf.Clamp(head.x - width * 0.5f + spot * (width * 0.52f + 4f),
                    4f, Mathf.Max(4f, w - width - 4f));
                float top = Mathf.Clamp(head.y - height - 5f + lift
                    * (height * 0.55f + 3f), 43f, floor);
                var candidate = new Rect(Mathf.Round(left), Mathf.Round(top), width, height);
                // The score is the squared distance from the head to the nearest point of the
                // candidate, plus 5 percent of the squared distance to its centre, so the bubble
                // hugs the head but prefers being centred on it.
                float value = (new Vector2(
                    Mathf.Clamp(head.x, candidate.xMin, candidate.xMax),
                    Mathf.Clamp(head.y, candidate.yMin, candidate.yMax)) - head).sqrMagnitude
                    + 0.05f * (candidate.center - head).sqrMagnitude;
                // A candidate whose centre lies below the head costs 45 more.
                if (candidate.center.y > head.y) value += 45f;
                // Overlap areas are penalised, 90 per square pixel for the fire and faces and 120
                // for other bubbles, so covering a speech costs most.
                value += IntersectionArea(candidate, councilFlameBounds) * 90f;
                foreach (var other in councilFaces) value += IntersectionArea(candidate, other) * 90f;
                foreach (var other in councilBubbles) value += IntersectionArea(candidate, other) * 120f;
                // Only a strictly lower score replaces the best spot, so ties keep the earlier
                // candidate in loop order.
                if (value >= score) continue;
                rect = candidate;
                score = value;
            }
        return rect;
    }

    private void ProtectFacesAndFire()
    {
        councilFaces.Clear();
        foreach (var seat in CouncilSeats)
        {
            if (!CouncilPortraitFigure(seat.person)) continue;
            CouncilHead(seat, out var head, out var sole);
            // Each protected box is centred on the head, 0.74 of the body height wide plus 4
            // pixels and 0.85 of it tall plus 4; heights under 10 are raised to 10.
            float bodyH = Mathf.Max(10f, sole.y - head.y);
            councilFaces.Add(new Rect(head.x - bodyH * 0.37f - 2f,
                head.y - 3f, bodyH * 0.74f + 4f, bodyH * 0.85f + 4f));
        }
        // The mural projection fixes both the campfire's screen place and how many
        // device pixels one world unit covers (the fire is a ~1.4-unit column).
        var firePoint = CouncilScreenPoint(this.World(councilFireAt));
        // An orthographic camera shows 2 * orthographicSize world units across Screen.height
        // pixels; 1.4 of those, divided by HudScale, gives the fire's height in HUD pixels. A
        // 1080-pixel screen with size 5 and scale 2 gives 75.6.
        float unitPx = Screen.height * 1.4f / (2f * villageCamera.orthographicSize * HudScale);
        var fireSlot = HudPoint(firePoint, HudScale);
        // The flame box is 1.24 units wide, centred on the fire point, reaching one unit above it
        // and 6 pixels below.
        councilFlameBounds = new Rect(fireSlot.x - unitPx * 0.62f, fireSlot.y - unitPx,
            unitPx * 1.24f, unitPx + 6f);
    }
}
