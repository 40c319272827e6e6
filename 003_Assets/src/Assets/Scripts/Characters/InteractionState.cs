/*
 * Interaction state enum; None is value 0, the default.
 */
namespace Actor.Characters
{
    public enum InteractionState
    {
        None,
    }
}
