/*
 * Builds the exit props shown inside a dream, and defines the JSON catalog for them and the rules
 * a saved layout's props must meet. Prop returns the wake totem, the descent candle, or a catalog
 * prefab wrapped in a non-solid root with a collider. Rune uses FitScale and Offset to shrink a
 * model into a 0.5 by 0.5 footprint, 1.35 high, standing on its base. The catalog is read once
 * from an embedded resource, checked and sorted by id. Plan stamps the current presentation
 * version and props onto a layout, and ValidateSaved checks that a stored layout's props agree
 * with its version.
 */
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using UnityEngine;

namespace ElbeTec.Dreams
{
    /// <summary>
    /// Members marked EmitDefaultValue false are left out of the JSON when they hold their default
    /// (0, false or null) and read back as that default.
    /// </summary>
    [DataContract] internal sealed class DreamFind
    {
        [DataMember] public string id;
        [DataMember] public string prefab;
        [DataMember] public DreamLootCategory category;
        [DataMember] public int room;
        [DataMember] public int amount;
        [DataMember] public int tier;
        [DataMember(EmitDefaultValue = false)] public int sellPrice;
        [DataMember] public bool taken;
        [DataMember] public bool guaranteed;
        [DataMember(EmitDefaultValue = false)] public bool nextTier;
        [DataMember] public DreamPoint position;
        [DataMember(EmitDefaultValue = false)] public string marker;
        [DataMember(EmitDefaultValue = false)] public float yaw;
    }

    internal static class DreamExitPresentation
    {
        /// <summary>
        /// Footprint and Height are the limits in FitScale; WakeSide is the fit size given to
        /// catalog prefabs in Prop.
        /// </summary>
        internal const float Footprint = 0.5f, Height = 1.35f, RuneSide = 0.65f, WakeSide = 0.85f;

        internal static GameObject Prop(DreamExitProp prop, Transform parent,
            DreamPoint position, float yaw, bool next)
        {
            // With next false the wake totem is always returned, whatever prop says. With next
            // true a candle prop gives the candle, and any other prop must exist in PrefabManager
            // or this throws.
            if (!next)
            {
                return DreamWakeTotem.Create(parent, position, yaw);
            }
            if (DreamExitPropCatalog.IsCandle(prop))
            {
                return DreamCandle.Create(parent, position, yaw);
            }
            var model = PrefabManager.Instance.GetPrefab(prop.prefab);
            if (!model)
            {
                throw new InvalidOperationException(
                    "Dream exit prefab unavailable: " + prop.prefab);
            }
            var root = new GameObject("Dream next floor");
            root.layer = LayerMask.NameToLayer("piece_nonsolid");
            root.transform.SetParent(parent, false);
            root.transform.localPosition = position;
            root.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // The visual child carries the prop's offset and rotation, so the root keeps the
            // planned position and yaw that the collider uses.
            var visual = new GameObject("Visual offset");
            visual.transform.SetParent(root.transform, false);
            visual.transform.localPosition = prop.offset;
            visual.transform.localRotation = Quaternion.Euler(prop.rotation);
            // A child named "attach" is used as the source when present; otherwise the whole
            // prefab is used.
            var attach = model.transform.Find("attach");
            var body = DreamContentVisual.Project(
                attach ? attach : model.transform, visual.transform, true);
            // The projected body's rotation is reset so only the visual child's rotation applies;
            // prop.scale is then applied before fitting to WakeSide.
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale *= prop.scale;
            DreamContentVisual.Fit(body, WakeSide);
            // Height 1.1 with center 0.55 puts the capsule's bottom at the root's origin and its
            // top at 1.1.
            var collider = root.AddComponent<CapsuleCollider>();
            collider.radius = 0.4f;
            collider.height = 1.1f;
            collider.center = Vector3.up * 0.55f;
            root.AddComponent<DreamNextFloor>();
            return root;
        }

        internal static float FitScale(DreamPoint size)
        {
            // The scale never exceeds 1, so small models are not enlarged. A zero width or depth
            // leaves that axis unconstrained. A zero or negative height, a negative side, or both
            // horizontal sides zero throw. Example: size (2, 1, 0.25) gives min(1, 1.35, 0.25, 2)
            // = 0.25.
            if (!size.Finite || size.x < 0f || size.y <= 0f ||
                size.z < 0f || Math.Max(size.x, size.z) <= 0f)
            {
                throw new ArgumentOutOfRangeException("size");
            }
            return Math.Min(1f, Math.Min(Height / size.y, Math.Min(
                size.x > 0f ? Footprint / size.x : 1f,
                size.z > 0f ? Footprint / size.z : 1f)));
        }

