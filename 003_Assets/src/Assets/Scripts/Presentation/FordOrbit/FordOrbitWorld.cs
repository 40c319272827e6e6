/*
 * Builds and runs a small third-person scene, but only in play mode. Enabling creates a fresh root
 * holding an orbit camera with a pixel view, a sun, the objects placed by the landscape, building,
 * chimney, torch and cel helpers, and a sprite lamplighter; Root is set before the helpers run.
 * Each frame, Update reads Q/E, the movement keys and the wheel. Walk then moves the figure
 * relative to the eased camera yaw, using capsule tests against box colliders, and AdvanceView
 * eases yaw, zoom and focus before placing the camera and billboards. Disabling destroys
 * everything that was built.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Actor.Presentation.FordOrbit
{
    /// <summary>
    /// The world itself is built in Unity from code: no downloaded models or terrain tiles.
    /// </summary>
    public sealed class FordOrbitWorld : MonoBehaviour
    {
        /// <summary>
        /// Serialized but hidden, so a leftover hamlet reference kept with the component is found
        /// and destroyed by OnEnable before a new one is built.
        /// </summary>
        [SerializeField, HideInInspector] private Transform generated;

        private SpriteRenderer traveller, hiddenRim;
        private Transform footShadow;
        private FordOrbitTorches torches;
        private Material travellerInk, hiddenInk, shadowInk;
        private readonly List<Transform> billboards = new();
        private readonly Collider[] contacts = new Collider[16];
        /// <summary>
        /// Sprite poses indexed [heading 0–7, frame 0–9]; DrawTraveller uses frames 0–3 for idle
        /// and 4–9 for walking.
        /// </summary>
        private readonly Sprite[,] poses = new Sprite[8, 10];
        private Vector3 facing = Vector3.back, focus;
        /// <summary>
        /// yaw and zoom hold the eased values, while targetYaw and targetZoom hold the commanded
        /// ones. stride is the distance walked since last stopping, idle is the seconds spent
        /// still, and heldSince is the time of the last Q/E turn.
        /// </summary>
        private float yaw = 45f, targetYaw = 45f, zoom = DefaultDistance, targetZoom = DefaultDistance, stride, idle, heldSince;
        private int heldTurn;
        private bool moving;
        private GUIStyle lettering, bearingLabel;
        private static readonly string[] Compass = { "С", "СВ", "В", "ЮВ", "Ю", "ЮЗ", "З", "СЗ" };
        private const float WalkSpeed = 2.9f, BodyRadius = .205f, NearDistance = 8f, FarDistance = 22f, DefaultDistance = 17.2f;

        public Transform Root { get; private set; }
        public Transform Player { get; private set; }
        public Camera ViewCamera { get; private set; }
        public FordOrbitPixelView PixelView { get; private set; }

        /// <summary>Source material for authored characters and facilities.</summary>
        public FordOrbitCels Cels { get; private set; }

        /// <summary>0 is north, then each step turns the commanded yaw by 45 degrees.</summary>
        public int HeadingStep => (Mathf.RoundToInt(targetYaw / 45f) % 8 + 8) % 8;
        /// <summary>Current continuous compass bearing after the orbit easing.</summary>
        public float Yaw => Mathf.Repeat(yaw, 360f);

        /// <summary>Shared with the lamplighter so footing always matches the rendered ground.</summary>
        public float Surface(float x, float z) => FordOrbitLandscape.Surface(x, z);

        /// <summary>Places a solid box that blocks the lamplighter's walking.</summary>
        public BoxCollider PlaceSolidBox(string title, Vector3 worldCenter, Vector3 size, float yawDegrees = 0f)
        {
            // Parenting under Root means OnDisable destroys the box with everything else. The size
            // is local, so the box turns with yawDegrees, and TryStep counts only BoxColliders as
            // walls.
            GameObject owner = new(title);
            owner.transform.SetParent(Root, false);
            owner.transform.SetPositionAndRotation(worldCenter, Quaternion.Euler(0, yawDegrees, 0));
            BoxCollider collider = owner.AddComponent<BoxCollider>();
            collider.size = size;
            return collider;
        }

        public void FaceCamera(Transform card) => billboards.Add(card);

        private void OnEnable()
        {
            if (!Application.isPlaying) return;
            // Destroy is deferred to the end of the frame, so deactivating first hides the old
            // hamlet and its camera at once.
            if (generated) { generated.gameObject.SetActive(false); Destroy(generated.gameObject); }
            generated = new GameObject("Ford hamlet").transform;
            generated.SetParent(transform, false);
            Root = generated;

            ViewCamera = new GameObject("Orbit camera").AddComponent<Camera>();
            ViewCamera.transform.SetParent(Root, false);
            ViewCamera.tag = "MainCamera";
            ViewCamera.clearFlags = CameraClearFlags.SolidColor;
            ViewCamera.backgroundColor = new Color32(53, 54, 62, 255);
            ViewCamera.fieldOfView = 35f;
            ViewCamera.nearClipPlane = .14f;
            ViewCamera.farClipPlane = 120f;
            ViewCamera.allowHDR = false;
            ViewCamera.allowMSAA = false;
            ViewCamera.gameObject.AddComponent<AudioListener>();
            PixelView = Root.gameObject.AddComponent<FordOrbitPixelView>();
            PixelView.Initialize(ViewCamera);

            Light sun = new GameObject("Late afternoon sun").AddComponent<Light>();
            sun.transform.SetParent(Root, false);
            sun.type = LightType.Directional;
            sun.transform.rotation = Quaternion.LookRotation(new Vector3(.48f, -.88f, .32f));
            sun.color = new Color32(255, 227, 190, 255);
            sun.intensity = 1f;
            sun.shadows = LightShadows.Soft;
            sun.shadowStrength = .42f;

            // The helpers run in this order, and torches must exist before stand drawings are
            // switched on. That switch happens only when Cels has at least one entry.
            FordOrbitLandscape.Populate(this);
            FordOrbitBuildings.Populate(this);
            FordOrbitChimneys.Place(this);
            torches = FordOrbitTorches.Place(this);
            Cels = Root.gameObject.AddComponent<FordOrbitCels>();
            Cels.Initialize(this);
            if (Cels.Count > 0) torches.UseStandDrawings();
            // Pushes the newly placed transforms to the physics scene, so capsule overlaps find
            // the boxes where they now are.
            Physics.SyncTransforms();
            CreateTraveller();
            // Snapping focus and then advancing by zero time places the camera with no easing.
            // Every factor 1 - exp(0) is 0, and yaw already equals targetYaw at 45, so the settle
            // check passes.
            focus = FocusTarget;
            AdvanceView(0f);
        }

        private void CreateTraveller()
        {
            Player = new GameObject("Lamplighter").transform;
            Player.SetParent(Root, false);
            Player.position = new(0f, Surface(0f, -.55f), -.55f);

            traveller = new GameObject("Walking figure").AddComponent<SpriteRenderer>();
            traveller.transform.SetParent(Player, false);
            traveller.transform.localPosition = Vector3.up * .025f;
            FaceCamera(traveller.transform);
            travellerInk = new(Resources.Load<Shader>("FordOrbit/TravellerInk"));
            traveller.sharedMaterial = travellerInk;

            // The edge shows the figure's outline where walls hide it.
            GameObject edge = new("Hidden coat edge");
            edge.transform.SetParent(traveller.transform, false);
            hiddenRim = edge.AddComponent<SpriteRenderer>();
            hiddenInk = new(Resources.Load<Shader>("FordOrbit/HiddenTraveller"));
            hiddenRim.sharedMaterial = hiddenInk;

            Texture2D sheet = Resources.Load<Texture2D>("FordOrbit/Traveller");
            for (int row = 0; row < 8; row++)
                for (int column = 0; column < 10; column++)
                {
                    // Cells are 40 by 48 pixels. Texture rects start at the bottom, so row 0 is
                    // read from the top band at y = 7 × 48 = 336.
                    Rect cell = new(column * 40, (7 - row) * 48, 40, 48);
                    // The pivot 0.14583333 is 7/48, which puts the feet 7 pixels above the cell
                    // bottom. At 26 pixels per unit, a cell stands about 1.85 units tall.
                    poses[row, column] = Sprite.Create(sheet, cell, new Vector2(.5f, .14583333f), 26f, 0, SpriteMeshType.FullRect);
                    poses[row, column].name = $"Lamplighter {row}:{column}";
                }

            // A flat shadow reads as ground, not a small dark plate below the man.
            GameObject oval = GameObject.CreatePrimitive(PrimitiveType.Quad);
            oval.name = "Lamplighter ground shadow";
            Collider quadCollider = oval.GetComponent<Collider>();
            // The collider is disabled at once because Destroy only takes effect later, which
            // keeps it out of physics queries in the meantime.
            quadCollider.enabled = false;
            Object.Destroy(quadCollider);
            footShadow = oval.transform;
            footShadow.SetParent(Player, false);
            footShadow.rotation = Quaternion.Euler(90f, 0f, 0f);
            footShadow.localScale = new(.95f, .59f, 1f);
            shadowInk = new(Resources.Load<Shader>("FordOrbit/FootShadow"));
            oval.GetComponent<MeshRenderer>().sharedMaterial = shadowInk;
            DrawTraveller();
        }

        /// <summary>Each step turns the view by 45 degrees.</summary>
        public void Turn(int steps) => targetYaw += steps * 45f;

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            Vector2 input = default;
            if (keyboard != null)
            {
                int held = (keyboard.eKey.isPressed ? 1 : 0) - (keyboard.qKey.isPressed ? 1 : 0);
                int pressed = (keyboard.eKey.wasPressedThisFrame ? 1 : 0) - (keyboard.qKey.wasPressedThisFrame ? 1 : 0);
                // A fresh press turns once. A held key repeats each time .26 seconds of unscaled
                // time pass, so repeating still works with timeScale at 0; holding both keys gives
                // 0 and no turn.
                if (pressed != 0) { Turn(pressed); heldSince = Time.unscaledTime; }
                else if (held != 0 && held == heldTurn && Time.unscaledTime - heldSince >= .26f) { Turn(held); heldSince = Time.unscaledTime; }
                heldTurn = held;
                input.x = (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed ? 1 : 0) - (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed ? 1 : 0);
                input.y = (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed ? 1 : 0) - (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed ? 1 : 0);
            }
            float scroll = Mouse.current?.scroll.ReadValue().y ?? 0f;
            // Each scrolling frame moves the zoom by at most 1.3 units, whatever the wheel delta.
            // For example, a delta of 120 from 17.2 gives 15.9, kept within 8 to 22.
            if (scroll != 0f) targetZoom = Mathf.Clamp(targetZoom - Mathf.Clamp(scroll, -1f, 1f) * 1.3f, NearDistance, FarDistance);
            // Walking runs before the view update, so the camera follows this frame's position.
            Walk(input, Time.deltaTime);
            AdvanceView(Time.deltaTime);
        }

        /// <summary>The point the camera orbits, at chest height above the lamplighter.</summary>
        private Vector3 FocusTarget => Player.position + Vector3.up * .78f;

        /// <summary>Presentation interpolation is deliberately separate from walking authority.</summary>
        public void AdvanceView(float dt)
        {
            // At 60 fps the ease closes 1 - exp(-0.25) ≈ 22% of the gap per frame. However, the
            // 250 degrees per second cap (about 4.17 per frame) limits the turn until less than
            // about 18.8 degrees remain, so a 45-degree turn starts at the capped rate.
            float turn = (targetYaw - yaw) * (1f - Mathf.Exp(-15f * dt));
            // The visual bearing eases toward the command at a capped rate and snaps
            // once it is within .012 degrees of it.
            yaw += Mathf.Clamp(turn, -250f * dt, 250f * dt);
            // Wrapping only after settling stops an ease in progress from swinging the long way
            // round. It also keeps repeated turns from growing targetYaw without bound.
            if (Mathf.Abs(targetYaw - yaw) < .012f) { targetYaw = Mathf.Repeat(targetYaw, 360f); yaw = targetYaw; }
            zoom = Mathf.Lerp(zoom, targetZoom, 1f - Mathf.Exp(-6f * dt));
            focus = Vector3.Lerp(focus, FocusTarget, 1f - Mathf.Exp(-6f * dt));
            // Pitch is 30° at zoom 8, 43° at 17.2 and 60° at 22. For example, zoom 12.6 gives an
            // InverseLerp of 0.5, so the pitch is 36.5°.
            float pitch = zoom <= DefaultDistance
                ? Mathf.Lerp(30f, 43f, Mathf.InverseLerp(NearDistance, DefaultDistance, zoom))
                : Mathf.Lerp(43f, 60f, Mathf.InverseLerp(DefaultDistance, FarDistance, zoom));
            Quaternion tilt = Quaternion.Euler(pitch, yaw, 0);
            Vector3 offset = Quaternion.Euler(0, yaw, 0) * (Vector3.forward * 1.15f);
            ViewCamera.transform.SetPositionAndRotation(focus + offset + tilt * (Vector3.back * zoom), tilt);
            foreach (Transform card in billboards) card.rotation = tilt;
            DrawTraveller();
        }

        public void Walk(Vector2 screenInput, float dt)
        {
            // Input is turned by the eased yaw, not targetYaw, so during a turn, up on the keys
            // stays up on screen as drawn.
            Quaternion bearing = Quaternion.Euler(0, yaw, 0);
            Vector2 direction = Vector2.ClampMagnitude(screenInput, 1f);
            // dt is capped at .16, so one call moves at most 2.9 × .16 = .464 units.
            Vector3 step = bearing * new Vector3(direction.x, 0, direction.y) * (WalkSpeed * Mathf.Min(dt, .16f));
            if (direction.sqrMagnitude > .001f) facing = (bearing * new Vector3(direction.x, 0, direction.y)).normalized;
            Vector3 before = Player.position, after = before;
            if (step.sqrMagnitude > 1e-8f)
            {
                // Moves are split into pieces no longer than .075, each tested in turn. For
                // example, .464 becomes 7 pieces of about .066, while a 60 fps step of .048 stays
                // one piece.
                int segments = Mathf.CeilToInt(step.magnitude / .075f);
                Vector3 segment = step / segments;
                for (int i = 0; i < segments; i++)
                {
                    if (TryStep(after + segment, out Vector3 candidate, out Vector3 normal)) { after = candidate; continue; }
                    // When the direct step fails, the code tries a slide along the wall and then
                    // each world axis alone. Min(0, dot) removes only the part of the move
                    // pointing into the wall, so a move away from it is kept whole.
                    Vector3 slid = segment - normal * Mathf.Min(0f, Vector3.Dot(segment, normal));
                    // A zero normal skips the slide; it comes from unwalkable ground or from a
                    // body already inside a box.
                    if (normal.sqrMagnitude > .5f && TryStep(after + slid, out candidate, out _)) { after = candidate; continue; }
                    if (TryStep(after + Vector3.right * segment.x, out candidate, out _)) after = candidate;
                    if (TryStep(after + Vector3.forward * segment.z, out candidate, out _)) after = candidate;
                }
                Player.position = after;
            }
            float traveled = Vector2.Distance(new(after.x, after.z), new(before.x, before.z));
            moving = traveled > .0001f;
            // stride resets whenever the figure stops, so walking always restarts at frame 4.
            if (moving) { stride += traveled; idle = 0f; } else { idle += dt; stride = 0f; }
            DrawTraveller();
        }

        /// <summary>Tests the body capsule against walls and reports the horizontal push-out normal.</summary>
        private bool TryStep(Vector3 candidate, out Vector3 grounded, out Vector3 normal)
        {
            grounded = candidate;
            normal = Vector3.zero;
            if (!FordOrbitLandscape.CanWalk(candidate.x, candidate.z)) return false;
            grounded.y = Surface(candidate.x, candidate.z);
            // The capsule centres sit at .27 and 1.04 above the ground with radius .205, so the
            // capsule clears the ground by .065. Anything lower than that does not block.
            Vector3 lower = grounded + Vector3.up * .27f, upper = grounded + Vector3.up * 1.04f;
            int found = Physics.OverlapCapsuleNonAlloc(lower, upper, BodyRadius, contacts, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < found; i++)
            {
                // Only boxes block, and the first box in the hit list decides the normal.
                if (contacts[i] is not BoxCollider wall) continue;
                // Taking the body point at the box's centre height keeps the offset horizontal. If
                // that point is inside the box, ClosestPoint returns it unchanged and the normal
                // becomes zero.
                Vector3 closest = new(lower.x, wall.bounds.center.y, lower.z);
                normal = closest - wall.ClosestPoint(closest);
                normal.y = 0f;
                normal.Normalize();
                return false;
            }
            return true;
        }

        /// <summary>Picks one of eight headings relative to the camera and the walk or idle frame.</summary>
        private void DrawTraveller()
        {
            // Turning facing by -yaw makes it camera-relative. Rounded to 45° steps, facing away
            // from the camera gives 0, camera-right gives 2, camera-left gives -2 → 6, and facing
            // toward the camera gives ±4 → 4.
            Vector3 cameraSpace = Quaternion.Euler(0, -yaw, 0) * facing;
            int heading = (Mathf.RoundToInt(Mathf.Atan2(cameraSpace.x, cameraSpace.z) * Mathf.Rad2Deg / 45f) + 8) % 8;
            // Walking frames 4–9 advance one frame per 1/8 unit walked, completing a full cycle
            // every .75 units; for example, a stride of .5 gives frame 8. Idle frames 0–3 change
            // 3.3 times a second.
            int frame = moving ? 4 + (int)(stride * 8f) % 6 : (int)(idle * 3.3f) % 4;
            traveller.sprite = hiddenRim.sprite = poses[heading, frame];
            // The hand light sits beside the lamplighter, slightly ahead of him.
            Vector3 foot = Player.position;
            Vector3 rightReach = foot - Vector3.Cross(Vector3.up, facing).normalized * .29f + facing * .075f;
            Shader.SetGlobalVector("_FordOrbitHandLight", new Vector4(rightReach.x, foot.y, rightReach.z, 1f));
            footShadow.position = new(foot.x + .14f, Surface(foot.x + .14f, foot.z + .09f) + .026f, foot.z + .09f);
        }

        private void OnDisable()
        {
            // Runtime sprites and materials are not part of the generated hierarchy, so each is
            // destroyed here. Clearing generated lets the next enable rebuild.
            billboards.Clear();
            foreach (Sprite sprite in poses) if (sprite) Destroy(sprite);
            if (travellerInk) Destroy(travellerInk);
            if (shadowInk) Destroy(shadowInk);
            if (hiddenInk) Destroy(hiddenInk);
            if (generated) { generated.gameObject.SetActive(false); Destroy(generated.gameObject); generated = null; }
        }

        private void OnGUI()
        {
            // Drawing only on Repaint skips the layout and input passes. The styles are built
            // lazily because GUI.skin is only usable inside OnGUI.
            if (!Application.isPlaying || Event.current.type != EventType.Repaint) return;
            if (lettering == null)
            {
                lettering = new(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 13 };
                lettering.normal.textColor = new Color32(224, 210, 183, 255);
                bearingLabel = new(lettering) { fontStyle = FontStyle.Bold };
                bearingLabel.normal.textColor = new Color32(245, 214, 152, 255);
            }
            Matrix4x4 previousMatrix = GUI.matrix;
            Color previousColor = GUI.color;
            // The overlay scales with the screen height.
            float guiScale = Mathf.Clamp(Screen.height / 700f, .85f, 2f);
            GUI.matrix = Matrix4x4.Scale(Vector3.one * guiScale);
            float guiHeight = Screen.height / guiScale;
            float y = guiHeight - 39f;
            float leftControl = 15f;
            GUI.color = new Color32(32, 27, 32, 225);
            GUI.DrawTexture(new Rect(leftControl, y, 122, 26), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(leftControl, y, 38, 26), "Q  ‹", lettering);
            // The +8 % 8 folds a rounded 8 back to 0, so a yaw of 350 rounds to 8 and shows label
            // 0.
            GUI.Label(new Rect(leftControl + 38f, y, 46f, 26), Compass[(Mathf.RoundToInt(Yaw / 45f) + 8) % 8], bearingLabel);
            GUI.Label(new Rect(leftControl + 84f, y, 38, 26), "›  E", lettering);
            // The torch prompt takes priority when torches exist and report a non-negative
            // NearestIndex. Otherwise, the movement hint shows only during the first 18 seconds
            // after the level loads.
            bool wick = torches && torches.NearestIndex >= 0;
            if (wick || Time.timeSinceLevelLoad < 18f)
            {
                float hintWidth = wick ? 160 : 242;
                GUI.color = new Color32(32, 27, 32, 205);
                GUI.DrawTexture(new Rect(leftControl + 128f, y, hintWidth, 26), Texture2D.whiteTexture);
                GUI.color = Color.white;
                string line = wick
                    ? (torches.IsLit(torches.NearestIndex) ? "F  •  Погасить факел" : "F  •  Зажечь факел")
                    : "WASD  •  ходьба     Колесо  •  масштаб";
                GUI.Label(new Rect(leftControl + 128f, y, hintWidth, 26), line, lettering);
            }
            // Restoring the matrix and colour keeps this scaling and tint from leaking into other
            // GUI drawing.
            GUI.color = previousColor;
            GUI.matrix = previousMatrix;
        }
    }
}
