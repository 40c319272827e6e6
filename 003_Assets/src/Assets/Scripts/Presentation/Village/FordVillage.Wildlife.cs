/*
 * Runs the village's wild animals each frame. UpdateWildlife spawns birds, hares and fireflies on
 * a timer and switches any animal to fleeing through Flee. It then moves each one by species,
 * removes it once it fades or flies out of view, and sets its sprite pose. Hares hop along
 * trail-grid routes: StepHare plans a route, crouches and starts a bound through BeginBound, then
 * AdvanceBound carries the hare along it, with HareCanCross checking each move against fence
 * corners. HareRoute shares the queue, visited, parentNode and searchId buffers across searches.
 * UpdateWildLights packs lights from charged stones and fireflies into global shader arrays.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        /// <summary>
        /// Clears the route, then runs a breadth-first search from the hare's node towards the
        /// target's node. If the goal is never reached, it keeps the reached node nearest the
        /// target by squared distance. The route is built by following parentNode back from that
        /// node, so it excludes the start point and ends at the chosen node. If nothing is nearer
        /// than the start, the route stays empty.
        /// </summary>
        private void HareRoute(Animal animal, Vector2 target)
        {
            animal.route.Clear();
            animal.waypoint = 0;
            int start = Node(animal.at);
            int goal = Node(target);
            // A hare standing off the trail gets an empty route, which StepHare treats as a failed
            // escape and answers by trying the next corner.
            if (trail[start] == 0) return;
            // Breadth-first over trail nodes and straight diagonals. A diagonal
            // with either adjacent corner blocked is a fence corner; it is not a path.
            int head = 0, count = 1, best = start;
            // The start node is the first candidate, so best only moves when a reached node lies
            // strictly closer to the target.
            Vector2 offset = TrailPoint(start) - target;
            float score = offset.sqrMagnitude;
            queue[0] = start;
            // Bumping searchId lets visited be reused without clearing it: a node counts as seen
            // only if it holds this search's id.
            visited[start] = ++searchId;
            parentNode[start] = -1;
            // Expansion stops after 8000 dequeued nodes; the nearest node found so far is then
            // used as the route's end.
            while (head < count && head < 8000)
            {
                // Nodes are indexed as x + y * trailWidth, so for example x 3, y 2 in a width of
                // 10 is node 23.
                int current = queue[head++], cx = current % trailWidth, cy = current / trailWidth;
                if (current == goal) { best = current; break; }
                foreach (Vector2Int step in TrailSteps)
                {
                    int nx = cx + step.x, ny = cy + step.y;
                    if (!OpenNode(nx, ny)) continue;
                    // For a diagonal step of (1,1) from (cx,cy), both (cx+1,cy) and (cx,cy+1) must
                    // be open, so a hare cannot slip between two fence posts that touch only at a
                    // corner.
                    if (step.x != 0 && step.y != 0 && !(OpenNode(nx, cy) && OpenNode(cx, ny))) continue;
                    int next = nx + ny * trailWidth;
                    if (visited[next] == searchId) continue;
                    // The node is marked before the altar test, so a node the altar blocks stays
                    // rejected for the rest of this search, whichever direction reaches it.
                    visited[next] = searchId;
                    Vector2 point = TrailPoint(next);
                    if (AltarBlocks(point)) continue;
                    parentNode[next] = current;
                    queue[count++] = next;
                    offset = point - target;
                    float distance = offset.sqrMagnitude;
                    // The comparison is strict, so on a tie the node enqueued first keeps the
                    // lead; that is the one fewer steps from the start.
                    if (distance < score) { score = distance; best = next; }
                }
            }
            int back = best;
            while (back != start)
            {
                animal.route.Add(TrailPoint(back));
                back = parentNode[back];
            }
            // The back-walk collects points from the end towards the start, so reversing puts the
            // first hop at index 0.
            animal.route.Reverse();
        }
        /// <summary>
        /// Marks the animal as fleeing, records the fright time that later fades and removals
        /// measure from, and picks escape corner 0 as its destination. A hare standing between
        /// bounds is routed at once, while one mid-bound first finishes its leap. Setting decide to
        /// now lets StepHare replan as soon as that route is used up. A firefly gets a drift away
        /// from the feet position, with up to 18 units of jitter per axis and a speed of 18 to 36.
        /// </summary>
        private void Flee(Animal animal, float time)
        {
            animal.fleeing = true;
            animal.fright = time;
            animal.destination = EscapeCorner(animal.at, 0);
            if (animal.species == Species.Hare)
            {
                animal.decide = time;
                if (animal.boundDistance == 0) HareRoute(animal, animal.destination);
                return;
            }
            if (animal.species == Species.Firefly)
            {
                Vector2 direction = (animal.at - feet + new Vector2(Between(-18f, 18f), Between(-18f, 18f))).normalized;
                animal.drift = direction * Between(18f, 36f);
            }
        }
        /// <summary>
        /// Eases a bound's phase from 0 to 1 with zero speed at takeoff and landing and the fastest
        /// speed at the middle. For example, phase 0.25 gives 0.25 - 1/(2π) ≈ 0.091, and phase 0.5
        /// gives exactly 0.5.
        /// </summary>
        private static float JumpProgress(float phase) =>
            phase - Mathf.Sin(phase * Mathf.PI * 2) / (2 * Mathf.PI);
        /// <summary>
        /// Samples the straight line roughly every 2 units, excluding the from point itself. Every
        /// sample must lie on a trail node and pass CanStand. For example, a 5-unit move gives 3
        /// samples, at one third, two thirds and the end. When a sample enters a new node, the two
        /// corner nodes between the old and new cells must be open, which applies the same
        /// fence-corner rule HareRoute uses for diagonals.
        /// </summary>
        private bool HareCanCross(Vector2 from, Vector2 to)
        {
            int first = Node(from);
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(from, to) / 2f));
            for (int step = 1; step <= steps; step++)
            {
                Vector2 point = Vector2.Lerp(from, to, step / (float)steps);
                int node = Node(point);
                if (trail[node] == 0 || !CanStand(point)) return false;
                int x = node % trailWidth, y = node / trailWidth;
                if (node != first)
                {
                    int previousX = first % trailWidth, previousY = first / trailWidth;
                    if (!OpenNode(previousX, y) || !OpenNode(x, previousY))
                        return false;
                }
                first = node;
            }
            return true;
        }

        /// <summary>
        /// Tries 12 headings spaced 30 degrees apart around the full circle, starting from a random
        /// angle. Each hop of 26 to 38 units is snapped to its node's trail point. A candidate is
        /// rejected if it is more than 60 units from home, less than 24 units from the hare, or not
        /// crossable. The first candidate that passes becomes a one-point route; if none pass, the
        /// route stays empty.
        /// </summary>
        private void ChooseForageHop(Animal animal)
        {
            animal.route.Clear();
            animal.waypoint = 0;
            float start = Between(0f, Mathf.PI * 2f);
            const int HopCandidates = 12;
            for (int candidate = 0; candidate < HopCandidates; candidate++)
            {
                float angle = start + candidate * Mathf.PI / 6f;
                Vector2 heading = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                Vector2 point = TrailPoint(Node(animal.at + heading * Between(26f, 38f)));
                if ((point - animal.home).sqrMagnitude > 60 * 60f) continue;
                if ((point - animal.at).sqrMagnitude < 24 * 24f) continue;
                if (!HareCanCross(animal.at, point)) continue;
                animal.route.Add(point);
                return;
            }
        }
        /// <summary>
        /// Commits one leap that may pass several waypoints. The first waypoint is always included,
        /// then further waypoints are added while the total stays within the budget of 116 units
        /// per duration unit when fleeing, or 52 otherwise. For example, with travel.length 0.5 and
        /// no fleeing, the duration unit is about 0.676 and the budget about 35.1. Segments of 20,
        /// 12 and 10 then take the first two, giving 32, and a bound time of 0.676 × Lerp(0.62, 1,
        /// 0.912) ≈ 0.653 s.
        /// </summary>
        private void BeginBound(Animal animal)
        {
            animal.segmentStart = animal.at;
            animal.distanceAtSegmentStart = 0;
            animal.landingWaypoint = animal.waypoint;
            animal.boundDistance = Vector2.Distance(animal.at, animal.route[animal.waypoint]);
            float dimensionlessDuration = animal.travel.length / (animal.fleeing ? 1f : 0.74f);
            float boundDistance = dimensionlessDuration * (animal.fleeing ? 116 : 52);
            while (animal.landingWaypoint + 1 < animal.route.Count)
            {
                float next = Vector2.Distance(animal.route[animal.landingWaypoint], animal.route[animal.landingWaypoint + 1]);
                if (animal.boundDistance + next > boundDistance) break;
                animal.boundDistance += next;
                animal.landingWaypoint++;
            }
            animal.boundDuration = dimensionlessDuration
                * Mathf.Lerp(0.62f, 1f, animal.boundDistance / boundDistance);
            animal.currentPose = animal.travel;
            animal.poseTime = 0;
        }
        /// <summary>
        /// Advances the travel pose so that it reaches its full length after boundDuration seconds.
        /// It turns the eased phase into a distance along the bound, then walks every segment that
        /// distance has passed, placing the hare at each segment's end and interpolating within the
        /// current one. On landing, every segment up to landingWaypoint is completed. If a move
        /// fails HareCanCross, the hare returns to idle and replans after 0.08 s when fleeing, or
        /// 0.75 s otherwise.
        /// </summary>
        private void AdvanceBound(Animal animal, float time, float dt)
        {
            animal.poseTime = Mathf.MoveTowards(animal.poseTime, animal.travel.length, dt * animal.travel.length / animal.boundDuration);
            bool landing = animal.poseTime == animal.travel.length;
            float progress = animal.boundDistance * JumpProgress(animal.poseTime / animal.travel.length);
            while (animal.waypoint <= animal.landingWaypoint)
            {
                Vector2 target = animal.route[animal.waypoint];
                float length = Vector2.Distance(animal.segmentStart, target);
                float cumulative = animal.distanceAtSegmentStart + length;
                bool segmentEnd = landing || progress >= cumulative;
                Vector2 point = segmentEnd
                    ? target
                    : Vector2.Lerp(animal.segmentStart, target, (progress - animal.distanceAtSegmentStart) / length);
                // If a fence is raised during a jump, the whole committed route is
                // discarded and the hare resumes cover from the current point.
                if (!HareCanCross(animal.at, point))
                {
                    animal.route.Clear(); animal.waypoint = 0; animal.boundDistance = animal.crouchTime = 0;
                    animal.currentPose = animal.idle; animal.poseTime = time + animal.phase;
                    animal.decide = time + (animal.fleeing ? 0.08f : 0.75f);
                    return;
                }
                animal.at = point;
                if (!segmentEnd) break;
                animal.segmentStart = target;
                animal.distanceAtSegmentStart = cumulative;
                animal.waypoint++;
            }
            // Zeroing boundDistance hands the hare back to StepHare's crouch and decision logic on
            // the next frame.
            if (landing) animal.boundDistance = 0;
        }
        /// <summary>
        /// A new plan is made only when the hare is between bounds, its route is used up, and the
        /// decide time has passed.
        /// </summary>
        private void StepHare(Animal animal, float time, float dt)
        {
            if (animal.boundDistance == 0 && animal.waypoint == animal.route.Count && time >= animal.decide)
            {
                if (animal.fleeing)
                {
                    HareRoute(animal, EscapeCorner(animal.at, animal.cornerChoice));
                    // An empty escape route moves cornerChoice on through the four corners, and
                    // another corner is tried 0.26 s later.
                    if (animal.route.Count == 0) animal.cornerChoice = (animal.cornerChoice + 1) % 4;
                    animal.decide = time + 0.26f;
                }
                else
                {
                    // A found hop makes the hare rest 2.3 to 5.2 s before the next decision; a
                    // failed search retries after 0.75 s.
                    ChooseForageHop(animal);
                    animal.decide = time + (animal.route.Count == 0
                        ? 0.75f : Between(2.3f, 5.2f));
                }
            }
            if (animal.boundDistance == 0)
            {
                bool leaving = animal.waypoint < animal.route.Count;
                // crouchTime rises towards the gather length while waypoints remain and falls back
                // to 0 otherwise. Because it doubles as the pose time, the gather animation plays
                // forwards into a crouch and backwards out of it. Idle hares use time + phase, so
                // they stay out of step with one another.
                animal.crouchTime = Mathf.MoveTowards(animal.crouchTime, leaving ? animal.gather.length : 0, dt);
                animal.currentPose = animal.crouchTime > 0 ? animal.gather : animal.idle;
                animal.poseTime = animal.crouchTime > 0 ? animal.crouchTime : time + animal.phase;
                // The bound starts only once the crouch is complete; AdvanceBound then runs in
                // that same frame because boundDistance is now above zero.
                if (leaving && animal.crouchTime == animal.gather.length) BeginBound(animal);
            }
            if (animal.boundDistance > 0) AdvanceBound(animal, time, dt);
            // A fleeing hare that has stopped within 18 units of any map edge, while still inside
            // the 9-unit view margin and more than 1 s after its fright, loses 2 of fade per
            // second.
            if (animal.fleeing && !OutsideView(animal.at, 9f) && time - animal.fright > 1f && animal.route.Count == animal.waypoint
                && (animal.at.x <= 18f || animal.at.y <= 18f || animal.at.x >= map.width - 18 || animal.at.y >= map.height - 18))
                animal.fade -= dt * 2f;
        }
        /// <summary>
        /// Spawns every 1.1 to 2.7 s while there are fewer than 54 animals. With the moon up, a
        /// roll below 0.43 gives a firefly, above 0.73 a hare, and anything else a bird. With the
        /// moon down, fireflies are never spawned, so hares take 27% and birds 73%.
        /// </summary>
        private void UpdateWildlife(float time, float dt)
        {
            if (time >= nextWildSpawn)
            {
                nextWildSpawn = time + Between(1.1f, 2.7f);
                if (fauna.Count < 54)
                {
                    double roll = weather.NextDouble();
                    Species species = MoonIsUp && roll < 0.43 ? Species.Firefly
                        : roll > 0.73 ? Species.Hare : Species.Bird;
                    TryWildSpawn(feet, true, species, time);
                }
            }
            // The list is walked backwards so that RemoveAt on a departed animal does not skip the
            // next entry.
            for (int index = fauna.Count - 1; index >= 0; index--)
            {
                Animal animal = fauna[index];
                // The comfort radius is 54 for hares, 44 for birds and 22 for fireflies, compared
                // as squares. Under network authority, the fright test is made by NetFrightened
                // instead of against the local feet position.
                float comfortable = animal.species == Species.Hare ? 54f : animal.species == Species.Bird ? 44f : 22f;
                if (!animal.fleeing) {
                    bool frightened = NetAuthority ? NetFrightened(animal.at, comfortable)
                        : (animal.at - feet).sqrMagnitude < comfortable * comfortable;
                    // Reaching the depart time also starts a flight, as does moonset for a
                    // firefly, so every animal leaves eventually.
                    if (frightened || time >= animal.depart
                        || (animal.species == Species.Firefly && !MoonIsUp)) Flee(animal, time);
                }
                Vector2 before = animal.at;
                bool moth = animal.species == Species.Firefly;
                if (animal.species == Species.Hare) StepHare(animal, time, dt);
                else if (moth)
                {
                    if (animal.fleeing) {
                        animal.at += animal.drift * dt; animal.lift += 6 * dt;
                        // A fleeing firefly drifts at its fixed velocity, rises 6 units per
                        // second, and fades linearly to zero 1.05 s after its fright, after which
                        // the fade check removes it.
                        animal.fade = Mathf.Clamp01(1f - (time - animal.fright) / 1.05f);
                    } else {
                        // Night insects do not need route or pursuit state: their
                        // position is derived directly from time.
                        animal.at = animal.home + new Vector2(6f * Mathf.Sin(time * 0.74f + animal.phase),
                            4f * Mathf.Cos(time * 0.91f + 2 * animal.phase));
                    }
                }
                else if (animal.fleeing)
                {
                    // A fleeing bird picks a fresh escape corner when within 12 units of its
                    // destination, flies at 112 units per second, and climbs towards a lift of 23
                    // at 24 per second.
                    if ((animal.at - animal.destination).sqrMagnitude < 12 * 12f) animal.destination = EscapeCorner(animal.at, 0);
                    animal.at = Vector2.MoveTowards(animal.at, animal.destination, 112 * dt);
                    animal.lift = Mathf.MoveTowards(animal.lift, 23f, 24 * dt);
                }
                else
                {
                    if (time >= animal.decide)
                    {
                        // A calm bird wanders to a new spot within ±14 units horizontally and ±8
                        // units vertically of home every 1.6 to 4 s, walking at 12 units per
                        // second.
                        animal.destination = animal.home + new Vector2(Between(-14f, 14f), Between(-8f, 8f));
                        animal.decide = time + Between(1.6f, 4f);
                    }
                    animal.at = Vector2.MoveTowards(animal.at, animal.destination, 12 * dt);
                }
                // && binds tighter than ||, so an exhausted fade removes any animal. A fleeing
                // bird or hare is also removed once its lifted screen position leaves the 17-unit
                // view margin, more than 0.16 s after its fright.
                bool gone = animal.fade <= 0
                    || animal.fleeing && !moth && OutsideView(animal.at + FromScreen(animal.lift * Vector2.down), 17f)
                        && time - animal.fright > 0.16f;
                if (gone) { Destroy(animal.ink.gameObject); fauna.RemoveAt(index); continue; }
                Vector2 delta = animal.at - before;
                // For animals other than fireflies, drift holds the last heading and decides the
                // sprite flip; the threshold avoids normalising a near-zero step. Fireflies keep
                // drift as their velocity.
                if (!moth && delta.sqrMagnitude > 0.0001f) animal.drift = delta.normalized;
                animal.ink.flipX = !moth && ToScreen(animal.drift).x < 0;
                if (animal.species != Species.Hare)
                {
                    // Fleeing birds use the travel pose, moving birds hop, and everything else
                    // idles, including fireflies at all times. A changed pose restarts at the
                    // animal's phase when idle, or at 0 otherwise; hare poses are set in StepHare.
                    Motion wanted = animal.species == Species.Bird && animal.fleeing ? animal.travel
                        : animal.species == Species.Bird && delta.sqrMagnitude > 0.00001f ? animal.hop : animal.idle;
                    if (animal.currentPose != wanted) { animal.currentPose = wanted; animal.poseTime = wanted == animal.idle ? animal.phase : 0; }
                    animal.poseTime += dt;
                }
                SetDrawing(animal.ink, animal.currentPose.At(animal.poseTime));
                animal.ink.color = new Color(1, 1, 1, animal.fade);
                PoseFigure(animal.ink, animal.at, animal.lift, animal.species == Species.Bird && animal.lift > 10 ? 160 : 0);
            }
        }
        /// <summary>
        /// Writes charged stones in view first, then fireflies in view, as (x, y, radius, value)
        /// entries. Stones are read from wildMap.sites at the same index as stones. A stone's value
        /// pulses between 0.60 and 0.84, while a firefly's is its flicker scaled by fade and
        /// negated. Firefly entries stop when the 16-slot array is full. Slots past count keep old
        /// data; the shader is given count alongside the array.
        /// </summary>
        private void UpdateWildLights(float time)
        {
            int count = 0;
            for (int i = 0; i < stones.Count; i++) if (stones[i].phase == StonePhase.Charged) {
                    Vector2 stone = wildMap.sites[i].Point;
                    if (!OutsideView(stone, 42f))
                        wildLights[count++] = new Vector4(stone.x, stone.y - 2f, 30, 0.72f + 0.12f * Mathf.Sin(time * 3 + i));
                }
            foreach (Animal animal in fauna) if (animal.species == Species.Firefly && count < wildLights.Length)
                    if (!OutsideView(animal.at, 15)) wildLights[count++] = new Vector4(animal.at.x, animal.at.y, 14, -animal.fade * (0.56f + 0.34f * Mathf.Sin(time * 4 + animal.phase)));
            Shader.SetGlobalVectorArray(WildLightsId, wildLights); Shader.SetGlobalInteger(WildCountId, count);
        }
        private int hudPointerSlot = -1;
        private int hudClosedOn = -1;
        private readonly HearthAction[] hearthActions = new HearthAction[16];
        private float pocketFocus = -1f;
        private readonly Dictionary<Resident, PocketOwner> pocketOwners = new();
        private readonly List<LooseItem> looseItems = new();
        private readonly List<Resident> itemCandidates = new();
        private readonly Dictionary<FordItem, Sprite> pocketIcons = new();
        private readonly List<MarkPrint> hearthPrints = new();
        private readonly Stack<MarkPrint> restingPrints = new();
        private readonly List<WatchSnare> watchSnares = new();
        private readonly List<DustCircle> dustCircles = new();
        private readonly List<WatchBolt> watchBolts = new();
        private readonly List<Sprite> hearthInks = new();
        private readonly List<Texture2D> hearthSheets = new();
        private readonly bool[] proofJobs = new bool[6];
        private readonly Dictionary<int, Worker> netWorkers = new();
        private int netAudibleNote = -1;
        private string lobbyName = "Путник";
        private string newRoomName = "Вечер у брода";
        private string joinCode = "";
        private int lobbyCapacity = 8;
        private float netStrikeEpoch = -1;
        private readonly List<int> netVisibleRows = new();
        private readonly Dictionary<int, NetAnimal> netAnimals = new();
        private readonly List<int> netExpiredAnimals = new();
        private readonly System.Random councilRandom = new();
        private readonly List<CouncilSeat> CouncilSeats = new();
        private readonly Dictionary<Resident, Witness> councilWitnesses = new();
        private readonly HashSet<Resident> councilExiles = new();
        private int councilChoice = -2;
        private int councilTextKeyFrame = -1;
        private string councilDraft = "";
        private readonly List<Rect> councilBubbles = new();
        private readonly List<CouncilLetter> councilLetters = new();
        private readonly List<Rect> councilFaces = new();
        private readonly List<CouncilActor> councilActors = new(8);
        private readonly List<CouncilBay> councilBays = new(7);
        private readonly List<Vector2> councilApproach = new(5);
        private readonly List<Worksite> worksites = new();
        private readonly System.Random workRandom = new();
        private readonly List<(int node, byte touched)> bridgeTrail = new();
        private WorkProgress work = new();
        private readonly AudioClip[] tones = new AudioClip[3];
        private int councilStroke = -1;
        private readonly List<Sprite> extensionFrames = new();
        private readonly Dictionary<Resident, JobCard> jobCards = new();
        private readonly Vector2[] jobApproaches = new Vector2[VillageJobSites.Length];
        private readonly Vector2[] jobTorchApproaches = new Vector2[VillageJobSites.Length];
        private readonly Fixture[] jobTorches = new Fixture[VillageJobSites.Length];
        private readonly SalvageCache[] villageSalvage = new SalvageCache[SalvageSites.Length];
        private readonly System.Random marketRandom = new();
        private int batDestination = -1;
        private readonly Vector2[] roosts = new Vector2[RoostPositions.Length];
        private readonly bool[] roostOpen = new bool[RoostPositions.Length];
        private readonly FordMotion.Input[] motionHistory = new FordMotion.Input[128];
        private readonly FordMotion.Inbox[] motionInbox = new FordMotion.Inbox[49];
        private readonly NetGait[] networkGaits = new NetGait[49];
        private readonly byte[] motionCommand = new byte[82];
        private readonly FordMotion.Axis[] motionSteps = new FordMotion.Axis[3];
        private readonly FordMotion.Pose[] authorityPoses = new FordMotion.Pose[48];
        private readonly int[] lastMotionInterest = new int[49];
        private readonly byte[] motionFrame = new byte[596];
        private FordMotion.Playout motionClock = new();
        private int ownMotionId = -1;
        private readonly Dictionary<int, Resident> netSeats = new();
        private readonly Dictionary<Resident, TravellerPose> netPoses = new();
        private readonly HashSet<Resident> netInSight = new();
        private readonly List<Vector2> netHomes = new();
        private readonly List<int> netHomeTrades = new();
        private readonly Dictionary<int, (float window, int count)> netPacketBudget = new();
        private readonly Dictionary<int, int> netLastCommand = new();
        private readonly MemoryStream netBuffer = new(4096);
        private readonly Dictionary<int, (string text, float time)> netNotices = new();
        private readonly HashSet<int> netUrgent = new();
        private readonly float[] netLastSent = new float[9];
        private readonly List<PatrolGuard> patrols = new(12);
        private readonly Dictionary<int, PatrolInk> patrolInks = new();
        private readonly List<Vector3> watchVertices = new(1600);
        private readonly List<Color32> watchColors = new(1600);
        private readonly List<int> watchTriangles = new(2000);
        private readonly WatchStain[] watchStains = new WatchStain[48];
        private readonly List<Resident> patrolGuests = new();
        private float lastSecondStep = -10;
        private float hunterLastLunge = -1000;
        private readonly List<Vector2> hunterPath = new();
        private readonly Dictionary<Texture, Material> materials = new();
        private readonly List<Moving> moving = new();
        private readonly Dictionary<string, Drawing> library = new();
        private readonly System.Random weather = new();
        private readonly List<Gust> gusts = new(3);
        private string heading = "South";
        private readonly HashSet<Texture> solidSheets = new();
        private readonly Dictionary<string, Mesh> solids = new();
        private readonly Dictionary<SpriteRenderer, SolidInk> reliefDrawings = new();
        /// <summary>
        /// The inspector keeps this at 4 or more, with a default of 180.
        /// </summary>
        [SerializeField, Min(4f)] private float dayLengthSeconds = 180f;
        /// <summary>
        /// Limited to the range 0 to 1 and starting at one third.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float timeOfDay = 0.33333334f;
        [SerializeField, HideInInspector]
        private List<Vector2Int> burningTorches = new();
        private readonly List<Fixture> lamps = new();
        private readonly List<Fixture> torches = new();
        private readonly List<SpriteRenderer> riverReflections = new();
        private readonly HashSet<Texture> facades = new();
        private readonly HashSet<Texture> walkSurfaces = new();
        private readonly Vector4[] emitters = new Vector4[64];
        private readonly Vector4[] torchLights = new Vector4[16];
        private readonly Dictionary<Vector2Int, int> sourceIndices = new();
        private readonly List<Resident> residents = new();
        public bool carriesWolfMark = true;
        /// <summary>
        /// Serialized but hidden; UpdateWildLights reads each entry alongside the wildMap.sites
        /// entry at the same index.
        /// </summary>
        [SerializeField, HideInInspector] private List<Stone> stones = new();
        private Vector2 worldHeading = Vector2.up;
        private int nearbyStone = -1;
        private int closestCharged = -1;
        private readonly List<int> solidAltars = new(5);
        private readonly List<string> districts = new();
        private readonly List<ViewPiece> standingScenery = new();
        private float turnProgress = 1f;
        private float viewCos = 1f;
        private Quaternion upright = Quaternion.identity;
        private float strikeAt = -1000;
        /// <summary>
        /// Holds every live animal. UpdateWildlife is what removes entries and destroys their
        /// sprite objects.
        /// </summary>
        private readonly List<Animal> fauna = new();
        /// <summary>
        /// Shared by stone and firefly lights in UpdateWildLights and sent whole to the shader each
        /// frame.
        /// </summary>
        private readonly Vector4[] wildLights = new Vector4[16];
    }
}
