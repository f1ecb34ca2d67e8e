/*
 * Loads the dream loot catalog from loot.json through DreamConfiguration.Read, validates it, then
 * merges any JSON patches from a loot-patches folder and caches the result lazily in Current. Each
 * tier covers a contiguous floor range and holds item entries; Tier finds the tier for a floor,
 * and Category and GearCategory draw weighted categories from the items a tier has enabled. Apply
 * and FilterResources both work on a copy and write tiers back only after the copy passes checks.
 * PrepareResources checks items against game prefabs and loaded plugins once, until Apply clears
 * that flag. DreamMarkerEffects adds small tinted particle and light effects to marker anchors
 * inside a DreamRoom.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ElbeTec.Dreams
{
    [DataContract]
    internal sealed class DreamLootCatalog
    {
        /// <summary>
        /// Read runs on the first access to Current; with Lazy's default thread-safe mode, an
        /// exception from Read is cached and rethrown on every later access.
        /// </summary>
        private static readonly Lazy<DreamLootCatalog> current = new(Read);
        [DataMember] public int version;
        [DataMember] public int maximumFinds;
        [DataMember] public double markerFillChance;
        [DataMember] public double sellValueRatio;
        [DataMember] public int minimumSellCoins;
        /// <summary>
        /// Indexed by the integer value of DreamLootCategory; Validate requires exactly six
        /// entries, each 0..1000, with a nonzero sum.
        /// </summary>
        [DataMember] public int[] weights;
        /// <summary>
        /// Each must lie in [0, 1]; merchant, craftsman and campfire chances together may not
        /// exceed 1.
        /// </summary>
        [DataMember] public double additionalChance, merchantChance, craftsmanChance, campfireChance, nextTierBaseChance,
            nextTierStepChance;
        /// <summary>
        /// Validate sorts these by level and requires levels 1..n with floor ranges that start at
        /// floor 1 and follow on without gaps.
        /// </summary>
        [DataMember] public DreamLootTier[] tiers;
        [DataMember] public int upgradeBaseCost;
        /// <summary>
        /// Validate requires exactly eight entries with distinct technology values 1..8, and no
        /// prefab listed twice across them.
        /// </summary>
        [DataMember] public DreamUpgradeTier[] upgrades;
        /// <summary>
        /// Not serialized; set by PrepareResources and cleared by Apply so that patched items are
        /// checked against the game again.
        /// </summary>
        private bool resourcesValidated;
        /// <summary>
        /// Picks Weapon or Equipment, using only those with an enabled item in the tier. Example:
        /// weights 30 and 10 give a total of 40, so draws 0..29 return Weapon and 30..39 return
        /// Equipment. When both weights are 0, the pick is uniform among the available ones.
        /// </summary>
        internal DreamLootCategory GearCategory(DreamLootTier tier, DreamRandom rng)
        {
            DreamLootCategory[] gear = new[] { DreamLootCategory.Weapon, DreamLootCategory.Equipment }
                .Where(category => tier.Enabled(category).Any()).ToArray();
            int total = gear.Sum(category => weights[(int)category]);
            if (total == 0) return gear[rng.Next(gear.Length)];
            int draw = rng.Next(total);
            foreach (DreamLootCategory category in gear)
            {
                draw -= weights[(int)category];
                if (draw < 0) return category;
            }

            // Not reached once total > 0, since draw is below total and the subtractions pass it.
            throw new InvalidOperationException("Empty dream equipment pool.");
        }

        /// <summary>
        /// Coins and the fragment prefab sell for 0. A configured sellPrice above 0 wins, and the
        /// lookup does not skip disabled items. Otherwise price is floor(tier × 6 for weapons or 18
        /// otherwise × sellValueRatio), raised to minimumSellCoins. Example: tier 3 equipment with
        /// ratio 0.5 gives floor(27) = 27, and a tier 3 weapon gives 9.
        /// </summary>
        internal int SellPrice(string prefab, DreamLootCategory category, int tier)
        {
            if (category == DreamLootCategory.Coins || prefab == "TorrorexUS_DreamFragment") return 0;
            DreamLootItem item = this.tiers.FirstOrDefault(t => t.level == tier)
                ?.items.FirstOrDefault(i => i.prefab == prefab && i.Category == category);
            return item is { sellPrice: > 0 }
                ? item.sellPrice
                : Math.Max(minimumSellCoins,
                    (int)Math.Floor(tier * (category == DreamLootCategory.Weapon ? 6 : 18) * sellValueRatio));
        }

        internal static DreamLootCatalog Current => current.Value;

        /// <summary>
        /// The data contract serializer does not run constructors or field initializers, so these
        /// assignments supply the values used when the JSON omits the keys.
        /// </summary>
        [OnDeserializing]
        private void Defaults(StreamingContext context)
        {
            markerFillChance = .2;
            sellValueRatio = .5;
            minimumSellCoins = 1;
        }

        /// <summary>
        /// The base file is validated by the callback, and ApplyDirectory validates again after
        /// patching; patches are skipped when no configuration directory is set.
        /// </summary>
        private static DreamLootCatalog Read()
        {
            DreamLootCatalog value = DreamConfiguration.Read<DreamLootCatalog>("loot.json",
                "UtilitySorcery.Dreams.Loot", c => c.Validate());
            if (DreamConfiguration.DirectoryPath != null)
                value.ApplyDirectory(Path.Combine(DreamConfiguration.DirectoryPath, "loot-patches"));
            return value;
        }

        /// <summary>
        /// Accepts the closed range [0, 1].
        /// </summary>
        private static bool Probability(double p)
        {
            return !double.IsNaN(p) && p >= 0.0 && p <= 1.0;
        }

        /// <summary>
        /// Validation keeps floor ranges disjoint, so at most one tier matches; a floor outside
        /// every range throws.
        /// </summary>
        internal DreamLootTier Tier(int floor)
        {
            return this.tiers.LastOrDefault(t => t.firstFloor <= floor && floor <= t.lastFloor) ??
                   throw new InvalidDataException($"No dream loot tier configured for floor {floor}.");
        }

        /// <summary>
        /// Returns null for the highest tier.
        /// </summary>
        internal DreamLootTier Next(DreamLootTier tier)
        {
            return this.tiers.FirstOrDefault(t => t.level == tier.level + 1);
        }

        internal double NextChance(int floor)
        {
            // The step count restarts every ten floors. Example: base 0.1 and step 0.05 give 0.1
            // on floor 11, 0.2 on floor 13 and 0.55 on floor 10, capped at 1.
            return Math.Min(1, nextTierBaseChance + nextTierStepChance * ((floor - 1) % 10));
        }

        /// <summary>
        /// Returns the level of the lowest tier holding the prefab as an enabled item, else the
        /// technology of the upgrade entry listing it, else 0.
        /// </summary>
        internal int Technology(string prefab)
        {
            return this.tiers.FirstOrDefault(t => t.items.Any(i => !i.disabled && i.prefab == prefab))?.level
                   ?? this.upgrades
                       .FirstOrDefault(t => t.items.Contains(prefab))
                       ?.technology ?? 0;
        }

        internal static T Json<T>(string json)
        {
            // The 1 MiB limit counts UTF-8 bytes, not characters; null input is rejected with the
            // same message.
            if (json == null || Encoding.UTF8.GetByteCount(json) > 1024 * 1024)
                throw new InvalidDataException("Dream JSON exceeds 1 MiB.");
            using MemoryStream stream = new(Encoding.UTF8.GetBytes(json));
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        /// <summary>
        /// Files apply in ordinal name order, so a later file overrides fields set by an earlier
        /// one. Each file's size is checked before it is read, and parse or validation failures are
        /// rethrown naming the file. A missing folder leaves the catalog unchanged.
        /// </summary>
        internal void ApplyDirectory(string directory)
        {
            if (!Directory.Exists(directory)) return;
            string[] files = Directory.GetFiles(directory, "*.json").OrderBy(Path.GetFileName, StringComparer.Ordinal)
                .ToArray();
            if (files.Length > 256) throw new InvalidDataException("Too many dream loot patches.");
            foreach (string path in files)
            {
                if (new FileInfo(path).Length > 1024 * 1024)
                    throw new InvalidDataException("Dream patch too large: " + path);
                try
                {
                    this.Apply(Json<DreamLootPatch>(File.ReadAllText(path)));
                }
                catch (Exception ex) when (ex is InvalidDataException or SerializationException)
                {
                    throw new InvalidDataException("Dream loot patch rejected: " + Path.GetFileName(path), ex);
                }
            }

            // Apply validates each copy, but this final pass also re-sorts the committed tiers.
            this.Validate();
        }

        /// <summary>
        /// Tiers are matched by id and items by prefab plus category string; unmatched ones are
        /// appended. Null or absent fields keep existing values. The whole patch is applied to a
        /// copy and validated before only the tiers are copied back, so a rejected patch leaves
        /// this catalog untouched.
        /// </summary>
        internal void Apply(DreamLootPatch? patch)
        {
            if (patch == null || patch.version != 1 || patch.tiers == null ||
                patch.tiers.Count > 128)
                throw new InvalidDataException("Invalid dream loot patch schema.");
            DreamLootCatalog copy = DreamCodec.Copy(this);
            foreach (DreamLootTierPatch change in patch.tiers)
            {
                if (change == null || !DreamSpawnPointCatalog.Identifier(change.id) || change.items == null ||
                    change.items.Count > 512)
                    throw new InvalidDataException("Invalid dream loot tier patch.");
                DreamLootTier tier = copy.tiers.SingleOrDefault(t => t.id == change.id);
                if (tier == null)
                {
                    tier = new DreamLootTier { id = change.id, items = new List<DreamLootItem>() };
                    copy.tiers = copy.tiers.Append(tier).ToArray();
                }

                if (change.biome != null) tier.biome = change.biome;
                if (change.level.HasValue) tier.level = change.level.Value;
                if (change.firstFloor.HasValue) tier.firstFloor = change.firstFloor.Value;
                if (change.lastFloor.HasValue) tier.lastFloor = change.lastFloor.Value;
                foreach (DreamLootItemPatch value in change.items)
                {
                    if (value == null) throw new InvalidDataException("Null dream item patch.");
                    // Validate requires prefabs to be unique within a tier, so adding a known
                    // prefab under another category fails when the copy is checked.
                    DreamLootItem item = tier.items.SingleOrDefault(i =>
                        i.prefab == value.prefab && i.category == value.category);
                    if (item == null)
                    {
                        item = new DreamLootItem { prefab = value.prefab, category = value.category };
                        tier.items.Add(item);
                    }

                    if (value.weight.HasValue) item.weight = value.weight.Value;
                    if (value.minimum.HasValue) item.minimum = value.minimum.Value;
                    if (value.maximum.HasValue) item.maximum = value.maximum.Value;
                    if (value.disabled.HasValue) item.disabled = value.disabled.Value;
                    if (value.optional.HasValue) item.optional = value.optional.Value;
                    if (value.requiredMod != null) item.requiredMod = value.requiredMod;
                    if (value.requiredPrefabs != null) item.requiredPrefabs = value.requiredPrefabs;
                    if (value.sellPrice.HasValue) item.sellPrice = value.sellPrice.Value;
                }
            }

            copy.Validate();
            this.tiers = copy.tiers;
            // Forces the next PrepareResources to check the patched items against the game.
            this.resourcesValidated = false;
        }

        /// <summary>
        /// Besides checking ranges, this sorts tiers by level in place, so any caller relying on
        /// tier order must run it first.
        /// </summary>
        internal void Validate()
        {
            if (this.version < 1 ||
                this.version > 1000000 ||
                this.maximumFinds < 2 ||
                this.maximumFinds > 8 || this.weights is not { Length: 6 } ||
                this.weights.Any(w => w < 0 || w > 1000) ||
                this.weights.Sum() == 0 || this.tiers == null ||
                this.tiers.Length < 1 ||
                this.tiers.Length > 128 ||
                !Probability(this.markerFillChance) || !Probability(this.sellValueRatio) || this.minimumSellCoins < 0 ||
                this.minimumSellCoins > 10000 ||
                !Probability(this.additionalChance) || !Probability(this.merchantChance) ||
                !Probability(this.craftsmanChance) || !Probability(this.campfireChance) ||
                this.merchantChance + this.craftsmanChance + this.campfireChance > 1 ||
                !Probability(this.nextTierBaseChance) || !Probability(this.nextTierStepChance))
                throw new InvalidDataException("Invalid dream loot catalog.");
            // Null tiers sort as level 0 and are then rejected by the loop.
            this.tiers = this.tiers.OrderBy(t => t?.level ?? 0).ToArray();
            HashSet<string> ids = new(StringComparer.Ordinal);
            for (int i = 0; i < this.tiers.Length; i++)
            {
                DreamLootTier t = this.tiers[i];
                if (t == null || !DreamSpawnPointCatalog.Identifier(t.id) || !ids.Add(t.id) ||
                    string.IsNullOrWhiteSpace(t.biome) || t.biome.Length > 128 ||
                    t.level != i + 1 || t.firstFloor < 1 ||
                    t.lastFloor < t.firstFloor || i == 0 && t.firstFloor != 1 ||
                    i > 0 && t.firstFloor != this.tiers[i - 1].lastFloor + 1 ||
                    t.items == null || t.items.Count > 512)
                    throw new InvalidDataException("Invalid dream loot tier.");
                HashSet<string> prefabs = new(StringComparer.Ordinal);
                foreach (DreamLootItem item in t.items)
                {
                    // Enum.TryParse is case-sensitive here and also accepts numeric strings such
                    // as "7", which IsDefined then rejects. Coins may not appear as an item
                    // category. A sellPrice of 0 selects the computed price.
                    if (item == null || !DreamSpawnPointCatalog.Identifier(item.prefab) ||
                        !prefabs.Add(item.prefab) || !Enum.TryParse(item.category, out DreamLootCategory category) ||
                        !Enum.IsDefined(typeof(DreamLootCategory), category) ||
                        category == DreamLootCategory.Coins ||
                        item.weight < 1 ||
                        item.weight > 10000 ||
                        item.minimum < 1 ||
                        item.maximum < item.minimum ||
                        item.maximum > 100 ||
                        item.sellPrice is < 0 or > 10000 ||
                        item.requiredMod is { Length: > 128 } ||
                        item.requiredPrefabs is { Length: > 32 } ||
                        item.requiredPrefabs != null &&
                        item.requiredPrefabs.Any(p => !DreamSpawnPointCatalog.Identifier(p)))
                        throw new InvalidDataException("Invalid dream loot item in " + t.id + ".");
                }

                RequireGuarantees(t);
            }

            // Eight entries with distinct technology values in 1..8 means each value appears
            // exactly once; comparing the distinct prefab count with the total rejects duplicates
            // inside and across entries.
            if (this.upgradeBaseCost < 1 ||
                this.upgradeBaseCost > 100 ||
                this.upgrades == null || this.upgrades.Length != 8 ||
                this.upgrades.Any(t =>
                    t == null || t.technology < 1 ||
                    t.technology > 8 || t.items == null ||
                    t.items.Any(string.IsNullOrEmpty)) ||
                this.upgrades.Select(t => t.technology).Distinct().Count() != this.upgrades.Length ||
                this.upgrades.SelectMany(t => t.items).Distinct().Count() !=
                this.upgrades.Sum(t => t.items.Length))
                throw new InvalidDataException("Invalid dream upgrade catalog.");
        }

        /// <summary>
        /// Every category except Coins must keep at least one enabled item, so the weighted draws
        /// always have items to pick from.
        /// </summary>
        private static void RequireGuarantees(DreamLootTier tier)
        {
            if (new[]
                {
                    DreamLootCategory.Food, DreamLootCategory.Weapon, DreamLootCategory.Equipment,
                    DreamLootCategory.Ammunition, DreamLootCategory.Utility
                }.Any(category => !tier.Enabled(category).Any()))
                throw new InvalidDataException("Empty guaranteed dream loot category in " + tier.id + ".");
        }

        /// <summary>
        /// The predicates are supplied by the caller: prefab tests an item prefab, mod tests a
        /// required mod, and resource, when given, tests required prefabs instead of prefab.
        /// Unavailable optional items are disabled with a warning; a missing required item throws.
        /// The work is on a copy, so a throw leaves this catalog unchanged.
        /// </summary>
        internal void FilterResources(Func<string, bool> prefab, Func<string, bool> mod, Action<string> warning,
            Func<string, bool>? resource = null)
        {
            DreamLootCatalog copy = DreamCodec.Copy(this);
            foreach (DreamLootTier tier in copy.tiers)
            {
                foreach (DreamLootItem item in tier.items.Where(i => !i.disabled))
                {
                    bool available = (string.IsNullOrEmpty(item.requiredMod) || mod(item.requiredMod)) &&
                                     prefab(item.prefab) &&
                                     (item.requiredPrefabs == null || item.requiredPrefabs.All(resource ?? prefab));
                    if (available) continue;
                    if (!item.optional)
                        throw new InvalidDataException("Required dream loot resource missing: " + tier.id + "/" +
                                                       item.prefab);
                    item.disabled = true;
                    warning("Optional dream item skipped: " + tier.id + "/" + item.prefab);
                }

                // Rechecked because disabling optional items can empty a guaranteed category.
                RequireGuarantees(tier);
            }

            this.tiers = copy.tiers;
        }

        /// <summary>
        /// Needs ObjectDB.instance and ZNetScene.instance set. An item prefab must carry an
        /// ItemDrop, required prefabs need only exist in ZNetScene, and required mods are looked up
        /// among loaded BepInEx plugin GUIDs. The flag is set only after success, so a throw leaves
        /// it false and the next call retries.
        /// </summary>
        internal void PrepareResources()
        {
            if (this.resourcesValidated) return;
            this.FilterResources(name =>
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                    return prefab && prefab.GetComponent<ItemDrop>();
                }, id => Chainloader.PluginInfos.ContainsKey(id),
                message => UnityEngine.Debug.LogWarning("[DreamLoot] " + message),
                name => ZNetScene.instance.GetPrefab(name));
            this.resourcesValidated = true;
        }

        /// <summary>
        /// Candidates are categories with weight above 0; Coins counts only when coins is true,
        /// others only with an enabled item. Example: weights 40, 10, 10, 20, 10, 10 with coins
        /// false total 80; a draw of 45 passes Food (leaving 5) and stops at Weapon.
        /// </summary>
        internal DreamLootCategory Category(DreamLootTier tier, DreamRandom random, bool coins = true)
        {
            DreamLootCategory[] available = ((DreamLootCategory[])Enum.GetValues(typeof(DreamLootCategory))).Where(c =>
                this.weights[(int)c] > 0 &&
                (c == DreamLootCategory.Coins ? coins : tier.Enabled(c).Any())).ToArray();
            if (available.Length == 0) throw new InvalidDataException("Empty weighted dream category table.");
            int draw = random.Next(available.Sum(c => this.weights[(int)c]));
            foreach (DreamLootCategory category in available)
            {
                draw -= this.weights[(int)category];
                if (draw < 0) return category;
            }

            throw new InvalidOperationException("Dream category weight overflow.");
        }
    }

    [DataContract]
    internal sealed class DreamLootItem
    {
        /// <summary>
        /// Holds a DreamLootCategory name; Validate checks it before the Category property parses
        /// it.
        /// </summary>
        [DataMember(IsRequired = true)] public string category;
        [DataMember(IsRequired = true)] public int maximum;
        [DataMember(IsRequired = true)] public int minimum;
        [DataMember(IsRequired = true)] public string prefab;
        [DataMember(IsRequired = true)] public int weight;
        [DataMember] public bool disabled, optional;
        [DataMember] public string requiredMod;
        [DataMember] public string[] requiredPrefabs;
        /// <summary>
        /// A value of 0 is omitted on write and means the computed price.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public int sellPrice;

        /// <summary>
        /// Enum.Parse throws on names that fail validation, so this is only used on validated
        /// entries.
        /// </summary>
        internal DreamLootCategory Category => (DreamLootCategory)Enum.Parse(typeof(DreamLootCategory), this.category);
    }

    /// <summary>
    /// Apply accepts only version 1 and at most 128 tier patches.
    /// </summary>
    [DataContract]
    internal sealed class DreamLootPatch
    {
        [DataMember(IsRequired = true)] public int version;
        [DataMember(IsRequired = true)] public List<DreamLootTierPatch> tiers;
    }

    [DataContract]
    internal sealed class DreamLootTierPatch
    {
        [DataMember(IsRequired = true)] public string id;
        [DataMember] public string biome;
        /// <summary>
        /// A null value leaves the tier's current value in place.
        /// </summary>
        [DataMember] public int? level, firstFloor, lastFloor;
        [DataMember(IsRequired = true)] public List<DreamLootItemPatch> items;
    }

    [DataContract]
    internal sealed class DreamLootItemPatch
    {
        /// <summary>
        /// Together these identify which item in the tier is updated or created.
        /// </summary>
        [DataMember(IsRequired = true)] public string prefab, category;
        [DataMember] public int? weight, minimum, maximum;
        [DataMember] public bool? disabled, optional;
        [DataMember] public string requiredMod;
        [DataMember] public string[] requiredPrefabs;
        [DataMember] public int? sellPrice;
    }

    /// <summary>
    /// One instance lives on each DreamRoom and shares a single particle helper across all its
    /// markers. After the first failure, failed stops further attempts for that room.
    /// </summary>
    internal sealed class DreamMarkerEffects : MonoBehaviour
    {
        private ElbeTec.Effects.SorceryParticles particles;
        private bool failed;

        internal static Color Tint(bool exit)
        {
            return exit ? new Color(.3f, 1f, .45f) : Color.white;
        }

        internal static void Attach(Transform anchor, bool exit)
        {
            // Nothing is created on dedicated servers or without a graphics device.
            if (!ZNet.instance || ZNet.instance.IsDedicated() ||
                SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            DreamRoom room = anchor.GetComponentInParent<DreamRoom>();
            if (!room) return;
            DreamMarkerEffects effects = room.GetComponent<DreamMarkerEffects>() ??
                                         room.gameObject.AddComponent<DreamMarkerEffects>();
            effects.Add(anchor, exit);
        }

        private void Add(Transform anchor, bool exit)
        {
            if (this.failed) return;
            ParticleSystem system = null;
            try
            {
                this.particles ??= new ElbeTec.Effects.SorceryParticles(
                    ElbeTec.Effects.AbilityEffectEvents.Log);
                system = this.particles.Create(anchor, "Dream marker particles");
                if (!system)
                {
                    this.failed = true;
                    return;
                }
                // Cleared so configuration happens on an idle system that Play starts at the end.
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                Vector3 scale = anchor.lossyScale;
                // Inverts the anchor's world scale per axis; a scale of 2 gives 0.5, and a scale
                // of 0 is clamped to 0.001, giving 1000 instead of a division by zero.
                system.transform.localScale = new Vector3(
                    1 / Mathf.Max(.001f, Mathf.Abs(scale.x)),
                    1 / Mathf.Max(.001f, Mathf.Abs(scale.y)),
                    1 / Mathf.Max(.001f, Mathf.Abs(scale.z)));
                system.transform.position = anchor.position + Vector3.up * .3f;
                system.gameObject.layer = anchor.gameObject.layer;
                ParticleSystem.MainModule main = system.main;
                // Local simulation keeps emitted particles moving with the system's transform.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.maxParticles = 16;
                main.startColor = Tint(exit);
                main.startLifetime = new ParticleSystem.MinMaxCurve(.9f, 1.5f);
                main.startSize = new ParticleSystem.MinMaxCurve(.025f, .055f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(.08f, .18f);
                main.gravityModifier = 0;
                ParticleSystem.EmissionModule emission = system.emission;
                emission.enabled = true;
                emission.rateOverTime = 5f;
                ParticleSystem.ShapeModule shape = system.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 12f;
                shape.radius = .16f;
                shape.rotation = new Vector3(-90f, 0, 0);
                // The light uses the same tint as the particles, green for exits.
                Light light = system.gameObject.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = Tint(exit);
                light.range = 1.4f;
                light.intensity = .45f;
                light.shadows = LightShadows.None;
                system.Play();
            }
            catch (Exception exception)
            {
                // Stops further attempts for this room and removes the partly built system before
                // logging.
                this.failed = true;
                if (system)
                {
                    system.gameObject.SetActive(false);
                    Destroy(system.gameObject);
                }

                UnityEngine.Debug.LogWarning("[DreamMarkers] Local marker effects unavailable: " + exception);
            }
        }

        private void OnDestroy()
        {
            // Releases the shared helper when the room's component is destroyed.
            this.particles?.Dispose();
            this.particles = null;
        }
    }
}
