/*
 * Gives three ground weights per point that always sum to one: base, foam along the centre strip
 * or where shoreline noise is low, and rock where it is high outside the foam.
 */
using System;

namespace ElbeTec.Dreams
{
    internal static class DreamArenaSurface
    {
        private static float Smooth(float low,float high,float value)
        {
            // Clamped smoothstep, rising from 0 at low to 1 at high.
            float amount=Math.Max(0,Math.Min(1,(value-low)/(high-low))); return amount*amount*(3-2*amount);
        }
        internal static DreamPoint Weights(int seed,float x,float z)
        {
            float shoreline=DreamArenaTerrain.Noise(seed^701,x/17,z/17);
            float foam=Math.Max(1-Smooth(2,5,Math.Abs(x)),1-Smooth(-.5f,-.2f,shoreline));
            float rock=Smooth(.3f,.65f,shoreline)*(1-foam);
            return DreamFloorPlanner.P(1-foam-rock,foam,rock);
        }
    }
}
