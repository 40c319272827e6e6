/*
 * Builds and owns one persistent UI Toolkit document with four stacked layers (world, HUD,
 * screens, modal) and a toast label, which static helpers reach through Ensure; Ensure creates the
 * host object on first use. It tracks whether the UI owns the keyboard through a focused text
 * field, an open modal, a focused dropdown or an active IME composition, so that gameplay code can
 * check InputCaptured and IMEComposing. Escape and Tab are handled on the root before child
 * elements see them, so a modal closes or cycles its focus first. Settings are stored in
 * PlayerPrefs and read again on every property access. Changed pushes new values to the audio
 * listener, the panel scale and the glass panels, then raises SettingsChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Actor.World;
using UnityEngine;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;

namespace Actor.UI
{
    /// <summary>
    /// A negative execution order runs this Update before default-ordered scripts, so textFocus
    /// cleanup and keyboard rebinding happen before they read InputCaptured in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class ArenaUI : MonoBehaviour
    {
        /// <summary>
        /// Set by Ensure and by Awake. OnDestroy clears it only while it still points at that
        /// component.
        /// </summary>
        private static ArenaUI instance;
        private UIDocument document;
        private PanelSettings settings;
        private VisualElement world;
        private VisualElement hud;
        private VisualElement screens;
        private VisualElement modal;
        private VisualElement shade;
        private Label notification;
        /// <summary>
        /// Deadline in unscaled real seconds. Update hides the toast once this time has passed, so
        /// changing the time scale does not freeze the toast.
        /// </summary>
        private double noticeUntil;
        /// <summary>
        /// Only ever 0 or 1, not a counter. It is set when focus enters a TextField subtree and
        /// reset on focus-out, Escape, opening or closing a modal, hiding the focused element, or
        /// when the focused element leaves its panel.
        /// </summary>
        private int textFocus;
        /// <summary>
        /// Remembers which keyboard has the IME handlers attached, so that the same device can be
        /// unsubscribed later.
        /// </summary>
        private UnityEngine.InputSystem.Keyboard imeKeyboard;
        private bool imeComposing;
        /// <summary>
        /// These return null whenever Ensure declines to build the UI: outside play mode, while a
        /// compatibility probe is requested, or in batch mode with no graphics device.
        /// </summary>
        public static VisualElement WorldLayer => Ensure()?.world;
        public static VisualElement HudLayer => Ensure()?.hud;
        public static VisualElement ScreenLayer => Ensure()?.screens;
        private bool hasModal;
        private VisualElement previousFocus;
        public static event Action SettingsChanged;
        public static event Action EscapeRequested;
        /// <summary>
        /// False before the UI exists, so gameplay input runs normally until then.
        /// </summary>
        public static bool InputCaptured => instance != null && (instance.textFocus > 0 || instance.hasModal || instance.DropdownFocused());
        public static bool IMEComposing => instance != null && instance.imeComposing;
        /// <summary>
        /// Each getter reads PlayerPrefs on every access, so a value written by a settings control
        /// takes effect at once. The second argument is used until the key has been saved.
        /// </summary>
        public static float MasterVolume => PlayerPrefs.GetFloat("Arena.Master", 0.8f);
        public static float MusicVolume => PlayerPrefs.GetFloat("Arena.Music", 0.35f);
        public static float EffectsVolume => PlayerPrefs.GetFloat("Arena.Effects", 0.65f);
        public static bool ReducedMotion => PlayerPrefs.GetInt("Arena.ReducedMotion", 0) != 0;
        public static bool Blur => PlayerPrefs.GetInt("Arena.Blur", 1) != 0;
        public static float UIScale => PlayerPrefs.GetFloat("Arena.UIScale", 1f);

        /// <summary>
        /// Runs once after the first scene loads and builds the UI eagerly, unless a compatibility
        /// probe was requested.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (!UICompatibilityProbe.Requested) Ensure();
        }

        private static ArenaUI Ensure()
        {
            // In these cases every static helper that calls Ensure does nothing.
            if (!Application.isPlaying || UICompatibilityProbe.Requested ||
                Application.isBatchMode && SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return null;
            if (instance != null) return instance;
            // The host survives scene loads. AddComponent runs Awake synchronously, so the
            // returned instance already has its layers.
            var host = new GameObject("ACTOR Retained UI");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<ArenaUI>();
            return instance;
        }

        private void Awake()
        {
            // Also covers a component that was added without going through Ensure.
            instance = this;
            // Runtime scale changes go to this copy, not to the loaded asset. OnDestroy destroys
            // the copy.
            settings = Instantiate(Resources.Load<PanelSettings>("UI/ArenaPanelSettings"));
            settings.scaleMode = PanelScaleMode.ConstantPixelSize;
            settings.scale = UIScale;
            document = gameObject.AddComponent<UIDocument>();
            document.panelSettings = settings;
            document.sortingOrder = 100;
            var root = document.rootVisualElement;
            root.name = "arena-root";
            // With tabIndex -1 the root can take focus but stays out of tab order. Focusing it
            // pulls focus out of any text field, which is how Escape, Show and CloseModal release
            // keyboard capture.
            root.focusable = true;
            root.tabIndex = -1;
            root.styleSheets.Add(Resources.Load<StyleSheet>("UI/Arena"));
            var uiFont = Resources.Load<Font>("UI/Fonts/NotoSans-Regular");
            // Falls back to the built-in legacy runtime font when the bundled font cannot be
            // loaded.
            root.style.unityFontDefinition = FontDefinition.FromFont(uiFont != null ? uiFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"));
            // Layers are added in draw order, so each later layer draws on top. Picking is ignored
            // so that empty layers do not swallow clicks meant for elements beneath them.
            world = Layer(root, "world-layer"); hud = Layer(root, "hud-layer");
            screens = Layer(root, "screen-layer"); modal = Layer(root, "modal-layer");
            // The shade is created once. OpenModal re-adds it to the modal layer and CloseModal
            // empties it.
            shade = new VisualElement { name = "modal-shade" }; shade.AddToClassList("modal-shade");
            // The toast is added after the modal layer, so it draws above an open modal, and it
            // ignores picking so it never blocks clicks.
            notification = Text("", "toast"); notification.pickingMode = PickingMode.Ignore; root.Add(notification); Show(notification, false);
            // Focus can land on an inner part of a TextField, so the check walks up through the
            // element's ancestors.
            root.RegisterCallback<FocusInEvent>(e => { if (e.target is VisualElement v && InTextField(v)) textFocus = 1; });
            // If focus moves straight into another text field, the FocusIn that follows sets
            // textFocus back to 1.
            root.RegisterCallback<FocusOutEvent>(_ => { textFocus = 0; imeComposing = false; });
            // Registered for the trickle-down phase, so the root sees Escape and Tab before the
            // focused control does.
            root.RegisterCallback<KeyDownEvent>(e =>
            {
                // Escape pressed during IME composition is left for the IME to cancel its
                // candidate. Otherwise an open modal closes; with no modal open, focus returns to
                // the root and EscapeRequested fires.
                if (e.keyCode == KeyCode.Escape && !imeComposing)
                {
                    if (hasModal) CloseModal();
                    else { root.Focus(); textFocus = 0; EscapeRequested?.Invoke(); }
                    e.StopImmediatePropagation();
                }
                else if (e.keyCode == KeyCode.Tab && hasModal)
                {
                    // Interactive, enabled, displayed controls inside the modal, in hierarchy
                    // order; this order sets the tab cycle.
                    var peers = modal.Query<VisualElement>().ToList().Where(v => v.focusable &&
                        v.enabledInHierarchy && v.resolvedStyle.display != DisplayStyle.None &&
                        (v is Button || v is TextField || v is Toggle || v is Slider || v is DropdownField)).ToList();
                    if (peers.Count == 0) return;
                    var focused = root.focusController?.focusedElement as VisualElement;
                    // Matches a control that contains the focused element, because focus often
                    // sits on a field's inner input. Yields -1 when focus is outside the modal.
                    var index = peers.FindIndex(v => v == focused || (focused is not null && v.Contains(focused)));
                    // Adding Count-1 steps back by one, modulo Count. With 3 controls and focus on
                    // index 0, Tab gives 1 and Shift+Tab gives (0+2)%3=2. With index -1, Tab lands
                    // on the first control.
                    peers[(index + (e.shiftKey ? peers.Count - 1 : 1)) % peers.Count].Focus();
                    // PreventDefault suppresses the built-in focus navigation, which keeps focus
                    // trapped inside the modal.
                    e.StopImmediatePropagation(); e.PreventDefault();
                }
            }, TrickleDown.TrickleDown);
            AudioListener.volume = MasterVolume;
            var arguments = System.Environment.GetCommandLineArgs();
            // Explicit screen command-line switches win. A saved window mode or resolution is
            // applied only when no matching switch is present and the value was saved earlier.
            if (!arguments.Contains("-screen-fullscreen") && PlayerPrefs.HasKey("Arena.Windowed"))
                Screen.fullScreenMode = PlayerPrefs.GetInt("Arena.Windowed", 1) != 0 ? FullScreenMode.Windowed : FullScreenMode.FullScreenWindow;
            if (!arguments.Contains("-screen-width") && !arguments.Contains("-screen-height") && PlayerPrefs.HasKey("Arena.Width"))
                Screen.SetResolution(PlayerPrefs.GetInt("Arena.Width", 800), PlayerPrefs.GetInt("Arena.Height", 600), Screen.fullScreenMode);
        }

        private static bool InTextField(VisualElement target)
        {
            for (VisualElement element = target; element is not null; element = element.parent)
                if (element is TextField) return true;
            return false;
        }

        /// <summary>
        /// Focus on a dropdown's internals counts as captured input, so keys the dropdown uses are
        /// not also taken by gameplay.
        /// </summary>
        private bool DropdownFocused()
        {
            for (var element = document.rootVisualElement.focusController?.focusedElement as VisualElement;
                 element is not null; element = element.parent)
                if (element.ClassListContains("unity-base-dropdown")) return true;
            return false;
        }

        private static VisualElement Layer(VisualElement root, string name)
        {
            var element = new VisualElement { name = name, pickingMode = PickingMode.Ignore }; element.AddToClassList("layer"); root.Add(element); return element;
        }

        /// <summary>
        /// A non-empty composition string means the IME holds uncommitted characters. An empty one
        /// means composition ended or was cancelled.
        /// </summary>
        private void Composition(IMECompositionString value) { imeComposing = value.Count > 0; }

        private void TextCommitted(char value) { imeComposing = false; }

        /// <summary>
        /// Called every frame because Keyboard.current can change. Handlers move from the old
        /// device to the new one so that no device is subscribed twice, and composition state is
        /// reset because it belonged to the old device.
        /// </summary>
        private void BindKeyboard()
        {
            if (ReferenceEquals(imeKeyboard, UnityEngine.InputSystem.Keyboard.current)) return;
            if (imeKeyboard is not null)
            {
                imeKeyboard.onIMECompositionChange -= Composition;
                imeKeyboard.onTextInput -= TextCommitted;
            }
            imeKeyboard = UnityEngine.InputSystem.Keyboard.current;
            if (imeKeyboard is not null)
            {
                imeKeyboard.onIMECompositionChange += Composition;
                imeKeyboard.onTextInput += TextCommitted;
            }
            imeComposing = false;
        }

        /// <summary>
        /// Switching application focus can drop IME state without firing events, so composition is
        /// cleared and textFocus is rebuilt from whatever element actually has focus.
        /// </summary>
        private void OnApplicationFocus(bool focused)
        {
            imeComposing = false;
            textFocus = document?.rootVisualElement.focusController?.focusedElement is VisualElement element && InTextField(element) ? 1 : 0;
        }

        private void Update()
        {
            BindKeyboard();
            if (notification is not null && Time.realtimeSinceStartupAsDouble > noticeUntil) Show(notification, false);
            // A focused text field that was detached or hidden may never send FocusOut. Clearing
            // textFocus here stops it from blocking gameplay keys indefinitely.
            if (textFocus != 0)
            {
                var element = document.rootVisualElement.focusController?.focusedElement as VisualElement;
                if (element is not null && (element.panel is null || element.resolvedStyle.display == DisplayStyle.None))
                    textFocus = 0;
            }
        }

        public static VisualElement Element(string classes = "", VisualElement parent = null)
        {
            var element = new VisualElement(); Classes(element, classes); parent?.Add(element); return element;
        }

        public static Label Text(string value, string classes = "", VisualElement parent = null)
        {
            // Rich text is off, so markup in the string shows as literal text.
            var label = new Label(value) { enableRichText = false }; Classes(label, classes); parent?.Add(label); return label;
        }

        public static Button Button(string value, Action action, string classes = "", VisualElement parent = null)
        {
            // Every click plays the click cue before the action runs. A null action gives a button
            // that only plays the sound. The hover cue plays only while the button is enabled.
            var button = new Button(() => { Presentation.ArenaAudio.PlayUI(Presentation.ArenaAudio.Cue.Click); action?.Invoke(); }) { text = value };
            button.RegisterCallback<PointerEnterEvent>(_ => { if (button.enabledInHierarchy) Presentation.ArenaAudio.PlayUI(Presentation.ArenaAudio.Cue.Hover); });
            Classes(button, classes); parent?.Add(button); return button;
        }

        public static TextField Field(string label, string value, Action<string> changed, int maxLength = 512, VisualElement parent = null)
        {
            // A null value becomes an empty string. With isDelayed false, changed fires on every
            // keystroke, not only when the field is committed.
            var field = new TextField(label) { value = value ?? "", maxLength = maxLength, isDelayed = false };
            field.RegisterValueChangedCallback(v => changed(v.newValue));
            parent?.Add(field);
            return field;
        }

        public static void Classes(VisualElement e, string classes) { foreach (var c in classes.Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c); }
        /// <summary>
        /// Hiding an element that contains the focused element moves focus to the root and clears
        /// textFocus, so a hidden text field cannot keep capturing keys.
        /// </summary>
        public static void Show(VisualElement element, bool shown)
        {
            if (element is null) return; element.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            if (!shown && instance != null && instance.document.rootVisualElement.focusController?.focusedElement is VisualElement focused && element.Contains(focused))
            {
                instance.document.rootVisualElement.Focus();
                instance.textFocus = 0;
            }
        }
        /// <summary>
        /// The "panel" class is what Changed searches for when it refreshes glass styling.
        /// </summary>
        public static VisualElement Panel(string title, string classes = "", VisualElement parent = null)
        { var panel = Element("panel " + classes, parent); Text(title, "heading", panel); ApplyGlass(panel); return panel; }
        public static void ApplyGlass(VisualElement element) { element.EnableInClassList("glass", Blur); }

        /// <summary>
        /// Repositions the label over a world point each time it is called. The label is hidden
        /// when the world layer has no panel, there is no main camera, or the point is behind the
        /// camera or off screen.
        /// </summary>
        public static void WorldLabel(VisualElement label, Vector3 position, float width = 160)
        {
            var arena = Ensure();
            if (arena == null || label is null) return;
            if (arena.world.panel is null) { Show(label, false); return; }
            var camera = Camera.main;
            if (camera == null) { Show(label, false); return; }
            var screen = camera.WorldToScreenPoint(position);
            var visible = screen.z > 0 && screen.x >= 0 && screen.x <= Screen.width && screen.y >= 0 && screen.y <= Screen.height;
            Show(label, visible);
            if (!visible) return;
            // Screen points count from the bottom-left, while panels count from the top-left,
            // hence the y flip. On a 600-pixel-high screen, y=100 becomes 500 before panel
            // conversion.
            var panel = RuntimePanelUtils.ScreenToPanel(arena.world.panel, new Vector2(screen.x, Screen.height - screen.y));
            label.style.position = Position.Absolute; label.style.width = width;
            // With the default width of 160, the label is shifted left by 80 to centre it and
            // raised 12 units above the point.
            label.style.left = panel.x - width / 2; label.style.top = panel.y - 12;
            label.pickingMode = PickingMode.Ignore;
            label.AddToClassList("world-label");
        }

        public static void Toast(string message)
        {
            // A new message replaces any current toast and restarts the four-second timer.
            var arena = Ensure(); if (arena == null) return; arena.notification.text = message; Show(arena.notification, true);
            arena.noticeUntil = Time.realtimeSinceStartupAsDouble + 4;
        }

        public static VisualElement OpenModal(string title)
        {
            var arena = Ensure(); if (arena == null) return null;
            // When one modal replaces another, the focus saved before the first modal is kept, so
            // closing returns focus there rather than into the discarded modal.
            var focus = arena.hasModal ? arena.previousFocus : arena.document.rootVisualElement.focusController?.focusedElement as VisualElement;
            // CloseModal resets previousFocus, which is why it is saved first and reassigned
            // afterwards.
            CloseModal();
            arena.previousFocus = focus;
            arena.hasModal = true;
            arena.textFocus = 0;
            arena.modal.Add(arena.shade);
            var panel = Panel(title, "modal-card", arena.shade);
            var close = Button("Close", CloseModal, "quiet modal-close", panel);
            // Focus goes through the element scheduler, so it runs on a later update after the new
            // card is in the tree.
            close.schedule.Execute(() => close.Focus());
            return panel;
        }
        public static void CloseModal()
        {
            // Focus moves to the root before the modal is cleared, so focus is not left on removed
            // controls. The earlier focus is restored only if that element is still attached to a
            // panel.
            if (instance == null) return;
            instance.document.rootVisualElement.Focus();
            instance.textFocus = 0;
            instance.modal.Clear();
            instance.shade.Clear();
            instance.hasModal = false;
            if (instance.previousFocus?.panel is not null) instance.previousFocus.Focus();
            instance.previousFocus = null;
        }

        public static void Settings()
        {
            var panel = OpenModal("Settings"); if (panel is null) return;
            var scroll = new ScrollView(); panel.Add(scroll);
            Slider(scroll, "Master volume", "Arena.Master", MasterVolume, 0, 1);
            Slider(scroll, "Music", "Arena.Music", MusicVolume, 0, 1);
            Slider(scroll, "Effects", "Arena.Effects", EffectsVolume, 0, 1);
            // The interface scale is limited to 0.85–1.25 and reaches the panel through Changed.
            Slider(scroll, "Interface scale", "Arena.UIScale", UIScale, 0.85f, 1.25f);
            Toggle(scroll, "Background blur", "Arena.Blur", Blur);
            Toggle(scroll, "Reduced motion", "Arena.ReducedMotion", ReducedMotion);
            // Window mode is saved and applied directly, not through Changed, so SettingsChanged
            // is not raised for it.
            var windowed = new Toggle("Windowed") { value = !Screen.fullScreen };
            windowed.RegisterValueChangedCallback(e => {
                Screen.fullScreenMode = e.newValue ? FullScreenMode.Windowed : FullScreenMode.FullScreenWindow;
                PlayerPrefs.SetInt("Arena.Windowed", e.newValue ? 1 : 0); PlayerPrefs.Save();
            });
            scroll.Add(windowed);
            var sizes = new List<string> { "800 × 600", "1280 × 720", "1920 × 1080", "2560 × 1080" };
            // The current size is matched by building the same label text. A size not in the list
            // gives -1, and Math.Max makes the first entry the initial choice.
            var current = sizes.IndexOf(Screen.width + " × " + Screen.height);
            var dropdown = new DropdownField("Resolution", sizes, Math.Max(0, current));
            dropdown.RegisterValueChangedCallback(e =>
            {
                // These arrays follow the order of sizes. For example, "1920 × 1080" is index 2,
                // which gives 1920 by 1080.
                var index = sizes.IndexOf(e.newValue); int[] w = {800,1280,1920,2560}, h = {600,720,1080,1080};
                Screen.SetResolution(w[index], h[index], Screen.fullScreenMode);
                PlayerPrefs.SetInt("Arena.Width", w[index]); PlayerPrefs.SetInt("Arena.Height", h[index]); PlayerPrefs.Save();
            });
            scroll.Add(dropdown);
            Text("Settings are local. The multiplayer match continues while this menu is open.", "muted", scroll);
        }
        private static void Slider(VisualElement parent, string title, string key, float initial, float low, float high)
        {
            // A stored value wins over initial. Every change is saved and passed to Changed.
            var slider = new Slider(title, low, high) { value = PlayerPrefs.GetFloat(key, initial), showInputField = true };
            parent.Add(slider);
            slider.RegisterValueChangedCallback(e => { PlayerPrefs.SetFloat(key, e.newValue); Changed(); });
        }
        private static void Toggle(VisualElement parent, string title, string key, bool initial)
        {
            var toggle = new Toggle(title) { value = PlayerPrefs.GetInt(key, initial ? 1 : 0) != 0 };
            parent.Add(toggle);
            toggle.RegisterValueChangedCallback(e => { PlayerPrefs.SetInt(key, e.newValue ? 1 : 0); Changed(); });
        }
        private static void Changed()
        {
            // Glass is re-evaluated on every element with the "panel" class, so a Blur toggle
            // updates panels that are already open.
            PlayerPrefs.Save(); AudioListener.volume = MasterVolume;
            if (instance != null)
            {
                instance.settings.scale = UIScale;
                instance.document.rootVisualElement.Query<VisualElement>(null, "panel").ForEach(ApplyGlass);
            }
            SettingsChanged?.Invoke();
        }
        public static void Tutorial()
        {
            var panel = OpenModal("Welcome to QuabeTra"); if (panel is null) return;
            var scroll = new ScrollView(); panel.Add(scroll);
            Text("Move with WASD or arrow keys. E opens nearby tasks and actions; T opens messages. Text entry captures the keyboard.", "body", scroll);
            Text("Ready up with 4–6 players. Your assignment is private. Crew complete physical work and investigate; an Impostor blends in, sabotages and eliminates nearby targets.", "body", scroll);
            Text("Only what you can currently see is available. A player message is a claim, not proof. Report a visible body or use the meeting console. Discuss, select a candidate or Skip, then confirm one final ballot.", "body", scroll);
            Text("After death you can wait for the result. GameOver reveals the authorised team summary; a new round starts in a fresh room.", "body", scroll);
            Text("Human play needs only this application. ACTOR Runtime is an optional local agent connection.", "muted", scroll);
            // Only this button records the tutorial as seen. Closing through the modal's Close
            // button or Escape leaves the flag unset.
            Button("Got it", () => { PlayerPrefs.SetInt("Arena.TutorialSeen", 1); PlayerPrefs.Save(); CloseModal(); }, "primary", scroll);
        }
        /// <summary>
        /// Unsubscribes the IME handlers, clears the singleton only if it is this component, and
        /// destroys the panel settings copy made in Awake.
        /// </summary>
        private void OnDestroy() { if (imeKeyboard is not null) { imeKeyboard.onIMECompositionChange -= Composition; imeKeyboard.onTextInput -= TextCommitted; } if (instance == this) instance = null; if (settings != null) Destroy(settings); }
    }
}
