/*
 * Incident terminal kinds; Cooling is 0 and Security is 1.
 */
namespace Actor.World
{
    public enum IncidentTerminalKind
    {
        Cooling,
        Security,
    }
}
