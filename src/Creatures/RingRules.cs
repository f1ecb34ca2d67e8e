/*
 * Holds the data for one stone-ring attack and the math that places its stones. StoneRingRules
 * puts stones on a circle and moves them toward the centre. StoneRingState tracks a three-phase
 * lifecycle, per-player readiness and hits, and round-trips through a ZPackage. Decode checks
 * every field after reading and throws InvalidDataException on anything out of range, so decoded
 * states have equal-length Starts and Ends of 1 to 12 stones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElbeTec.Creatures;

internal static class StoneRingRules
{
    internal const float StoneRadius = 0.18f;
    internal const double MaxPresentationAge = 40.0;

    internal static bool Finite(Vector3 v) => Finite(v.x) && Finite(v.y) && Finite(v.z);
    internal static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
    /// <summary>
    /// Moves at most elapsed times speed along the straight line and stops at the centre. Negative
    /// elapsed is clamped to zero so the stone stays at its start; for example, speed 10 and
    /// elapsed 0.3 moves 3 units.
    /// </summary>
    internal static Vector3 Position(Vector3 start, Vector3 center, double elapsed, float speed) =>
        Vector3.MoveTowards(start, center, Mathf.Max(0, (float)elapsed) * speed);
    internal static Vector3 Candidate(Vector3 center, int index, int count, float radius, float rotation)
    {
        // Spreads stones evenly from a rotation in degrees and converts to radians. For example,
        // count 4, index 1 and rotation 0 give 90 degrees, placing the stone at +radius on x, 0 on
        // z, and 0.7 above the centre.
        double a = (rotation + index * 360.0 / count) * Math.PI / 180.0;
        return center + new Vector3((float)Math.Sin(a) * radius, 0.7f, (float)Math.Cos(a) * radius);
    }
}

internal sealed class StoneRingState
{
    // Empty arrays make every gameplay index safe until the checked network
    // and package decoders have replaced them with lengths of equal size.
    internal long Id, Owner;
    /// <summary>
    /// Stopped is a bitmask with one bit per stone index, so Decode requires it to be below 1
    /// &lt;&lt; count.
    /// </summary>
    internal int Phase, Stopped, Revision;
    internal ZDOID Target;
    internal Vector3 Center;
    internal Vector3[] Starts = Array.Empty<Vector3>(), Ends = Array.Empty<Vector3>();
    internal float Speed, Damage, CastTime, Lifetime, SlowPercent;
    internal bool SlowVfx;
    internal double Began, Launch;
    internal readonly HashSet<ZDOID> HitPlayers = new();
    /// <summary>
    /// Maps each acknowledged player to the earliest time they can be damaged, which is the
    /// acknowledgement time plus CastTime.
    /// </summary>
    internal readonly Dictionary<ZDOID, double> ReadyPlayers = new();

    internal bool Acknowledge(ZDOID player, double now)
    {
        // Each player can acknowledge only once. Repeats and Phase 0 return false and keep the
        // first readiness time.
        if (Phase == 0 || ReadyPlayers.ContainsKey(player)) return false;
        ReadyPlayers.Add(player, now + CastTime);
        return true;
    }

    /// <summary>
    /// Damage needs phase 2, a time within Launch to Launch + Lifetime, and a prior acknowledgement
    /// whose ready time has passed. HitPlayers.Add fails on repeats, so each player is hit at most
    /// once per ring.
    /// </summary>
    internal bool TryDamagePlayer(ZDOID player, double now) =>
        Phase == 2 && now >= Launch && now <= Launch + Lifetime
            && ReadyPlayers.TryGetValue(player, out double ready) && now >= ready && HitPlayers.Add(player);

    internal bool LaunchAfterImpact(double impactTime, double earliestLaunch)
    {
        if (Phase != 1) return false;
        // Launch never precedes earliestLaunch; for example, an impact at 100.0 with an earliest
        // launch of 101.5 launches at 101.5.
        Launch = Math.Max(impactTime, earliestLaunch);
        Phase = 2;
        return true;
    }

    internal ZPackage Encode()
    {
        var p = new ZPackage();
        p.Write(Id); p.Write(Owner); p.Write(Revision); p.Write(Phase); p.Write(Stopped); p.Write(Target);
        p.Write(Center); p.Write(Speed); p.Write(Damage); p.Write(CastTime); p.Write(Lifetime);
        p.Write(Began); p.Write(Launch);
        // A single count precedes both arrays, so Ends is written as if it matches Starts in
        // length. Decode reads that many entries for each array.
        p.Write(Starts.Length);
        foreach (Vector3 v in Starts) p.Write(v);
        foreach (Vector3 v in Ends) p.Write(v);
        p.Write(SlowPercent); p.Write(SlowVfx);
        return p;
    }

    internal static StoneRingState Decode(ZPackage p)
    {
        if (p.Size() > 512) throw new System.IO.InvalidDataException("Oversized ring state.");
        var s = new StoneRingState
        {
            Id = p.ReadLong(), Owner = p.ReadLong(), Revision = p.ReadInt(), Phase = p.ReadInt(),
            Stopped = p.ReadInt(), Target = p.ReadZDOID(), Center = p.ReadVector3(), Speed = p.ReadSingle(),
            Damage = p.ReadSingle(), CastTime = p.ReadSingle(), Lifetime = p.ReadSingle(), Began = p.ReadDouble(), Launch = p.ReadDouble()
        };
        int count = p.ReadInt();
        // Stopped must fit in count bits; for example, with 3 stones the allowed values are 0 to
        // 7.
        if (s.Id <= 0 || s.Revision < 0 || s.Phase is < 0 or > 2 || count is < 1 or > 12 ||
            !StoneRingRules.Finite(s.Center) || s.Stopped < 0 || s.Stopped >= 1 << count ||
            !Range(s.Speed,1,50) || !Range(s.Damage,0,200) || !Range(s.CastTime,0.5f,10) || !Range(s.Lifetime,.1f,10) ||
            double.IsNaN(s.Began) || double.IsInfinity(s.Began) || double.IsNaN(s.Launch) || double.IsInfinity(s.Launch))
            throw new System.IO.InvalidDataException("Invalid ring state.");
        s.Starts = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            Vector3 v = p.ReadVector3();
            if (!StoneRingRules.Finite(v) || Vector3.Distance(v, s.Center) > 12) throw new System.IO.InvalidDataException("Invalid stone position.");
            s.Starts[i] = v;
        }
        s.Ends = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            Vector3 v = p.ReadVector3();
            // An end position only has to lie within 12 units of the centre when that stone's
            // Stopped bit is set. Other ends only need finite coordinates.
            if (!StoneRingRules.Finite(v) || ((s.Stopped & (1 << i)) != 0 && Vector3.Distance(v, s.Center) > 12))
                throw new System.IO.InvalidDataException("Invalid stone impact.");
            s.Ends[i] = v;
        }
        // Optional fields keep older in-flight bindings decodable. Their
        // absence leaves SlowPercent at zero and therefore no slow lease.
        if (p.GetPos() < p.Size())
        {
            s.SlowPercent = p.ReadSingle(); s.SlowVfx = p.ReadBool();
            // SlowPercent is range-checked here because it is read after the main validation
            // block.
            if (!Range(s.SlowPercent,0,99)) throw new System.IO.InvalidDataException("Invalid ring slow percentage.");
        }
        return s;
    }

    private static bool Range(float n,float a,float b) => StoneRingRules.Finite(n) && n >= a && n <= b;
}
