/*
 * Runs an offline rendering check when the command line holds "--ui-compat-probe" followed by an
 * output folder. It builds a checkerboard sprite behind two UI Toolkit cards, measures frame times
 * and edge contrast first with plain translucency and then with a backdrop blur on one card, and
 * saves two screenshots and a JSON report. Bootstrap creates the component and sets its folder
 * before Unity runs the Start coroutine. Log collects engine errors until Finish writes the report
 * and quits with exit code 0 on pass, 1 otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Actor.GameAdapter;
using Actor.Lobby;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

namespace Actor.World
{
    public sealed class UICompatibilityProbe : MonoBehaviour
    {
        /// <summary>
        /// Absolute output folder, set by Bootstrap before Start runs; every file is written into
        /// it.
        /// </summary>
        private string directory;
        /// <summary>
        /// The card that later gets the blur filter; Build assigns it before Start touches its
        /// style.
        /// </summary>
        private VisualElement glass;
        private Result result;
        private readonly List<float> baselineFrames = new List<float>();
        private readonly List<float> blurFrames = new List<float>();
        private readonly List<string> errors = new List<string>();

        /// <summary>
        /// True only when the flag is present and followed by a non-empty value.
        /// </summary>
        public static bool Requested => !string.IsNullOrEmpty(Argument());

        private static string Argument()
        {
            var arguments = Environment.GetCommandLineArgs();
            var index = Array.IndexOf(arguments, "--ui-compat-probe");
            // Takes the argument right after the flag, so "--ui-compat-probe out" yields "out"; a
            // trailing flag with no value yields null.
            return index >= 0 && index + 1 < arguments.Length ? arguments[index + 1] : null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            var output = Argument();
            if (string.IsNullOrEmpty(output))
            {
                return;
            }
            var instance = new GameObject("Offline UI Compatibility Probe").AddComponent<UICompatibilityProbe>();
            instance.directory = Path.GetFullPath(output);
        }

        private IEnumerator Start()
        {
            Directory.CreateDirectory(directory);
            Application.logMessageReceived += Log;
            Application.targetFrameRate = 60;
            QualitySettings.vSyncCount = 1;

            // Disabling these components stops their Update work from running during the timed
            // frames.
            foreach (var view in FindObjectsByType<LobbyMenuView>()) view.enabled = false;
            foreach (var controller in FindObjectsByType<LobbyMenuController>()) controller.enabled = false;
            foreach (var controls in FindObjectsByType<ActorControlController>()) controls.enabled = false;
            result = new Result
            {
                unity = Application.unityVersion,
                graphics = SystemInfo.graphicsDeviceType.ToString(),
                width = Screen.width,
                height = Screen.height,
                pipeline = GraphicsSettings.currentRenderPipeline?.GetType().Name ?? "none",
            };
            // A Null graphics device renders nothing, so the run ends early with passed left false
            // and exit code 1.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                Finish("graphics_device_missing");
                yield break;
            }

            try
            {
                Build();
            }
            catch (Exception exception)
            {
                // The failure code carries the exception type name, for example
                // "setup_InvalidDataException" when the panel settings asset is absent.
                Finish("setup_" + exception.GetType().Name);
                yield break;
            }
            // Thirty warm-up frames go unmeasured so first-frame setup costs stay out of the
            // timings.
            for (var frame = 0; frame < 30; frame++)
            {
                yield return null;
            }
            for (var frame = 0; frame < 90; frame++)
            {
                yield return null;
                // Unscaled delta time in milliseconds; at the 60 fps target each sample is about
                // 16.7.
                baselineFrames.Add(Time.unscaledDeltaTime * 1000f);
            }
            // Waits for the end of the frame so the screenshot holds the fully rendered frame.
            yield return new WaitForEndOfFrame();
            result.baseline_edge_energy = Capture("tinted-fallback.png");

            var filter = new FilterFunction(FilterFunctionType.Blur);
            filter.AddParameter(new FilterParameter(8f));
            // An 8 pixel blur applies only to the glass card; the other card stays a plain tinted
            // fill for comparison.
            glass.style.backdropFilter = new StyleList<FilterFunction>(new List<FilterFunction> { filter });
            for (var frame = 0; frame < 30; frame++)
            {
                yield return null;
            }
            for (var frame = 0; frame < 90; frame++)
            {
                yield return null;
                blurFrames.Add(Time.unscaledDeltaTime * 1000f);
            }
            yield return new WaitForEndOfFrame();
            result.blur_edge_energy = Capture("native-blur.png");

            result.baseline_frames = baselineFrames.Count;
            result.blur_frames = blurFrames.Count;
            result.baseline_frame_ms_mean = baselineFrames.Average();
            result.blur_frame_ms_mean = blurFrames.Average();
            // Baseline contrast above 0.01 shows the checkerboard came through the translucent
            // card rather than an empty or opaque region.
            result.translucent_fallback_rendered = result.baseline_edge_energy > 0.01f;
            // Blur counts as working when it cuts edge contrast by more than 20%, e.g. baseline
            // 0.20 requires blur energy below 0.16.
            result.native_backdrop_supported = result.translucent_fallback_rendered && result.blur_edge_energy < result.baseline_edge_energy * 0.8f;
            // Blur support is reported but does not decide the pass; errors and a visible fallback
            // do.
            result.passed = result.translucent_fallback_rendered && errors.Count == 0;
            Finish(errors.Count == 0 ? "" : "unity_error");
        }

        private void Build()
        {
            var camera = Camera.main;
            if (camera == null)
            {
                camera = new GameObject("Probe Camera").AddComponent<Camera>();
            }
            camera.orthographic = true;
            camera.orthographicSize = 3f;
            camera.transform.position = new Vector3(0f, 0f, -10f);
            // Assumes the camera has URP additional data, so a non-URP pipeline fails here and is
            // reported as a setup exception.
            result.renderer = camera.GetUniversalAdditionalCameraData().scriptableRenderer.GetType().Name;
            var texture = new Texture2D(256, 256, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            for (var y = 0; y < 256; y++)
            {
                for (var x = 0; x < 256; x++)
                {
                    // Integer division makes 4-pixel squares alternating light and dark, giving
                    // sharp edges for the contrast measure.
                    texture.SetPixel(x, y, (x / 4 + y / 4) % 2 == 0 ? new Color(.8f, .85f, .95f) : new Color(.08f, .13f, .23f));
                }
            }
            texture.Apply();
            var background = new GameObject("URP Camera Backdrop Checker").AddComponent<SpriteRenderer>();
            // At 32 pixels per unit the 256-pixel sprite spans 8 world units, wider than the
            // 6-unit-tall view of an orthographic size of 3.
            background.sprite = Sprite.Create(texture, new Rect(0, 0, 256, 256), new Vector2(.5f, .5f), 32f);
            // Each Shader.Find that returns null falls through to the next shader name.
            background.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default")
                ?? Shader.Find("Universal Render Pipeline/2D/Sprite-Lit-Default")
                ?? Shader.Find("Sprites/Default"));

            var panelSettings = Resources.Load<PanelSettings>("UI/ArenaPanelSettings");
            if (panelSettings == null) throw new InvalidDataException("Prepare runtime UI resources before building.");
            // Works on a copy so the scale and render mode changes do not alter the loaded asset.
            panelSettings = Instantiate(panelSettings);
            panelSettings.scaleMode = PanelScaleMode.ConstantPixelSize;
            panelSettings.renderMode = PanelRenderMode.ScreenOverlay;
            var document = new GameObject("UI Toolkit Screen Overlay").AddComponent<UIDocument>();
            document.panelSettings = panelSettings;
            var root = document.rootVisualElement;
            root.styleSheets.Add(Resources.Load<StyleSheet>("UI/Compatibility"));
            root.style.position = Position.Absolute;
            root.style.left = root.style.top = root.style.right = root.style.bottom = 0f;
            root.style.unityFontDefinition = FontDefinition.FromFont(Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"));
            // Alpha .38 lets the checkerboard show through, while the second card's .88 mostly
            // hides it.
            glass = Card(root, 32f, new Color(.04f, .08f, .14f, .38f), "NATIVE GLASS", "Связь установлена · Ready");
            Card(root, 432f, new Color(.04f, .08f, .14f, .88f), "TINTED FALLBACK", "800 × 600 · Local UI");
        }

        /// <summary>
        /// Builds a fixed 320 by 440 rounded card at the given left offset, 60 from the top, with a
        /// title and subtitle, and returns it.
        /// </summary>
        private static VisualElement Card(VisualElement root, float x, Color tint, string title, string subtitle)
        {
            var card = new VisualElement();
            card.style.position = Position.Absolute;
            card.style.left = x;
            card.style.top = 60f;
            card.style.width = 320f;
            card.style.height = 440f;
            card.style.backgroundColor = tint;
            card.style.borderTopLeftRadius = card.style.borderTopRightRadius = 18f;
            card.style.borderBottomLeftRadius = card.style.borderBottomRightRadius = 18f;
            card.style.paddingLeft = 20f;
            card.style.paddingTop = 22f;
            var titleLabel = new Label(title);
            titleLabel.style.fontSize = 22f;
            titleLabel.style.color = Color.white;
            var subtitleLabel = new Label(subtitle);
            subtitleLabel.style.fontSize = 16f;
            subtitleLabel.style.color = new Color(.8f, .9f, 1f);
            subtitleLabel.style.marginTop = 12f;
            card.Add(titleLabel);
            card.Add(subtitleLabel);
            root.Add(card);
            return card;
        }

        private float Capture(string name)
        {
            var screenshot = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(directory, name), screenshot.EncodeToPNG());
            double energy = 0;
            var comparisons = 0;
            // Samples a window of x 60 to 299 and y 150 to 339, which falls inside the horizontal
            // span of the card placed at left 32; the minus one keeps x + 1 inside the image, and
            // the Min bounds shrink the window on small screens.
            for (var y = 150; y < Math.Min(340, screenshot.height - 1); y++)
            {
                for (var x = 60; x < Math.Min(300, screenshot.width - 1); x++)
                {
                    // Sums the grayscale difference between horizontal neighbours, so sharp
                    // checker edges raise the score and blur lowers it.
                    energy += Mathf.Abs(screenshot.GetPixel(x, y).grayscale - screenshot.GetPixel(x + 1, y).grayscale);
                    comparisons++;
                }
            }
            Destroy(screenshot);
            // Returns the mean difference per pair, or 0 when the screen is too small for any
            // pair.
            return comparisons == 0 ? 0f : (float) (energy / comparisons);
        }

        private void Log(string message, string stack, LogType type)
        {
            // Only the log type is kept; any error, exception or assert makes the run fail.
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) errors.Add(type.ToString());
        }

        /// <summary>
        /// Shared exit path for both early failures and the normal end; an empty string means no
        /// failure.
        /// </summary>
        private void Finish(string failure)
        {
            result.failure = failure;
            File.WriteAllText(Path.Combine(directory, "compatibility.json"), JsonUtility.ToJson(result, true));
            // Unhooks the log handler before quitting so the handler is not left attached after
            // the run.
            Application.logMessageReceived -= Log;
            Application.Quit(result.passed ? 0 : 1);
        }

        /// <summary>
        /// Field names become the JSON keys of compatibility.json.
        /// </summary>
        [Serializable] private sealed class Result
        {
            public string schema = "actor.ui-compatibility.v1";
            public string scope = "Rendered standalone UI Toolkit/URP screen-overlay probe; no multiplayer or Human-input acceptance.";
            public bool passed;
            public bool native_backdrop_supported;
            public bool translucent_fallback_rendered;
            public string unity;
            public string graphics;
            public string pipeline;
            public string renderer;
            public int width;
            public int height;
            public int baseline_frames;
            public int blur_frames;
            public float baseline_edge_energy;
            public float blur_edge_energy;
            public float baseline_frame_ms_mean;
            public float blur_frame_ms_mean;
            public string failure = "";
        }
    }
}
