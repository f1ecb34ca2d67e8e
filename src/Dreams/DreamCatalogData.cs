/*
 * Loads dream room catalogs from JSON resources embedded in the assembly and validates them. It
 * exposes one current catalog and two historical ones, each built lazily and chosen by version
 * number through ForVersion. Load turns the JSON into private DTOs with
 * DataContractJsonSerializer, rejects any entry or whole catalog that breaks the size, port,
 * endcap or start-room rules, and builds the definition arrays plus an ordinal id index. Building
 * the current catalog forces both historical catalogs to load, and every historical room or endcap
 * must reappear in it with unchanged geometry. Id lookups throw InvalidDataException instead of
 * returning null.
 */
using System;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ElbeTec.Dreams {
    internal sealed class DreamCatalogData {
        /// <summary>
        /// Lazy caches the loaded catalog, and also caches an exception thrown by its factory, so a
        /// bad resource fails the same way on every access.
        /// </summary>
        private static readonly Lazy<DreamCatalogData> current =
            new Lazy<DreamCatalogData>(() => ReadEmbedded("UtilitySorcery.Dreams.Rooms"));
        private static readonly Lazy<DreamCatalogData> legacy =
            new Lazy<DreamCatalogData>(() => ReadEmbedded("UtilitySorcery.Dreams.RoomsV1"));
        private static readonly Lazy<DreamCatalogData> previous =
            new Lazy<DreamCatalogData>(() => ReadEmbedded("UtilitySorcery.Dreams.RoomsV2"));
        internal static DreamCatalogData Current => current.Value;
        internal static DreamCatalogData Legacy => legacy.Value;
        internal static DreamCatalogData Previous => previous.Value;
        /// <summary>
        /// Rooms keeps the non-endcap entries in file order, EndCaps the entries of the endcaps
        /// list, and GenerationRooms the rooms whose generationAllowed ended up true.
        /// </summary>
        internal readonly DreamRoomDefinition[] Rooms;
        internal readonly DreamRoomDefinition[] EndCaps;
        internal readonly DreamRoomDefinition[] GenerationRooms;
        private readonly Dictionary<string, DreamRoomDefinition> byId;

        /// <summary>
        /// Any version other than the current one, 2 or 1 throws. Duplicate case labels do not
        /// compile, so the current version can be neither 1 nor 2.
        /// </summary>
        internal static DreamCatalogData ForVersion(int version) {
            switch (version) {
            case DreamFloorPlanner.CatalogVersion: return Current;
            case 2: return Previous;
            case 1: return Legacy;
            default: throw new InvalidDataException("Unavailable dream catalog: " + version);
            }
        }

        /// <summary>
        /// Rooms come before endcaps because false sorts before true, and ties break by ordinal id,
        /// so the order never depends on culture.
        /// </summary>
        internal DreamRoomDefinition[] ShowroomRooms(Room.Theme theme) {
            return Rooms.Concat(EndCaps).Where(r => r.theme == theme)
                .OrderBy(r => r.kind == DreamRoomKind.EndCap)
                .ThenBy(r => r.id, StringComparer.Ordinal).ToArray();
        }

        private DreamCatalogData(DreamRoomDefinition[] rooms, DreamRoomDefinition[] caps) {
            Rooms = rooms;
            EndCaps = caps;
            // Endcaps never enter GenerationRooms, whatever their own generationAllowed flag says.
            GenerationRooms = rooms.Where(d => d.generationAllowed).ToArray();
            // Load already rejects repeated ids across both lists, so ToDictionary does not meet a
            // duplicate key here.
            byId = rooms.Concat(caps)
                .ToDictionary(d => d.id, StringComparer.Ordinal);
        }

        /// <summary>
        /// Finds rooms and endcaps alike. A null or unknown id throws rather than returning null.
        /// </summary>
        internal DreamRoomDefinition Definition(string id) {
            DreamRoomDefinition def;
            if (id == null || !byId.TryGetValue(id, out def)) {
                throw new InvalidDataException("Unavailable dream room: " + id);
            }
            return def;
        }

        /// <summary>
        /// Uses the same lookup as Definition but refuses endcaps, so callers only get placeable
        /// rooms.
        /// </summary>
        internal DreamRoomDefinition Room(string id) {
            DreamRoomDefinition def = Definition(id);
            if (def.kind == DreamRoomKind.EndCap) {
                throw new InvalidDataException("Endcap used as a room: " + id);
            }
            return def;
        }

        private static DreamCatalogData ReadEmbedded(string resource) {
            using (Stream stream = typeof(DreamCatalogData).Assembly
                       .GetManifestResourceStream(resource)) {
                if (stream == null) {
                    throw new InvalidDataException("Embedded dream room catalog unavailable.");
                }
                DreamCatalogData result;
                using (StreamReader reader = new StreamReader(stream)) {
                    result = Load(reader.ReadToEnd());
                }
                // Only the current catalog is checked against history. Touching Legacy and
                // Previous here means both historical resources must load and validate before
                // Current can.
                if (resource == "UtilitySorcery.Dreams.Rooms") {
                    foreach (DreamRoomDefinition old in Legacy.Rooms.Concat(Legacy.EndCaps)
                                 .Concat(Previous.Rooms).Concat(Previous.EndCaps)) {
                        DreamRoomDefinition current = result.Rooms.Concat(result.EndCaps)
                            .SingleOrDefault(d => d.id == old.id);
                        // A null match means the historical id was removed. Either removal or
                        // changed geometry aborts loading the current catalog.
                        if (current == null || !SameGeometry(old, current)) {
                            throw new InvalidDataException("Changed historical dream room: " + old.id);
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Weight, depth, start, branch and generation flags, exit offset and port connectability
        /// may change freely. A historical room with exactly one port may become an endcap. Ports
        /// and rotations compare by index, so reordering either counts as a change, and floats must
        /// match exactly.
        /// </summary>
        private static bool SameGeometry(DreamRoomDefinition a, DreamRoomDefinition b) {
            return a.prefab == b.prefab && a.theme == b.theme && (a.kind == b.kind ||
                (a.ports.Length == 1 && b.kind == DreamRoomKind.EndCap)) &&
                SamePoint(a.size, b.size) &&
                a.exitAllowed == b.exitAllowed && a.rotations.SequenceEqual(b.rotations) &&
                a.ports.Length == b.ports.Length && a.ports.Select((p, i) => new {p, i})
                    .All(v => SamePoint(v.p.point, b.ports[v.i].point) && v.p.outward == b.ports[v.i].outward &&
                        v.p.type == b.ports[v.i].type && v.p.width == b.ports[v.i].width &&
                        v.p.height == b.ports[v.i].height);
        }
        /// <summary>
        /// Throws InvalidDataException when a rule is broken, while the serializer throws for
        /// malformed JSON or a missing required member. The optional prefabExists check lets a
        /// caller also reject unknown prefabs; ReadEmbedded passes none.
        /// </summary>
        internal static DreamCatalogData Load(string json,
            Func<string, bool> prefabExists = null) {
            Catalog dto;
            // One set serves rooms and endcaps, so an id may appear only once across both lists.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            // NewDef reads dto.version, so it must run only after dto is assigned below.
            DreamRoomDefinition NewDef(Entry e, bool endcap) {
                // Endcaps in versions 1 and 2 need exactly one of x and z to be zero: size (0, 3,
                // 2) passes, while (0, 3, 0) and (2, 3, 2) fail. Version 3 only rejects both being
                // zero. A start room needs two or more ports and cannot be an endcap or
                // branch-only. From version 2 on, a one-port room must be branch-only.
                if (e == null || !IsIdentifier(e.id) || !ids.Add(e.id) || !IsIdentifier(e.prefab) ||
                    (prefabExists != null && !prefabExists(e.prefab)) ||
                    !Enum.TryParse(e.theme, out Room.Theme theme) ||
                    (theme != global::Room.Theme.ForestCrypt && theme != global::Room.Theme.SunkenCrypt) ||
                    !Enum.TryParse(e.kind, out DreamRoomKind kind) ||
                    !Enum.IsDefined(typeof(DreamRoomKind), kind) ||
                    (kind == DreamRoomKind.EndCap) != endcap || !e.size.Finite ||
                    e.size.x < 0f || e.size.y <= 0f || e.size.z < 0f ||
                    (!endcap && (e.size.x <= 0f || e.size.z <= 0f)) ||
                    (endcap && (dto.version < 3 ? (e.size.x == 0f) == (e.size.z == 0f) :
                        e.size.x == 0f && e.size.z == 0f)) ||
                    !DreamPoint.FiniteValue(e.weight) || e.weight <= 0f || e.weight > 10000f ||
                    e.rotations == null || e.rotations.Length == 0 ||
                    e.rotations.Any(t => t < 0 || t > 3) ||
                    e.rotations.Distinct().Count() != e.rotations.Length || e.ports == null ||
                    e.ports.Length == 0 ||
                    (endcap && e.ports.Length != 1) || e.minimumDepth < 0 ||
                    e.minimumDepth > 6 ||
                    (e.exitOffset.HasValue && (!DreamPoint.FiniteValue(e.exitOffset.Value) ||
                        e.exitOffset.Value < 1.2f || e.exitOffset.Value > 8f)) ||
                    (e.startAllowed && (endcap || e.branchOnly || e.ports.Length < 2)) ||
                    (!endcap && e.ports.Length == 1 && dto.version >= 2 && !e.branchOnly)) {
                    throw new InvalidDataException("Invalid/duplicate dream room metadata: " + e?.id);
                }
                List<DreamPort> ports = new List<DreamPort>();
                foreach (Port p in e.ports) {
                    // Each port must lie within half the room size plus 0.02 on every axis. With
                    // size.x 4, x may range from -2.02 to 2.02, and a thin endcap with x 0 allows
                    // only ±0.02.
                    if (p == null || !p.point.Finite || p.outward < 0 || p.outward > 3 ||
                        p.type == null || !DreamPoint.FiniteValue(p.width) || p.width <= 0f ||
                        !DreamPoint.FiniteValue(p.height) || p.height <= 0f || Math.Abs(p.point.x) >
                        e.size.x / 2f + 0.02f || Math.Abs(p.point.y) > e.size.y / 2f + 0.02f ||
                        Math.Abs(p.point.z) > e.size.z / 2f + 0.02f) {
                        throw new InvalidDataException("Invalid dream connection: " + e.id);
                    }
                    // A port without a connectable value counts as connectable.
                    ports.Add(new DreamPort(p.point.x, p.point.y, p.point.z, p.outward, p.type,
                        p.width, p.height) {connectable = p.connectable ?? true});
                }
                // A generationAllowed left null counts as allowed, so only an explicit false
                // fails. Non-connectable ports do not count toward the two required.
                if (e.startAllowed && (e.generationAllowed == false ||
                    ports.Count(p => p.connectable) < 2)) {
                    throw new InvalidDataException("Start room needs continuing ports: " + e.id);
                }
                return new DreamRoomDefinition(e.id, e.prefab, theme, e.size, e.weight,
                    ports.ToArray(), kind, e.exitAllowed, e.rotations) {
                    generationAllowed = e.generationAllowed ?? true,
                    startAllowed = e.startAllowed, branchOnly = e.branchOnly,
                    minimumDepth = e.minimumDepth, exitOffset = e.exitOffset ?? 1.2f
                };
            }
            using (MemoryStream input = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
                dto = (Catalog)new DataContractJsonSerializer(typeof(Catalog))
                    .ReadObject(input);
            }
            // Only versions 1 to 3 are accepted, and both lists must be non-empty.
            if (dto == null || dto.version < 1 || dto.version > 3 ||
                dto.rooms == null || dto.rooms.Length == 0 ||
                dto.endcaps == null || dto.endcaps.Length == 0) {
                throw new InvalidDataException("Unsupported dream catalog.");
            }
            DreamRoomDefinition[] rooms = dto.rooms.Select(e => NewDef(e, false)).ToArray();
            DreamRoomDefinition[] caps = dto.endcaps.Select(e => NewDef(e, true)).ToArray();
            // For each theme and port type there must be exactly one thin endcap, with x or z
            // zero; before version 3 it must be the only endcap for that pair. Every port of every
            // room, connectable or not, needs a thin endcap with the same theme, type, width and
            // height. A room port of width 2 therefore fails if the matching thin cap has width
            // 1.8.
            if (caps.GroupBy(c => new { c.theme, type = c.ports[0].type })
                        .Any(g => g.Count(c => c.size.x == 0f || c.size.z == 0f) != 1 ||
                        (dto.version < 3 && g.Count() != 1)) || rooms.Any(r => r.ports.Any(p => !caps.Any(c =>
                c.theme == r.theme && c.ports[0].type == p.type && c.ports[0].width == p.width &&
                c.ports[0].height == p.height && (c.size.x == 0f || c.size.z == 0f))))) {
                throw new InvalidDataException("Each portal profile needs a thin native fallback endcap.");
            }
            // From version 2 on, every theme used by a room needs a start room that generation may
            // use.
            if (dto.version >= 2 && rooms.Select(r => r.theme).Distinct()
                        .Any(t => !rooms.Any(r => r.theme == t && r.startAllowed &&
                            r.generationAllowed))) {
                throw new InvalidDataException(
                    "Each room theme needs an explicit start room.");
            }
            return new DreamCatalogData(rooms, caps);
        }

        /// <summary>
        /// A member marked IsRequired makes the serializer throw when it is absent. Optional
        /// members fall back to their type defaults.
        /// </summary>
        [DataContract]
        private sealed class Catalog {
            [DataMember(IsRequired = true)]
            public int version { get; set; }
            [DataMember(IsRequired = true)]
            public Entry[] rooms { get; set; }
            [DataMember(IsRequired = true)]
            public Entry[] endcaps { get; set; }
        }

        [DataContract]
        private sealed class Entry {
            [DataMember(IsRequired = true)]
            public string id { get; set; }
            [DataMember(IsRequired = true)]
            public string prefab { get; set; }
            [DataMember(IsRequired = true)]
            public string theme { get; set; }
            [DataMember(IsRequired = true)]
            public string kind { get; set; }
            [DataMember(IsRequired = true)]
            public DreamPoint size { get; set; }
            [DataMember(IsRequired = true)]
            public float weight { get; set; }
            [DataMember(IsRequired = true)]
            public bool exitAllowed { get; set; }
            [DataMember(IsRequired = true)]
            public int[] rotations { get; set; }
            [DataMember(IsRequired = true)]
            public Port[] ports { get; set; }
            /// <summary>
            /// Nullable so that an absent value can default to true while an explicit false is
            /// still kept.
            /// </summary>
            [DataMember]
            public bool? generationAllowed { get; set; }
            [DataMember]
            public bool startAllowed { get; set; }
            [DataMember]
            public bool branchOnly { get; set; }
            [DataMember]
            public int minimumDepth { get; set; }
            [DataMember]
            public float? exitOffset { get; set; }
        }

        [DataContract]
        private sealed class Port {
            [DataMember(IsRequired = true)]
            public DreamPoint point { get; set; }
            [DataMember(IsRequired = true)]
            public int outward { get; set; }
            [DataMember(IsRequired = true)]
            public string type { get; set; }
            [DataMember(IsRequired = true)]
            public float width { get; set; }
            [DataMember(IsRequired = true)]
            public float height { get; set; }
            /// <summary>
            /// Nullable so that an absent value means connectable.
            /// </summary>
            [DataMember]
            public bool? connectable { get; set; }
        }

        /// <summary>
        /// Exact float equality with no tolerance, so any change in a historical coordinate is
        /// caught.
        /// </summary>
        internal static bool SamePoint(DreamPoint p, DreamPoint q) {
            return p.x == q.x && p.y == q.y && p.z == q.z;
        }


        /// <summary>
        /// Accepts only non-empty runs of ASCII letters, digits and underscores. Null is rejected.
        /// </summary>
        internal static bool IsIdentifier(string value) {
            return value != null && Regex.IsMatch(value, "^[A-Za-z0-9_]+$");
        }
    }
}
