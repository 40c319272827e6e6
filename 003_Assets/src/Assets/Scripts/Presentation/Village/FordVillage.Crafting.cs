/*
 * Runs the village crafting minigames. The keyboard is read into one-frame press flags and
 * held-key flags. BeginWork resets the shared work state and builds the puzzle for a bench's
 * trade, StepWork advances that puzzle each frame, and FinishWork grants items and world effects
 * and then looks for the next worksite. The same part also synthesizes and caches bell chime clips
 * and animates the belfry. It loads creature sprite atlases from a JSON album into the drawing
 * library. It also keeps each resident's village job journal: choosing its first order, stepping
 * back stale fresh deliveries, and working out where a hand stands for each stop.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Actor.Presentation
{
public sealed partial class FordVillage : MonoBehaviour
{
    /// <summary>
    /// Builds a flag set of keys that went down this frame. Letter keys and arrow keys map to the
    /// same direction, and either Q or E sets Turn.
    /// </summary>
    private static CraftButtons ReadCraftButtons(Keyboard k)
    {
        CraftButtons buttons = CraftButtons.None;
        if (k.aKey.wasPressedThisFrame || k.leftArrowKey.wasPressedThisFrame) buttons |= CraftButtons.Left;
        if (k.dKey.wasPressedThisFrame || k.rightArrowKey.wasPressedThisFrame) buttons |= CraftButtons.Right;
        if (k.wKey.wasPressedThisFrame || k.upArrowKey.wasPressedThisFrame) buttons |= CraftButtons.Up;
        if (k.sKey.wasPressedThisFrame || k.downArrowKey.wasPressedThisFrame) buttons |= CraftButtons.Down;
        if (k.spaceKey.wasPressedThisFrame) buttons |= CraftButtons.Press;
        if (k.backspaceKey.wasPressedThisFrame) buttons |= CraftButtons.Undo;
        if (k.qKey.wasPressedThisFrame || k.eKey.wasPressedThisFrame) buttons |= CraftButtons.Turn;
        return buttons;
    }

    /// <summary>
    /// Unlike ReadCraftButtons, this reports keys held right now. It feeds the continuous actions:
    /// pouring and the sluice lever.
    /// </summary>
    private static CraftHeld ReadCraftHeld(Keyboard k)
    {
        CraftHeld held = CraftHeld.None;
        if (k.aKey.isPressed || k.leftArrowKey.isPressed) held |= CraftHeld.Left;
        if (k.dKey.isPressed || k.rightArrowKey.isPressed) held |= CraftHeld.Right;
        if (k.spaceKey.isPressed) held |= CraftHeld.Pour;
        return held;
    }

    private void StepWork(float dt, CraftButtons buttons, CraftHeld held)
    {
        // While help is open, the minigame clock and input are frozen.
        if (work.workHelp) return;
        // The Work motion is looked up once per session, and its start is stamped with craftTime.
        if (action == null) { action = CurrentBody.Find("Work"); actionStart = craftTime; }
        work.workAge += dt;
        // Expires the hint that ShowWorkHint timed 1.65 seconds ahead.
        if (work.workAge >= work.hintUntil) work.workHint = null;
        // cursor and hand are 0 or 1 steps left and right; in trades 2 and 5, pressing both
        // cancels out.
        int cursor = (buttons & CraftButtons.Left) != 0 ? 1 : 0;
        int hand = (buttons & CraftButtons.Right) != 0 ? 1 : 0;
        bool commit = (buttons & CraftButtons.Press) != 0;
        switch (work.bench.trade)
        {
            // Trade 0: holding Pour fills measure at roughly 0.33 to 0.45 per second, with a sine
            // wobble, capped at 1. The pour is judged on release.
            case 0:
                if ((held & CraftHeld.Pour) != 0)
                {
                    work.pouring = true;
                    work.measure = Mathf.Clamp01(work.measure + dt * (0.39f + 0.06f * Mathf.Sin(work.workAge * 2f)));
                }
                else if (work.pouring)
                {
                    work.pouring = false;
                    // A release within 0.09 of the mark passes. Example: with the mark at 0.5,
                    // releasing at 0.57 passes, while 0.6 fails as an overfill.
                    if (Mathf.Abs(work.measure - work.oilMark) <= 0.09f)
                    {
                        // Two good pours finish the work. After the first, the mark moves to 0.76
                        // if it was below 0.55, otherwise to 0.35, so the second target differs.
                        if (++work.stage == 2) { FinishWork(); return; }
                        else { work.oilMark = work.oilMark < 0.55f ? 0.76f : 0.35f; ShowWorkHint("Второй фитиль"); }
                    }
                    else ShowWorkHint(work.measure < work.oilMark ? "Не до метки" : "Перелив");
                    // The level empties after every release, whether it passed or failed.
                    work.measure = 0f;
                }
                return;
            // Trade 1: the player traces a path on a 3x3 grid, with cells numbered row*3+column.
            // Undo cannot remove the first cell, because BeginWork pre-cuts it.
            case 1:
                if ((buttons & CraftButtons.Undo) != 0 && work.cutCount > 1) { work.cutCount--; work.workHint = null; return; }
                int rowStep = (buttons & CraftButtons.Up) != 0 ? 1 : 0, rows = (buttons & CraftButtons.Down) != 0 ? 1 : 0;
                // Exactly one direction must be pressed; diagonals and empty frames are ignored.
                if ((cursor + hand + rowStep + rows) != 1) return;
                int previous = work.cut[work.cutCount - 1];
                // Left and Right change the column, Up and Down change the row. Example: from the
                // centre cell 4, Up gives row 0 and column 1, which is cell 1.
                int column = previous % 3 + hand - cursor, row = previous / 3 + rows - rowStep;
                // A move off the grid is dropped with no hint.
                if (column < 0 || column > 2 || row < 0 || row > 2) return;
                int cell = row * 3 + column;
                // A move to the wrong cell shows a hint and does not advance the path.
                if (cell != work.pattern[work.cutCount]) { ShowWorkHint("Сверь надрез"); return; }
                work.cut[work.cutCount++] = cell;
                work.workHint = null;
                if (work.cutCount == work.cutLength) FinishWork();
                return;
            // Trade 2: selection over the three herbs wraps around, and +3 keeps it non-negative
            // when moving left from 0. Undo removes a pinch (not below 0) and Press adds one (up
            // to 4). Completion is checked only on a Press, and all three counts must match
            // exactly, so an overshoot has to be undone.
            case 2:
                work.choice = (work.choice + hand - cursor + 3) % 3;
                if ((buttons & CraftButtons.Undo) != 0) work.herbIn[work.choice] = Mathf.Max(0, work.herbIn[work.choice] - 1);
                if (commit)
                {
                    work.herbIn[work.choice] = Mathf.Min(4, work.herbIn[work.choice] + 1);
                    ShowWorkHint(work.herbIn[work.choice] > work.herbWanted[work.choice] ? "Лишняя щепоть" : null);
                    if (work.herbIn[0] == work.herbWanted[0] && work.herbIn[1] == work.herbWanted[1] && work.herbIn[2] == work.herbWanted[2])
                        FinishWork();
                }
                return;
            // Trade 3: the lever is +1 for Right, -1 for Left, and 0 for both or neither. The
            // sluice runs until grist reaches 1.
            case 3:
                float lever = ((held & CraftHeld.Right) != 0 ? 1f : 0f) - ((held & CraftHeld.Left) != 0 ? 1f : 0f);
                AdvanceSluice(lever, work.workAge);
                if (work.grist >= 1f) FinishWork();
                return;
            // Trade 4: Press restarts the replay. During the replay, each note is played once, and
            // sounded stops a note from repeating across frames.
            case 4:
                if (commit) { StartPeal(); return; }
                int note = ListeningNote;
                if (note >= 0 && note != work.sounded) { PlayChime(work.pattern[note]); work.sounded = note; }
                // Input waits until the replay is over, which takes 0.58 seconds per note plus
                // 0.2. Example: three notes take 1.94 seconds after replayFrom.
                if (work.workAge - work.replayFrom < work.cutLength * 0.58f + 0.2f) return;
                // Left strikes bell 0, Down strikes bell 1 and Right strikes bell 2. If several
                // are pressed, they win in that order.
                int struck = cursor != 0 ? 0 : (buttons & CraftButtons.Down) != 0 ? 1 : hand > 0 ? 2 : -1;
                if (struck < 0) return;
                PlayChime(struck);
                work.lastBell = struck; work.struckAt = work.workAge;
                // A wrong bell replays the whole pattern and sets progress back to stage 0.
                if (work.pattern[work.stage] != struck) { StartPeal(); ShowWorkHint("Слушай снова"); return; }
                work.stage++; work.workHint = null;
                if (work.stage == work.cutLength) FinishWork();
                return;
            // Trade 5: Turn toggles between the crossbow and snare outcomes, and choice cycles
            // through four holes. Press must land on pattern[stage].
            case 5:
                if ((buttons & CraftButtons.Turn) != 0) work.timberBow = !work.timberBow;
                work.choice = (work.choice + hand - cursor + 4) % 4;
                if (!commit) return;
                if (work.choice != work.pattern[work.stage]) { ShowWorkHint("Шипы упираются"); return; }
                // After the first correct press, choice jumps to a hole 1 to 3 steps past the next
                // target, so it never starts on that target.
                if (++work.stage == 2) FinishWork();
                else { work.choice = (work.pattern[work.stage] + 1 + workRandom.Next(3)) % 4; ShowWorkHint("Вторая вязка"); }
                return;
        }
    }

    /// <summary>
    /// A null message clears the text but still restarts the 1.65-second timer.
    /// </summary>
    private void ShowWorkHint(string message) { work.workHint = message; work.hintUntil = work.workAge + 1.65f; }

    /// <summary>
    /// Reads the stream at the last simulated tick rather than wall time, so it agrees with
    /// AdvanceSluice's final step.
    /// </summary>
    float MillStream { get { return MillStreamAt(work.millTick * MillStep); } }
    bool MillInBand { get { return Mathf.Abs(work.millGate - MillStream) <= MillBandHalf; } }
    /// <summary>
    /// Two sines around 0.5 keep the stream between 0.2 and 0.8. The seed shifts their phase for
    /// each session.
    /// </summary>
    float MillStreamAt(float t) { return 0.5f + 0.21f * Mathf.Sin(t * 0.86f + work.millSeed * 0.27f) + 0.09f * Mathf.Sin(t * 1.57f + work.millSeed); }
    /// <summary>
    /// A sine plus centred Perlin noise; it is added to the handle to give the gate.
    /// </summary>
    float MillSwayAt(float t) { return 0.072f * Mathf.Sin(2.05f * t + work.millSeed) + 0.18f * (Mathf.PerlinNoise(work.millSeed, t * 0.82f) - 0.5f); }

    /// <summary>
    /// Catches the simulation up to the elapsed time in fixed MillStep ticks, so the outcome does
    /// not depend on frame rate. It stops early once the grist is full.
    /// </summary>
    void AdvanceSluice(float lever, float elapsed)
    {
        int due = Mathf.FloorToInt(elapsed / MillStep);
        while (work.millTick < due && work.grist < 1f)
        {
            float t = ++work.millTick * MillStep;
            float sway = MillSwayAt(t);
            // The handle moves 0.73 per second times the lever. The clamp to [-sway, 1-sway] keeps
            // handle+sway within 0..1.
            work.millHandle = Mathf.Clamp(work.millHandle + lever * 0.73f * MillStep, -sway, 1f - sway);
            work.millGate = Mathf.Clamp01(work.millHandle + sway);
            bool inBand = Mathf.Abs(work.millGate - MillStreamAt(t)) <= MillBandHalf;
            // Grist gains 0.23 per second inside the band and loses 0.145 outside it. Example:
            // starting from 0, it takes about 4.35 seconds wholly in the band to finish.
            work.grist = Mathf.Clamp01(work.grist + MillStep * (inBand ? 0.23f : -0.145f));
        }
    }

    /// <summary>
    /// Gives the index of the note being replayed, with 0.58 seconds per note. It returns -1 before
    /// the replay, after the last note, and in the final 24% of each slot. Example: 1.0 seconds in
    /// gives 1.72, so index 1; 1.3 seconds gives 2.24, so index 2.
    /// </summary>
    int ListeningNote
    {
        get { float note = (work.workAge - work.replayFrom) / 0.58f; int index = Mathf.FloorToInt(note); return index < 0 || index >= work.cutLength || note - index >= 0.76f ? -1 : index; }
    }

    /// <summary>
    /// Restarts the replay from now and clears progress, and sounded is reset so that the first
    /// note sounds again.
    /// </summary>
    void StartPeal()
    {
        work.replayFrom = work.workAge;
        work.stage = 0; work.sounded = -1;
    }

    /// <summary>
    /// Resets the shared state for a new bench, with the oil mark random between 0.33 and 0.73.
    /// timberBow starts true on odd order counts, so consecutive orders default to different
    /// outputs.
    /// </summary>
    private void BeginWork(Worksite site)
    {
        work.bench = site; work.workHelp = false; work.choice = work.stage = 0; work.workAge = work.measure = work.grist = 0f; work.workHint = null; work.pouring = false;
        float jitter = (float)workRandom.NextDouble(); work.oilMark = 0.33f + 0.4f * jitter;
        work.struckAt = -10f; work.timberBow = site.orders % 2 == 1;
        switch (site.trade)
        {
            // Trade 1 builds a random walk through orthogonally adjacent, unvisited cells, up to 6
            // long. The walk is rebuilt until it is at least 4 long.
            case 1:
                do
                {
                    work.pattern[0] = work.cut[0] = workRandom.Next(9);
                    // The first cell counts as already cut, so the player starts at cutCount 1.
                    work.cutCount = work.cutLength = 1;
                    while (work.cutLength < 6)
                    {
                        int previous = work.pattern[work.cutLength - 1], next = -1, kept = 0;
                        // workRandom.Next(++kept) == 0 replaces the pick with probability 1/kept,
                        // which chooses uniformly among the valid neighbours in one pass.
                        for (int cell = 0; cell < 9; cell++)
                            if (Mathf.Abs(cell % 3 - previous % 3) + Mathf.Abs(cell / 3 - previous / 3) == 1 && Array.IndexOf(work.pattern, cell, 0, work.cutLength) < 0 && workRandom.Next(++kept) == 0) next = cell;
                        // At a dead end the walk stops; the outer loop retries if it is shorter
                        // than 4.
                        if (next < 0) break;
                        work.pattern[work.cutLength++] = next;
                    }
                } while (work.cutLength < 4);
                return;
            case 2:
                // Each herb asks for 1 to 3 pinches.
                for (int herb = 0; herb < 3; herb++) { work.herbWanted[herb] = 1 + workRandom.Next(3); work.herbIn[herb] = 0; }
                return;
            case 3:
                // The handle is offset by the starting sway so that the gate opens at exactly 0.2.
                work.millTick = 0;
                work.millSeed = (float)workRandom.NextDouble() * 512f;
                work.millGate = 0.2f;
                work.millHandle = work.millGate - MillSwayAt(0f);
                return;
            case 4:
                // The pattern has 3 notes on an even order count and 4 on an odd one. Each note
                // adds 1 or 2 mod 3 to the one before, so no note repeats back to back.
                work.cutLength = 3 + site.orders % 2;
                for (int rung = 0; rung < work.cutLength; rung++)
                    work.pattern[rung] = rung == 0 ? workRandom.Next(3) : (work.pattern[rung - 1] + 1 + workRandom.Next(2)) % 3;
                StartPeal();
                return;
            case 5:
                // The mortise holds 1 to 4 in a Fisher–Yates shuffle. The two target holes differ,
                // and the starting choice differs from the first target.
                for (int hole = 0; hole < 4; hole++) work.mortise[hole] = hole + 1;
                for (int i = 3; i > 0; i--)
                {
                    int j = workRandom.Next(i + 1);
                    int held = work.mortise[i];
                    work.mortise[i] = work.mortise[j]; work.mortise[j] = held;
                }
                work.pattern[0] = workRandom.Next(4);
                work.pattern[1] = (work.pattern[0] + 1 + workRandom.Next(3)) % 4;
                work.choice = (work.pattern[0] + 1 + workRandom.Next(3)) % 4;
                return;
        }
    }

    /// <summary>
    /// Clearing the bench first makes StepWork stop using it. The site is then unavailable for 32
    /// seconds, and its order count rises, which flips the parity-based setup in BeginWork.
    /// </summary>
    void FinishWork()
    {
        Worksite site = work.bench; work.bench = null;
        ++site.orders; site.ready = craftTime + 32f;
        switch (site.trade)
        {
            case 0:
                // Finds the unlit torch nearest the site door, if there is one.
                Fixture torch = null; float reach = float.PositiveInfinity;
                foreach (Fixture lamp in torches) { float distance = (site.door - (Vector2)lamp.position).sqrMagnitude; if (!lamp.lit && distance < reach) { torch = lamp; reach = distance; } }
                if (torch != null) SetTorchLit(torch, true);
                AwardItem(FordItem.Oil, 2);
                work.workNotice = torch == null ? "Все огни горят. Масло готово." : "Дозорный факел зажжён. Масло готово.";
                break;
            case 1:
                // The base is 2 loaves, plus one taken from the site's flour or else from the
                // player's flour. One loaf is dropped at the door and the rest are awarded.
                // Example: with flour, 3 pieces means 2 awarded and 1 dropped.
                int pieces = 2;
                if (site.flour > 0) { --site.flour; ++pieces; }
                else if (ItemCount(FordItem.Flour) > 0) { TakeItem(FordItem.Flour, 1); ++pieces; }
                AwardItem(FordItem.Bread, pieces - 1);
                SpawnItem(FordItem.Bread, 1, site.door);
                work.workNotice = pieces > 2 ? "Мука мельника дала лишний каравай." : "Один каравай оставлен у пекарни.";
                break;
            case 2: AwardItem(FordItem.Bandage, 1); AwardItem(FordItem.WispSalt, 1); SpawnItem(FordItem.Bandage, 1, site.door); work.workNotice = "У дома оставлена перевязь. Соль готова."; break;
            case 3:
                // The flour goes to the nearest trade 1 site holding fewer than 3. If there is
                // none, it is dropped at the mill door. Either way the player gets 2.
                Worksite granary = null; float nearest = float.PositiveInfinity;
                foreach (Worksite mill in worksites) { float distance = (mill.door - site.door).sqrMagnitude; if (mill.trade == 1 && mill.flour < 3 && distance < nearest) { granary = mill; nearest = distance; } }
                if (granary != null) ++granary.flour;
                else SpawnItem(FordItem.Flour, 1, site.door);
                AwardItem(FordItem.Flour, 2);
                work.workNotice = granary != null ? "Мука доставлена в пекарню." : "Амбары полны. Мука у мельницы.";
                break;
            case 4:
                // Animals within 180 units of the door (180 squared is 32400) leave now. bellUntil
                // also drives the swing in DrawBelfry.
                bellUntil = craftTime + 40f;
                foreach (Animal animal in fauna) if ((animal.at - site.door).sqrMagnitude < 32400f) animal.depart = craftTime;
                AwardItem(FordItem.WispSalt, 1);
                work.workNotice = "Дозор указывает на раненых и руны.";
                break;
            case 5:
                // Only the first completion restores the bridge's trail nodes and sprite; later
                // completions only award items.
                bool rebuilt = !bridgeMended;
                if (rebuilt)
                {
                    bridgeMended = true;
                    foreach ((int node, byte kind) in bridgeTrail) trail[node] = kind;
                    SetDrawing(bridgeArt, library["RepairBridge"].Find("Repaired").frames[0]);
                }
                if (work.timberBow) { AwardItem(FordItem.Crossbow, 1); AwardItem(FordItem.Bolt, 3); }
                else AwardItem(FordItem.Snare, 1);
                work.workNotice = (rebuilt ? "Мост открыт. " : "") + (work.timberBow ? "Готовы арбалет и три болта." : "Силки готовы к установке.");
                break;
        }
        // These rewards and the next worksite search follow every trade.
        work.noticeUntil = craftTime + 5.5f;
        AwardCoins(2);
        RecordWatchCraft();
        FindWorksite(craftTime);
    }

    /// <summary>
    /// Outside the council scene, the bell swings for three ring lengths from bellUntil-40, which
    /// is the moment FinishWork set it. A bellUntil of 0 means it never rang.
    /// </summary>
    void DrawBelfry(float time)
    {
        if (!bellArt) return;
        Drawing belfry = library["Belfry"]; Motion ring = belfry.Find("Ring");
        float elapsed = time - (bellUntil - 40f);
        bool swinging = bellUntil > 0f && elapsed < ring.length * 3f;
        DrawPatrolRinger(CouncilElapsed);
        if (BellCutscene)
        {
            // In the cutscene, council time drives the swing, and a toll sounds once per ring
            // length after ring.times[1]. councilStroke stops the same stroke from tolling twice.
            elapsed = CouncilElapsed; swinging = true;
            Motion pull = PatrolCeremony ? null : councilCaller != null ? councilCaller.role.Find("Work") : null;
            if (pull != null)
            {
                SetDrawing(councilCaller.figure, pull.At(elapsed));
                PoseFigure(councilCaller.figure, councilCaller.at, 0f, 0);
                // The caller's held item is hidden while they pull the rope.
                SpriteRenderer held = Owner(councilCaller).hand; if (held) held.enabled = false;
            }
            int stroke = Mathf.FloorToInt((elapsed - ring.times[1]) / ring.length);
            if (stroke >= 0 && stroke != councilStroke) { councilStroke = stroke; if (councilToll) BellAudio().PlayOneShot(councilToll, 1.75f); }
        }
        else councilStroke = -1;
        SetDrawing(bellArt, swinging ? ring.At(elapsed) : belfry.Find("Still").frames[0]);
    }

    /// <summary>
    /// Lazily adds one AudioSource that chimes and tolls share.
    /// </summary>
    AudioSource BellAudio()
    {
        if (chimes) return chimes;
        chimes = gameObject.AddComponent<AudioSource>();
        chimes.playOnAwake = false;
        chimes.volume = 0.26f;
        return chimes;
    }

    /// <summary>
    /// On first use, synthesizes a one-second clip for bell 0, 1 or 2: 22050 mono samples at 22050
    /// Hz, cached in tones.
    /// </summary>
    void PlayChime(int which)
    {
        if (!tones[which])
        {
            float[] note = { 220f, 277.18f, 329.63f };
            float fundamental = note[which];
            float[] samples = new float[22050];
            for (int i = 0; i < samples.Length; i++)
            {
                float t = i / 22050f, angle = 2f * Mathf.PI * fundamental * t;
                float attack = Mathf.Min(1f, t * 160f);
                // Three decaying partials at 1, 2.41 and 4.06 times the fundamental. The attack
                // ramp reaches full volume after 1/160 of a second.
                samples[i] = attack * (0.46f * Mathf.Exp(-4.8f * t) * Mathf.Sin(angle) + 0.2f * Mathf.Exp(-7f * t) * Mathf.Sin(angle * 2.41f) + 0.08f * Mathf.Exp(-12f * t) * Mathf.Sin(angle * 4.06f));
            }
            tones[which] = AudioClip.Create("Колокол " + (which + 1), samples.Length, 1, 22050, false);
            tones[which].SetData(samples, 0);
        }
        BellAudio().PlayOneShot(tones[which]);
    }

    void DisposeCrafts()
    {
        foreach (AudioClip tone in tones) if (tone) Destroy(tone);
    }

    /// <summary>
    /// Does nothing if the album is missing. A headless world loads only three creatures.
    /// </summary>
    void LoadExtensionDrawings()
    {
        TextAsset album = Resources.Load<TextAsset>("FordFlat/Creatures/Drawings");
        if (!album) return;
        foreach (ExtensionDrawing item in JsonUtility.FromJson<ExtensionAlbum>(album.text).drawings)
        {
            if (netHeadlessWorld && item.name != "Werewolf" && item.name != "Vampire" && item.name != "BatFlight") continue;
            Texture2D atlas = Resources.Load<Texture2D>("FordFlat/Creatures/" + item.name);
            // Rows are a rounded-up division. Example: 10 frames in 4 columns need 3 rows. An
            // atlas of any other size throws.
            int rows = (item.frameCount + item.columns - 1) / item.columns;
            if (!atlas || atlas.width != item.width * item.columns || atlas.height != item.height * rows) throw new InvalidOperationException("Incorrect Ford drawing atlas: " + item.name);
            // The pivot is normalized, and y is flipped so that pivotY counts down from the top.
            Vector2 ground = new Vector2(item.pivotX / (float)item.width, 1f - item.pivotY / (float)item.height);
            Sprite[] frames = new Sprite[item.frameCount];
            for (int i = 0; i < frames.Length; i++)
            {
                // Frames run left to right from the top row, while texture rows count up from the
                // bottom, hence rows - 1 - row.
                Rect rectangle = new Rect(i % item.columns * item.width, (rows - 1 - i / item.columns) * item.height, item.width, item.height);
                Sprite frame = Sprite.Create(atlas, rectangle, ground, 32f);
                frame.name = item.name + "_" + i;
                frame.hideFlags = HideFlags.DontSave;
                frames[i] = frame;
                // Every sprite is recorded so that ReleaseExtensionDrawings can destroy it.
                extensionFrames.Add(frame);
            }
            Motion[] motions = new Motion[item.clips.Length];
            for (int i = 0; i < motions.Length; i++)
            {
                ExtensionClip clip = item.clips[i];
                Sprite[] part = new Sprite[clip.count];
                float[] times = new float[clip.count];
                Array.Copy(frames, clip.start, part, 0, clip.count);
                // Frames are evenly spaced by clip.seconds, and the clip length is count times
                // seconds.
                for (int j = 0; j < times.Length; j++) times[j] = clip.seconds * j;
                motions[i] = new Motion { name = clip.name, frames = part, times = times, length = clip.count * clip.seconds };
            }
            library.Add(item.name, new Drawing { name = item.name, still = frames[0], motions = motions });
            // Four creatures also get a Winter key that points to the same drawing.
            if (item.name == "Werewolf" || item.name == "Vampire" || item.name == "Witch" || item.name == "Engineer") library.Add(item.name + "Winter", library[item.name]);
        }
    }

    void ReleaseExtensionDrawings()
    {
        // Uses Destroy in play mode and DestroyImmediate in the editor.
        foreach (Sprite frame in extensionFrames)
            if (Application.isPlaying) Destroy(frame); else DestroyImmediate(frame);
        extensionFrames.Clear();
    }

    /// <summary>
    /// These factories differ only in their JobWork kind; only Supply carries an item.
    /// </summary>
    static JobStop CollectJobItem(JobPlace place, string note) { return new JobStop(place, JobWork.Gather, note, FordItem.None); }
    static JobStop DeliverJobItem(JobPlace place, string note) { return new JobStop(place, JobWork.Deliver, note, FordItem.None); }
    static JobStop RushJobItem(JobPlace place, string note) { return new JobStop(place, JobWork.Fresh, note, FordItem.None); }
    static JobStop InspectJobSite(JobPlace place, string note) { return new JobStop(place, JobWork.Inspect, note, FordItem.None); }
    static JobStop SupplyJobItem(JobPlace place, FordItem item, string note) { return new JobStop(place, JobWork.Supply, note, item); }
    static JobStop LightJobTorch(JobPlace place, string note) { return new JobStop(place, JobWork.Light, note, FordItem.None); }

    // Sites fixed at authoring time: approaches and nearest lamps are resolved once against the loaded map.
    void PrepareVillageJobs()
    {
        // For each site, this stores a standing spot, the nearest torch (lit or not) and a
        // standing spot 5 units above that torch.
        for (int site = 0; site < VillageJobSites.Length; site++)
        {
            Vector2 about = VillageJobSites[site].Item2;
            jobApproaches[site] = FindVillageJobApproach(about);

            float nearest = float.PositiveInfinity;
            foreach (Fixture lamp in torches)
            {
                float distance = (about - (Vector2)lamp.position).sqrMagnitude;
                if (distance < nearest) { nearest = distance; jobTorches[site] = lamp; }
            }
            if (jobTorches[site] != null)
                jobTorchApproaches[site] = FindVillageJobApproach((Vector2)jobTorches[site].position + Vector2.up * 5f);
        }
        villageJobsReady = true;
    }

    // The nearest open trail node around {about} where a hand can stand, clear of every clearing on the map.
    Vector2 FindVillageJobApproach(Vector2 about)
    {
        // Searches a square of nodes reaching 110 units around the node, keeping the closest open,
        // standable one that is more than 23 units from every clearing. If none qualifies, it
        // returns the point it was given.
        int about_node = Node(about);
        int reach = Mathf.CeilToInt(110f / wildMap.step);
        float shortest = float.PositiveInfinity;
        Vector2 approach = about;
        for (int vy = Mathf.Max(0, about_node / trailWidth - reach); vy < Mathf.Min(trailHeight, about_node / trailWidth + reach + 1); vy++)
        for (int vx = Mathf.Max(0, about_node % trailWidth - reach); vx < Mathf.Min(trailWidth, about_node % trailWidth + reach + 1); vx++)
        {
            if (!OpenNode(vx, vy)) continue;
            Vector2 point = TrailPoint(vx + vy * trailWidth);
            float distance = (point - about).sqrMagnitude;
            // The distance test comes first, so farther nodes skip the standing and clearing
            // checks.
            if (distance >= shortest || !CanStand(point)) continue;
            bool theirs = false;
            foreach (Clearing place in wildMap.sites)
                if ((place.Point - point).sqrMagnitude <= 529f) { theirs = true; break; }
            if (!theirs) { shortest = distance; approach = point; }
        }
        return approach;
    }

    void ForgetVillageJob(Resident person) { jobCards.Remove(person); }
    void ResetVillageJobs() { jobCards.Clear(); remoteJob = null; villageFieldOrderDone = false; }
    // At dawn every journal's count of finished tasks starts over.
    void VillageJobsAtDawn() { foreach (JobCard card in jobCards.Values) card.completedToday = 0; }

    // A resident's journal, created on first use and given a new first order whenever their trade changes.
    JobCard EnsureVillageJob(Resident person, int trade)
    {
        // Returns null before PrepareVillageJobs has run, or when the trade is out of range.
        if (!villageJobsReady || person == null || trade < 0 || trade >= VillageJobBook.Length) return null;
        JobCard card;
        if (!jobCards.TryGetValue(person, out card))
        {
            // A new card gets an offset from 0 to 7 and an odd stride from 1 to 7. Its trade of -1
            // forces the first-order selection below.
            card = new JobCard { trade = -1, offset = workRandom.Next(8), stride = 2 * workRandom.Next(4) + 1 };
            jobCards.Add(person, card);
        }
        if (card.trade != trade)
        {
            card.trade = trade; card.stage = 0; card.readyAt = 0f;
            SelectFirstVillageOrder(card);
        }
        // The deadline is measured against Time.timeSinceLevelLoad. Checks are skipped while the
        // council is active, and each overdue check steps back one stage.
        if (!CouncilActive && card.stage > 0 && StopFor(card).work == JobWork.Fresh && Time.timeSinceLevelLoad > card.readyAt)
        {
            // A fresh delivery that was not made in time sends the journal back to the previous step.
            card.readyAt = 0f;
            card.stage--;
        }
        return card;
    }

    // A fresh journal opens on the order whose first place has the fewest other active journals nearby.
    void SelectFirstVillageOrder(JobCard card)
    {
        // Each candidate profile is (offset+(rotation+candidate)*stride+trade)&7. A card counts as
        // crowding if it has a trade, has finished fewer than 2 today and has a waypoint within
        // 104 units (10816 is 104 squared) of the candidate's first stop.
        int reach = card.offset;
        int minimum = int.MaxValue;
        int steps = VillageJobBook[card.trade].Length;
        for (int candidate = 0; candidate < steps; candidate++)
        {
            int profile = (reach + ((card.rotation + candidate) * card.stride) + card.trade) & 7;
            JobStop opening = VillageJobBook[card.trade][profile].stops[0];
            int tired = 0;
            foreach (JobCard other in jobCards.Values)
                if (other != card && other.trade >= 0 && other.completedToday < 2
                    && (JobWaypoint(opening) - JobWaypoint(StopFor(other))).sqrMagnitude < 10816f) tired++;
            if (tired < minimum)
            {
                minimum = tired;
                // The offset is solved back so that candidate 0 reproduces the chosen profile.
                // Example: rotation 0, stride 3, trade 1 and profile 6 give offset 5, and 5+0+1 is
                // 6.
                card.offset = (profile - card.rotation * card.stride - card.trade) & 7;
                card.offer = profile;
                // A profile with no nearby rivals cannot be beaten, so the search stops.
                if (minimum == 0) break;
            }
        }
    }

    // Host and solo read the board locally; a guest uses the journal the host sent.
    JobCard LocalVillageJob { get { return !NetGuest ? EnsureVillageJob(localResident, profession) : remoteJob; } }
    /// <summary>
    /// A card's offer chooses the order within its trade, and its stage chooses the stop within
    /// that order.
    /// </summary>
    static VillageOrder OrderFor(JobCard card) { return VillageJobBook[card.trade][card.offer]; }
    static JobStop StopFor(JobCard card) { return OrderFor(card).stops[card.stage]; }
    /// <summary>
    /// Light stops aim at the torch's standing spot when the site found a torch.
    /// </summary>
    Vector2 JobWaypoint(JobStop stop) { return stop.work == JobWork.Light && jobTorches[(int)stop.place] != null ? jobTorchApproaches[(int)stop.place] : jobApproaches[(int)stop.place]; }

    // A waypoint is in reach when it is close and the ground sampled between stays standable.
    bool JobCanApproach(Vector2 from, Vector2 to)
    {
        // The limit is 24 units (576 is 24 squared), and ground is sampled at the quarter, half
        // and three-quarter points.
        if ((to - from).sqrMagnitude > 576f) return false;
        return CanStand(Vector2.Lerp(from, to, .25f)) && CanStand(Vector2.Lerp(from, to, .5f)) && CanStand(Vector2.Lerp(from, to, 0.75f));
    }

    bool CanUseVillageJob
    {
        get { return villageJobsReady && !wolfForm && !ChangingShape && !WatchFinished && !CouncilActive && !CraftOpen && ResidentCanAct(localResident); }
    }
    bool VillageJobNear
    {
        get
        {
            if (!CanUseVillageJob) return false;
            JobCard card = LocalVillageJob;
            // A job stays offered while fewer than 2 have been finished today, or while a started
            // order is still under way.
            return card != null && (card.completedToday < 2 || card.stage > 0) && JobCanApproach(feet, JobWaypoint(StopFor(card)));
        }
    }
    string VillageJobPrompt
    {
        get
        {
            JobCard card = LocalVillageJob;
            if (card == null) return "Работа";
            switch (StopFor(card).work)
            {
                case JobWork.Gather: return "Забрать";
                case JobWork.Deliver:
                case JobWork.Fresh: return "Доставить";
                // Once readyAt is set, an Inspect stop shows the second prompt.
                case JobWork.Inspect: return card.readyAt > 0f ? "Сверить" : "Осмотреть";
                case JobWork.Supply: return "Сдать";
                case JobWork.Light: return "Огонь";
                default: return "Работа";
            }
        }
    }
}
}
