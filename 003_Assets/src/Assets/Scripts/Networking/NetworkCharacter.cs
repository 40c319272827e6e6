/*
 * Runs a 2D character over a Netcode session, with the server in control of movement and the
 * owning client predicting ahead. Each frame the owning client reads local movement input, clamps
 * it and sends it to the server with a rising sequence number. It also advances its own
 * prediction. The server accepts only newer sequences and feeds them into the motor through a
 * source that times out, then publishes velocity, facing and a 30-per-second owner snapshot used
 * for reconciliation. Social-match rules decide who may move and who counts as eliminated.
 */
using System;
using Actor.Characters;
using Actor.Presentation;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;

namespace Actor.Networking
{
    /// <summary>
    /// The -50 execution order makes these update methods run before scripts at the default order 0
    /// in each frame.
    /// </summary>
    [RequireComponent(typeof(ActorCharacter), typeof(CharacterMotor2D), typeof(NetworkObject))]
    [DefaultExecutionOrder(-50)]
    public sealed class NetworkCharacter : NetworkBehaviour, ICharacterMotionState
    {
        ActorCharacter actor;
        CharacterMotor2D motor;
        PlayerInputSource keyboard;
        IMovementInputSource localCommands;
        RemoteCommands remoteCommands;
        float nextSend;
        /// <summary>
        /// sequence is the owner's send counter and lastSequence is the newest input the server has
        /// accepted. hasSequence stays false until the first acceptance, so the first packet is
        /// taken whatever its number.
        /// </summary>
        uint sequence, lastSequence;
        bool hasSequence;
        /// <summary>
        /// At 30 per second the heartbeat interval is about 0.033 s. A changed input is sent sooner
        /// than that.
        /// </summary>
        [SerializeField, Range(10f, 60f)] float inputSendRate = 30f;
        /// <summary>
        /// If the server accepts no input for this many seconds, RemoteCommands reads zero
        /// movement.
        /// </summary>
        [SerializeField, Range(.1f, 1f)] float staleInputTimeout = .25f;
        readonly NetworkVariable<Vector2> velocity =
            new NetworkVariable<Vector2>();
        readonly NetworkVariable<byte> facing =
            new NetworkVariable<byte>();
        readonly NetworkVariable<FixedString64Bytes> actorId =
            new NetworkVariable<FixedString64Bytes>();
        readonly NetworkVariable<FixedString128Bytes> playerName =
            new NetworkVariable<FixedString128Bytes>();
        readonly NetworkVariable<byte> cosmeticIndex =
            new NetworkVariable<byte>();
        /// <summary>
        /// Starting at -100 lets the first packet pass the 1/120 s rate limit.
        /// </summary>
        float lastAcceptedAt = -100f;
        public static event Action<NetworkCharacter> LocalOwnerSpawned;
        /// <summary>
        /// Outside social mode movement is always allowed. The server asks the session and a client
        /// asks its NetworkSocialMatch. A missing session or component yields false.
        /// </summary>
        public bool CanMove => !SocialVisibilitySystem.IsSocial(NetworkManager) ||
            (IsServer
                ? SocialMatchSession.Current?.CanMove(AuthoritativeActorId) ?? false
                : GetComponent<NetworkSocialMatch>()?.CanMove ?? false);
        public string PlayerName => playerName.Value.ToString();
        public int CosmeticIndex => cosmeticIndex.Value;
        /// <summary>
        /// The owner's prediction takes precedence. Otherwise the server reads the motor and other
        /// clients read the replicated variable.
        /// </summary>
        public Vector2 Velocity => prediction?.Velocity ?? (IsServer
                ? motor.Velocity
                : velocity.Value);
        public FacingDirection Facing => prediction?.Facing ?? (IsServer
                ? motor.Facing
                : (FacingDirection)facing.Value);
        /// <summary>
        /// 0.0025 is 0.05 squared, so speeds below 0.05 units per second count as standing still.
        /// </summary>
        public bool IsMoving => Velocity.sqrMagnitude > .0025f;
        public float MaxSpeed => motor.MaxSpeed;
        Transform visual;
        public Vector3 PresentationPosition => visual != null
            ? visual.position : transform.position;
        /// <summary>
        /// ReconcileOwnerRpc writes these snapshot fields on the owning client. The server getters
        /// read the motor instead.
        /// </summary>
        Vector2 authoritativePosition, authoritativeVelocity;
        FacingDirection authoritativeFacing;
        bool hasAuthoritativeSnapshot;
        uint authoritativeSnapshotSequence;
        float lastAuthoritativeSnapshotAt;
        /// <summary>
        /// On the server, appliedSequence and appliedSeconds record how long the newest accepted
        /// input has been applied. They go out in each snapshot so the owner can line up its
        /// prediction.
        /// </summary>
        uint appliedSequence, snapshotSequence;
        float appliedSeconds, nextSnapshot;
        OwnerMovementPrediction prediction;
        Vector2 lastSentInput;

