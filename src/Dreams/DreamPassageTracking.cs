/*
 * Tracks which section a moving body is in and reports the passages it crosses, the same way on
 * client and server. Tick takes one feet position per sample. It keeps the last sample plus an
 * anchor, the point crossings are measured from. The anchor stays put while the body stands in a
 * doorway plane, so a crossing is only reported once the body is clear of it.
 */
using System;
using System.Collections.Generic;

namespace ElbeTec.Dreams
{
    /// <summary>Local+server movement state machine; visibility is never consulted.</summary>
    internal sealed class DreamPassageTracking
    {
        internal readonly DreamPassageGraph Graph;
        internal int Section { get; private set; } = -1;
        private DreamPoint previous, anchor;
        private bool sampled;

        /// <summary>
        /// The Compare delegate is made once here and reused by every sort.
        /// </summary>
        internal DreamPassageTracking(DreamPassageGraph graph) { Graph = graph; compare = Compare; }
        /// <summary>
        /// The next Tick then re-seeds from its own position without reporting crossings.
        /// </summary>
        internal void Reset(bool keepSection = false) { sampled = false; if (!keepSection) Section = -1; }
        internal static bool Continuous(DreamPoint before, DreamPoint after, float seconds)
        {
            // Allows up to 0.35 s between samples and a distance of max(1.5, 30 × seconds). For
            // example, 0.1 s allows 3 units and 0.02 s allows 1.5.
            return before.Finite && after.Finite && seconds > 0f && seconds <= .35f && DreamPassageGraph.Squared(before, after) <= Math.Pow(Math.Max(1.5f, seconds * 30f), 2);
        }

        private readonly HashSet<int> candidates = new HashSet<int>();
        private readonly List<int> ordered = new List<int>();
        private readonly Comparison<int> compare;
        internal void Tick(DreamPoint feet, float seconds, float radius, float height, Action<DreamPassage, DreamPoint, DreamPoint> crossed)
        {
            // On the first sample, or after a jump, the tracker re-seeds the anchor and locates
            // the section without reporting crossings.
            if (!sampled || !Continuous(previous, feet, seconds)) { sampled = true; previous = anchor = feet; Section = Graph.Locate(feet, height); return; }
            previous = feet;
            candidates.Clear(); ordered.Clear();
            float span = (float)Math.Sqrt(DreamPassageGraph.Squared(anchor, feet));
            // An anchor held more than 12 units back is dropped and the section is located afresh.
            if (span > 12f) { anchor = feet; Section = Graph.Locate(feet, height); return; }
            // Samples at most 2 units apart from anchor to feet. A span of 5 gives 3 steps at t =
            // 0, 1/3, 2/3 and 1.
            int steps = Math.Max(1, (int)Math.Ceiling(span / 2f));
            for (int step = 0; step <= steps; step++)
            {
                float t = (float)step / steps;
                DreamPoint sample = DreamFloorPlanner.P(anchor.x + (feet.x - anchor.x) * t, anchor.y + (feet.y - anchor.y) * t, anchor.z + (feet.z - anchor.z) * t);
                // Candidates are the passages of every section in the cells under the samples. The
                // set removes duplicates.
                foreach (int section in Graph.Nearby(sample)) foreach (int id in Graph.Adjacent[section]) candidates.Add(id);
            }
            bool insideAny = false;
            foreach (int id in candidates)
            {
                DreamPassage gate = Graph.Passages[id];
                DreamPoint local = gate.Local(feet);
                // Feet within 0.12 of a gate's plane and inside its opening hold the anchor, and
                // that gate is not reported yet. Otherwise a gate is reported only if the anchor
                // was clear of its plane.
                if (Math.Abs(local.x) <= gate.Width / 2 + radius + .06f && local.y + height > -gate.Height / 2 && local.y < gate.Height / 2 && Math.Abs(local.z) < .12f) insideAny = true;
                else if (gate.Crosses(anchor, feet, radius, height) && Math.Abs(gate.Side(anchor)) >= .12f) ordered.Add(id);
            }
            // The segment fraction is the actual order in which the body crossed
            // its gates. Never raise a transient room bound before that occurs.
            if (ordered.Count > 1) ordered.Sort(compare);
            foreach (int id in ordered)
            {
                DreamPassage gate = Graph.Passages[id];
                // Only a gate touching the current section moves it. Positive local z selects B
                // and negative selects A.
                if (Section == gate.A || Section == gate.B) Section = gate.Side(feet) > 0 ? gate.B : gate.A;
                if (crossed != null) crossed(gate, anchor, feet);
            }
            if (!insideAny) anchor = feet;
            int located = Graph.Locate(feet, height, Section);
            // While standing in a doorway plane, a failed Locate keeps the current section instead
            // of clearing it.
            if (located >= 0 || !insideAny) Section = located;
        }
        /// <summary>
        /// Fraction along a→b where the segment meets the gate plane, the same formula Crosses
        /// uses.
        /// </summary>
        private static float Fraction(DreamPassage passage, DreamPoint a, DreamPoint b) { return -passage.Side(a) / (passage.Side(b) - passage.Side(a)); }
        private int Compare(int a, int b) { return Fraction(Graph.Passages[a], anchor, previous).CompareTo(Fraction(Graph.Passages[b], anchor, previous)); }
    }
}
