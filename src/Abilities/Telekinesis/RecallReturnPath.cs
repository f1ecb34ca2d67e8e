/*
 * Builds a curved return path from an origin to a hand: a straight line plus a sideways and upward
 * bulge that is zero at both ends. Helpers pick the bend direction, tabulate arc length and map a
 * distance fraction back to a curve parameter. CanEquip only ANDs its flags.
 */
using UnityEngine;
namespace ElbeTec.Abilities.Telekinesis;
public static class RecallReturnPath
{
    public static float Height(float distance) => Mathf.Clamp(distance * .03f, .1f, .4f);
    public static float Width(float distance) => Mathf.Clamp(distance * .25f, 1.2f, 3f);
    public static Vector3 BendDirection(Vector3 origin, Vector3 hand, Vector3 right)
    {
        Vector3 axis = (hand - origin).normalized;
        // Removes right's component along the travel axis so the bend is perpendicular. When right
        // is nearly parallel (squared length under .01), it falls back to up × axis, and to right
        // itself if that also degenerates, as on vertical travel.
        Vector3 bend = right - axis * Vector3.Dot(right, axis);
        if (bend.sqrMagnitude < .01f) bend = Vector3.Cross(Vector3.up, axis);
        return bend.sqrMagnitude > .001f ? bend.normalized : right;
    }
    public static Vector3 Point(Vector3 origin, Vector3 hand, Vector3 right, float progress, float height, float width = -1f)
    {
        float p = Mathf.Clamp01(progress);
        if (width < 0f) width = Width(Vector3.Distance(origin, hand));
        // 4p(1-p) is 0 at both ends and 1 at p=.5, so p=.25 applies .75 of the full height and
        // width offset.
        return origin + (hand - origin) * p + (Vector3.up * height + right * width) * (4f * p * (1f - p));
    }
    /// <summary>
    /// lengths needs at least two entries. It is filled with cumulative chord lengths at evenly
    /// spaced parameters, and the total is returned.
    /// </summary>
    public static float Measure(Vector3 origin, Vector3 hand, Vector3 right, float height, float width, float[] lengths)
    {
        Vector3 previous = origin; lengths[0] = 0f;
        for (int i = 1; i < lengths.Length; i++)
        {
            Vector3 current = Point(origin, hand, right, i / (float)(lengths.Length - 1), height, width);
            lengths[i] = lengths[i - 1] + Vector3.Distance(previous, current); previous = current;
        }
        return lengths[lengths.Length - 1];
    }
    public static float Parameter(float distanceFraction, float[] lengths)
    {
        float distance = Mathf.Clamp01(distanceFraction) * lengths[lengths.Length - 1];
        for (int i = 1; i < lengths.Length; i++) if (distance <= lengths[i])
        {
            float segment = lengths[i] - lengths[i - 1];
            // Interpolates inside segment i. With lengths [0,1,2,3,4] and fraction .6, distance
            // 2.4 is found at i=3, giving (2+.4)/4=.6.
            return (i - 1 + (segment > 0f ? (distance - lengths[i - 1]) / segment : 0f)) / (lengths.Length - 1);
        }
        return 1f;
    }
    public static bool CanEquip(bool recovered, bool localAlive, bool containsOriginal, bool rightFree, bool leftCompatible, bool rightHandWeapon)
        => recovered && localAlive && containsOriginal && rightFree && leftCompatible && rightHandWeapon;
}
