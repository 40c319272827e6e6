/*
 * Drives a timed sequence on a FordVillage through a hand-written IEnumerator, and also declares
 * enums and plain structs used by the village. The iterator keeps its step in bdc. It first
 * creates the output directory and a kk instance. It then checks once per step until the village
 * is a net guest with at least two peers, or until 100 real-time seconds pass. After that it
 * yields bdf.bca results for "01-room" and "02-village", then turns the view seven times, yielding
 * a "view-N" result after each 0.55 s pause, and finally writes ready.txt.
 */
using Google.Protobuf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Actor.Presentation
{
    public sealed partial class FordVillage : MonoBehaviour
    {
        private sealed partial class ld : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable
        {
            /// <summary>
            /// Each case sets bdc to -1 before acting, so an exception leaves the iterator
            /// finished. The case or its helper then stores the next state. States 1 and 2 are set
            /// only by WaitForPeers, and state 5 only by NextView.
            /// </summary>
            bool System.Collections.IEnumerator.MoveNext()
            {
                FordVillage b = bde;
                switch (bdc)
                {
                    case 0:
                        bdc = -1;
                        bdf = new FordVillage.kk();
                        bdf.directory = directory;
                        // Directory.CreateDirectory creates any missing parent folders and does
                        // nothing if the folder already exists, so a rerun into the same directory
                        // still works.
                        System.IO.Directory.CreateDirectory(bdf.directory);
                        // The deadline is set once here, and state 1 checks against it again on
                        // every step. Real time is used, so the 100 s limit does not depend on
                        // Time.timeScale.
                        bdg = UnityEngine.Time.realtimeSinceStartup + 100f;
                        return WaitForPeers(b);
                    case 1:
                        bdc = -1;
                        return WaitForPeers(b);
                    case 2:
                        bdc = -1;
                        b.CloseOnlineMenu();
                        // A real-time wait, so the 0.3 s pause stays the same length when
                        // Time.timeScale is zero or changed.
                        bdd = new UnityEngine.WaitForSecondsRealtime(0.3f);
                        bdc = 3;
                        return true;
                    case 3:
                        bdc = -1;
                        bdd = bdf.bca("02-village");
                        bdc = 4;
                        return true;
                    case 4:
                        bdc = -1;
                        // Views are numbered from 1 and NextView stops at 8, so only view-1
                        // through view-7 are requested.
                        bdh = 1;
                        return NextView(b);
                    case 5:
                        bdc = -1;
                        bdd = bdf.bca("view-" + bdh.ToString());
                        bdc = 6;
                        return true;
                    case 6:
                        bdc = -1;
                        bdh = bdh + 1;
                        return NextView(b);
                    default:
                        return false;
                }
            }

            /// <summary>
            /// On success it yields the "01-room" result and moves to state 2. If the deadline has
            /// not passed, it yields null, which a Unity coroutine runner treats as waiting one
            /// frame, and comes back in state 1. Once the deadline has passed it returns false,
            /// which ends the sequence without writing ready.txt.
            /// </summary>
            private bool WaitForPeers(FordVillage b)
            {
                // Both checks must hold: being a guest is not enough until at least two peers are
                // listed.
                if (b.NetGuest && b.net.Peers.Length >= 2)
                {
                    b.onlineMenu = true;
                    bdd = bdf.bca("01-room");
                    bdc = 2;
                    return true;
                }
                if (UnityEngine.Time.realtimeSinceStartup >= bdg)
                {
                    return false;
                }
                bdd = null;
                bdc = 1;
                return true;
            }

            /// <summary>
            /// Either finishes the run or starts the next turn and pauses before that view's result
            /// is yielded in state 5.
            /// </summary>
            private bool NextView(FordVillage b)
            {
                if (bdh >= 8)
                {
                    System.IO.File.WriteAllText(System.IO.Path.Combine(bdf.directory, "ready.txt"), "Eight views captured from a connected graphical player.");
                    return false;
                }
                // If TakeTurn(1, 0) returns nonzero, the new bearing comes from TargetBearing.
                // Otherwise quarterTurn keeps its value and the view is aimed again at the same
                // bearing.
                b.quarterTurn = b.flatView.TakeTurn(1, 0) != 0 ? b.flatView.TargetBearing : b.quarterTurn;
                b.turnStart = b.viewAngle;
                // DeltaAngle returns the shortest signed difference, so the turn goes the short
                // way round. With viewAngle 350 and quarterTurn 2, the target is 350 +
                // DeltaAngle(350, 90) = 350 + 100 = 450, not 90.
                b.turnTarget = b.viewAngle + UnityEngine.Mathf.DeltaAngle(b.viewAngle, b.quarterTurn * 45f);
                // The turn starts from the current angle and velocity with progress at 0, so there
                // is no jump at the start of the turn.
                b.initialTurnVelocity = b.turnVelocity;
                b.turnProgress = 0f;
                // The 0.55 s real-time pause gives the turn time to play out before the view's
                // result is yielded.
                bdd = new UnityEngine.WaitForSecondsRealtime(0.55f);
                bdc = 5;
                return true;
            }

            /// <summary>
            /// Both Current getters return bdd, the last object stored by MoveNext. It is null, a
            /// WaitForSecondsRealtime, or a bca result.
            /// </summary>
            object System.Collections.Generic.IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute]
                get
                {
                    return bdd;
                }
            }
            /// <summary>
            /// The sequence cannot be rewound. Running it again needs a new instance.
            /// </summary>
            [System.Diagnostics.DebuggerHiddenAttribute]
            void System.Collections.IEnumerator.Reset()
            {
                throw new System.NotSupportedException();
            }
            object System.Collections.IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute]
                get
                {
                    return bdd;
                }
            }
        }

        /// <summary>
        /// Stored as int, where 0 means no council phase is active.
        /// </summary>
        private enum CouncilPhase: int
        {
            None = 0,
            Ringing = 1,
            Discussion = 2,
            Voting = 3,
            Verdict = 4,
            PatrolRinging = 5,
            PatrolBriefing = 6,
        }

        private enum CouncilSight: int
        {
            Rune = 0,
            Change = 1,
            Attack = 2,
            UnknownWolf = 3,
        }

        /// <summary>
        /// Flags whose bits combine: Left with Press is 1 | 16 = 17. All seven together make 127,
        /// which fits in the byte backing.
        /// </summary>
        [System.FlagsAttribute]
        private enum CraftButtons: byte
        {
            None = 0,
            Left = 1,
            Right = 2,
            Up = 4,
            Down = 8,
            Press = 16,
            Undo = 32,
            Turn = 64,
        }

        /// <summary>
        /// Flags whose bits combine: Left with Pour is 1 | 4 = 5.
        /// </summary>
        [System.FlagsAttribute]
        private enum CraftHeld: byte
        {
            None = 0,
            Left = 1,
            Right = 2,
            Pour = 4,
        }

        /// <summary>
        /// A value type, so each copy is a snapshot that later changes to the source do not reach.
        /// </summary>
        public struct FordMotionStats
        {
            public int received;
            public int sentBytes;
            public int receivedBytes;
            public int localResidentId;
            public int serverTick;
            public int acknowledged;
            public int peers;
            public int remoteActors;
            public int queuedInputs;
            public int unacknowledged;
            public float ackMilliseconds;
            public float lastErrorPixels;
            public float maxErrorPixels;
            public float lastArrivalMilliseconds;
            public float serverInputResidenceMs;
            public float remotePlayoutDelayMs;
            public UnityEngine.Vector2 localGround;
        }

        private struct Gust
        {
            public float start;
            public float speed;
            public float slant;
            public float pace;
            public float lifetime;
            public bool east;
        }

        /// <summary>
        /// Byte-backed, with values running from 0 to 16 without gaps.
        /// </summary>
        private enum JobPlace: byte
        {
            OilYard = 0,
            WestOil = 1,
            SouthOil = 2,
            Bakehouse = 3,
            EastBakehouse = 4,
            HerbClearing = 5,
            HerbHouse = 6,
            Watermill = 7,
            Belfry = 8,
            Carpentry = 9,
            WestCarpentry = 10,
            Granary = 11,
            Shrine = 12,
            Ferry = 13,
            NorthBridge = 14,
            Ford = 15,
            Well = 16,
        }

        private enum JobWork: byte
        {
            Gather = 0,
            Deliver = 1,
            Inspect = 2,
            Supply = 3,
            Light = 4,
            Fresh = 5,
        }

        /// <summary>
        /// Marked Serializable so Unity can store its two int coordinates as serialized data.
        /// </summary>
        [System.Serializable]
        public struct LightSource
        {
            public int x;
            public int y;
        }

        private enum LobbyField: int
        {
            None = 0,
            Name = 1,
            Room = 2,
            Code = 3,
        }

        private enum MarketOperation: byte
        {
            Buy = 0,
            Make = 1,
            Salvage = 2,
        }

        private enum NightWeather: int
        {
            Rain = 0,
            Fog = 1,
            Blizzard = 2,
            Thunderstorm = 3,
        }

        private enum PatrolPhase: byte
        {
            Walk = 0,
            Aim = 1,
            Chase = 2,
            Fire = 3,
            Reload = 4,
        }

        /// <summary>
        /// Stages are numbered in order from Waiting (0) to Done (32), with Failed (33) after Done,
        /// and all of them fit in the byte backing.
        /// </summary>
        private enum ProofStage: byte
        {
            Waiting = 0,
            StartWatch = 1,
            PrivateRole = 2,
            SelectPocket = 3,
            MovePocket = 4,
            DropOne = 5,
            ShareItem = 6,
            LightTorch = 7,
            EatBread = 8,
            ShootBolt = 9,
            CastTrackingSalt = 10,
            LayTrap = 11,
            TriggerTrap = 12,
            CollectOne = 13,
            CollectTwo = 14,
            CollectThree = 15,
            ResumePrivateSeat = 16,
            DayTransformDenied = 17,
            NightTransform = 18,
            HiddenWolf = 19,
            Wound = 20,
            Rescue = 21,
            NightBellDenied = 22,
            EarlyBellDenied = 23,
            Ring = 24,
            Speak = 25,
            SealBallot = 26,
            Verdict = 27,
            DawnMemorial = 28,
            SecondBell = 29,
            ExileWolf = 30,
            VillageVictory = 31,
            Done = 32,
            Failed = 33,
        }

        private enum Species: int
        {
            Hare = 0,
            Bird = 1,
            Firefly = 2,
        }

        private enum StonePhase: int
        {
            Dormant = 0,
            Charged = 1,
            Spent = 2,
            Falling = 3,
        }

        /// <summary>
        /// A value type, so assigning it copies every field. Its Motion field and heading string
        /// still refer to the same objects.
        /// </summary>
        private struct TravellerPose
        {
            public int job;
            public int runes;
            public bool marked;
            public bool wolf;
            public float morph;
            public float gait;
            public float idle;
            public float actionAt;
            public UnityEngine.Vector2 facing;
            public string heading;
            public FordVillage.Motion action;
        }

        private struct ViewPiece
        {
            public UnityEngine.SpriteRenderer ink;
            public UnityEngine.Transform transform;
            public UnityEngine.Vector2 root;
            public UnityEngine.Vector2 attachment;
            public float bias;
        }

        private enum Vigil: int
        {
            Free = 0,
            OnWatch = 1,
            VillageWins = 2,
            WolfWins = 3,
        }

        private struct WatchStain
        {
            public UnityEngine.Vector2 at;
            public float born;
        }

        /// <summary>
        /// Pairs a Resident with the kind of sight recorded against them.
        /// </summary>
        private struct Witness
        {
            public FordVillage.Resident suspect;
            public FordVillage.CouncilSight sight;
        }

        private enum WorkMessage: byte
        {
            Begin = 0,
            Controls = 1,
            Close = 2,
            Help = 3,
            River = 4,
        }
    }
}
