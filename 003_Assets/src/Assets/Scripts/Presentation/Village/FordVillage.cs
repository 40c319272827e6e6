/*
 * Holds the state of the village presentation component for HUD, council, work, jobs, market,
 * networking, patrols, weather and path search, and implements the flat HUD's input handling and
 * pixel-font drawing. Each frame UpdateFlatHudInput computes the HUD scale and safe area. It
 * offers input to one layer at a time, in this order: online menu, council, crafting, market, then
 * the help guide, and stops at the first that takes it. Only after all of them, and only while the
 * local resident can act, does it read digit keys and pointer presses on the belt to select, move
 * or drop items. Pointer positions become GUI units measured from the top-left of the safe area
 * and divided by the scale, and every belt and help rectangle is laid out in those units. Text is
 * drawn glyph by glyph from a 16-column atlas whose character map and advance widths are loaded
 * once and shared statically.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        #region Interface

        /// <summary>
        /// True while the guide is open. F1, Escape or a click on the help chrome toggles it, and
        /// while it is set the belt ignores all pointer and digit input.
        /// </summary>
        bool hudHelp;
        /// <summary>
        /// Set once the pointer travels past the drag threshold after pressing a pocket. On release
        /// it decides between move or drop and a plain select.
        /// </summary>
        bool hudDragged;
        /// <summary>
        /// Current guide page, always 0 to 2 because arrow keys wrap it with modulo 3.
        /// </summary>
        int guideLeaf;
        /// <summary>
        /// Unscaled time the current pocket press began. InspectingPocket measures the hold
        /// duration from it.
        /// </summary>
        float pocketPressedAt;
        string tipName;
        string tipDescription;
        const string HearthArt = "FordFlat/Hearth/";
        /// <summary>
        /// Number of pockets on the belt, which is also the count of digit keys (1 to 5) read as
        /// slot shortcuts.
        /// </summary>
        const int BeltSlots = 5;
        const int PocketWidth = 38;
        const int PocketPitch = 42;
        /// <summary>
        /// Four pitches plus one pocket: 4 * 42 + 38 = 206, so the belt ends exactly at the last
        /// pocket's right edge.
        /// </summary>
        const int BeltWidth = 206;




        /// <summary>
        /// Shared by every instance and filled lazily by LoadLettering; the non-null atlas is what
        /// marks the pair as loaded.
        /// </summary>
        static HearthAlphabet lettering;
        static Texture2D letterAtlas;

        #endregion

        #region Fitting

        static Texture2D fittingsInk;

        Vector2 hudPress;
        /// <summary>
        /// Eases between 0 and 1 toward whether any slot is active, and drives how strongly the
        /// selected pocket is marked.
        /// </summary>
        float pocketHighlight;
        /// <summary>
        /// Eased value that moves toward 3 in wolf form and toward runeCount otherwise, at 4.5
        /// units per unscaled second.
        /// </summary>
        float runeImprint;
        /// <summary>
        /// Resident the HUD state was last synced to. When localResident differs, the eased values
        /// snap to their targets and any pending press is cleared.
        /// </summary>
        Resident hudTraveller;

        #endregion

        #region Folio

        SpriteRenderer targetSeal;
        bool satchelReady;
        FordGameUpdate gameUpdate;
        bool updatePage;

        #endregion

        #region Watch

        const float SaltSeconds = 27f;
        const float BreadSeconds = 22f;
        const float MarkStep = 8f;
        const float PrintLife = 6.4f;
        const float SaltPrintLife = 9.5f;
        const int PrintsPerResident = 12;
        /// <summary>
        /// 12 * 12 = 144 prints in total.
        /// </summary>
        const int PrintCapacity = PrintsPerResident * 12;
        const float SnareSeconds = 7f;
        const float BoltSeconds = 4f;

        Sprite waxSeal, bootPrint, bootHeel, pawPrint, pawPad;
        Sprite trapSet, trapClosing, trapShut, chalkDust, flightBolt;

        #endregion

        #region Craft

        bool craftProofFlags, craftFixture;
        bool craftProved, craftEntered, craftSawHelp, craftClosedHelp;
        int craftProvedCount, proofCraftOrder;
        float craftProofStart, craftProofNext, craftProofTrace;
        string craftReceipt;
        const byte ProofWire = 242;
        bool qaOptionsRead;
        FordVillage.GameProofState qa;
        bool motionProbeChecked;
        MotionProbe proof;

        #endregion

        #region Online.Craft

        const byte CraftCommand = 40;
        FordVillage.CraftHeld netLastHeld;
        bool netHadBench;

        #endregion

        #region Online.Menu

        bool onlineMenu;
        LobbyField writingField = LobbyField.None;
        Keyboard lobbyKeyboard;
        int lobbyPage;
        bool netHasWeather;
        bool netFaunaInitialized;
        int netAnimalOrigin;
        TouchScreenKeyboard phoneKeyboard;
        bool phoneCouncil;

        #endregion

        #region Council

        /// <summary>
        /// Two negative sentinels, distinct from each other and from any non-negative value.
        /// </summary>
        const int Uncast = -2;
        const int Abstain = -1;
        const float BellOpens = 0.62f;
        const float BellCloses = 0.75f;
        const float BellCooldown = 90f;
        const float RingSeconds = 3f;
        const float TalkSeconds = 23f;
        const float VoteSeconds = 18f;
        const float VerdictSeconds = 6f;
        const float HuntStarts = 0.82f;
        CouncilPhase councilPhase;
        CouncilSeat CouncilCondemned;
        Resident councilCaller;
        int councilLastDay;
        int councilSpeaker;
        int councilBallot;
        int councilDawns;
        int spectatorIndex;
        float councilTime;
        float councilReadyAt;
        float councilBeganAt;
        bool councilTied;
        static Texture2D councilStamps;
        static Texture2D councilPortraits;
        const int CouncilPortraitSize = 24;
        const int CouncilPortraitColumns = 6;
        const int CouncilPortraitRows = 3;
        const int CouncilDraftLimit = 80;
        float councilWaitForVoice;
        Keyboard councilPen;
        CouncilPhase councilHudPhase;
        CouncilSeat councilHudOwner;
        Rect councilFlameBounds;
        const int CouncilBearings = 128;
        const float CouncilBayPitch = 44f;
        const float CouncilRowPitch = 43f;
        CouncilSheet ringSheet, fireSheet, deckSheet, postSheet, beamSheet, leverSheet, memorySheet;
        SpriteRenderer councilRing;
        SpriteRenderer councilFlame;
        Fixture councilHearth;
        bool councilLightVisible;
        CouncilBay enactedBay;
        Resident leverActor;
        float councilWalkLength;
        float councilSavedZoom;
        Vector2 councilSavedFocus;

        #endregion

        #region Work

        Worksite workTarget = Worksite.None;
        Vector2 bridgePivot;
        SpriteRenderer bridgeArt;
        SpriteRenderer bellArt;
        bool bridgeMended;
        float craftTime;
        float bellUntil;
        const float MillStep = 0.008333334f;
        const float MillBandHalf = 0.11f;
        AudioSource chimes;
        AudioClip councilToll;
        byte netBellClue;
        Vector2 netBellPoint;
        bool netBellKnown;

        #endregion

        #region Jobs

        const byte JobCommand = 49;
        const byte VillageExtensionVersion = 177;
        const int DailyOrderLimit = 2;
        const float VillageJobReach = 24f;
        JobCard remoteJob;
        bool villageJobsReady;
        bool villageFieldOrderDone;

        #endregion

        #region Market

        const byte NetMarketCommand = 50;
        const int StartingCoins = 3;
        const float MarketReach = 34f;
        MarketKeeper witchKeeper;
        MarketKeeper engineerKeeper;
        MarketKeeper openMarket;
        Sprite salvageFull;
        Sprite salvageEmpty;
        bool marketReady;
        bool marketWasNight;
        const int MarketRows = 4;
        const int RecipeSlotWidth = 36;
        const int RecipeSlotPitch = 39;
        int marketPage;

        #endregion

        #region Bats

        const byte NetBatFlight = 51;
        const float BatFlightSeconds = 1.8f;
        const float BatCooldown = 42f;
        const float RoostReach = 33f;
        const float BatHandoff = 0.93f;
        const float SunFlashSeconds = 1.75f;
        const float SunStunSeconds = 0.85f;
        const float SunSlowSeconds = 4.2f;
        bool vampireNight;

        #endregion

        #region Motion

        FordNetSession motionSession;
        int serverMotionTick, clientMotionSeq, clientMotionAck;
        float motionAccumulator;
        Vector2 predictedGround;
        Vector2 displayCorrection;
        double lastMotionPacket;
        double lastMotionAckTime;
        bool motionSpawned;

        #endregion

        #region Net

        FordNetSession net;
        BinaryWriter netWriter;
        int netRound, netSerial;
        int netLocalSequence, netSnapshotSequence;
        int netBaseCount;
        bool netReceived, netStartedHere;
        float netNextState;
        /// <summary>
        /// Stays -1 until a peer is recorded.
        /// </summary>
        int netActingPeer = -1;

        const byte NetStart = 1, NetSelect = 2, NetMoveSlot = 3, NetDrop = 4;
        const byte NetPickup = 5, NetUse = 6, NetInteract = 7, NetRescue = 8;
        const byte NetTransform = 9, NetTorch = 10, NetRing = 11, NetSpeak = 12;
        const byte NetVote = 13, NetTrade = 14;

        #endregion

        #region Patrol

        const float PatrolSightRange = 100f, PatrolSightCos = 0.6691306f; // cos 48°
        const float PatrolWalkSpeed = 34f, PatrolChaseSpeed = 48f;
        const float PatrolReleaseGrace = 8f, PatrolSafeRadius = 150f;
        const float PatrolWindup = 1.2f, PatrolShotDuration = 0.23f;
        const float PatrolChaseSeconds = 2.8f, PatrolReloadSeconds = 3.8f;

        const float PatrolPairGap = 24f;
        const float PatrolSpawnGap = 105f;

        /// <summary>
        /// Starts far in the past rather than at zero.
        /// </summary>
        float patrolAlertAt = -1000f;

        #endregion

        #region Patrol.Local

        const int SightEdges = 18;
        const float SightRefresh = 0.09f;

        int nextStain;
        float nextBloodSample;
        Mesh patrolMesh;
        Material patrolLineMaterial;
        MeshRenderer patrolRenderer;

        const float PatrolDusk = 0.73f;
        const double PatrolNightChance = 0.24;
        const float PatrolBriefingSeconds = 8f;

        int patrolRolledDay, patrolNightSeed;
        SpriteRenderer patrolBellRinger;
        Resident patrolRingingPerson;
        bool patrolRingerWasVisible;

        #endregion

        #region Presence

        Resident secondTraveller;
        bool secondMoving;
        float showTravellerUntil, sharedLook;
        SpriteRenderer travellerBadge;
        TravellerPose otherPose;

        #endregion

        #region Watch.Rules

        Vigil vigil;
        string watchResult = "";
        int watchJobs, watchDay;
        int hunterRunes, hunterWaypoint = -1;
        bool hunterIsWolf;
        Resident watchHunter;
        bool hunterMoving;
        Vector2 hunterDestination, hunterDirection;
        float hunterRepath, hunterStrike, hunterTransform, hunterGait;
        Drawing hunterCivilian;
        Resident rivalTraveller;
        static bool replayWatch, replayPair, replayDuel;
        static int replayJob = -1, replayOtherJob = -1;

        #endregion

        #region Work.Rules

        const int BoardWidth = 466, BoardHeight = 198;
        Texture2D workInstruments, workbenches;


        #endregion

        #region Reality

        public TextAsset layout;
        public Sprite ground;
        public Sprite lanternLight;
        public Texture2D paths;
        public Camera villageCamera;
        public Drawing[] drawings;
        public Material pixelMaterial;

        FordFlatVillage flatView;
        MaterialPropertyBlock bendProperties;
        float lastSceneryTime;

        Layout map;
        [SerializeField, HideInInspector] Transform renderedVillage;
        SpriteRenderer player;
        Vector2 feet, previousFeet;
        Vector2 cameraFocus, cameraVelocity;
        Vector2 lead, leadVelocity;
        float nextGust, gaitTime, idleTime;
        int profession;
        Motion action;
        float actionStart;
        bool netHeadlessWorld;
        Sprite trackedPose;
        bool trackedFlip;


        #endregion

        #region Art

        public TextAsset villageGeometry;
        public Texture2D joinery;
        public Texture2D lightOwners;

        int torchCount;
        bool torchLightsDirty;
        Fixture nearestTorch;
        GUIStyle torchPrompt;

        #endregion

        #region Actions

        Resident localResident;
        Motion exhale;

        #endregion

        #region Wild

        public TextAsset runeClearings, hareTrails;
        [SerializeField, HideInInspector] int runeCount;
        [SerializeField, HideInInspector] bool wolfForm;
        [SerializeField, HideInInspector] float morph;
        TrailMap wildMap;
        Drawing cairn;
        bool usedAltar;
        string runeMessage;
        float messageUntil;
        GUIStyle journeyText;
        Vector2? facadeRoot;

        [SerializeField, HideInInspector] int quarterTurn;
        float viewAngle, turnStart, turnTarget, turnVelocity, initialTurnVelocity;
        float viewSin;

        public Shader weatherShader;
        public AudioClip thunderClip;
        AudioSource thunder;
        [SerializeField, HideInInspector] FordVillage.NightWeather nightWeather;
        [SerializeField, HideInInspector] bool nightSelected;
        Vector4 weatherWeights = new Vector4(1f, 0f, 0f, 0f);
        Material skyMaterial;
        SpriteRenderer weatherVeil;
        float nextStrike = 4f, strikeSeed, airSeed = 0.41f;
        Vector2 strikeGround;

        int nextAnimalIdentity;

        byte[] trail;
        int trailWidth, trailHeight;
        int searchId;
        int[] queue;
        int[] parentNode;
        int[] visited;
        float nextWildSpawn;


        #endregion

        #region Interface.Input

        /// <summary>
        /// Long-press inspection applies only on touch: a pocket is held, has not been dragged, and
        /// 0.34 unscaled seconds have passed since the press.
        /// </summary>
        bool InspectingPocket =>
            MobileTouchActive && hudPointerSlot >= 0 && !hudDragged &&
            Time.unscaledTime - pocketPressedAt >= 0.34f;
        /// <summary>
        /// Also true for the single frame in which the guide was toggled, since hudClosedOn is
        /// stamped with that frame, so that click cannot reach anything else.
        /// </summary>
        bool HudConsumesInput =>
            OnlineMenuOpen || MarketOpen || hudHelp || hudClosedOn == Time.frameCount;
        /// <summary>
        /// When the app loses focus, a half-finished pocket press is discarded so a release outside
        /// the app cannot later move or drop an item.
        /// </summary>
        void OnApplicationFocus(bool focused)
        {
            if (!focused)
            {
                ForgetHudPress();
                // The council draft is kept when a touch-screen keyboard exists, and closed
                // otherwise.
                if (phoneKeyboard == null) CloseCouncilDraft();
            }
        }
        /// <summary>
        /// On desktop this is the whole screen. On touch it is Screen.safeArea, falling back to the
        /// full screen if the reported area has zero width or height.
        /// </summary>
        static Rect HudSurface
        {
            get
            {
                Rect safe = new Rect(0, 0, Screen.width, Screen.height);
                if (!MobileTouchActive) return safe;
                Rect area = Screen.safeArea;
                return area.width > 0 && area.height > 0 ? area : safe;
            }
        }
        static Vector2 HudPoint(Vector2 screen, float scale)
        {
            return HudPointOn(HudSurface, screen, scale);
        }
        /// <summary>
        /// Converts an Input System position (origin bottom-left) into GUI units (origin top-left
        /// of the safe rect), e.g. safe 0,0,1920,1080 with scale 3 maps screen (960, 540) to (320,
        /// 180).
        /// </summary>
        static Vector2 HudPointOn(Rect safe, Vector2 screen, float scale)
        {
            return new Vector2(screen.x - safe.xMin, safe.yMax - screen.y) / scale;
        }
        /// <summary>
        /// Fits a 560 by 310 unit layout into the safe area, clamped to 0.1 to 5. For example, a
        /// 2340 by 1080 area gives min(4.18, 3.48) = 3.48.
        /// </summary>
        static float PhoneHudScale(Rect safe)
        {
            return Mathf.Max(
                0.1f,
                Mathf.Min(5f, Mathf.Min(safe.width / 560f, safe.height / 310f)));
        }
        /// <summary>
        /// Desktop uses whole-number scales from a 620 by 360 base, clamped 1 to 4, e.g. 1920 by
        /// 1080 gives floor(min(3.10, 3.0)) = 3. Touch uses the fractional phone scale.
        /// </summary>
        static float HudScale =>
            MobileTouchActive ? PhoneHudScale(HudSurface)
                : Mathf.Clamp(Mathf.Floor(Mathf.Min(Screen.width / 620f, Screen.height / 360f)), 1, 4);

        /// <summary>
        /// Centred horizontally, 57 units above the bottom and one pocket high. With w = 640, x =
        /// floor(434 * 0.5) = 217.
        /// </summary>
        static Rect BeltBounds(float w, float h) =>
            new Rect(Mathf.Floor((w - BeltWidth) * 0.5f), h - 57, BeltWidth, PocketWidth);
        static Rect PocketBounds(Rect belt, int slot) =>
            new Rect(belt.x + slot * PocketPitch, belt.y, PocketWidth, PocketWidth);
        static Rect HelpTab(float w) => new Rect(w - 41, 7, 32, 42);
        /// <summary>
        /// At most 482 wide and always 254 tall, centred, with 8 units of margin on each side when
        /// the screen is narrow.
        /// </summary>
        static Rect HelpWindow(float w, float h)
        {
            float width = Mathf.Min(482f, w - 16);
            return new Rect(Mathf.Floor((w - width) * 0.5f),
                Mathf.Floor((h - 254f) * 0.5f), width, 254f);
        }
        /// <summary>
        /// Pockets are 38 wide on a 42 pitch, so a pointer in the 4-unit gaps, or off the belt,
        /// returns -1.
        /// </summary>
        static int PocketUnder(Rect belt, Vector2 pointer)
        {
            for (int slot = 0; slot < BeltSlots; slot++)
                if (PocketBounds(belt, slot).Contains(pointer)) return slot;
            return -1;
        }
        void ForgetHudPress() { hudPointerSlot = -1; hudDragged = false; }

        /// <summary>
        /// Called every frame. Each open layer that handles input returns early and clears the
        /// pocket press, so at most one layer acts per frame.
        /// </summary>
        void UpdateFlatHudInput()
        {
            int target = wolfForm ? 3 : runeCount;
            // Resets on a change of controlled resident, so eased values do not animate from the
            // previous resident's state.
            if (hudTraveller != localResident)
            {
                hudTraveller = localResident;
                runeImprint = target;
                pocketFocus = ActiveSlot;
                pocketHighlight = ActiveSlot >= 0 ? 1f : 0f;
                ForgetHudPress();
            }
            runeImprint = Mathf.MoveTowards(runeImprint, target, Time.unscaledDeltaTime * 4.5f);
            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;
            float scale = HudScale;
            Rect phoneSpace = HudSurface;
            float w = phoneSpace.width / scale;
            float h = phoneSpace.height / scale;
            // The online menu has top priority and closes the market, so two overlays are never
            // interactive at once.
            if (HandleOnlineMenu(FordNetSession.Active, w, h, keyboard, mouse))
            {
                CloseMarket();
                ForgetHudPress();
                return;
            }
            if (UpdateCouncilHudInput(keyboard, mouse, w, h, scale))
            {
                CloseMarket();
                hudHelp = false;
                ForgetHudPress();
                return;
            }
            // While crafting is open, the help guide and the market are both forced shut.
            if (CraftOpen)
            {
                CloseMarket();
                hudHelp = false;
                ForgetHudPress();
                return;
            }
            // With no mouse, the pointer sits far off-screen so no rectangle test can match it.
            Vector2 pointer = mouse == null ? new Vector2(-1000f, -1000f)
                : HudPoint(mouse.position.ReadValue(), scale);
            bool press = mouse?.leftButton.wasPressedThisFrame ?? false;
            // The market is checked before the help chrome, so an open market takes clicks that
            // would otherwise toggle the guide.
            if (UpdateMarketInput(w, h, pointer, keyboard, press))
            {
                ForgetHudPress();
                return;
            }
            // A click lands on whatever was printed. Guide first — F1's chrome
            // is always above the inventory, including from inside Help.
            bool chrome = press &&
                (!hudHelp ? HelpTab(w).Contains(pointer)
                          : !HelpWindow(w, h).Contains(pointer) ||
                            HelpCloseRect(HelpWindow(w, h)).Contains(pointer));
            // Toggling stamps the frame in hudClosedOn, so HudConsumesInput also blocks the rest
            // of this frame's input.
            if ((keyboard?.f1Key.wasPressedThisFrame ?? false) ||
                (hudHelp && (keyboard?.escapeKey.wasPressedThisFrame ?? false)) || chrome)
            {
                hudHelp = !hudHelp;
                hudClosedOn = Time.frameCount;
                ForgetHudPress();
                return;
            }
            if (hudHelp)
            {
                // Adding 2 modulo 3 steps back one page, e.g. page 0 goes to 2.
                if (keyboard?.leftArrowKey.wasPressedThisFrame ?? false) guideLeaf = (guideLeaf + 2) % 3;
                if (keyboard?.rightArrowKey.wasPressedThisFrame ?? false) guideLeaf = (guideLeaf + 1) % 3;
                if (press) for (int leaf = 0; leaf < 3; leaf++)
                    if (LeafTab(HelpWindow(w, h), leaf).Contains(pointer)) guideLeaf = leaf;
                ForgetHudPress();
                return;
            }
            // F2, a finished watch, or a resident that cannot act blocks every belt interaction
            // this frame.
            if ((keyboard?.f2Key.wasPressedThisFrame ?? false) || WatchFinished || !ResidentCanAct(localResident))
            {
                ForgetHudPress();
                return;
            }

            if (keyboard != null)
                for (int slot = 0; slot < BeltSlots; slot++)
                    if (keyboard[(Key)((int)Key.Digit1 + slot)].wasPressedThisFrame)
                    {
                        SelectItemSlot(slot);
                        ForgetHudPress();
                    }

            Rect belt = BeltBounds(w, h);
            int pressed = PocketUnder(belt, pointer);
            // A press only arms a pocket. Selecting, moving or dropping is decided on release.
            if (press && pressed >= 0)
            {
                hudPointerSlot = pressed;
                hudPress = pointer;
                pocketPressedAt = Time.unscaledTime;
                hudDragged = false;
            }
            // The drag threshold is compared squared: 7 units on touch (49) and 4 units with a
            // mouse (16).
            if (hudPointerSlot >= 0 && (pointer - hudPress).sqrMagnitude >= (MobileTouchActive ? 49f : 16f))
                hudDragged = true;
            // On release, a drag onto a different pocket moves the item, and a drag released
            // outside the belt padded by 8 units sideways and 5 units vertically drops it. A tap
            // on the same pocket selects it unless the hold counted as an inspection. If the
            // button is neither released nor still held, for example when the release was missed,
            // the press is simply forgotten.
            if (hudPointerSlot >= 0 && (mouse?.leftButton.wasReleasedThisFrame ?? false))
            {
                if (hudDragged)
                {
                    if (pressed >= 0 && pressed != hudPointerSlot)
                    {
                        MoveItemSlot(hudPointerSlot, pressed);
                    }
                    else
                    {
                        // A drag that ends near the belt but not on another pocket changes
                        // nothing, which lets a player cancel a drag.
                        Rect keep = new Rect(belt.x - 8, belt.y - 5, belt.width + 16, belt.height + 10);
                        if (!keep.Contains(pointer)) DropItemSlot(hudPointerSlot, true);
                    }
                }
                else if (pressed == hudPointerSlot && !InspectingPocket) SelectItemSlot(pressed);
                ForgetHudPress();
            }
            else if (hudPointerSlot >= 0 && !(mouse?.leftButton.isPressed ?? false))
                ForgetHudPress();

            // Frame-rate independent easing factor: at 60 fps, 1 - exp(-19 / 60) ≈ 0.27 of the
            // remaining gap per frame.
            float pocketBlend = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 19f);
            if (ActiveSlot >= 0)
            {
                // The focus snaps instead of sliding when it is unset or the highlight has nearly
                // faded, so a fresh selection does not glide in from an old slot.
                if (pocketFocus < 0f || pocketHighlight < 0.03f) pocketFocus = ActiveSlot;
                pocketFocus = Mathf.Lerp(pocketFocus, ActiveSlot, pocketBlend);
            }
            pocketHighlight = Mathf.Lerp(pocketHighlight, ActiveSlot >= 0 ? 1f : 0f, pocketBlend);
        }

        /// <summary>
        /// Loads the atlas and its JSON metrics from Resources once. It then maps each alphabet
        /// character to its index, and a character listed twice keeps its later index.
        /// </summary>
        static void LoadLettering()
        {
            if (letterAtlas) return;
            letterAtlas = Resources.Load<Texture2D>(HearthArt + "Lettering");
            lettering = JsonUtility.FromJson<HearthAlphabet>(
                Resources.Load<TextAsset>(HearthArt + "LetteringMetrics").text);
            glyphs.Clear();
            for (int slot = 0; slot < lettering.alphabet.Length; slot++)
                glyphs[lettering.alphabet[slot]] = slot;
        }

        /// <summary>
        /// Unknown characters draw as '?', so the alphabet must contain '?'.
        /// </summary>
        static int Glyph(char c) =>
            glyphs.TryGetValue(c, out int slot) ? slot : glyphs['?'];
        /// <summary>
        /// Glyph size as a whole multiple of the 16-pixel cell, never below 1: size 16 gives 1, 32
        /// gives 2, and 12 rounds to 1.
        /// </summary>
        static float LetterScale(int size) => Mathf.Max(1, Mathf.Round(size / 16f));

        /// <summary>
        /// Sums per-glyph advance widths times the letter scale, and returns 0 for null or empty
        /// text without loading the font.
        /// </summary>
        static float HudMeasure(string text, int size = 16)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            LoadLettering();
            int advance = 0;
            foreach (char c in text) advance += lettering.widths[Glyph(c)];
            return advance * LetterScale(size);
        }

        /// <summary>
        /// Draws each glyph as a 16 by 16 cell scaled by LetterScale, tinted with GUI.color, which
        /// is restored afterwards.
        /// </summary>
        static void HudText(float x, float y, string text, Color color, int size = 16)
        {
            if (string.IsNullOrEmpty(text)) return;
            LoadLettering();
            // Rounds the start position so glyphs land on whole pixels. Later advances can still
            // be fractional when a width times scale is not whole.
            x = Mathf.Round(x); y = Mathf.Round(y);
            Color saved = GUI.color;
            GUI.color = HudPigment(color);
            float scale = LetterScale(size);
            // Cell height in UV units. The atlas is 16 columns wide and rows are counted from the
            // top.
            float cell = 16f / letterAtlas.height;
            foreach (char c in text)
            {
                int slot = Glyph(c);
                if (c != ' ')
                {
                    // For slot 17, the column is 1 and the row is 1, giving u = 1/16 and v = 1 - 2
                    // * cell, because UV v runs upward from the bottom.
                    Rect uv = new Rect((slot % 16) / 16f, 1f - (slot / 16 + 1) * cell, 1f / 16, cell);
                    GUI.DrawTextureWithTexCoords(new Rect(x, y, 16 * scale, 16 * scale), letterAtlas, uv);
                }
                // Spaces are not drawn but still advance by their metric width.
                x += lettering.widths[slot] * scale;
            }
            GUI.color = saved;
        }

        static void HudCenter(float x, float y, string text, Color color) =>
            HudText(x - HudMeasure(text, 16) / 2f, y, text, color, 16);

        /// <summary>
        /// Converts the sRGB colour to linear when the project renders in linear colour space, so
        /// GUI tints match the given value.
        /// </summary>
        static Color HudPigment(Color color) =>
            QualitySettings.activeColorSpace == ColorSpace.Linear ? color.linear : color;

        /// <summary>
        /// Fills a rectangle by tinting Unity's built-in white texture, then restores GUI.color.
        /// </summary>
        static void HudFill(Rect area, Color color)
        {
            Color saved = GUI.color;
            GUI.color = HudPigment(color);
            GUI.DrawTexture(area, Texture2D.whiteTexture);
            GUI.color = saved;
        }

        static void Bar(float x, float y, float w, float h, Color color) =>
            HudFill(new Rect(x, y, w, h), color);

        /// <summary>
        /// Layers bars back to front, so later bars overwrite earlier ones.
        /// </summary>
        static void HudPanel(Rect area)
        {
            float ex = area.x, y = area.y, w = area.width, h = area.height;
            // Stepped outer edge with chamfered corners.
            Bar(ex + 2, y, w - 4, h, HudInk);
            // With the preceding bar, this leaves each 2 by 2 corner partly uncovered, which
            // produces the chamfer.
            Bar(ex, y + 2, w, h - 4, HudInk);
            Bar(ex + 2, y + 2, w - 4, h - 4, HudPanelBase);
            // One-pixel rim along the top inner edge, and leather-coloured lines on the left,
            // right and bottom inner edges.
            Bar(ex + 3, y + 1, w - 6, 1, HudRim);
            Bar(ex + 1, y + 3, 1, h - 6, HudLeather);
            Bar(ex + w - 2, y + 3, 1, h - 6, HudLeather);
            Bar(ex + 3, y + h - 3, w - 6, 1, HudLeather);
        }

        /// <summary>
        /// A 2 by 2 leather square with a single gold pixel at its top-left corner.
        /// </summary>
        static void Rivet(float x, float y) { Bar(x, y, 2, 2, HudLeather); Bar(x, y, 1, 1, HudGold); }

        /// <summary>
        /// Three stacked bars, 2 by 6, 4 by 4 and 6 by 2, form a 6 by 6 diamond centred on (x, y +
        /// 1).
        /// </summary>
        static void Diamond(float x, float y, Color color)
        {
            Bar(x - 1, y - 2, 2, 6, color);
            Bar(x - 2, y - 1, 4, 4, color);
            Bar(x - 3, y, 6, 2, color);
        }

        #endregion
    }
}
