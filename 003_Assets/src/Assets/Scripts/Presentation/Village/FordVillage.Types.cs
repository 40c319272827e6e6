/*
 * Declares the nested data types that FordVillage uses for its village scene. There are three
 * kinds. The [Serializable] classes with public fields are shapes that Unity's serializer can
 * fill, such as sprite cut lists, layouts, animation drawings and proof receipts. Mutable record
 * classes hold the live state of residents, animals, guards, snares, council seats and workshop
 * progress. Immutable structs and classes carry fixed job, market and lobby data. Only a few types
 * hold logic: CouncilSheet slices a texture into sprites on demand, Motion picks a frame from
 * looped time, Drawing looks up motions by name, PatrolRoute tests an area and LobbyLayout picks
 * rectangles by input mode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        /// <summary>
        /// Holds a character string and an int array side by side, as filled from data. Nothing
        /// here ties their lengths together, so any reader must index both on its own terms.
        /// </summary>
        [Serializable]
        sealed class HearthAlphabet
        {
            public string alphabet;
            public int[] widths;
        }
        readonly struct HearthAction
        {
            public readonly string key;
            public readonly string art;
            public readonly string title;
            /// <summary>
            /// Immutable triple of three strings. The constructor is the only place they are set,
            /// so a copy can be passed around without being changed.
            /// </summary>
            public HearthAction(string key, string art, string title)
            {
                this.key = key;
                this.art = art;
                this.title = title;
            }
        }
        /// <summary>
        /// One named rectangle in whole pixels (x, y, w, h), read as an element of
        /// FittingSheet.cuts.
        /// </summary>
        [Serializable]
        sealed class Fitting
        {
            public string name;
            public int x;
            public int y;
            public int w;
            public int h;
        }
        [Serializable]
        sealed class FittingSheet
        {
            public Fitting[] cuts;
        }
        /// <summary>
        /// Mutable per-owner record that is changed in place. It holds two Resident links, several
        /// positions, float clocks, counters and flags.
        /// </summary>
        sealed class PocketOwner
        {
            public Resident focus, markedBy;
            public Vector2 home, destination, lastStep, trailStep, flightTarget;
            public float nextErrand, walkingClock, markEnd, markLength, snareEnd, snareLength, fedEnd, shotReady, lungeReady, hurtAt;
            public int repels;
            public bool wounded, patrolBleeding, lost, leftFoot, seeded, trailStarted, flightArrived;
            public float flightStarted, flightUntil, flightReady, dazzledUntil;
            public FordItem markKind, restraint;
            /// <summary>
            /// The bag reference is fixed for the owner's lifetime, but its contents can still
            /// change.
            /// </summary>
            public readonly FordSatchel bag = new FordSatchel();
            /// <summary>
            /// Each new owner starts with 3 coins before any other code changes the count.
            /// </summary>
            public int coins = 3;
            public SpriteRenderer hand, flightInk;
            public float beforeFlightAlpha;
            public bool flightShrouded;
        }
        sealed class LooseItem
        {
            public FordItem kind;
            public int count;
            public Vector2 at;
            public SpriteRenderer ink;
        }
        sealed class MarkPrint
        {
            public Resident walker;
            public Vector2 at, direction;
            public bool rightBoot, paw;
            public float born;
            public SpriteRenderer ink;
            public FordItem kind;
        }
        /// <summary>
        /// State of one laid snare: who set it, where it is, its clocks and its sprite renderer.
        /// </summary>
        sealed class WatchSnare
        {
            public Resident setter;
            public Vector2 at;
            public float laid;
            /// <summary>
            /// Starts at -1 rather than 0, so a genuine reading of zero can be told apart from the
            /// starting value.
            /// </summary>
            public float sprung = -1f;
            public bool setterLeft;
            public SpriteRenderer ink;
        }
        sealed class DustCircle
        {
            public Resident sower;
            public Vector2 at;
            public float sown;
            public SpriteRenderer ink;
            /// <summary>
            /// A set, so adding the same Resident more than once leaves it recorded only once.
            /// </summary>
            public readonly HashSet<Resident> touched = new HashSet<Resident>();
        }
        sealed class WatchBolt
        {
            public Resident shooter, victim;
            public Vector2 start, end;
            public float fired, duration;
            public SpriteRenderer ink;
        }
        /// <summary>
        /// Receipt shape with a pass flag, a result string, a peer number and two parallel-looking
        /// arrays, solved and orders.
        /// </summary>
        [Serializable]
        sealed class WorkshopReceipt
        {
            public bool passed, bridge;
            public string result;
            public int peer;
            public bool[] solved;
            public int[] orders;
        }
        [Serializable]
        sealed class GameProofReceipt
        {
            public bool passed;
            public string status;
            public int peer;
            public int steps;
            public string[] observed;
        }
        /// <summary>
        /// Mutable progress of one game proof run. The ready and acknowledged sets hold each int
        /// only once, while observed keeps every string added, in order.
        /// </summary>
        sealed class GameProofState
        {
            internal string path;
            internal bool authority,quit,done,sent,recorded;
            internal ProofStage stage;
            internal readonly HashSet<int> ready = new HashSet<int>(), acknowledged = new HashSet<int>();
            internal readonly List<string> observed = new List<string>();
            internal double began,changed,nextWire;
            internal int actor,subject,index,other,commandBase,victim,resumeResident;
            internal bool dropRequested,disconnected,resumed;
            internal string error;
        }
        /// <summary>
        /// Flat receipt of one motion measurement run. The percentile fields (P50/P95/P99) are
        /// plain floats, each filled independently.
        /// </summary>
        [Serializable]
        sealed class MotionProof
        {
            public bool passed;
            public string status;
            public int peer,localResident;
            public int roomPeers,frames,inputAcks,snapshots,steps,otherMovingPlayers;
            public double seconds;
            public float travelledPixels;
            public float inputToFirstMotionMs;
            public float displayFrameP50Ms,displayFrameP95Ms,displayFrameP99Ms;
            public float inputAckP50Ms,inputAckP95Ms,inputAckP99Ms;
            public float snapshotGapP50Ms,snapshotGapP95Ms,snapshotGapP99Ms;
            public float correctionP50Px,correctionP95Px,correctionP99Px,correctionMaxPx;
            public float inputBytesPerSec,snapshotBytesPerSec;
            public float transportRttP50Ms,transportRttP95Ms,serverInputResidenceP50Ms,serverInputResidenceP95Ms;
            public float serverQueueP50Ticks,serverQueueP95Ticks,clientUnacknowledgedP50Ticks;
            public float remotePlayoutP50Ms,remotePlayoutP95Ms;
        }
        /// <summary>
        /// Collects raw samples in float lists during a motion run, and the owned receipt holds the
        /// summary.
        /// </summary>
        sealed class MotionProbe
        {
            internal string path;
            internal bool done,askedStart,quit;
            internal readonly List<float> frames=new List<float>(),acks=new List<float>(),errors=new List<float>();
            internal readonly List<float> deliveries=new List<float>(),rtts=new List<float>(),residence=new List<float>(),queues=new List<float>(),inflight=new List<float>(),playout=new List<float>();
            internal readonly Dictionary<int,Vector2> remoteOrigins=new Dictionary<int,Vector2>();
            internal readonly HashSet<int> remoteMoved=new HashSet<int>();
            internal Vector2 last,axis;
            internal int inputsAt,bytesIn,bytesOut,lastAck;
            /// <summary>
            /// waitAt, began and firstInput start at -1, and target starts at 14.0.
            /// </summary>
            internal double waitAt=-1,began=-1,target=14.0,firstInput=-1;
            /// <summary>
            /// leg starts at -1 and quorum at 2 for every new probe.
            /// </summary>
            internal int leg=-1,quorum=2;
            /// <summary>
            /// Each probe creates its own receipt once. The reference cannot be replaced, only its
            /// fields written.
            /// </summary>
            internal readonly MotionProof receipt=new MotionProof();
        }
        sealed class Worker
        {
            public readonly WorkProgress progress = new WorkProgress();
            public CraftHeld held;
        }
        /// <summary>
        /// Network view of one Animal: two positions, a float stamp and an int counter.
        /// </summary>
        sealed class NetAnimal
        {
            internal Animal animal;
            internal Vector2 from, to;
            internal float stamp;
            internal int seen;
        }
        readonly partial struct LobbyLayout
        {
            /// <summary>
            /// Wraps the page rectangle. The struct is readonly, so a layout value never changes
            /// after construction.
            /// </summary>
            private readonly Rect p;
            public LobbyLayout(Rect page) { p = page; }
            /// <summary>
            /// Each rectangle has two placements and chooses between them on every read, depending
            /// on MobileTouchActive. The first two arguments are vertical and horizontal offsets;
            /// the last is a width on touch and a further slice value otherwise.
            /// </summary>
            public Rect Name { get { return MobileTouchActive ? Form(64f, 0f, ColWidth) : Slice(35f, 62f, 62f); } }
            public Rect Room { get { return MobileTouchActive ? Form(122f, 0f, ColWidth) : Slice(62f, 62f, 172f); } }
            public Rect Code { get { return MobileTouchActive ? Form(218f, 0f, ColWidth - 85f) : Slice(89f, 62f, 143f); } }
            public Rect Header { get { return MobileTouchActive ? List(45f, 0f, ColWidth) : LobbyRow(p, 120f); } }
            /// <summary>
            /// On desktop the Refresh rectangle is cut from Header: it starts 79 units before
            /// Header's right edge and is 79 wide, so it sits flush right. On touch it is 82 wide
            /// at ColWidth - 82.
            /// </summary>
            public Rect Refresh { get { return MobileTouchActive ? List(45f, ColWidth - 82f, 82f) : LobbyCol(Header, Header.width - 79f, 79f); } }
            /// <summary>
            /// Rows are spaced evenly. On touch, row i starts at 83 + 36*i; on desktop at 147 +
            /// 24*i. For example, i = 2 gives 155 on touch and 195 on desktop.
            /// </summary>
            public Rect RoomAt(int i) { return MobileTouchActive ? List(83 + i * 36, 0f, ColWidth) : LobbyRow(p, 147 + i * 24); }
            public Rect Invite { get { return MobileTouchActive ? Form(57f, 0f, ColWidth) : LobbyRow(p, 55f); } }
        }
        sealed class CouncilSeat
        {
            public Resident person;
            public string name, spoken;
            public int trade, likeness, number, votes;
            public bool isTraveller;
            public float speechUntil;
            /// <summary>
            /// Starts at two different negative values, so an unset ballot (-2) and an unset
            /// accusation (-1) are distinguishable from each other and from any non-negative
            /// choice.
            /// </summary>
            public int ballot = -2, accusation = -1;
        }
        sealed class CouncilLetter
        {
            public string words;
            public readonly List<string> lines = new List<string>();
            public float limit, widest;
        }
        /// <summary>
        /// Loads a sprite sheet texture once and creates each frame sprite only when first asked
        /// for. It keeps the created sprites so Release can destroy them.
        /// </summary>
        sealed class CouncilSheet
        {
            internal readonly Texture2D texture;
            private readonly Sprite[] cuts;
            private readonly Vector2 pivot;
            private readonly int width, height, columns;
            internal CouncilSheet(string name, int w, int h, int cols, float pivotX, float pivotY)
            {
                texture = Resources.Load<Texture2D>("FordFlat/Council/" + name);
                // The texture width must equal exactly w * cols, and its height must be a whole
                // multiple of h. Otherwise, or if loading failed, construction throws and no sheet
                // exists.
                if (!texture || texture.width != w * cols || texture.height % h != 0)
                    throw new InvalidOperationException("Invalid council painting: " + name);
                width = w;
                height = h;
                columns = cols;
                // Pivot pixels are normalized to 0..1. Y is measured from the frame's top, so it
                // is flipped: w = 32, h = 48, pivot (16, 40) gives (0.5, 1 - 40/48 ≈ 0.167).
                pivot = new Vector2(pivotX / w, 1f - pivotY / h);
                // One slot per frame: columns times the number of whole rows in the texture.
                cuts = new Sprite[columns * (texture.height / h)];
            }
            /// <summary>
            /// Frames are numbered row-major from the top-left. An index outside 0..cuts.Length-1
            /// throws from the array access.
            /// </summary>
            internal Sprite Frame(int index)
            {
                // Returns the cached sprite when one exists. A destroyed sprite tests false, so
                // after Release a frame is rebuilt on demand.
                if (cuts[index]) return cuts[index];
                Rect cut = new Rect(
                    index % columns * width, texture.height - (index / columns + 1) * height, width, height);
                // Uses 32 pixels per unit, no extrusion and a full-rect mesh, so each sprite
                // covers its whole cell.
                Sprite sprite = Sprite.Create(texture, cut, pivot, 32f, 0, SpriteMeshType.FullRect);
                sprite.name = texture.name + " " + index;
                cuts[index] = sprite;
                return sprite;
            }
            internal void Release()
            {
                // Destroys only sprites that have been created. The texture itself is left alone,
                // and Unity runs the destruction at the end of the frame.
                foreach (Sprite cut in cuts) if (cut) Destroy(cut);
            }
        }
        sealed class CouncilActor
        {
            internal Resident person;
            internal Drawing costume;
            internal Vector2 seat;
            internal SpriteRenderer ink;
            internal bool figureWasVisible, handWasVisible;
        }
        sealed class CouncilBay
        {
            internal Vector2 at;
            internal SpriteRenderer floor, west, east, beam, lever, memory;
            internal Resident exile;
            internal int job, day;
            internal bool bones;
            internal float started;
        }
        sealed class Worksite
        {
            /// <summary>
            /// A typed name for null, so code can compare or assign a Worksite against None.
            /// </summary>
            public const Worksite None = null;
            public int trade, orders, flour;
            public Vector2 door;
            public float ready;
        }
        sealed class WorkProgress
        {
            public Worksite bench;
            /// <summary>
            /// Fixed-size arrays (6, 6, 3) that are allocated once. Their contents change, but
            /// their lengths and references do not.
            /// </summary>
            public readonly int[] pattern = new int[6], cut = new int[6], herbWanted = new int[3];
            /// <summary>
            /// herbIn has 3 slots and mortise has 4, with the same fixed-reference rule.
            /// </summary>
            public readonly int[] herbIn = new int[3], mortise = new int[4];
            public int stage, choice, cutCount;
            public float noticeUntil, workAge, measure;
            public int sounded;
            public float oilMark, millGate, grist, replayFrom, millSeed, millHandle;
            public float hintUntil;
            public string workNotice, workHint;
            public int cutLength, lastBell;
            public float struckAt;
            public int millTick;
            public bool pouring, timberBow, workHelp;
        }
        [Serializable]
        sealed class ExtensionAlbum { public ExtensionDrawing[] drawings; }
        [Serializable]
        sealed class ExtensionDrawing
        {
            public string name;
            public int width;
            public int height;
            public int columns;
            public int frameCount;
            public int pivotX;
            public int pivotY;
            public ExtensionClip[] clips;
        }
        [Serializable]
        sealed class ExtensionClip
        {
            public string name;
            public int start;
            public int count;
            public float seconds;
        }
        readonly struct JobStop
        {
            public readonly JobPlace place;
            public readonly JobWork work;
            public readonly string note;
            public readonly FordItem item;
            /// <summary>
            /// item defaults to FordItem.None, so a stop without an item needs only three
            /// arguments.
            /// </summary>
            public JobStop(JobPlace place, JobWork work, string note, FordItem item = FordItem.None)
            { this.place = place; this.work = work; this.note = note; this.item = item; }
        }
        sealed class VillageOrder
        {
            public readonly string title;
            public readonly int wage;
            public readonly FordItem reward;
            public readonly JobStop[] stops;
            /// <summary>
            /// The params array is stored as passed. A caller that hands in an existing array
            /// shares it with the order.
            /// </summary>
            public VillageOrder(string title, int wage, FordItem reward, params JobStop[] stops)
            { this.title = title; this.wage = wage; this.reward = reward; this.stops = stops; }
        }
        sealed class JobCard
        {
            public int trade, offer, stage;
            public float readyAt;
            public int completedToday, rotation, offset, stride;
        }
        readonly struct Supply
        {
            public readonly FordItem item;
            public readonly int count;
            /// <summary>
            /// Immutable item and count pair, used for ingredients and cache contents.
            /// </summary>
            public Supply(FordItem item, int count) { this.item = item; this.count = count; }
        }
        sealed class MarketOrder
        {
            public readonly FordItem item;
            public readonly int pieces, price;
            public readonly Supply[] ingredients;
            /// <summary>
            /// Like VillageOrder, ingredients keeps the caller's array rather than building a new
            /// one.
            /// </summary>
            public MarketOrder(FordItem item, int pieces, int price, params Supply[] ingredients)
            { this.item = item; this.pieces = pieces; this.price = price; this.ingredients = ingredients; }
        }
        sealed class MarketKeeper
        {
            public readonly string name, artwork;
            public readonly Vector2 door, counter, sign;
            public readonly MarketOrder[] wares;
            public Drawing drawing;
            public float progress;
            public SpriteRenderer ink, notice;
            /// <summary>
            /// Only the constructor sets the name, positions and wares. drawing, progress and the
            /// renderers stay writable for later updates.
            /// </summary>
            public MarketKeeper(string name, string artwork, Vector2 door, Vector2 counter, Vector2 sign, MarketOrder[] wares)
            {
                this.name = name; this.artwork = artwork; this.door = door; this.counter = counter;
                this.sign = sign; this.wares = wares;
            }
        }
        sealed class SalvageCache
        {
            /// <summary>
            /// Starts at -1, a value no zero-based site index uses, before a site is assigned.
            /// </summary>
            public int site = -1;
            public Supply contents;
            public bool emptied;
            public SpriteRenderer ink;
        }
        sealed class NetGait
        {
            internal readonly FordMotion.Track track = new FordMotion.Track();
            /// <summary>
            /// face starts as Vector2.up, so a gait that has not moved yet still has a nonzero
            /// direction.
            /// </summary>
            internal Vector2 previous, face = Vector2.up;
            internal float walk, idle;
            internal bool placed, moving;
        }
        sealed class PatrolRoute
        {
            private readonly Rect area;
            public readonly Vector2[] points;
            /// <summary>
            /// Rect.MinMaxRect takes xmin, ymin, xmax, ymax, so top must be the smaller y and
            /// bottom the larger for the area to have positive size.
            /// </summary>
            public PatrolRoute(float left, float top, float right, float bottom, params Vector2[] points)
            {
                area = Rect.MinMaxRect(left, top, right, bottom);
                this.points = points;
            }
            /// <summary>
            /// Unity's Rect.Contains includes the left and top edges but excludes the right and
            /// bottom ones. A rectangle with negative size contains nothing.
            /// </summary>
            public bool Contains(Vector2 at) => area.Contains(at);
        }
        sealed class PatrolGuard
        {
            public byte id;
            public Vector2 position, look, shotPoint;
            public PatrolPhase phase;
            public float phaseAt;
            public bool moving;
            public PatrolGuard partner;
            public int nextCorner;
            public int routeDirection;
            public float nextSearch, chaseUntil, restartAt, blockedSince;
            public bool triedChase;
            public Resident target;
            public Vector2 lastSeen;
            public bool onSnapshot;
            public Vector2 from, to, toLook;
            public float snapshotAt, snapshotDuration;
            /// <summary>
            /// Preallocated for 24 points to avoid early reallocations. The list still grows past
            /// 24 if needed.
            /// </summary>
            public readonly List<Vector2> backtrack = new List<Vector2>(24);
        }
        sealed class PatrolInk
        {
            public SpriteRenderer figure, bolt;
            /// <summary>
            /// Exactly 19 points, allocated once per ink and overwritten in place.
            /// </summary>
            public readonly Vector2[] fan = new Vector2[19];
            public float nextTrace;
            public bool visible;
        }
        [Serializable]
        public sealed class Motion
        {
            public string name;
            public float length;
            public float[] times;
            public Sprite[] frames;
            /// <summary>
            /// Mathf.Repeat wraps time into 0..length. The loop then returns the last frame whose
            /// start time is at or before t. With times {0, 0.1, 0.2}, length 0.3 and time 0.75, t
            /// is 0.15, so it returns frames[1]. times must be ascending and no longer than frames.
            /// </summary>
            public Sprite At(float time)
            {
                float t = Mathf.Repeat(time, length);
                for (int i = times.Length - 1; i > 0; i--)
                    if (t >= times[i]) return frames[i];
                return frames[0];
            }
        }
        [Serializable]
        public sealed class Drawing
        {
            public string name;
            public Sprite still;
            public Motion[] motions;
            private Dictionary<string, Motion> byName;
            /// <summary>
            /// Builds the name lookup on the first call, so motions added later are not seen. A
            /// duplicate name makes Add throw, which leaves a partial map that later calls reuse. A
            /// missing key returns null.
            /// </summary>
            public Motion Find(string key)
            {
                if (byName == null)
                {
                    byName = new Dictionary<string, Motion>();
                    foreach (Motion motion in motions) byName.Add(motion.name, motion);
                }
                return byName.TryGetValue(key, out Motion found) ? found : null;
            }
        }
        [Serializable]
        public sealed class Placement
        {
            public string asset;
            public string clip;
            public int x;
            public int y;
            public bool flip;
        }
        /// <summary>
        /// Map data: size, pixels per unit, a spawn point in whole pixels, placed objects and light
        /// sources.
        /// </summary>
        [Serializable]
        public sealed class Layout
        {
            public int width;
            public int height;
            public int pixelsPerUnit;
            public int spawnX;
            public int spawnY;
            public Placement[] objects;
            public LightSource[] lightSources;
        }
        /// <summary>
        /// Per-sprite sway state: a loop and directional motions, a rest sprite, and spring-like
        /// bend values.
        /// </summary>
        sealed class Moving
        {
            public SpriteRenderer renderer;
            public Motion loop, east, west;
            public Sprite calm;
            public Vector2 pixel;
            public float phase, lag, brushRadius, bend, bendVelocity, contactDirection, height;
            public bool woody, windOnly;
            public float contactBelow;
        }
        sealed class SolidInk
        {
            public MeshRenderer surface;
            public readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        }
        /// <summary>
        /// A placed light: a lit flame motion, an unlit sprite, the index of its source and an
        /// offset.
        /// </summary>
        sealed class Fixture
        {
            public Vector2Int position;
            public SpriteRenderer renderer;
            public Motion flame;
            public Sprite unlit;
            public int source;
            public bool lit;
            public float offset;
        }
        sealed class Resident
        {
            public Drawing role, winter;
            public SpriteRenderer figure, breath;
            public Motion usual;
            public Vector2 at, plumeOrigin, drift;
            public string facing;
            public float offset, nextBreath, nextShiver, waitAtFire;
            public Fixture hearth;
            /// <summary>
            /// Both clocks start at -20, as does Stone.since, rather than at zero.
            /// </summary>
            public float exhaleAt = -20f, coldAt = -20f;
        }
        [Serializable]
        sealed class Clearing
        {
            public int x;
            public int y;
            public string zone;
            /// <summary>
            /// Creates a new Vector2 from the integer coordinates on each read.
            /// </summary>
            public Vector2 Point { get { return new Vector2(x, y); } }
        }
        [Serializable]
        sealed class TrailMap
        {
            public int step;
            public Clearing[] sites;
        }
        [Serializable]
        sealed class Stone
        {
            public StonePhase phase;
            public bool debris;
            /// <summary>
            /// Renderers are marked NonSerialized, so only phase, debris and since are written out.
            /// </summary>
            [NonSerialized] public SpriteRenderer figure;
            [NonSerialized] public SpriteRenderer remains;
            public float since = -20f;
        }
        /// <summary>
        /// Live animal state: its motions, bound timing, route waypoints, position and fading.
        /// </summary>
        sealed class Animal
        {
            public Species species;
            public int networkId, drawingKind;
            public Motion idle, travel, hop, gather, currentPose;
            public float poseTime, crouchTime, boundDistance, boundDuration;
            public int landingWaypoint;
            public Vector2 segmentStart;
            public float distanceAtSegmentStart;
            public SpriteRenderer ink;
            public Vector2 at, home, destination;
            public float depart, decide, phase, lift, fright;
            public bool fleeing;
            public int waypoint, cornerChoice;
            /// <summary>
            /// drift starts pointing right and fade starts at 1, and route is one list reused for
            /// the animal's whole life.
            /// </summary>
            public Vector2 drift = Vector2.right;
            public float fade = 1f;
            public readonly List<Vector2> route = new List<Vector2>();
        }
    }
}
