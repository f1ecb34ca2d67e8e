/*
 * DreamPassage is a rectangular door in a plane, placed by a center and a quarter turn, and it
 * tests whether a movement segment passes through the opening. DreamPassageGraph turns a dungeon
 * floor layout into box sections joined by such doors and indexes the sections in an 8-unit XZ
 * grid. It then runs a breadth-first search from a target section to give each section a distance
 * and a fixed next passage. The layout constructor adds room sections, then edges, then end caps,
 * and finally calls Route. The parameterless constructor leaves callers to call AddSection, Add
 * and Route in that order before using Next or Distance.
 */
using System;
using System.Collections.Generic;

namespace ElbeTec.Dreams
{
    /// <summary>Local-coordinate doors connecting every walkable section.</summary>
    internal sealed class DreamPassage
    {
        internal string Id;
        /// <summary>
        /// A and B are section indices in the owning graph. The movement tracker treats the
        /// positive Side as B's side.
        /// </summary>
        internal int A;
        internal int B;
        /// <summary>
        /// Quarter turns, normalised to 0..3 by DreamPassageGraph.Add.
        /// </summary>
        internal int Turn;
        /// <summary>
        /// Center is the middle of the opening, half its Height above the bottom point given to
        /// Add.
        /// </summary>
        internal DreamPoint Center;
        /// <summary>
        /// Center offset by the graph origin. Crossing tests here use only Center.
        /// </summary>
        internal DreamPoint WorldCenter;
        internal float Width;
        internal float Height;
        /// <summary>
        /// False for end-cap passages added by the layout constructor.
        /// </summary>
        internal bool VeilAllowed = true;
        internal DreamPoint Normal { get { return DreamFloorPlanner.Direction(Turn); } }
        internal int Other(int section) { return section == A ? B : A; }
        /// <summary>
        /// Moves Center to the origin and undoes the turn. Local z is then the signed distance
        /// along Normal, and x and y lie in the door plane.
        /// </summary>
        internal DreamPoint Local(DreamPoint point) { return DreamFloorPlanner.Rotate(DreamFloorPlanner.Sub(point, Center), -Turn); }
        internal float Side(DreamPoint point) { return Local(point).z; }

        /// <summary>
        /// Segment crossing of the portal plane. A horizontal player cylinder may
        /// overlap the opening, but a floor-touching grounded step must not count
        /// as passing underneath its raised lintel.
        /// </summary>
        internal bool Crosses(DreamPoint before, DreamPoint after, float radius, float height)
        {
            // Rejects non-finite points, a non-positive radius, and a body shorter than its own
            // diameter.
            if (!before.Finite || !after.Finite || radius <= 0 || height < radius * 2) return false;
            DreamPoint previous = Local(before), next = Local(after);
            // Endpoints on the same side, or both at the same z, do not cross. An endpoint lying
            // exactly on the plane (z = 0) still passes this test.
            if (previous.z == next.z || previous.z * next.z > 0) return false;
            // Example: previous.z = -1 and next.z = 3 give fraction 0.25, so x and y are taken a
            // quarter of the way along the segment.
            float fraction = -previous.z / (next.z - previous.z);
            float x = previous.x + (next.x - previous.x) * fraction;
            float y = previous.y + (next.y - previous.y) * fraction;
            const float feetClearance = 0.06f;
            // The body may overhang the opening sideways by radius plus 0.06. Its vertical span
            // y..y+height must overlap the opening shrunk by 0.06 at both ends. Example: with
            // Height 2 the edges are ±1, so feet at y = 0.95 fail y < 0.94 and are rejected.
            return Math.Abs(x) <= Width / 2 + radius + feetClearance &&
                y + height > -Height / 2 + feetClearance &&
                y < Height / 2 - feetClearance;
        }
    }

    /// <summary>Static same-floor doors, adjacency, distances and deterministic next hop.</summary>
    internal sealed class DreamPassageGraph
    {
        /// <summary>
        /// Index in Sections is the section id. Adjacent[id] lists the indices of passages touching
        /// that section, and ById maps a passage Id to its index in Passages.
        /// </summary>
        internal readonly List<DreamVolume> Sections = new List<DreamVolume>();
        internal readonly List<DreamPassage> Passages = new List<DreamPassage>();
        internal readonly List<List<int>> Adjacent = new List<List<int>>();
        internal readonly Dictionary<string, int> ById = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Maps an XZ grid cell to every section whose box touches it.
        /// </summary>
        private readonly Dictionary<ValueTuple<int, int>, List<int>> cells = new Dictionary<ValueTuple<int, int>, List<int>>();
        /// <summary>
        /// Filled by Route: per-section hop count to Target (-1 if unreachable) and the passage to
        /// take next (-1 if none).
        /// </summary>
        private int[] distance, next;
        internal int Target { get; private set; }
        private readonly DreamPoint origin;
        private const float CellSize = 8f;

