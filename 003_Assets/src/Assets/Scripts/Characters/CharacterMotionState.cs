using UnityEngine;

namespace Actor.Characters
{
    /// <summary>The canonical eight screen-plane headings, counterclockwise from screen-down.</summary>
    public enum FacingDirection
    {
        Down,
        DownRight,
        Right,
        UpRight,
        Up,
        UpLeft,
        Left,
        DownLeft,
    }

    public interface ICharacterMotionState
    {
        Vector2 Velocity { get; }
        FacingDirection Facing { get; }
        bool IsMoving { get; }
        float MaxSpeed { get; }
    }

    /// <summary>Raw two-axis movement intent.</summary>
    public interface IMovementInputSource
    {
        Vector2 ReadMovement();
    }
}
