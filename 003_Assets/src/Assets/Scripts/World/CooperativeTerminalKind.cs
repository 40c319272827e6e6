/*
 * Cooperative terminal kinds; Diagnostic is 0 and the default.
 */
using UnityEngine;

namespace Actor.World
{
    public enum CooperativeTerminalKind
    {
        Diagnostic,
        Calibration,
    }
}