        internal DreamPassageGraph(DreamFloorLayout layout, DreamPoint origin = default(DreamPoint))
        {
            this.origin = origin;
            if (layout.kind != DreamFloorKind.Dungeon) throw new System.IO.InvalidDataException("Arena has no dungeon passages.");
            // Room i becomes section i, so the room indices used below also serve as section
            // indices.
            foreach (DreamPlacement placement in layout.rooms) AddSection(DreamFloorPlanner.Box(placement));
            // Room 0 has no parent. Every other room links to its parent through the parent's port
            // and its own port.
            for (int i = 1; i < layout.rooms.Count; i++)
            {
                DreamPlacement child = layout.rooms[i], parent = layout.rooms[child.parent];
                DreamPort parentPort = DreamFloorPlanner.Definition(parent.room).ports[child.parentPort];
                DreamPoint a = DreamFloorPlanner.Port(parent, child.parentPort), b = DreamFloorPlanner.Port(child, child.port);
                // DreamPassageState.Validate rebuilds these same id strings to check saved
                // explored passages, so both must stay in step.
                string id = "r" + child.parent + "p" + child.parentPort + "-r" + i + "p" + child.port;
                if (layout.generator >= 3)
                {
                    // Edges are independent floor portals. Both rooms keep their static
                    // rectangular sections, so movement down an inferred edge uses the
                    // existing verified passage state machine.
                    Add(id, child.parent, i, a, parent.turn + parentPort.outward, parentPort.width, parentPort.height);
                    continue;
                }
                // Keep the doorway between the two static rooms as a rectangular bridge
                // section: exiting one side and entering the other uses the same passage logic.
                bool acrossZ = Math.Abs(a.x - b.x) > 1f;
                DreamVolume bridge = new DreamVolume {
                    min = DreamFloorPlanner.P(Math.Min(a.x, b.x) - (acrossZ ? 0f : 1.25f), a.y, Math.Min(a.z, b.z) - (acrossZ ? 1.25f : 0f)),
                    max = DreamFloorPlanner.P(Math.Max(a.x, b.x) + (acrossZ ? 0f : 1.25f), a.y + 3.5f, Math.Max(a.z, b.z) + (acrossZ ? 1.25f : 0f))
                };
                int bridgeId = AddSection(bridge);
                Add(id + "-a", child.parent, bridgeId, a, parent.turn + parentPort.outward, 2.5f, 3.5f);
                DreamPort childPort = DreamFloorPlanner.Definition(child.room).ports[child.port];
                Add(id + "-b", i, bridgeId, b, child.turn + childPort.outward, 2.5f, 3.5f);
            }
            // Values at or past rooms.Count name a cap (rooms.Count + cap index). The cap loop
            // resolves that to the cap's section. If no cap section matches, Target stays -1 and
            // Route throws.
            int open = layout.generator >= 9 ? layout.nextRoom : layout.exit;
            Target = open < layout.rooms.Count ? open : -1;
            for (int i = 0; i < layout.caps.Count; i++)
            {
                DreamCap cap = layout.caps[i];
                DreamPlacement capPlacement = DreamEndCaps.Placement(layout.rooms[cap.room], cap.port, layout.catalog, cap.template);
                DreamRoomDefinition capDefinition = DreamFloorPlanner.Definition(capPlacement.room);
                // A cap with a near-zero footprint gets no section or passage.
                if (capDefinition.size.x <= .05f || capDefinition.size.z <= .05f) continue; // preserved open end
                int section = AddSection(DreamFloorPlanner.Box(capPlacement));
                if (open == layout.rooms.Count + i) Target = section;
                DreamPlacement room = layout.rooms[cap.room];
                DreamPort port = DreamFloorPlanner.Definition(room.room).ports[cap.port];
                Add("r" + cap.room + "p" + cap.port + "-cap" + i, cap.room, section, DreamFloorPlanner.Port(room, cap.port), room.turn + port.outward, port.width, port.height, false);
            }
            Route(Target);
        }

        /// <summary>Test-only construction point for arbitrary bounded graphs.</summary>
        internal DreamPassageGraph() { }

