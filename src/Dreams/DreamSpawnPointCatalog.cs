/*
 * Holds per-room spawn markers read from JSON, checks them against the room catalog, and turns
 * them into placed exit choices for a floor layout. Load validates and then sorts rooms and
 * markers by ordinal id and marker types by enum value. Json writes that same sorted form, so
 * Fingerprint depends on content and not on input order. The fingerprint also feeds every
 * DreamRandom this class makes, so editing any marker changes exit picks for the same floor and
 * seed. DreamMarkerWorkspace edits a copy, round-trips it through Json and Load, and only then
 * writes the working file and replaces its Data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ElbeTec.Dreams
{
    [DataContract]
    internal sealed class DreamSpawnPointCatalog
    {
        /// <summary>
        /// Validate accepts 1 or 2 here, but Load and Json always set 2, so a version-1 file is
        /// upgraded as soon as it is read.
        /// </summary>
        [DataMember(IsRequired = true, Order = 0)] public int version = 2;
        /// <summary>
        /// Chooses which room definitions from DreamCatalogData are used to bound-check markers;
        /// Validate accepts only 3.
        /// </summary>
        [DataMember(IsRequired = true, Order = 1)] public int roomCatalogVersion = 3;
        [DataMember(IsRequired = true, Order = 2)] public List<DreamRoomMarkers> rooms = new List<DreamRoomMarkers>();
        /// <summary>
        /// Each stream constant is XORed into the seed in Random, so draws for different purposes
        /// on the same layout come from separate sequences.
        /// </summary>
        internal const ulong LootStream = 10285213230658275043UL;
        internal const ulong NpcStream = 11562461410679940143UL;
        internal const ulong ExitStream = 16646288086500911323UL;
        internal const ulong EnemyStream = 6384245875588680899UL;

        /// <summary>
        /// Lazy loads the embedded resource once, on first use of Current; a missing resource or
        /// invalid content throws from that first access.
        /// </summary>
        private static readonly Lazy<DreamSpawnPointCatalog> current = new Lazy<DreamSpawnPointCatalog>(() =>
        {
            using (Stream stream = typeof(DreamSpawnPointCatalog).Assembly
                .GetManifestResourceStream("UtilitySorcery.Dreams.SpawnPoints"))
            {
                if (stream == null)
                    throw new InvalidDataException("Embedded dream spawn catalog unavailable.");
                using (StreamReader reader = new StreamReader(stream))
                    return Load(reader.ReadToEnd());
            }
        });
        internal static DreamSpawnPointCatalog Current { get { return current.Value; } }
        /// <summary>
        /// True when at least one room has a marker; rooms with empty lists do not count.
        /// </summary>
        internal bool Enabled { get { return rooms.Any(r => r.markers.Count > 0); } }
        internal IEnumerable<DreamSpawnMarkerData> Markers(string room)
        {
            // An unknown room id yields an empty sequence rather than null, so callers can
            // enumerate without checking.
            return rooms.FirstOrDefault(r => r.id == room)?.markers ?? Enumerable.Empty<DreamSpawnMarkerData>();
        }
        internal static bool Identifier(string id)
        {
            // Ids are 1 to 128 ASCII letters, digits, underscores or hyphens; the anchors and +
            // reject empty strings and any other character.
            return id != null && id.Length <= 128 && Regex.IsMatch(id, "^[A-Za-z0-9_-]+$");
        }
        /// <summary>
        /// Builds an origin-centred box whose half-extents are half the room size. For an EndCap, a
        /// zero x or z is taken from the first port's width, e.g. size (0,4,0) with port width 6
        /// gives x and z from -3 to 3 and y from -2 to 2.
        /// </summary>
        internal static DreamVolume AuthoringBounds(DreamRoomDefinition definition)
        {
            DreamPoint s = definition.size;
            if (definition.kind == DreamRoomKind.EndCap)
            {
                if (s.x == 0) s.x = definition.ports[0].width;
                if (s.z == 0) s.z = definition.ports[0].width;
            }
            return new DreamVolume
            {
                min = DreamFloorPlanner.P(-s.x / 2f, -s.y / 2f, -s.z / 2f),
                max = DreamFloorPlanner.P(s.x / 2f, s.y / 2f, s.z / 2f)
            };
        }
        internal void Validate()
        {
            // Beyond the version checks, the catalog is limited to 512 rooms, and each room to 256
            // markers.
            if ((version != 1 && version != 2) || roomCatalogVersion != 3 || rooms == null || rooms.Count > 512)
                throw new InvalidDataException("Unsupported dream spawn catalog version or room count.");
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (DreamRoomMarkers group in rooms)
            {
                if (group == null || !Identifier(group.id) || !ids.Add(group.id) ||
                    group.markers == null || group.markers.Count > 256)
                    throw new InvalidDataException("Invalid/duplicate marker room.");
                // Each room id must also resolve in the room catalog so its markers can be checked
                // against that room's bounds.
                DreamRoomDefinition def = DreamCatalogData.ForVersion(roomCatalogVersion).Definition(group.id);
                HashSet<string> markerIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (DreamSpawnMarkerData marker in group.markers)
                {
                    // A marker may set the single type or the types list, not both. It needs 1 to
                    // 5 distinct enum names, a finite three-component position inside the room's
                    // authoring box with zero margin, and a finite yaw in [0, 360).
                    if (marker == null || !Identifier(marker.id) || !markerIds.Add(marker.id) ||
                        (marker.type != null && marker.types != null) || marker.Types == null || marker.Types.Length < 1 || marker.Types.Length > 5 ||
                        marker.Types.Any(t => !Enum.GetNames(typeof(DreamMarkerType)).Contains(t)) ||
                        marker.Types.Distinct(StringComparer.Ordinal).Count() != marker.Types.Length ||
                        marker.position == null || marker.position.Length != 3 || !marker.Point.Finite ||
                        !DreamPoint.FiniteValue(marker.yaw) || marker.yaw < 0 || marker.yaw >= 360 ||
                        !AuthoringBounds(def).Contains(marker.Point, 0f))
                        throw new InvalidDataException("Invalid/duplicate dream marker: " + group.id + "/" + marker?.id);
                }
            }
        }

        internal static DreamSpawnPointCatalog Load(string json)
        {
            // The 8 MiB limit is counted in UTF-8 bytes, the same measure the workspace applies to
            // file length.
            if (json == null || Encoding.UTF8.GetByteCount(json) > 8 * 1024 * 1024)
                throw new InvalidDataException("Dream marker file exceeds safety limit.");
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                DreamSpawnPointCatalog loaded = (DreamSpawnPointCatalog)new DataContractJsonSerializer(
                    typeof(DreamSpawnPointCatalog)).ReadObject(stream);
                // Validate runs before any normalization, so a malformed file never gets reordered
                // or upgraded.
                if (loaded == null) throw new InvalidDataException("Empty dream spawn catalog.");
                loaded.Validate();
                loaded.version = 2;
                loaded.rooms = loaded.rooms.OrderBy(r => r.id, StringComparer.Ordinal).ToList();
                foreach (DreamRoomMarkers room in loaded.rooms)
                {
                    room.markers = room.markers.OrderBy(m => m.id, StringComparer.Ordinal).ToList();
                    foreach (DreamSpawnMarkerData marker in room.markers)
                    {
                        // Folds the legacy single type into the types array and clears it, so
                        // every loaded marker uses one representation.
                        marker.types = OrderedTypes(marker.Types);
                        marker.type = null;
                    }
                }
                return loaded;
            }
        }
        internal static string[] OrderedTypes(IEnumerable<string> types)
        {
            // Sorts by numeric enum value, not by name. Callers pass only names that have already
            // passed Validate, so Enum.Parse does not fail here.
            return types.OrderBy(t => (int)Enum.Parse(typeof(DreamMarkerType), t)).ToArray();
        }
        internal string Json()
        {
            // Validation comes first, so serialization throws instead of writing a catalog that
            // Load would reject.
            Validate();
            // A fresh copy is sorted, so the output order does not depend on the order of the
            // in-memory lists.
            DreamSpawnPointCatalog catalog = new DreamSpawnPointCatalog
            {
                version = 2,
                roomCatalogVersion = roomCatalogVersion,
                rooms = rooms.OrderBy(r => r.id, StringComparer.Ordinal).Select(r =>
                    new DreamRoomMarkers
                    {
                        id = r.id,
                        markers = r.markers.OrderBy(m => m.id, StringComparer.Ordinal).Select(m =>
                            new DreamSpawnMarkerData { id = m.id, types = OrderedTypes(m.Types), position = m.position, yaw = m.yaw }).ToList()
                    }).ToList()
            };
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(DreamSpawnPointCatalog)).WriteObject(stream, catalog);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
        internal string Fingerprint
        {
            get
            {
                using (SHA256 sha = SHA256.Create())
                {
                    // Produces 64 uppercase hex digits of the SHA-256 of the canonical JSON. Each
                    // call serializes and hashes again.
                    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Json()))).Replace("-", "");
                }
            }
        }
        internal DreamRandom Random(DreamFloorLayout layout, ulong stream, int lootVersion = 0)
        {
            // The first 16 hex digits give the top 64 bits of the hash.
            ulong catalogHash = Convert.ToUInt64(Fingerprint.Substring(0, 16), 16);
            // Packs floor into the high 32 bits and seed into the low 32, e.g. floor 1, seed 5
            // gives 0x0000000100000005. It then XORs in the catalog hash, the scaled loot version
            // and the stream constant.
            return new DreamRandom(((ulong)(uint)layout.floor << 32 | (uint)layout.seed) ^ catalogHash ^ ((ulong)lootVersion * 15485907386658061715UL) ^ stream);
        }
        internal static float NormalizeYaw(double yaw)
        {
            // C# % keeps the sign of the dividend, so negatives are shifted up: -90 becomes 270
            // and 720 becomes 0.
            double normalized = yaw % 360.0; if (normalized < 0) normalized += 360.0;
            // Values this close to 360 are mapped to 0 so that the float result stays below 360,
            // the upper bound Validate enforces.
            return normalized < 359.99998474121094 ? (float)normalized : 0f;
        }
        internal List<DreamMarkerPlacement> Points(DreamFloorLayout layout, DreamMarkerType kind)
        {
            List<DreamMarkerPlacement> points = new List<DreamMarkerPlacement>();
            // Section indices run over the rooms first and then the caps. A cap without a template
            // is skipped because it has no room whose markers could be looked up.
            for (int s = 0; s < DreamPopulationPlanner.SectionCount(layout); s++)
            {
                if (s >= layout.rooms.Count && layout.caps[s - layout.rooms.Count].template == null) continue;
                DreamPlacement p = DreamPopulationPlanner.Placement(layout, s);
                // Each marker is turned by the section's quarter turns and offset by its position.
                // Yaw gets 90 degrees per turn, so yaw 270 with turn 1 becomes 0.
                foreach (DreamSpawnMarkerData m in Markers(p.room).Where(m => m.Allows(kind)).OrderBy(m => m.id, StringComparer.Ordinal))
                    points.Add(new DreamMarkerPlacement { room = s, id = m.id,
                        position = DreamFloorPlanner.Add(p.position, DreamFloorPlanner.Rotate(m.Point, p.turn)),
                        yaw = NormalizeYaw(m.yaw + p.turn * 90.0) });
            }
            return points;
        }
        internal bool PlanExits(DreamFloorLayout layout)
        {
            // Layouts from generator 13 on are planned by DreamPopulationPlanner; the rest of this
            // method serves older generators.
            if (layout.generator >= 13) return DreamPopulationPlanner.Plan(layout, this);
            List<DreamMarkerPlacement> exits = Points(layout, DreamMarkerType.Exit)
                .Where(p => layout.generator < 12 || p.room != 0).ToList();
            HashSet<DreamPoint> loot = new HashSet<DreamPoint>(Points(layout, DreamMarkerType.Loot).Select(p => p.position));
            // Two exits are compliant when they are at least one unit apart. On floor 1 from
            // generator 11 on, at least two loot positions must also remain free of both exits.
            bool Compliant(DreamMarkerPlacement a, DreamMarkerPlacement b)
            {
                return Separate(a.position, b.position) &&
                    (layout.generator < 11 || layout.floor != 1 ||
                     loot.Count - (loot.Contains(a.position) ? 1 : 0) - (loot.Contains(b.position) ? 1 : 0) >= 2);
            }
            // An exit qualifies as the next exit only if some other exit is compliant with it, so
            // the wake pick below always has a candidate.
            List<DreamMarkerPlacement> farCandidates = exits.Where(a => exits.Any(b => Compliant(a, b))).ToList();
            // Fails when no pair qualifies, or on floor 1 when fewer than two distinct loot
            // positions exist at all.
            if (farCandidates.Count == 0 || (layout.floor == 1 &&
                Points(layout, DreamMarkerType.Loot).Select(p => p.position).Distinct().Count() < 2)) return false;
            // Restricts the next exit to the deepest qualifying sections.
            int farthest = farCandidates.Max(p => DreamFloorPlanner.Depth(layout, p.room));
            List<DreamMarkerPlacement> far = farCandidates.Where(p => DreamFloorPlanner.Depth(layout, p.room) == farthest).ToList();
            DreamRandom random = Random(layout, ExitStream);
            // The next and wake picks draw in order from one ExitStream generator, so reordering
            // these draws changes both results.
            DreamMarkerPlacement next = far[random.Next(far.Count)];
            List<DreamMarkerPlacement> wakeCandidates = exits.Where(p => Compliant(next, p)).ToList();
            // Separate rejects a zero distance, so wake never shares next's position.
            DreamMarkerPlacement wake = wakeCandidates[random.Next(wakeCandidates.Count)];
            // From generator 10 on, floor 1 must keep at least two distinct loot positions apart
            // from both chosen exits, or planning fails without changing the layout.
            if (layout.generator >= 10 && layout.floor == 1 &&
                Points(layout, DreamMarkerType.Loot).Where(p => !p.position.Equals(next.position) && !p.position.Equals(wake.position)).Select(p => p.position).Distinct().Count() < 2) return false;
            // Records the marker data that produced the choice, so the layout can be tied to this
            // exact catalog content.
            layout.spawnPointVersion = layout.generator >= 11 ? 2 : 1;
            layout.spawnPointHash = Fingerprint;
            layout.next = next.position; layout.nextYaw = next.yaw; layout.nextRoom = next.room; layout.nextMarker = next.id;
            layout.wake = wake.position; layout.wakeYaw = wake.yaw; layout.wakeRoom = wake.room; layout.wakeMarker = wake.id;
            return true;
        }
        internal static bool Separate(DreamPoint a, DreamPoint b)
        {
            DreamPoint d = DreamFloorPlanner.Sub(a, b);
            // Compares squared distance with 1 squared, avoiding a square root.
            return d.x * d.x + d.y * d.y + d.z * d.z >= 1f * 1f;
        }
    }

    internal sealed class DreamMarkerPlacement
    {
        /// <summary>
        /// room is the section index used in Points (rooms first, then caps), not an index into a
        /// single list.
        /// </summary>
        internal int room; internal string id; internal DreamPoint position; internal float yaw;
    }

    internal sealed class DreamMarkerWorkspace
    {
        internal DreamSpawnPointCatalog Data { get; private set; }
        /// <summary>
        /// The working file receives every commit; the export file changes only through Export.
        /// </summary>
        internal readonly string WorkingPath;
        internal readonly string ExportPath;
        internal DreamMarkerWorkspace(string directory, bool loadWorking = true)
        {
            WorkingPath = Path.Combine(directory, "spawn_points.working.json");
            ExportPath = Path.Combine(directory, "spawn_points.json");
            // Without a working file, or with loadWorking false, the embedded catalog is
            // round-tripped through Json and Load. Edits then never touch the shared Current
            // instance.
            Data = DreamSpawnPointCatalog.Load(loadWorking && File.Exists(WorkingPath)
                ? Read(WorkingPath) : DreamSpawnPointCatalog.Current.Json());
        }
        private static string Read(string path)
        {
            // The file length is checked before reading, so an oversized file is never loaded into
            // memory.
            if (new FileInfo(path).Length > 8 * 1024 * 1024)
                throw new InvalidDataException("Dream marker file exceeds safety limit.");
            return File.ReadAllText(path);
        }
        internal void Edit(Action<DreamSpawnPointCatalog> edit)
        {
            // The edit runs on a copy. If the edit or the commit throws, Data and the files stay
            // as they were.
            DreamSpawnPointCatalog candidate = DreamSpawnPointCatalog.Load(Data.Json());
            edit(candidate);
            Commit(candidate);
        }
        internal void Cycle(string room, string id)
        {
            Edit(catalog =>
            {
                DreamSpawnMarkerData marker = catalog.Markers(room).Single(m => m.id == id);
                // Replaces all of the marker's types with the single kind after its current Kind,
                // wrapping after the fifth value, e.g. value 4 becomes 0.
                marker.types = new[] { ((DreamMarkerType)(((int)marker.Kind + 1) % 5)).ToString() };
                marker.type = null;
            });
        }
        internal void SetTypes(string room, string id, IEnumerable<string> types)
        {
            Edit(catalog =>
            {
                DreamSpawnMarkerData marker = catalog.Markers(room).Single(m => m.id == id);
                // No checks happen here. Commit rejects unknown, duplicate or too many names, and
                // Load reorders them.
                marker.types = types.ToArray();
                marker.type = null;
            });
        }
        private void Commit(DreamSpawnPointCatalog candidate)
        {
            // Round-tripping validates and normalizes the candidate before it is written or
            // becomes Data.
            DreamSpawnPointCatalog validated = DreamSpawnPointCatalog.Load(candidate.Json());
            Write(WorkingPath, validated);
            // Data changes only after the working file has been written.
            Data = validated;
        }
        /// <summary>
        /// The export file passes the same validation as any edit before replacing the working
        /// copy.
        /// </summary>
        internal void Import() { Commit(DreamSpawnPointCatalog.Load(Read(ExportPath))); }
        internal void Export() { Write(ExportPath, Data); }
        private static void Write(string path, DreamSpawnPointCatalog data)
        {
            string json = data.Json();
            // Re-parsing the serialized text checks that it loads before anything touches disk.
            DreamSpawnPointCatalog.Load(json);
            string tmp = path + ".tmp", bak = path + ".bak";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Flush(true) asks the OS to write the data to disk before the temp file replaces
                // the target.
                byte[] bytes = Encoding.UTF8.GetBytes(json); stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
            }
            // An existing file is swapped in one step and kept as .bak; the first write just
            // renames the temp file.
            if (File.Exists(path)) File.Replace(tmp, path, bak);
            else File.Move(tmp, path);
        }
    }
}
