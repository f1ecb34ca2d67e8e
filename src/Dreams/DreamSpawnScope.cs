/*
 * Keeps a per-thread run stamp (run id, floor, revision, origin, bounds) and writes it onto
 * networked objects (ZDOs) created while that stamp is active. Harmony patches around game methods
 * that spawn things (projectiles, drops, ragdolls, placed pieces, attacks, summons, item use) open
 * a scope with Begin from the acting object's stamp. A finalizer restores the previous scope with
 * End, so nested scopes unwind even when the patched method throws. The CreateNewZDO postfix tags
 * each new ZDO with the current stamp through Tag. Item drops, saves, loads and Awake are checked
 * against the item's recorded ownership, and conflicts are reported rather than written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ElbeTec.Dreams;

internal static class DreamSpawnScope
{
    /// <summary>
    /// ThreadStatic gives each thread its own scope, so a stamp begun on one thread never tags ZDOs
    /// created on another. The default value has a null Id, so it is invalid.
    /// </summary>
    [ThreadStatic]
    private static Stamp current;

    internal static Stamp Current { get { return current; } }

    /// <summary>
    /// An invalid source replaces the scope with an empty stamp instead of inheriting the outer
    /// one. The returned previous stamp must be handed to End, and scopes must be closed in reverse
    /// order of opening.
    /// </summary>
    internal static Stamp Begin(Stamp source)
    {
        var previous = current;
        current = source.Valid ? source : new Stamp();
        return previous;
    }

    internal static void End(Stamp previous) { current = previous; }

    /// <summary>
    /// Resolves which run stamp an item should carry, or an empty stamp when none applies.
    /// </summary>
    internal static Stamp ItemSource(ItemDrop.ItemData item)
    {
        var owner = DreamItemProvenance.KnownRun(item);
        // A known run item is sourced from the current scope, the local
        // character's stamp, or its own recorded source, in that order.
        if (owner != null && DreamItemProvenance.CanEstablish(item, owner))
        {
            // The active scope wins only when it belongs to the owning run and the item's recorded
            // world matches that floor and revision.
            if (current.Valid && current.Id == owner && DreamItemProvenance.WorldMatches(item, current.Floor, current.Revision))
                return current;
            // The local player's character stamp is the fallback. Without a run manager this is an
            // empty, invalid stamp.
            var character = DreamRunManager.Current?.CharacterStamp(Player.m_localPlayer) ?? new Stamp();
            if (character.Valid && character.Id == owner && DreamItemProvenance.WorldMatches(item, character.Floor, character.Revision))
                return character;
            // The item's own recorded source stamp needs only the same run id; no world match is
            // checked for it.
            var manifest = DreamItemProvenance.SourceStamp(item);
            if (manifest.Valid && manifest.Id == owner)
                return manifest;
        }
        var source = item?.m_dropPrefab;
        // Otherwise the current scope applies only when the drop prefab's own
        // item is this item and the item may be established for that run.
        if (!current.Valid || !source ||
            source.GetComponent<ItemDrop>()?.m_itemData != item ||
            !DreamItemProvenance.CanEstablish(item, current.Id)) return new Stamp();
        return current;
    }

    /// <summary>
    /// A Player resolves through the run manager's character stamp. Any other component reads the
    /// stamp from the nearest ZNetView in its parents, and a missing or invalid view yields an
    /// empty stamp.
    /// </summary>
    internal static Stamp Source(Component source)
    {
        if (!source) return new Stamp();
        if (source is Player player)
            return DreamRunManager.Current?.CharacterStamp(player) ?? new Stamp();
        var view = source.GetComponentInParent<ZNetView>();
        return view && view.IsValid() ? FromData(view.GetZDO()) : new Stamp();
    }

    /// <summary>
    /// A ZDO whose run, floor and revision count as an ordinary world yields an empty stamp. Origin
    /// falls back to the ZDO position. Missing bounds default to zero on both corners, which fails
    /// Valid because min is not below max.
    /// </summary>
    internal static Stamp FromData(ZDO data)
    {
        if (data == null) return new Stamp();
        var id = data.GetString("torrorex.utilitysorcery.zdo.dream.run", "");
        var floor = data.GetInt("torrorex.utilitysorcery.zdo.dream.floor", 0);
        var revision = data.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0);
        if (DreamItemProvenance.OrdinaryWorld(id, floor, revision)) return new Stamp();
        return new Stamp
        {
            Id = id,
            Player = data.GetLong("torrorex.utilitysorcery.zdo.dream.enemy_player.v1", 0L),
            Arena = data.GetBool("torrorex.utilitysorcery.zdo.dream.arena.v1", false),
            Floor = floor,
            Revision = revision,
            Origin = data.GetVec3("torrorex.utilitysorcery.zdo.dream.origin", data.GetPosition()),
            Bounds = new DreamVolume
            {
                min = (DreamPoint)data.GetVec3("torrorex.utilitysorcery.zdo.dream.bounds_min", Vector3.zero),
                max = (DreamPoint)data.GetVec3("torrorex.utilitysorcery.zdo.dream.bounds_max", Vector3.zero)
            }
        };
    }

    /// <summary>
    /// Writes the stamp into a ZDO and registers the ZDO with the current run manager. A null ZDO,
    /// an invalid stamp or a missing scene leaves the ZDO untouched.
    /// </summary>
    internal static void Tag(ZDO data, Stamp stamp)
    {
        if (data == null || !stamp.Valid || !ZNetScene.instance) return;
        // Player ZDOs are never stamped.
        var prefab = ZNetScene.instance.GetPrefab(data.GetPrefab());
        if (prefab && prefab.GetComponent<Player>()) return;
        var existing = data.GetString("torrorex.utilitysorcery.zdo.dream.run", "");
        var existingFloor = data.GetInt("torrorex.utilitysorcery.zdo.dream.floor", 0);
        var existingRevision = data.GetInt("torrorex.utilitysorcery.zdo.dream.revision", 0);
        // Refuse a ZDO already tagged by another run.
        if (!DreamItemProvenance.CanStamp(existing, existingFloor, existingRevision, stamp.Id, stamp.Floor, stamp.Revision))
        {
            DreamItemBoundary.Report(null, stamp.Id, "create-zdo", "conflicting-world-stamp",
                stamp.Floor, prefab ? prefab.name : data.GetPrefab().ToString(), "verified-factory");
            return;
        }
        // Core fields are written only when the ZDO is untagged, so a tag that CanStamp accepted
        // keeps its original origin and bounds.
        if (string.IsNullOrEmpty(existing))
        {
            data.Set("torrorex.utilitysorcery.zdo.dream.run", stamp.Id);
            data.Set("torrorex.utilitysorcery.zdo.dream.floor", stamp.Floor);
            data.Set("torrorex.utilitysorcery.zdo.dream.revision", stamp.Revision);
            data.Set("torrorex.utilitysorcery.zdo.dream.origin", stamp.Origin);
            data.Set("torrorex.utilitysorcery.zdo.dream.bounds_min", (Vector3)stamp.Bounds.min);
            data.Set("torrorex.utilitysorcery.zdo.dream.bounds_max", (Vector3)stamp.Bounds.max);
        }
        // Player and arena values are rewritten whenever the stored run id matches, including on a
        // ZDO that was already tagged.
        if (data.GetString("torrorex.utilitysorcery.zdo.dream.run", "") == stamp.Id)
        {
            data.Set("torrorex.utilitysorcery.zdo.dream.enemy_player.v1", stamp.Player);
            data.Set("torrorex.utilitysorcery.zdo.dream.arena.v1", stamp.Arena);
            // Characters of a run drop nothing.
            if (prefab && prefab.GetComponent<Character>())
                data.Set("torrorex.utilitysorcery.zdo.dream.no_drops.v1", true);
        }
        // Track runs whenever CanStamp passed, whether or not fields were written above.
        DreamRunManager.Current?.Track(data);
    }

    /// <summary>
    /// Tags an existing object's root ZDO with the active scope. A DreamObjectGuard is added only
    /// once, and Player objects are skipped.
    /// </summary>
    internal static void TagRoot(Component source)
    {
        if (!source || !current.Valid) return;
        var view = source.GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return;
        if (source.GetComponent<Player>()) return;
        Tag(view.GetZDO(), current);
        if (!source.GetComponent<DreamObjectGuard>()) source.gameObject.AddComponent<DreamObjectGuard>();
    }

    // Minimal source of the exact confinement/ZDO fields.
    internal struct Stamp
    {
        internal string Id;
        internal long Player;
        internal bool Arena;
        internal int Floor;
        internal int Revision;
        internal Vector3 Origin;
        internal DreamVolume Bounds;
        /// <summary>
        /// Example: an Id must parse as 32 hex digits with no hyphens. Floor and revision must be
        /// at least 1, and the origin must be finite. The bounds must be non-null with min strictly
        /// below max on every axis, so min (0,0,0) with max (10,0,10) fails on y.
        /// </summary>
        internal bool Valid
        {
            get
            {
                Guid guid;
                return Guid.TryParseExact(Id, "N", out guid) && Floor > 0 && Revision > 0 &&
                       DreamPoint.FiniteValue(Origin.x) && DreamPoint.FiniteValue(Origin.y) && DreamPoint.FiniteValue(Origin.z) &&
                       Bounds != null && Bounds.min.Finite && Bounds.max.Finite &&
                       Bounds.min.x < Bounds.max.x && Bounds.min.y < Bounds.max.y && Bounds.min.z < Bounds.max.z;
            }
        }
        /// <summary>
        /// A run with no layout gets null bounds, so the stamp is invalid, and Arena is false.
        /// </summary>
        internal static Stamp FromRun(DreamRun run)
        {
            return new Stamp
            {
                Id = run.id,
                Player = run.player,
                Arena = run.layout?.kind == DreamFloorKind.Arena,
                Floor = run.floor,
                Revision = run.revision,
                Origin = (Vector3)run.region,
                Bounds = run.layout?.bounds
            };
        }
    }

    // All tracked-ZDO construction, regardless of prefab/caller/native path.
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateNewZDO), typeof(ZDOID), typeof(Vector3), typeof(int))]
    private static class Created
    {
        /// <summary>
        /// Runs after every ZDO creation but tags only while a valid scope is open.
        /// </summary>
        private static void Postfix(ZDO __result)
        {
            if (current.Valid) Tag(__result, current);
        }
    }

    // Native calls that create visuals, drops, ragdolls and placed pieces.
    [HarmonyPatch]
    private static class NativeFactories
    {
        /// <summary>
        /// These are private or public instance methods located by name through reflection.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return typeof(Projectile).GetMethod("SpawnOnHit", BindingFlags.Instance | BindingFlags.NonPublic);
            yield return typeof(CharacterDrop).GetMethod("OnDeath", BindingFlags.Instance | BindingFlags.NonPublic);
            yield return typeof(Ragdoll).GetMethod("DestroyNow", BindingFlags.Instance | BindingFlags.NonPublic);
            yield return typeof(Player).GetMethod("PlacePiece",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        }
        /// <summary>
        /// For PlacePiece the instance is the Player, so the character stamp applies. The other
        /// targets take the stamp of their own ZNetView.
        /// </summary>
        private static void Prefix(Component __instance, out Stamp __state)
        {
            __state = Begin(Source(__instance));
        }
        /// <summary>
        /// Finalizers run even when the method throws. Returning the exception unchanged rethrows
        /// it after the scope is restored.
        /// </summary>
        private static Exception Finalizer(Stamp __state, Exception __exception)
        {
            End(__state);
            return __exception;
        }
    }

    // Item use, consumption and equipment changes run under the character's
    // stamp only when the item is in that inventory and verified for that run.
    [HarmonyPatch]
    private static class InventoryFactories
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Humanoid), "UseItem");
            yield return AccessTools.Method(typeof(Player), "ConsumeItem");
            yield return AccessTools.Method(typeof(Humanoid), "EquipItem");
            yield return AccessTools.Method(typeof(Humanoid), "UnequipItem");
        }
        /// <summary>
        /// Takes the first ItemData and first Inventory argument, falling back to the humanoid's
        /// own inventory. When verification fails, an empty stamp is begun, so anything created
        /// during the call cannot inherit an outer run's stamp.
        /// </summary>
        private static void Prefix(Component __instance, object[] __args, out Stamp? __state)
        {
            var source = Source(__instance);
            var item = Array.Find(__args, value => value is ItemDrop.ItemData) as ItemDrop.ItemData;
            var inventory = Array.Find(__args, value => value is Inventory) as Inventory ??
                (__instance as Humanoid)?.GetInventory();
            var verified = source.Valid && item != null && inventory != null &&
                         inventory.ContainsItem(item) && DreamItemProvenance.KnownRun(item) == source.Id &&
                         DreamItemProvenance.Complete(item, source.Id);
            __state = Begin(verified ? source : new Stamp());
        }
        /// <summary>
        /// Prefix always assigns a value, so the previous scope is always restored.
        /// </summary>
        private static Exception Finalizer(Stamp? __state, Exception __exception)
        {
            if (__state != null) End(__state.Value);
            return __exception;
        }
    }

    // Admit only the dropped item's own verified stamp before the native
    // method runs; protected fragments and unverified or conflicting sources
    // are refused and reported.
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
    private static class ItemDropFactory
    {
        /// <summary>
        /// The previous scope is saved before any early return. When the prefix returns false,
        /// Begin was never called, and End then just rewrites the same value. Returning false skips
        /// the native drop entirely.
        /// </summary>
        private static bool Prefix(ItemDrop.ItemData __0, out Stamp? __state)
        {
            __state = current;
            var verified = ItemSource(__0);
            if (DreamItemBoundary.Fragment(__0))
            {
                DreamItemBoundary.Report(__0, verified.Id ?? current.Id, "drop-create",
                    "protected-fragment", 0, null, null);
                return false;
            }
            // Refused when the item has no verified source while a scope is open or the item is
            // not ordinary, or when both stamps are valid but name different worlds. An ordinary
            // item outside any scope passes, and Begin(empty) keeps the scope empty.
            if (!verified.Valid && (current.Valid || DreamItemProvenance.Classify(__0, null) != DreamItemOrigin.Ordinary) ||
                verified.Valid && current.Valid &&
                !DreamItemProvenance.SameWorld(verified.Id, verified.Floor, verified.Revision,
                    current.Id, current.Floor, current.Revision))
            {
                DreamItemBoundary.Report(__0, verified.Id ?? current.Id, "drop-create",
                    "unverified-or-conflicting-item-source", verified.Valid ? verified.Floor : current.Floor, null, null);
                return false;
            }
            // The returned previous stamp is ignored because __state already holds it.
            Begin(verified);
            return true;
        }
        private static Exception Finalizer(Stamp? __state, Exception __exception)
        {
            if (__state != null) End(__state.Value);
            return __exception;
        }
    }

    // Attack effects and projectiles run under the attacking character's stamp.
    [HarmonyPatch]
    private static class AttackFactories
    {
        /// <summary>
        /// Reads the attack's m_character field to find whose stamp applies.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> Owner =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(Attack), "OnAttackTrigger");
            yield return AccessTools.DeclaredMethod(typeof(Attack), "FireProjectileBurst");
            yield return AccessTools.DeclaredMethod(typeof(Attack), "SpawnOnHit");
        }
        private static void Prefix(Attack __instance, out Stamp __state)
        {
            __state = Begin(Source(Owner.Invoke(__instance)));
        }
        private static Exception Finalizer(Stamp __state, Exception __exception)
        {
            End(__state);
            return __exception;
        }
    }

    /// <summary>
    /// Patches MoveNext of the SpawnAbility nested iterator whose name starts with "&lt;Spawn&gt;".
    /// Every resumed step of the spawn coroutine then runs under the owner's stamp, even though the
    /// call that started it has already returned.
    /// </summary>
    [HarmonyPatch]
    private static class SummonFactory
    {
        private static readonly Type Iterator = Array.Find(
            typeof(SpawnAbility).GetNestedTypes(BindingFlags.NonPublic),
            t => t.Name.StartsWith("<Spawn>", StringComparison.Ordinal));
        /// <summary>
        /// The iterator's &lt;&gt;4__this field holds the SpawnAbility being run.
        /// </summary>
        private static readonly FieldInfo Ability = Iterator.GetField(
            "<>4__this", BindingFlags.Instance | BindingFlags.Public);
        private static readonly AccessTools.FieldRef<SpawnAbility, Character> Owner =
            AccessTools.FieldRefAccess<SpawnAbility, Character>("m_owner");
        private static MethodBase TargetMethod() { return AccessTools.DeclaredMethod(Iterator, nameof(IEnumerator.MoveNext)); }
        private static void Prefix(object __instance, out Stamp __state)
        {
            __state = Begin(Source(Owner.Invoke((SpawnAbility)Ability.GetValue(__instance))));
        }
        private static Exception Finalizer(Stamp __state, Exception __exception)
        {
            End(__state);
            return __exception;
        }
    }

    // Saving an existing run item re-stamps its ZDO; ordinary world items are untouched.
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.SaveToZDO))]
    private static class ItemSaved
    {
        /// <summary>
        /// Runs after an item is serialized to a ZDO.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __0, ZDO __1)
        {
            var owner = DreamItemProvenance.KnownRun(__0);
            // Only an item with a complete ownership record is re-stamped.
            if (owner == null || !DreamItemProvenance.Complete(__0, owner)) return;
            var verified = ItemSource(__0);
            // An empty resolved stamp has a null Id, which never equals owner, so unresolved items
            // are not re-stamped.
            if (verified.Id == owner) Tag(__1, verified);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.LoadFromZDO))]
    private static class ItemRead
    {
        /// <summary>
        /// A ZDO without a run tag produces an empty stamp. ObserveWorldRead decides whether that
        /// is consistent with the item's own record.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __0, ZDO __1)
        {
            var stamp = FromData(__1);
            if (!DreamItemProvenance.ObserveWorldRead(__0, stamp))
                DreamItemBoundary.Report(__0, stamp.Id, "load-from-zdo", "conflicting-item-tag", stamp.Floor, null, null);
        }
    }

    // Every ItemDrop.Awake: complete the item's ownership tag from its
    // world stamp and save it when owned.
    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    private static class ItemCreated
    {
        /// <summary>
        /// The stamp comes from the drop's ZNetView through Source.
        /// </summary>
        private static void Postfix(ItemDrop __instance)
        {
            var stamp = Source(__instance);
            var item = __instance.m_itemData;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (!stamp.Valid)
            {
                // An item without a valid world view belongs to the explicit
                // creation run, if there is one.
                var explicitRun = DreamItemBoundary.CreationRun;
                if ((!view || !view.IsValid()) && DreamItemProvenance.ValidRun(explicitRun))
                {
                    DreamItemProvenance.Establish(item, explicitRun, "native-temporary-item", false);
                    DreamItemProvenance.RememberSource(item, current);
                }
                return;
            }
            // Both establishing the world tag and confirming a complete record for that run must
            // succeed, otherwise the conflict is reported and nothing is saved.
            if (!DreamItemProvenance.EstablishWorld(item, stamp) || !DreamItemProvenance.Complete(item, stamp.Id))
            {
                DreamItemBoundary.Report(item, stamp.Id, "world-created", "conflicting-item-tag", stamp.Floor, null, null);
                return;
            }
            // Only the view's owner writes the ZDO, so non-owning clients do not overwrite the
            // networked item data.
            if (view && view.IsValid() && view.IsOwner()) ItemDrop.SaveToZDO(item, view.GetZDO());
        }
    }
}
