/*
 * Supports per-player dream regions. DreamRegionAllocator gives each player a slot in a spiral
 * grid of positions at a fixed height, and DreamRegionOccupancy checks a placed room's box against
 * physics and sorts out prefabs that only render or play sound. DreamGeometry copies a source
 * hierarchy into bare visual and collision objects for such rooms, then verifies their colliders.
 * DreamRenderScope tracks nested camera renders to report when the main camera stops or resumes
 * being on top, and DreamWeatherStamp caches a weather reference set for one unit of time.
 * DreamRepairRules prices and performs repairs, and DreamRewardService applies boss rewards,
 * fragment payouts and death penalties at most once per id through receipt lists kept in player
 * data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElbeTec.Dreams
{
    internal static class DreamRegionAllocator
    {
        /// <summary>
        /// Spacing is both the grid step and the minimum horizontal distance Find keeps from
        /// existing assignments; WorldRadius sets the ring count and the inclusion circle.
        /// </summary>
        internal const float Spacing = 1024, WorldRadius = 9500, Height = 5000;
        /// <summary>
        /// Slot numbers are indexes into this array, so changing the constants or the walk order
        /// moves the position behind every stored slot.
        /// </summary>
        private static readonly DreamPoint[] positions = BuildGrid();
        internal static int Capacity => positions.Length;
        /// <summary>
        /// No range check: slot must lie in [0, Capacity).
        /// </summary>
        internal static DreamPoint Position(int slot) => positions[slot];

        private static DreamPoint[] BuildGrid()
        {
            // Inclusion radius is 9500 − 128·√2 − 40 ≈ 9278.98.
            var radius = WorldRadius - 128 * Math.Sqrt(2) - 40;
            var result = new List<DreamPoint>();
            void Add(int x, int z)
            {
                // Cell (x, z) sits at 32 + index·Spacing on each axis, e.g. cell (1, −2) gives x
                // 1056 and z −2016. The resulting point is kept only if its squared x–z distance,
                // taken in double, is within the radius.
                var p = DreamFloorPlanner.P(32 + x * Spacing, Height, 32 + z * Spacing);
                if (p.x * (double)p.x + p.z * (double)p.z <= radius * radius) result.Add(p);
            }
            Add(0, 0);
            // Each ring walks every cell at Chebyshev distance ring exactly once, from (ring,0)
            // through (ring,ring), (−ring,ring), (−ring,−ring) and (ring,−ring), ending at
            // (ring,−1). Ring 1 yields 8 cells and ring r yields 8r. Rings run to ceil(9500/1024)
            // = 10, and cells past the radius are dropped, so slots are dense and grow with
            // distance from the centre.
            for (var ring = 1; ring <= Math.Ceiling(WorldRadius / Spacing); ring++) { Add(ring, 0); for (var z = 1; z <= ring; z++) Add(ring, z); for (var x = ring - 1; x >= -ring; x--) Add(x, ring); for (var z = ring - 1; z >= -ring; z--) Add(-ring, z); for (var x = -ring + 1; x <= ring; x++) Add(x, -ring); for (var z = -ring + 1; z < 0; z++) Add(ring, z); }
            return result.ToArray();
        }

        /// <summary>
        /// Returns the player's existing assignment unchanged. Otherwise it returns the first slot
        /// in grid order that is unused, not within Spacing of any assignment, and accepted by
        /// vacant. If none qualifies it throws DreamRegionUnavailableException. The result is not
        /// added to assignments, so the caller must record it.
        /// </summary>
        internal static DreamAssignment Find(long player, IReadOnlyList<DreamAssignment> assignments, Func<DreamAssignment, bool> vacant)
        {
            if (player == 0) throw new ArgumentOutOfRangeException(nameof(player));
            // If a player appears more than once, the first entry wins.
            var existing = assignments.FirstOrDefault(a => a.player == player);
            if (existing != null) return existing;
            var used = new HashSet<int>(assignments.Select(a => a.slot));
            for (var slot = 0; slot < Capacity; slot++)
            {
                if (used.Contains(slot)) continue;
                var candidate = new DreamAssignment { player = player, slot = slot, position = positions[slot] };
                // Distinct grid points are at least Spacing apart. This skip therefore fires only
                // when an assignment's stored position lies within Spacing of the candidate, for
                // example a position that differs from its slot's grid point. The test is strict
                // and horizontal only.
                if (assignments.Any(a => DistanceSquared(a.position, candidate.position) < (double)Spacing * Spacing)) continue;
                // vacant runs only for slots that pass both earlier checks, and the first slot it
                // accepts ends the search.
                if (vacant(candidate)) return candidate;
            }
            throw new DreamRegionUnavailableException();
        }
        /// <summary>
        /// Ignores y and works in double.
        /// </summary>
        internal static double DistanceSquared(DreamPoint a, DreamPoint b) { var dx = a.x - (double)b.x; var dz = a.z - (double)b.z; return dx * dx + dz * dz; }
    }

    internal static class DreamRegionOccupancy
    {
        /// <summary>
        /// Only these MonoBehaviour types may appear on a prefab that counts as presentation-only.
        /// ZNetView must be listed because IsTransientEffect demands one on every prefab it
        /// accepts.
        /// </summary>
        private static readonly HashSet<Type> PresentationScripts = new HashSet<Type> { typeof(ZNetView), typeof(ZSyncTransform), typeof(TimedDestruction), typeof(EffectFade), typeof(LightFlicker), typeof(Billboard), typeof(ZSFX), typeof(CamShaker) };

        /// <summary>
        /// True unless a non-trigger collider on the listed layers inside the room's layout box
        /// belongs to something other than this room. Characters do not count, and neither do
        /// networked objects tagged with the room's own non-empty run value. The box is
        /// axis-aligned and ignores room rotation. It is centred at the room position plus the
        /// midpoint of the layout bounds, so those bounds act as offsets from the room.
        /// </summary>
        internal static bool LocalGeometryClear(DreamRoom room)
        {
            var min = (UnityEngine.Vector3)room.Layout.bounds.min; var max = (UnityEngine.Vector3)room.Layout.bounds.max;
            foreach (var other in UnityEngine.Physics.OverlapBox(room.transform.position + (min + max) * .5f, (max - min) * .5f, UnityEngine.Quaternion.identity, UnityEngine.LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"), UnityEngine.QueryTriggerInteraction.Ignore))
                if (other.GetComponentInParent<DreamRoom>() != room)
                {
                    if (other.GetComponentInParent<Character>()) continue;
                    var view = other.GetComponentInParent<ZNetView>();
                    // The same-run exemption applies only when the room's run value is non-empty.
                    // A room without one treats every other networked object as blocking.
                    if (view && view.IsValid() && !string.IsNullOrEmpty(room.Data.GetString("torrorex.utilitysorcery.zdo.dream.run", "")) && view.GetZDO().GetString("torrorex.utilitysorcery.zdo.dream.run", "") == room.Data.GetString("torrorex.utilitysorcery.zdo.dream.run", "")) continue;
                    return false;
                }
            return true;
        }
        /// <summary>
        /// True only for a non-persistent ZDO whose prefab has a non-persistent ZNetView. The
        /// prefab must also have no collider or rigidbody, have at least one renderer, audio source
        /// or light, and carry only whitelisted scripts. Inactive children are counted.
        /// </summary>
        internal static bool IsTransientEffect(ZDO data, UnityEngine.GameObject prefab)
        { if (data.Persistent || !prefab) return false; var view = prefab.GetComponent<ZNetView>(); return view && !view.m_persistent && PresentationOnly(false, prefab.GetComponentsInChildren<UnityEngine.Collider>(true).Length > 0 || prefab.GetComponentsInChildren<UnityEngine.Rigidbody>(true).Length > 0, prefab.GetComponentsInChildren<UnityEngine.Renderer>(true).Length > 0 || prefab.GetComponentsInChildren<UnityEngine.AudioSource>(true).Length > 0 || prefab.GetComponentsInChildren<UnityEngine.Light>(true).Length > 0, prefab.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true).Select(script => script ? script.GetType() : null)); }
        /// <summary>
        /// A missing script maps to a null type and fails the test; an empty script list passes
        /// All.
        /// </summary>
        internal static bool PresentationOnly(bool persistent, bool physics, bool presentation, IEnumerable<Type> scripts) => !persistent && !physics && presentation && scripts.All(type => type != null && PresentationScripts.Contains(type));
    }

    /// <summary>
    /// A stack of cameras being rendered, where the camera given to Begin is main and is visible
    /// only while on top. Trace: Begin(A) gives [A]; Enter(B) returns Suspend; Exit(B) returns
    /// Resume; Exit(A) returns End.
    /// </summary>
    internal sealed class DreamRenderScope<T> where T : class
    {
        private readonly List<T> stack = new List<T>();
        private T main;
        internal int Frame { get; private set; }
        internal int Depth => stack.Count;
        private bool Visible => stack.Count > 0 && ReferenceEquals(stack[stack.Count - 1], main);

        /// <summary>
        /// Drops any earlier stack and main before starting the frame.
        /// </summary>
        internal void Begin(T camera, int frame) { Clear(); main = camera; Frame = frame; stack.Add(camera); }
        /// <summary>
        /// Entering main again while it is on top, or another camera while it is hidden, returns
        /// None.
        /// </summary>
        internal DreamRenderChange Enter(T camera) { var before = Visible; stack.Add(camera); return before == Visible ? DreamRenderChange.None : Visible ? DreamRenderChange.Resume : DreamRenderChange.Suspend; }
        internal DreamRenderChange Exit(T camera)
        {
            // Removes the last occurrence of camera and every camera entered after it, so an outer
            // Exit also closes inner scopes that were never exited. An unknown camera changes
            // nothing and returns None. An emptied stack returns End whatever the visibility was
            // before.
            var index = stack.FindLastIndex(c => ReferenceEquals(c, camera)); if (index < 0) return DreamRenderChange.None;
            var before = Visible; stack.RemoveRange(index, stack.Count - index); if (stack.Count == 0) return DreamRenderChange.End;
            return before == Visible ? DreamRenderChange.None : Visible ? DreamRenderChange.Resume : DreamRenderChange.Suspend;
        }
        /// <summary>
        /// Frame is left as it was.
        /// </summary>
        internal void Clear() { stack.Clear(); main = null; }
    }

    internal sealed class DreamWeatherStamp<T> where T : class
    {
        private object owner; private T environment; private T[] array, elements; private T cloud, rain, underside; private double expires;
        internal bool Matches(object currentOwner, T currentEnvironment, T[] particles, T clouds, T rainClouds, T rainUnderside, double now)
        {
            // Before the first Capture, expires is 0, so any non-negative now misses.
            if (now >= expires || !ReferenceEquals(owner, currentOwner) || !ReferenceEquals(environment, currentEnvironment) || !ReferenceEquals(array, particles) || !ReferenceEquals(cloud, clouds) || !ReferenceEquals(rain, rainClouds) || !ReferenceEquals(underside, rainUnderside)) return false;
            if (particles == null) return elements == null;
            if (elements == null || particles.Length != elements.Length) return false;
            // Comparing against the clone taken at Capture catches an entry replaced in place in
            // the same array, which the reference check above cannot see.
            for (var i = 0; i < elements.Length; i++) if (!ReferenceEquals(elements[i], particles[i])) return false;
            return true;
        }
        internal void Capture(object currentOwner, T currentEnvironment, T[] particles, T clouds, T rainClouds, T rainUnderside, double now)
        { owner = currentOwner; environment = currentEnvironment; array = particles; elements = particles == null ? null : (T[])particles.Clone(); cloud = clouds; rain = rainClouds; underside = rainUnderside; expires = now + 1; }
    }

    internal static class DreamRepairRules
    {
        /// <summary>
        /// Clamps durability into [0, maximum] before subtracting. With maximum 200: durability 50
        /// gives 150, 250 gives 0, and −10 gives 200.
        /// </summary>
        private static double MissingDurability(float durability, float maximum)
        {
            if (!DreamPoint.FiniteValue(durability) || !DreamPoint.FiniteValue(maximum) || maximum <= 0) throw new FormatException("Invalid dream repair durability.");
            return maximum - Math.Max(0d, Math.Min((double)maximum, durability));
        }
        /// <summary>
        /// The first Price call has its result discarded, so any exception it raises for these
        /// arguments surfaces before summing. Value is 18·technology plus Price for every quality
        /// below the given one, e.g. technology 2, quality 3 gives 36 + Price(2,1) + Price(2,2).
        /// Overflow throws.
        /// </summary>
        internal static int Value(int technology, int quality, int upgradeBaseCost) { DreamUpgradeRules.Price(technology, quality, upgradeBaseCost); var value = checked(18 * technology); for (var q = 1; q < quality; q++) value = checked(value + DreamUpgradeRules.Price(technology, q, upgradeBaseCost)); return value; }
        /// <summary>
        /// Rounds up the missing share of value. With value 100 and maximum 200: durability 50
        /// gives 75, 199 gives ceil(0.5) = 1, and 200 gives 0.
        /// </summary>
        internal static int Price(int value, float durability, float maximum) => value < 1 ? throw new ArgumentOutOfRangeException(nameof(value)) : checked((int)Math.Ceiling(value * MissingDurability(durability, maximum) / maximum));
        /// <summary>
        /// A null item or null shared data gives false.
        /// </summary>
        internal static bool NeedsRepair(ItemDrop.ItemData item) => item?.m_shared?.m_useDurability == true && DreamPoint.FiniteValue(item.m_durability) && DreamPoint.FiniteValue(item.GetMaxDurability()) && item.GetMaxDurability() > 0 && item.m_durability < item.GetMaxDurability();
        internal static bool RepairItem(ItemDrop.ItemData item) { if (!NeedsRepair(item)) return false; item.m_durability = item.GetMaxDurability(); return true; }
        /// <summary>
        /// technology is looked up only after Maintainable passes and stays 0 otherwise. The item
        /// is eligible only if the catalog value is above 0.
        /// </summary>
        internal static bool Eligible(ItemDrop.ItemData item, string run, out int technology) { technology = 0; return DreamUpgradeRules.Maintainable(item, run) && (technology = DreamLootCatalog.Current.Technology(item.m_dropPrefab.name)) > 0; }
    }

    internal static class DreamRewardService
    {
        /// <summary>
        /// Accessor for Player's private m_timeSinceDeath, which Settle reads and resets.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<global::Player, float> SinceDeath = HarmonyLib.AccessTools.FieldRefAccess<global::Player, float>("m_timeSinceDeath");

        /// <summary>
        /// Returns false when the reward is not selected or its id already has a receipt. Otherwise
        /// it applies the unlock and the Eikthyr flag and records a receipt, so each reward id is
        /// applied once. Validate may throw before anything changes.
        /// </summary>
        internal static bool PrepareBoss(ElbeTec.Progression.PlayerSorceryData data, DreamBossReward reward)
        {
            DreamBossRewards.Validate(reward);
            if (!reward.selected || (data.dreamBossReceipts?.Exists(r => r.id == reward.id) ?? false)) return false;
            if (data.dreamBossReceipts == null) data.dreamBossReceipts = new List<ElbeTec.Progression.DreamBossReceipt>();
            if (reward.unlock)
            {
                // Awakening comes first when the player is not yet initiated, then telekinesis is
                // learned.
                if (!data.initiated) ElbeTec.Progression.SorceryProgression.AwakenInDream(data);
                ElbeTec.Progression.SorceryProgression.Learn(data, "telekinesis");
            }
            if (DreamBossRewards.Eikthyr(reward)) data.DreamEikthyrDefeated = true;
            data.dreamBossReceipts.Add(new ElbeTec.Progression.DreamBossReceipt { id = reward.id, skill = reward.skill, from = reward.from, target = reward.target, unlock = reward.unlock });
            return true;
        }
        internal static bool Credit(ElbeTec.Progression.PlayerSorceryData data, string runId, long fragments)
        {
            // The "N" format accepts only 32 hexadecimal digits with no hyphens.
            if (!Guid.TryParseExact(runId, "N", out _) || fragments < 0) throw new ArgumentException("Invalid dream payout.");
            if (data.dreamRewardReceipts == null) data.dreamRewardReceipts = new List<string>();
            // A repeated run id counts as success without paying again.
            if (data.dreamRewardReceipts.Contains(runId)) return true;
            // An overflow throws before the receipt is added, leaving data unchanged.
            data.fragments = checked(data.fragments + fragments);
            data.dreamRewardReceipts.Add(runId);
            return true;
        }

        /// <summary>
        /// A reward-pending run is credited through persistence. A death-pending run gets the death
        /// penalty once per run id, tracked in a list kept in the player's custom data. Any other
        /// state returns false.
        /// </summary>
        internal static bool Settle(Player player, DreamRun run, ElbeTec.Progression.SorceryPersistence persistence)
        {
            if (run.state == DreamRunState.RewardPending) return persistence.Update(player, data => Credit(data, run.id, run.rewardFragments));
            if (run.state != DreamRunState.DeathPending) return false;
            List<string> deaths; string raw;
            // A missing key means no dream deaths have been recorded yet.
            deaths = player.m_customData.TryGetValue("torrorex.utilitysorcery.save.dream_deaths", out raw) ? DreamCodec.Decode<List<string>>(raw) : new List<string>();
            // A stored value that decodes to null throws here, before anything is written, so the
            // stored string stays as it was.
            if (deaths == null) throw new InvalidOperationException("Damaged death receipts preserved.");
            if (deaths.Contains(run.id)) return true;
            // With the skills-reset global key, all skills are cleared. Otherwise skills lose
            // levels only when more time than m_hardDeathCooldown has passed since the last death.
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathSkillsReset)) player.GetSkills().Clear();
            else if (SinceDeath(player) > player.m_hardDeathCooldown) player.GetSkills().OnDeath();
            // The timer resets even when no penalty applied, so the cooldown restarts from this
            // death.
            SinceDeath(player) = 0; deaths.Add(run.id);
            player.m_customData["torrorex.utilitysorcery.save.dream_deaths"] = DreamCodec.Encode(deaths);
            return true;
        }
    }

    internal static class DreamGeometry
    {
        /// <summary>
        /// Matched against GetType().Name, so only these exact class names count.
        /// </summary>
        private static readonly HashSet<string> Content = new HashSet<string> { "Character", "Humanoid", "MonsterAI", "AnimalAI", "CreatureSpawner", "SpawnArea", "SpawnSystem", "Container", "Pickable", "PickableItem", "ItemDrop", "Vegvisir", "Destructible", "MineRock", "MineRock5", "DropOnDestroyed", "TreeBase", "TreeLog", "Door", "Trap", "RandomSpawn", "RandomObject", "DungeonGenerator" };
        internal static bool IsContent(string type) => Content.Contains(type);
        /// <summary>
        /// Copies source and its children into new objects under parent. Only meshes, renderers,
        /// particles, solid colliders and lights are copied, and nodes carrying gameplay components
        /// are left out. Returns the copied root, or throws if the root itself is rejected.
        /// </summary>
        internal static UnityEngine.GameObject Project(UnityEngine.Transform source, UnityEngine.Transform parent, bool allowVegvisir = false, bool decoration = false, bool solid = true, bool restored = false)
        {
            var renderers = new Dictionary<UnityEngine.Renderer, UnityEngine.Renderer>(); var transforms = new Dictionary<UnityEngine.Transform, UnityEngine.Transform>();
            var particles = new Dictionary<UnityEngine.ParticleSystem, UnityEngine.ParticleSystem>();
            UnityEngine.GameObject Copy(UnityEngine.Transform original, UnityEngine.Transform into, bool root)
            {
                // A skipped node drops its whole subtree. Inactive non-root nodes are skipped, and
                // so are nodes named viewblock in decoration mode.
                if (!root && !original.gameObject.activeSelf) return null; if (decoration && original.name.Equals("viewblock", StringComparison.OrdinalIgnoreCase)) return null;
                // In restored mode DreamRoomProjection.Include decides. Otherwise any Content
                // script rejects the node, except Vegvisir when allowVegvisir is set, and
                // TreeBase, Destructible or DropOnDestroyed when decoration is set.
                if (restored ? !DreamRoomProjection.Include(original, root) : original.GetComponents<UnityEngine.MonoBehaviour>().Any(c => c && Content.Contains(c.GetType().Name) && (!allowVegvisir || !(c is Vegvisir)) && (!decoration || !(c is TreeBase) && !(c is Destructible) && !(c is DropOnDestroyed)))) return null;
                // The copy stays inactive until its components and children are added, and is
                // activated only at the end. The root sits at zero offset and identity rotation
                // under parent, while children keep their local pose.
                var copy = new UnityEngine.GameObject(original.name); copy.SetActive(false); copy.layer = UnityEngine.LayerMask.NameToLayer("piece"); copy.transform.SetParent(into, false); copy.transform.localPosition = root ? UnityEngine.Vector3.zero : original.localPosition;
                // transforms maps originals to copies for the later LOD and particle remapping.
                copy.transform.localRotation = root ? UnityEngine.Quaternion.identity : original.localRotation; copy.transform.localScale = original.localScale; transforms[original] = copy.transform;
                var mesh = original.GetComponent<UnityEngine.MeshFilter>();
                if (mesh && mesh.sharedMesh) copy.AddComponent<UnityEngine.MeshFilter>().sharedMesh = mesh.sharedMesh;
                var render = original.GetComponent<UnityEngine.MeshRenderer>();
                // A renderer is copied only when the node has a MeshFilter. Its pairing is kept so
                // LOD groups can point at the copies.
                if (render && mesh) { var target = copy.AddComponent<UnityEngine.MeshRenderer>(); target.sharedMaterials = render.sharedMaterials; target.shadowCastingMode = render.shadowCastingMode; target.receiveShadows = render.receiveShadows; if (restored) target.enabled = render.enabled; renderers[render] = target; }
                var particle = original.GetComponent<UnityEngine.ParticleSystem>();
                if (particle) { var target = DreamParticleProjection.Copy(particle, copy); particles.Add(particle, target); renderers[particle.GetComponent<UnityEngine.ParticleSystemRenderer>()] = target.GetComponent<UnityEngine.ParticleSystemRenderer>(); }
                // A collider is copied only when solid is set and the collider is enabled and not
                // a trigger. In restored mode, colliders attached to a rigidbody are also skipped.
                foreach (var collider in original.GetComponents<UnityEngine.Collider>()) if (solid && collider.enabled && !collider.isTrigger && (!restored || !collider.attachedRigidbody))
                {
                    UnityEngine.Collider target = null;
                    if (collider is UnityEngine.BoxCollider box) { var copiedBox = copy.AddComponent<UnityEngine.BoxCollider>(); copiedBox.center = box.center; copiedBox.size = box.size; target = copiedBox; }
                    else if (collider is UnityEngine.MeshCollider meshCollider)
                    {
                        // A mesh collider without a mesh or vertices throws instead of yielding a
                        // copy without collision.
                        if (!meshCollider.sharedMesh || meshCollider.sharedMesh.vertexCount == 0) throw new InvalidOperationException("Missing structural collision mesh: " + source.name + "/" + original.name);
                        var copiedMesh = copy.AddComponent<UnityEngine.MeshCollider>(); copiedMesh.convex = meshCollider.convex; copiedMesh.sharedMesh = meshCollider.sharedMesh; target = copiedMesh;
                    }
                    else if (collider is UnityEngine.SphereCollider sphere) { var copiedSphere = copy.AddComponent<UnityEngine.SphereCollider>(); copiedSphere.center = sphere.center; copiedSphere.radius = sphere.radius; target = copiedSphere; }
                    else if (collider is UnityEngine.CapsuleCollider capsule) { var copiedCapsule = copy.AddComponent<UnityEngine.CapsuleCollider>(); copiedCapsule.center = capsule.center; copiedCapsule.radius = capsule.radius; copiedCapsule.height = capsule.height; copiedCapsule.direction = capsule.direction; target = copiedCapsule; }
                    else throw new InvalidOperationException("Unsupported structural collider: " + collider.GetType().Name);
                    target.sharedMaterial = collider.sharedMaterial;
                }
                var light = original.GetComponent<UnityEngine.Light>();
                // Restored mode also copies enabled state, spot angles, render mode, culling mask,
                // bounce and shadow settings.
                if (light) { var copiedLight = copy.AddComponent<UnityEngine.Light>(); copiedLight.type = light.type; copiedLight.color = light.color; copiedLight.intensity = light.intensity; copiedLight.range = light.range; copiedLight.shadows = light.shadows; if (restored) { copiedLight.enabled = light.enabled; copiedLight.spotAngle = light.spotAngle; copiedLight.innerSpotAngle = light.innerSpotAngle; copiedLight.renderMode = light.renderMode; copiedLight.cullingMask = light.cullingMask; copiedLight.bounceIntensity = light.bounceIntensity; copiedLight.shadowStrength = light.shadowStrength; copiedLight.shadowBias = light.shadowBias; copiedLight.shadowNormalBias = light.shadowNormalBias; } }
                foreach (UnityEngine.Transform child in original) Copy(child, copy.transform, false);
                copy.SetActive(true); return copy;
            }
            var result = Copy(source, parent, true) ?? throw new InvalidOperationException("Unsafe geometry root: " + source.name);
            // Keeps only LOD renderers that were copied, mapped to their copies. Fade width is 0
            // unless restored.
            UnityEngine.LOD Remap(UnityEngine.LOD l) => new UnityEngine.LOD(l.screenRelativeTransitionHeight, l.renderers.Where(r => r && renderers.ContainsKey(r)).Select(r => renderers[r]).ToArray()) { fadeTransitionWidth = restored ? l.fadeTransitionWidth : 0f };
            // LOD groups on nodes that were not copied have no entry in transforms and are
            // skipped.
            foreach (var group in source.GetComponentsInChildren<UnityEngine.LODGroup>(true))
                if (transforms.TryGetValue(group.transform, out var mapped))
                {
                    var lods = group.GetLODs().Select(Remap).ToArray(); var copy = mapped.gameObject.AddComponent<UnityEngine.LODGroup>(); copy.SetLODs(lods); copy.RecalculateBounds(); if (restored) { copy.fadeMode = group.fadeMode; copy.animateCrossFading = group.animateCrossFading; copy.localReferencePoint = group.localReferencePoint; copy.size = group.size; copy.enabled = group.enabled; }
                }
            DreamParticleProjection.Remap(particles, transforms);
            return result;
        }
        /// <summary>
        /// Throws unless root has at least one collider and every collider is present, enabled, not
        /// a trigger, and (for mesh colliders) has a mesh with vertices. With active set, it also
        /// requires each collider to be active in the hierarchy with finite, non-degenerate bounds.
        /// Returns the collider count.
        /// </summary>
        internal static int RequireColliders(UnityEngine.GameObject root, bool active = false)
        {
            var colliders = root.GetComponentsInChildren<UnityEngine.Collider>(true);
            if (colliders.Length == 0) throw new InvalidOperationException("No structural colliders: " + root.name);
            foreach (var collider in colliders)
            {
                if (!collider || !collider.enabled || collider.isTrigger || collider is UnityEngine.MeshCollider meshCollider && (!meshCollider.sharedMesh || meshCollider.sharedMesh.vertexCount == 0))
                    throw new InvalidOperationException("Invalid structural collider: " + root.name + "/" + (collider ? collider.name : "missing"));
                if (active)
                {
                    DreamPoint size = (DreamPoint)collider.bounds.size, center = (DreamPoint)collider.bounds.center;
                    // Bounds that are non-finite or whose squared size is below 1e-6 are treated
                    // as a collider physics has not built.
                    if (!collider.gameObject.activeInHierarchy || !size.Finite || !center.Finite || size.x * size.x + size.y * size.y + size.z * size.z < 1e-6f)
                        throw new InvalidOperationException("Structural collider was not created in physics: " + root.name + "/" + collider.name);
                }
            }
            return colliders.Length;
        }
    }
}