        internal static DreamPoint Offset(DreamPoint min, DreamPoint max, float scale)
        {
            // Moves the scaled model so its x/z center sits at the origin and its lowest point at
            // y 0. Example: min (-1, 0.2, 0), max (1, 2, 2) and scale 0.5 give (0, -0.1, -0.5).
            return DreamFloorPlanner.P(
                -(min.x + max.x) * .5f * scale,
                -min.y * scale,
                -(min.z + max.z) * .5f * scale);
        }

        internal static GameObject Rune(GameObject model, Transform parent)
        {
            // The eight corners of every mesh's bounds, from MeshFilter and MeshCollider parts
            // including inactive ones, are converted into the model's own local space. The result
            // is therefore in the units that localScale multiplies. A model with no mesh throws.
            // The model is then placed under a new root, scaled uniformly and offset.
            Bounds bounds = default;
            var found = false;
            Action<Transform, Bounds> include = (node, local) =>
            {
                for (var i = -1; i <= 1; i += 2)
                for (var j = -1; j <= 1; j += 2)
                for (var k = -1; k <= 1; k += 2)
                {
                    var corner = local.center + Vector3.Scale(local.extents,
                        new Vector3(i, j, k));
                    var p = model.transform.InverseTransformPoint(node.TransformPoint(corner));
                    if (found) bounds.Encapsulate(p);
                    else { bounds = new Bounds(p, Vector3.zero); found = true; }
                }
            };
            foreach (var mesh in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mesh.sharedMesh) include(mesh.transform, mesh.sharedMesh.bounds);
            }
            foreach (var mesh in model.GetComponentsInChildren<MeshCollider>(true))
            {
                if (mesh.sharedMesh) include(mesh.transform, mesh.sharedMesh.bounds);
            }
            if (!found) throw new InvalidOperationException(
                "Dream vegvisir has no measurable geometry.");
            var scale = FitScale(bounds.size);
            var root = new GameObject("Dream rune presentation");
            root.transform.SetParent(parent, false);
            model.transform.SetParent(root.transform, false);
            model.transform.localScale = Vector3.one * scale;
            model.transform.localPosition = Offset(bounds.min, bounds.max, scale);
            return root;
        }
    }

    [DataContract] internal sealed class DreamExitProp
    {
        [DataMember(IsRequired = true)] public string id;
        [DataMember(IsRequired = true)] public string prefab;
        [DataMember(IsRequired = true)] public int weight;
        [DataMember(IsRequired = true)] public float scale;
        [DataMember(IsRequired = true)] public DreamPoint offset;
        [DataMember(IsRequired = true)] public DreamPoint rotation;

        internal void Validate()
        {
            // Rules: id and prefab pass the identifier check, weight is 1 to 10000, scale is
            // finite and in (0, 5], each offset component is within ±2, and each rotation
            // component is within ±360.
            if (!DreamSpawnPointCatalog.Identifier(id) ||
                !DreamSpawnPointCatalog.Identifier(prefab) ||
                weight < 1 || weight > 10000 || !DreamPoint.FiniteValue(scale) ||
                scale <= 0f || scale > 5f || !offset.Finite || !rotation.Finite ||
                Math.Abs(offset.x) > 2f || Math.Abs(offset.y) > 2f ||
                Math.Abs(offset.z) > 2f || Math.Abs(rotation.x) > 360f ||
                Math.Abs(rotation.y) > 360f || Math.Abs(rotation.z) > 360f)
            {
                throw new InvalidDataException("Invalid dream exit prop.");
            }
        }
    }

    [DataContract] internal sealed class DreamExitPropCatalog
    {
        /// <summary>
        /// ValidateSaved requires the wake totem at this version and at the candle version; the
        /// candle version also requires the descent candle.
        /// </summary>
        internal const int TotemPresentationVersion = 2;

        internal const int CandlePresentationVersion = 3;

        internal const string TotemId = "inception_totem";
        internal static DreamExitPropCatalog Current
        {
            get { return current.Value; }
        }

        [DataMember(IsRequired = true)] public int version;
        [DataMember(IsRequired = true)] public List<DreamExitProp> entries;
        internal static DreamExitPropCatalog Load(string json)
        {
            // Throws when the version is outside 1 to 1000000, when there are no entries or more
            // than 128, on a null entry, on duplicate ids, or on any invalid entry. Entries are
            // then sorted by ordinal id, so their order does not depend on the order in the file.
            using (var source = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var result = (DreamExitPropCatalog)new DataContractJsonSerializer(
                    typeof(DreamExitPropCatalog)).ReadObject(source);
                if (result.version < 1 || result.version > 1000000 ||
                    result.entries == null || result.entries.Count < 1 ||
                    result.entries.Count > 128 ||
                    result.entries.Any(e => e == null) ||
                    result.entries.Select(e => e.id).Distinct().Count() != result.entries.Count)
                {
                    throw new InvalidDataException("Invalid dream exit prop catalog.");
                }
                foreach (var entry in result.entries) entry.Validate();
                result.entries = result.entries.OrderBy(
                    e => e.id, StringComparer.Ordinal).ToList();
                return result;
            }
        }

        internal void Plan(DreamFloorLayout layout, DreamSpawnPointCatalog markers)
        {
            // A plan advertises the wake totem and the descent candle.
            layout.exitPropVersion = CandlePresentationVersion;
            layout.nextProp = Candle();
            layout.wakeProp = Totem();
        }

        // Dedicated v3 candle descent prop; distinct from the candidate
        // catalog and from the wake totem.
        internal static DreamExitProp Candle()
        {
            return new DreamExitProp
            {
                id = "candle", prefab = "Candle_resin", weight = 1, scale = 1f,
                offset = default(DreamPoint), rotation = default(DreamPoint)
            };
        }

        internal static bool IsCandle(DreamExitProp prop)
        {
            // Both id and prefab must match; a null prop yields false.
            return prop?.id == "candle" && prop.prefab == "Candle_resin";
        }

        // Dedicated v2 wake totem; distinct from the candidate catalog.
        internal static DreamExitProp Totem()
        {
            return new DreamExitProp
            {
                id = TotemId, prefab = "DreamWakeTotem", weight = 1, scale = 1f,
                offset = default(DreamPoint), rotation = default(DreamPoint)
            };
        }

        internal static bool IsTotem(DreamExitProp prop)
        {
            return prop?.id == TotemId && prop.prefab == "DreamWakeTotem";
        }

        internal static void ValidateSaved(DreamFloorLayout layout)
        {
            // Historical layouts, meaning arena layouts at version 0 or non-arena layouts with
            // generator below 10, must carry no props at all. Other layouts need a version from 1
            // to 1000000 and two valid props. Versions 2 and 3 also need the totem as wake prop,
            // and version 3 the candle as next prop. Example: a non-arena layout with generator 12
            // at version 1 passes with any two valid props, while version 3 with a catalog prefab
            // as next prop throws.
            if (layout.kind == DreamFloorKind.Arena
                ? layout.exitPropVersion == 0
                : layout.generator < 10)
            {
                if (layout.exitPropVersion != 0 || layout.nextProp != null ||
                    layout.wakeProp != null) throw new InvalidDataException(
                    "Exit props in a historical dream layout.");
                return;
            }
            if (layout.exitPropVersion < 1 || layout.exitPropVersion > 1000000 ||
                layout.nextProp == null || layout.wakeProp == null)
            {
                throw new InvalidDataException("Dream exit props missing.");
            }
            layout.nextProp.Validate();
            layout.wakeProp.Validate();
            if (layout.exitPropVersion == TotemPresentationVersion ||
                layout.exitPropVersion == CandlePresentationVersion)
            {
                if (!IsTotem(layout.wakeProp))
                {
                    throw new InvalidDataException("Dream wake totem missing.");
                }
            }
            if (layout.exitPropVersion == CandlePresentationVersion &&
                !IsCandle(layout.nextProp))
            {
                throw new InvalidDataException("Dream descent candle missing.");
            }
        }

        /// <summary>
        /// The resource is read on the first access to Current. A missing resource or invalid JSON
        /// throws from that access, and since Lazy caches the exception, later accesses throw
        /// again.
        /// </summary>
        private static readonly Lazy<DreamExitPropCatalog> current =
            new Lazy<DreamExitPropCatalog>(() =>
        {
            using (var source = typeof(DreamExitPropCatalog).Assembly
                .GetManifestResourceStream("UtilitySorcery.Dreams.ExitProps"))
            using (var reader = new StreamReader(source ??
                throw new InvalidDataException("Dream exit prop catalog missing.")))
            {
                return Load(reader.ReadToEnd());
            }
        });
    }
}
