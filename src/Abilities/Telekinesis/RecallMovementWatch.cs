/*
 * Flags a position that moves under .001 units per call for .25 seconds of summed delta time. The
 * first call only records, and each report restarts the timer.
 */
using UnityEngine;

namespace ElbeTec.Abilities.Telekinesis;
public sealed class RecallMovementWatch
{
    bool observed; Vector3 previous; float stalled;
    public bool NeedsCorrection(Vector3 position, float deltaTime)
    {
        if (!observed) { observed = true; previous = position; return false; }
        stalled = Vector3.Distance(position, previous) < .001f ? stalled + deltaTime : 0f;
        previous = position;
        if (stalled < .25f) return false;
        stalled = 0f;
        return true;
    }
}
