/*
 * Character role enum; Unassigned is value 0, the default.
 */
namespace Actor.Characters
{
    public enum CharacterRole
    {
        Unassigned,
    }
}
