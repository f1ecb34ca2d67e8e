/*
 * Decides whether a surface found under the aim may be used. It always may when air shifts are off
 * or the aim is level or downward; otherwise the surface must stand more than the margin above the
 * origin's feet.
 */
namespace ElbeTec.Abilities.Shift
{
    public static class ShiftSurfacePolicy
    {
        public static bool IsSuitable(
            bool allowAir,
            float aimVertical,
            float originFeetHeight,
            float supportHeight,
            float contactMargin)
        {
            return !allowAir
                   || aimVertical <= 0f
                   || supportHeight > originFeetHeight + contactMargin;
        }
    }
}
