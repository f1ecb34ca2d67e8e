/*
 * Times one wake animation: Begin starts it only once until Clear; Ready is true once 1.5 s have
 * passed or the visual is gone; Angle gives the spin.
 */
namespace ElbeTec.Dreams
{
    internal sealed class DreamWakeSequence
    {
        internal const float Duration = 1.5f; private float started;
        internal bool Active { get; private set; }
        internal bool Begin(float now)
        {
            if (Active) return false; started = now; Active = true; return true;
        }
        internal float Elapsed(float now) { return System.Math.Max(0f, now - started); }
        internal bool Ready(float now, bool visualAlive) { return Active && (!visualAlive || Elapsed(now) >= Duration); }
        internal static float Angle(float elapsed)
        {
            float time = System.Math.Max(0f, System.Math.Min(Duration, elapsed));
            // The spin accelerates and reaches 1620 degrees, four and a half turns, at 1.5 s.
            return 720f * time * time;
        }
        internal void Clear() { Active = false; }
    }
}
