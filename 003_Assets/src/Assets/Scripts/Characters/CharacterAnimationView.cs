/*
 * Drives a sprite Animator from the character's motion state by playing Walk_ or Idle_ states
 * named after the facing direction. UpLeft and DownLeft reuse the UpRight and DownRight states,
 * mirrored with flipX, and playback speed follows movement speed.
 */
using UnityEngine;

namespace Actor.Characters
{
    [RequireComponent(typeof(Animator), typeof(SpriteRenderer))]
    public sealed class CharacterAnimationView : MonoBehaviour
    {
        [SerializeField] private CharacterMotor2D motor;
        private Animator animator;
        private SpriteRenderer spriteRenderer;
        /// <summary>
        /// -1 matches no direction, so the first Update always plays a state.
        /// </summary>
        private FacingDirection currentFacing = (FacingDirection)(-1);
        private int currentState;
        private bool currentWalking;
        private ICharacterMotionState motionState;
        private bool idleWasHeld;
        internal bool RespectReducedIdleMotion { get; set; }

        public void SetMotionState(ICharacterMotionState state) => motionState = state;
        private void Awake()
        {
            animator = GetComponent<Animator>();
            spriteRenderer = GetComponent<SpriteRenderer>();
        }

        private void Update()
        {
            var state = motionState ?? motor;
            var facing = state.Facing;
            spriteRenderer.flipX = facing == FacingDirection.UpLeft || facing == FacingDirection.DownLeft;
            if (facing == FacingDirection.UpLeft) facing = FacingDirection.UpRight;
            if (facing == FacingDirection.DownLeft) facing = FacingDirection.DownRight;
            var walking = state.IsMoving;
            var holdReducedIdle = RespectReducedIdleMotion && !walking && Actor.UI.ArenaUI.ReducedMotion;
            if (facing != currentFacing || walking != currentWalking || holdReducedIdle && !idleWasHeld)
            {
                var hash = Animator.StringToHash("Base Layer." + (walking ? "Walk_" : "Idle_") + facing);
                // When walking continues through a direction change, the fractional normalized
                // time carries the gait phase into the new state. Any other switch starts at 0.
                var time = walking && currentWalking && currentState != 0 ? animator.GetCurrentAnimatorStateInfo(0).normalizedTime % 1f : 0;
                animator.Play(hash, 0, time);
                currentState = hash;
                currentFacing = facing;
                currentWalking = walking;
            }
            idleWasHeld = holdReducedIdle;
            // Walk playback scales with speed and is clamped to 0.25–1, so a velocity of 1.3
            // against a max of 2.6 plays at 0.5. A held reduced-motion idle freezes at 0.
            animator.speed = walking ? Mathf.Clamp(state.Velocity.magnitude / state.MaxSpeed, 0.25f, 1) : holdReducedIdle ? 0 : 1;
        }
    }
}