        /// <summary>
        /// Registers the new section in every cell its XZ box touches, both ends inclusive. For
        /// example, x from -1 to 9 covers cells -1, 0 and 1.
        /// </summary>
        internal int AddSection(DreamVolume bounds)
        {
            int id = Sections.Count;
            Sections.Add(bounds);
            Adjacent.Add(new List<int>());
            for (int x = Cell(bounds.min.x); x <= Cell(bounds.max.x); x++)
            for (int z = Cell(bounds.min.z); z <= Cell(bounds.max.z); z++)
            {
                ValueTuple<int, int> key = new ValueTuple<int, int>(x, z);
                if (!cells.TryGetValue(key, out List<int> values)) cells.Add(key, values = new List<int>());
                values.Add(id);
            }
            return id;
        }
        /// <summary>
        /// Math.Floor keeps negative coordinates in the right cell: -1 / 8 gives cell -1, where a
        /// truncating cast would give 0.
        /// </summary>
        private static int Cell(float coordinate) { return (int)Math.Floor(coordinate / CellSize); }

        internal void Add(string id, int a, int b, DreamPoint bottom, int turn, float width, float height, bool veilAllowed = true)
        {
            // Throws on bad geometry. ById.Add also throws on a duplicate id.
            if (!bottom.Finite || width <= 0 || height <= 0) throw new System.IO.InvalidDataException("Invalid passage geometry: " + id);
            // The double modulo keeps Turn in 0..3 for negative input: -1 becomes 3 and 5 becomes
            // 1.
            DreamPassage passage = new DreamPassage { Id = id, A = a, B = b, Turn = ((turn % 4) + 4) % 4, Center = DreamFloorPlanner.Add(bottom, DreamFloorPlanner.P(0, height / 2, 0)), Width = width, Height = height, VeilAllowed = veilAllowed };
            passage.WorldCenter = DreamFloorPlanner.Add(origin, passage.Center);
            int index = Passages.Count;
            ById.Add(id, index);
            Passages.Add(passage); Adjacent[a].Add(index); Adjacent[b].Add(index);
        }

        /// <summary>
        /// Breadth-first search from the target sets each reachable section's hop count. Then each
        /// section with a positive distance picks, in ordinal Id order, the first passage leading
        /// to a section one hop closer. The target and unreachable sections keep next = -1.
        /// </summary>
        internal void Route(int target)
        {
            if (target < 0 || target >= Sections.Count) throw new System.IO.InvalidDataException("Missing candle section.");
            Target = target;
            distance = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(-1, Sections.Count));
            next = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(-1, Sections.Count));
            Queue<int> frontier = new Queue<int>(); frontier.Enqueue(target); distance[target] = 0;
            while (frontier.Count > 0)
            {
                int section = frontier.Dequeue();
                foreach (int passage in Adjacent[section]) { int other = Passages[passage].Other(section); if (distance[other] < 0) { distance[other] = distance[section] + 1; frontier.Enqueue(other); } }
            }
            for (int section = 0; section < Sections.Count; section++)
                foreach (int passage in System.Linq.Enumerable.OrderBy(Adjacent[section], e => Passages[e].Id, StringComparer.Ordinal))
                    if (distance[section] > 0 && distance[Passages[passage].Other(section)] == distance[section] - 1) { next[section] = passage; break; }
        }
        /// <summary>
        /// Out-of-range sections give -1. Distance has no range check and needs Route to have run
        /// first.
        /// </summary>
        internal int Next(int section) { return section < 0 || section >= Sections.Count ? -1 : next[section]; }
        internal int Distance(int section) { return distance[section]; }
        private static readonly List<int> Empty = new List<int>();
        /// <summary>
        /// Returns the grid cell's own list or a shared empty list, not a copy, so callers must not
        /// change it.
        /// </summary>
        internal List<int> Nearby(DreamPoint point)
        {
            if (!cells.TryGetValue(new ValueTuple<int, int>(Cell(point.x), Cell(point.z)), out List<int> values)) return Empty;
            return values;
        }

        /// <summary>
        /// Tests the body's midpoint. A known previous section is kept under margin 0.12, while any
        /// other section is tested with -0.08, so staying in a section is easier than switching.
        /// The first match in cell order wins, and -1 means no section.
        /// </summary>
        internal int Locate(DreamPoint feet, float height, int previous = -1)
        {
            DreamPoint middle = DreamFloorPlanner.Add(feet, DreamFloorPlanner.P(0, height / 2, 0));
            if (previous >= 0 && Sections[previous].Contains(middle, .12f)) return previous;
            foreach (int section in Nearby(middle)) if (Sections[section].Contains(middle, -.08f)) return section;
            return -1;
        }

        /// <summary>
        /// Squared distance, so callers compare against squared limits such as 144 for 12 units.
        /// </summary>
        internal static float Squared(DreamPoint a, DreamPoint b)
        {
            DreamPoint d = DreamFloorPlanner.Sub(a, b);
            return d.x * d.x + d.y * d.y + d.z * d.z;
        }
    }
}
