/*
 * Moves a Rigidbody2D toward a desired direction. SetDesiredMovement stores a sanitized input
 * clamped to length 1, and each FixedUpdate eases velocity toward input times maxSpeed at the
 * acceleration or deceleration rate.
 */
using UnityEngine;

namespace Actor.Characters
{
    [RequireComponent(typeof(Rigidbody2D))]
    public sealed class CharacterMotor2D : MonoBehaviour, ICharacterMotionState
    {
        [SerializeField, Min(0.1f)] private float maxSpeed = 2.6f;
        [SerializeField, Min(0.1f)] private float acceleration = 22f;
        [SerializeField, Min(0.1f)] private float deceleration = 30f;

        private Rigidbody2D body;
        private Vector2 desiredMovement;

        public float MaxSpeed => maxSpeed;
        public Vector2 Position => body.position;
        public Vector2 Velocity => body.linearVelocity;
        public bool IsMoving => Velocity.sqrMagnitude > 0.0025f;
        public FacingDirection Facing { get; private set; }

        private void Awake() => body = GetComponent<Rigidbody2D>();

        public void SetDesiredMovement(Vector2 movement)
        {
            if (!float.IsFinite(movement.x) || !float.IsFinite(movement.y)) movement = Vector2.zero;
            desiredMovement = Vector2.ClampMagnitude(movement, 1f);
            // Facing changes only for inputs longer than 0.1, so the character keeps its last
            // direction when it stops.
            if (desiredMovement.sqrMagnitude > 0.01f) Facing = FacingFor(desiredMovement);
        }

        private void FixedUpdate()
        {
            body.linearVelocity = StepVelocity(body.linearVelocity, desiredMovement, Time.fixedDeltaTime);
        }

        public Vector2 StepVelocity(Vector2 current, Vector2 input, float deltaTime)
        {
            var rate = input.sqrMagnitude > 0.0001f ? acceleration : deceleration;
            // With a 0.02 s fixed step and an acceleration of 22, velocity changes by at most 0.44
            // per step, so reaching 2.6 from rest takes six steps.
            return Vector2.MoveTowards(current, input * maxSpeed, rate * deltaTime);
        }

        public static FacingDirection FacingFor(Vector2 input)
        {
            // The angle is measured from straight down toward +x and rounded to 45° sectors. For
            // example, (1,0) gives 90°, which is sector 2, and (-1,0) gives -90°, which is -2 and
            // wraps to 6.
            var sector = Mathf.RoundToInt(Mathf.Atan2(input.x, -input.y) * Mathf.Rad2Deg / 45f);
            return (FacingDirection)((sector + 8) % 8);
        }

        public void Halt()
        {
            desiredMovement = Vector2.zero;
            if (body != null) body.linearVelocity = Vector2.zero;
        }

        private void OnDisable() => Halt();
    }
}