        public Vector2 AuthoritativePosition => IsServer
                ? motor.Position : authoritativePosition;
        public Vector2 AuthoritativeVelocity => IsServer
                ? motor.Velocity : authoritativeVelocity;
        public FacingDirection AuthoritativeFacing => IsServer
                ? motor.Facing : authoritativeFacing;
        public string AuthoritativeActorId => actorId.Value.ToString();
        public bool HasAuthoritativeSnapshot => IsServer || hasAuthoritativeSnapshot;
        /// <summary>
        /// Before any snapshot arrives, the -100 start makes the age about the current time plus
        /// 100 s, so it reads as stale.
        /// </summary>
        public float AuthoritativeSnapshotAge => IsServer
                ? 0 : Time.unscaledTime - lastAuthoritativeSnapshotAt;
        void Awake()
        {
            actor = GetComponent<ActorCharacter>();
            motor = GetComponent<CharacterMotor2D>();
            keyboard = GetComponent<PlayerInputSource>();
            visual = transform.Find("Visual");
        }
        public override void OnNetworkSpawn()
        {
            authoritativePosition = transform.position;
            authoritativeVelocity = Vector2.zero;
            hasAuthoritativeSnapshot = false;
            authoritativeSnapshotSequence = 0;
            lastAuthoritativeSnapshotAt = -100f;
            // Only the server simulates the motor and actor. Clients are shown replicated or
            // predicted state.
            motor.enabled = IsServer;
            actor.enabled = IsServer;
            keyboard.enabled = IsClient && IsOwner;
            localCommands = keyboard;
            if (IsServer)
            {
                // Allowed re-evaluates CanMove on every read, so a movement lock applies without
                // waiting for a new packet.
                remoteCommands = new RemoteCommands
                {
                    Timeout = staleInputTimeout,
                    Allowed = () => CanMove
                };
                actor.SetInputSource(remoteCommands);
                var session = NetworkManager.GetComponent<MatchSession>();
                if (session.TryGetApprovedPlayer(OwnerClientId,
                    out var identity))
                {
                    if (!string.IsNullOrEmpty(identity.actorId))
                        actor.SetIdentity(identity.actorId);
                    playerName.Value = new FixedString128Bytes(
                        identity.playerName);
                }
                actorId.Value = new FixedString64Bytes(actor.ActorId);
                // Join order modulo 6 cycles through six cosmetic slots, so order 7 gives 1. A
                // join order of int.MaxValue falls back to slot 0.
                int order = session.ApprovedJoinOrder(OwnerClientId);
                cosmeticIndex.Value = (byte)(order == int.MaxValue
                    ? 0 : order % 6);
                session.BindSocialPlayer(OwnerClientId, NetworkObject);
            }
            else
            {
                // Only the owner predicts. Other clients keep prediction null, so the getters fall
                // back to the network variables.
                if (IsOwner)
                    prediction = new OwnerMovementPrediction(motor,
                        GetComponent<CapsuleCollider2D>(), transform.position);
                actor.SetMotionState(this);
                foreach (var presentation in GetComponentsInChildren<CharacterAnimationView>())
                    presentation.SetMotionState(this);
                // Subscribing and then applying the current value covers both an id already
                // replicated at spawn and later changes.
                actorId.OnValueChanged += OnIdentityChanged;
                if (actorId.Value.Length > 0)
                    actor.SetIdentity(actorId.Value.ToString());
            }
            // The camera follows the Visual child, which carries the predicted rendered position
            // on the owner.
            if (IsOwner && Camera.main != null)
                Camera.main.GetComponent<CameraFollow2D>()
                    ?.Follow(visual != null ? visual : transform);
            if (IsClient && IsOwner)
                LocalOwnerSpawned?.Invoke(this);
        }
        void OnIdentityChanged(FixedString64Bytes previous,
            FixedString64Bytes current)
        {
            if (current.Length > 0) actor.SetIdentity(current.ToString());
        }
        public void SetLocalInputSource(IMovementInputSource source)
        {
            localCommands = source;
        }
        /// <summary>
        /// Zeroing the stored input and backdating ReceivedAt makes ReadMovement return zero even
        /// before the timeout would expire.
        /// </summary>
        internal void HaltForTransportLoss()
        {
            if (!IsServer) return;
            remoteCommands.Value = Vector2.zero;
            remoteCommands.ReceivedAt = -100f;
            motor.Halt();
        }
        void Update()
        {
            if (!IsSpawned || !IsClient || !IsOwner) return;
            Vector2 input = CanMove
                ? (localCommands?.ReadMovement() ?? Vector2.zero)
                : Vector2.zero;
            // Non-finite input is replaced by zero before it can reach the prediction or the RPC.
            if (!float.IsFinite(input.x) ||
                !float.IsFinite(input.y)) input = Vector2.zero;
            input = Vector2.ClampMagnitude(input, 1f);
            float now = Time.unscaledTime;
            // A send happens when the heartbeat is due or the input has moved more than 0.01 in
            // length (0.0001 squared).
            if (now >= nextSend ||
                (input - lastSentInput).sqrMagnitude > .0001f)
            {
                nextSend = now + 1f / inputSendRate;
                lastSentInput = input;
                sequence++;
                // The input is recorded under the same sequence the server will later acknowledge
                // in snapshots.
                prediction?.Record(sequence, input, now);
                SubmitMovementRpc(input, sequence);
            }
            // Prediction advances every frame, whether or not a packet was sent.
            prediction?.Advance(input, now);
        }
        [Rpc(SendTo.Server, Delivery = RpcDelivery.Unreliable,
            InvokePermission = RpcInvokePermission.Owner)]
        void SubmitMovementRpc(Vector2 input, uint inputSequence)
        {
            if (!IsServer || !float.IsFinite(input.x) ||
                !float.IsFinite(input.y)) return;
            // The unsigned difference cast to int survives wraparound. Last 4294967295 and
            // incoming 0 give +1 and are accepted, while a duplicate gives 0 and is rejected.
            if (hasSequence &&
                (int)(inputSequence - lastSequence) <= 0) return;
            // At most one packet is accepted per 1/120 s (about 8.3 ms). A rejected packet leaves
            // lastSequence unchanged.
            if (Time.unscaledTime - lastAcceptedAt < 1f / 120f) return;
            hasSequence = true;
            lastSequence = inputSequence;
            lastAcceptedAt = Time.unscaledTime;
            // CanMove is checked again on receipt, so input that arrives during a lock is stored
            // as zero.
            remoteCommands.Value = CanMove
                ? Vector2.ClampMagnitude(input, 1f) : Vector2.zero;
            remoteCommands.ReceivedAt = lastAcceptedAt;
        }
        void FixedUpdate()
        {
            if (!IsSpawned || !IsServer) return;
            // A newly accepted sequence restarts the timer. Three 0.02 s fixed steps on the same
            // input then give appliedSeconds 0.06.
            if (appliedSequence != lastSequence)
            {
                appliedSequence = lastSequence;
                appliedSeconds = 0;
            }
            appliedSeconds += Time.fixedDeltaTime;
            // Halting, rather than only zeroing input, stops the motor while movement is
            // disallowed.
            if (!CanMove)
            {
                motor.Halt();
                return;
            }
            motor.SetDesiredMovement(remoteCommands.ReadMovement());
        }
        void LateUpdate()
        {
            if (!IsSpawned) return;
            if (SocialVisibilitySystem.IsSocial(NetworkManager))
            {
                // Only the server and the owner work out elimination here, and other clients get
                // false. An eliminated character's collider becomes a trigger, and the owner hides
                // its own visual.
                bool eliminated = IsServer
                    ? SocialMatchSession.Current?.Eliminated(
                        AuthoritativeActorId) ?? false
                    : IsOwner && GetComponent<NetworkSocialMatch>()
                        .Own.Life is QuabeTra.ActorProtocol.V1.SocialLife.Spectator or
                            QuabeTra.ActorProtocol.V1.SocialLife.Disconnected or
                            QuabeTra.ActorProtocol.V1.SocialLife.Ejected or
                            QuabeTra.ActorProtocol.V1.SocialLife.Dead;
                GetComponent<CapsuleCollider2D>().isTrigger = eliminated;
                if (IsClient && IsOwner && visual != null)
                    visual.gameObject.SetActive(!eliminated);
            }
            if (!IsServer)
            {
                // On the owner only the Visual child is moved to the predicted position, and the
                // root transform's z is kept.
                if (prediction != null && visual != null)
                {
                    Vector2 rendered = prediction.RenderedPosition;
                    visual.position = new Vector3(rendered.x, rendered.y,
                        transform.position.z);
                }
                return;
            }
            // The server writes velocity and facing every LateUpdate. The owner snapshot is
            // limited to 30 per second on unscaled time.
            velocity.Value = motor.Velocity;
            facing.Value = (byte)motor.Facing;
            if (Time.unscaledTime >= nextSnapshot)
            {
                nextSnapshot = Time.unscaledTime + 1f / 30f;
                ReconcileOwnerRpc(++snapshotSequence, appliedSequence,
                    appliedSeconds, motor.Position, motor.Velocity,
                    (byte)motor.Facing);
            }
        }
        [Rpc(SendTo.Owner, Delivery = RpcDelivery.Unreliable,
            InvokePermission = RpcInvokePermission.Server)]
        void ReconcileOwnerRpc(uint snapshot, uint acknowledgedInput,
            float seconds, Vector2 position,
            Vector2 authoritativeVelocity, byte direction)
        {
            // The owner already predicts its simulation locally. This
            // low-rate snapshot corrects drift without making every frame
            // wait for a network round-trip.
            // Reject duplicates and late datagrams.
            if (hasAuthoritativeSnapshot &&
                (int)(snapshot - authoritativeSnapshotSequence) <= 0) return;
            // These stored fields back the Authoritative getters and AuthoritativeSnapshotAge,
            // even where prediction is null.
            authoritativeSnapshotSequence = snapshot;
            lastAuthoritativeSnapshotAt = Time.unscaledTime;
            authoritativePosition = position;
            this.authoritativeVelocity = authoritativeVelocity;
            authoritativeFacing = (FacingDirection)direction;
            hasAuthoritativeSnapshot = true;
            prediction?.Reconcile(snapshot, acknowledgedInput, seconds,
                position, authoritativeVelocity,
                (FacingDirection)direction, Time.unscaledTime);
        }
        /// <summary>
        /// RemoteCommands is the server's input source. With a timeout of 0.25, input received at
        /// 10.0 is still returned at 10.2 but reads as zero at 10.3.
        /// </summary>
        sealed class RemoteCommands : IMovementInputSource
        {
            public Vector2 Value;
            public float ReceivedAt = -100f;
            public float Timeout;
            public Func<bool> Allowed;
            public Vector2 ReadMovement() =>
                (Allowed == null || Allowed()) &&
                Time.unscaledTime - ReceivedAt <= Timeout
                    ? Value : Vector2.zero;
        }
        /// <summary>
        /// Despawn unhooks the identity callback, disables the keyboard and clears the input source
        /// and prediction, so the getters fall back to the replicated values.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            actorId.OnValueChanged -= OnIdentityChanged;
            keyboard.enabled = false;
            actor.SetInputSource(null);
            prediction = null;
            hasAuthoritativeSnapshot = false;
        }
    }
}
