/*
 * Links a character's identity, current room and role to its CharacterMotor2D. Each frame it reads
 * movement from an optional input source and passes it to the motor. On request it snapshots the
 * character into an immutable CharacterState. Velocity, facing and moving state come from an
 * injected motion state when one is set, and otherwise from the motor, while position always comes
 * from the motor.
 */
using System;
using UnityEngine;

namespace Actor.Characters
{
    public readonly struct CharacterState
    {
        public string ActorId { get; }
        public Vector2 Position { get; }
        public Vector2 Velocity { get; }
        public string RoomId { get; }
        public FacingDirection Facing { get; }
        public bool IsMoving { get; }
        public CharacterRole Role { get; }
        public InteractionState Interaction { get; }

        public CharacterState(
            string actorId,
            Vector2 position,
            Vector2 velocity,
            string roomId,
            FacingDirection facing,
            bool isMoving,
            CharacterRole role,
            InteractionState interaction)
        {
            ActorId = actorId;
            Position = position;
            Velocity = velocity;
            RoomId = roomId;
            Facing = facing;
            IsMoving = isMoving;
            Role = role;
            Interaction = interaction;
        }
    }

    /// <summary>
    /// The negative execution order runs this Update before default-order scripts, so the motor's
    /// desired movement is set before their Updates in the same frame.
    /// </summary>
    [RequireComponent(typeof(CharacterMotor2D))]
    [DefaultExecutionOrder(-100)]
    public sealed class ActorCharacter : MonoBehaviour
    {
        [SerializeField] private string actorId;
        [SerializeField] private string initialRoomId;
        [SerializeField] private CharacterRole role;
        /// <summary>
        /// This field is typed as MonoBehaviour so it can be assigned in the Inspector. Awake keeps
        /// it only if it implements IMovementInputSource; otherwise commands stays null and the
        /// character receives zero movement.
        /// </summary>
        [SerializeField] private MonoBehaviour inputSource;

        private IMovementInputSource commands;
        private CharacterMotor2D motor;
        private ICharacterMotionState motionState;

        public string ActorId => actorId;
        public string RoomId { get; private set; }

        private void Awake()
        {
            if (string.IsNullOrWhiteSpace(actorId))
            {
                // A blank ID is replaced with a new GUID in the 32-hex-digit "N" format, so the
                // actor has a non-empty ID after Awake.
                actorId = Guid.NewGuid().ToString("N");
            }
            RoomId = initialRoomId;
            motor = GetComponent<CharacterMotor2D>();
            SetInputSource(inputSource as IMovementInputSource);
        }

        private void Update() => motor.SetDesiredMovement(commands?.ReadMovement() ?? Vector2.zero);

        public void SetInputSource(IMovementInputSource source) => commands = source;
        public void SetMotionState(ICharacterMotionState state) => motionState = state;

        public void SetIdentity(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Actor ID cannot be empty.", nameof(id));
            actorId = id;
        }

        public void SetCurrentRoom(string roomId) => RoomId = roomId;

        public CharacterState CaptureState()
        {
            var state = motionState ?? motor;
            return new CharacterState(
                actorId,
                motor.Position,
                state.Velocity,
                RoomId,
                state.Facing,
                state.IsMoving,
                role,
                InteractionState.None);
        }
    }
}
