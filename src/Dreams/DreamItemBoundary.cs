/*
 * Enforces which dream run an item may belong to as items are created, cloned, added, moved,
 * loaded, dropped and picked up, by Harmony-patching the game's inventory, container, item and
 * network methods. An inventory is mapped to a run either through a weak table of scopes
 * (containers) or through the active character context (the player's own inventory), and admission
 * checks compare that run with the item's provenance. Thread-static fields carry context from an
 * outer patched call to the inner ones: AddItem or Load records which inventory is being filled,
 * and the item constructor and Clone postfixes read it through CreationRun to tag new items. Each
 * prefix that sets such a field saves the prior value in its Harmony state, and its finalizer
 * restores it, so nested calls and exceptions unwind. Most rejections skip the original method and
 * log a throttled warning.
 */
namespace ElbeTec.Dreams;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

/// <summary>Item lineage, admission, inventory and container load boundary for dream runs.</summary>
internal static class DreamItemBoundary {
  /// <summary>
  /// Key in a creation-argument tag dictionary naming the run the caller claims for the new item;
  /// CanCreate refuses creation when the destination does not accept that run.
  /// </summary>
  internal const string ItemTag = "torrorex.utilitysorcery.item.dream_run";
  /// <summary>
  /// These are set on this thread for the duration of a patched AddItem (admitting) or
  /// Inventory.Load (reading). While reading is set, CreationRun yields null, so items rebuilt from
  /// saved data are not treated as new creations.
  /// </summary>
  [ThreadStatic] private static Inventory? admitting, reading;
  /// <summary>
  /// Whether the item being admitted has special provenance; only then may CanCreate allow a dream
  /// fragment, and NewData passes the flag on to Establish.
  /// </summary>
  [ThreadStatic] private static bool specialAdmission;
  /// <summary>
  /// Template item data of the prefab passed to an AddItem creation call, so CloneData can tell
  /// that cloning it makes a new item rather than copying an existing one.
  /// </summary>
  [ThreadStatic] private static ItemDrop.ItemData? ingredient;
  /// <summary>
  /// The inventory a Container.Load is filling, paired with that container's spawn stamp;
  /// ReadInventory uses both to decide whether a load is a container load.
  /// </summary>
  [ThreadStatic] private static Inventory? containerReading;
  [ThreadStatic] private static DreamSpawnScope.Stamp containerStamp;
  /// <summary>
  /// Weak keys let a scope disappear together with its inventory. A scope holds the run, the
  /// loot-row count used for slot placement, and the floor and revision recorded by BindContainer.
  /// </summary>
  private static readonly ConditionalWeakTable<Inventory, Scope> Containers = [];
  private sealed class Scope {
    internal string? Run; internal int LootRows;
    internal int Floor; internal int Revision;
  }
  /// <summary>
  /// Resolution order is: a load in progress yields null, then the inventory being added to, then
  /// an active spawn scope. For example, while AddItem fills a chest bound to run "r", any item
  /// data constructed inside that call is tagged "r".
  /// </summary>
  internal static string? CreationRun => reading != null ? null : admitting != null ? Run(admitting) : DreamSpawnScope.Current.Valid ? DreamSpawnScope.Current.Id : null;

  /// <summary>
  /// True only while the current run's teleport is protected and this humanoid is the player being
  /// teleported; a destroyed or null player never counts.
  /// </summary>
  private static bool TransitionProtected(Humanoid player) {
    if (!player) return false;
    var t = DreamRunManager.Current?.Teleport;
    return t != null && t.Protected && t.Player == player;
  }

  /// <summary>
  /// A scope in the table wins even when its run is null. Otherwise, once dream items are
  /// installed, the player's own inventory maps to the context run, and any other inventory is
  /// unscoped.
  /// </summary>
  private static string? Run(Inventory? inventory) =>
    inventory != null && Containers.TryGetValue(inventory, out var scope) ? scope.Run :
    DreamCharacterContext.Current is { DreamItemsInstalled: true } context && inventory == context.Player!.GetInventory() ? context.RunId : null;
  /// <summary>
  /// Null and empty both mean outside any run, so SameScope(null, "") is true.
  /// </summary>
  internal static bool SameScope(string? source, string? destination) => (source ?? "") == (destination ?? "");
  /// <summary>
  /// Creates the scope on first use, then overwrites run and loot rows while leaving floor and
  /// revision untouched.
  /// </summary>
  internal static void Bind(Inventory inventory, string? run, int lootRows = 0) {
    var scope = Containers.GetValue(inventory, _ => new Scope());
    scope.Run = run; scope.LootRows = lootRows;
  }
  /// <summary>
  /// Destination and item must share a scope, and a non-empty destination must also be a valid run.
  /// </summary>
  internal static bool Accepts(string? destination, string? itemRun) => SameScope(destination, itemRun) && (string.IsNullOrEmpty(destination) || DreamItemProvenance.ValidRun(destination!));
  /// <summary>
  /// An unscoped destination needs only the admission-failure check to pass; a run destination also
  /// requires the item's provenance to be complete for that run.
  /// </summary>
  internal static bool Admit(string? run, ItemDrop.ItemData? item, bool fragment = false, int floor = 0, int revision = 0) =>
    DreamItemProvenance.AdmissionFailure(item, run, fragment, floor, revision) is null && (string.IsNullOrEmpty(run) || DreamItemProvenance.Complete(item!, run!));
  /// <summary>
  /// Uses the live run's floor and revision, or zero for both when there is no run manager.
  /// </summary>
  private static bool AdmitCurrent(string? run, ItemDrop.ItemData? item) {
    var current = DreamRunManager.Current;
    return Admit(run, item, Fragment(item), current ? current.Floor : 0, current ? current.Revision : 0);
  }
  /// <summary>
  /// Takes the same inputs as AdmitCurrent and returns the reason text used in reports after a
  /// rejection.
  /// </summary>
  private static string? AdmissionFailure(string? run, ItemDrop.ItemData? item) {
    var current = DreamRunManager.Current;
    return DreamItemProvenance.AdmissionFailure(item, run, Fragment(item), current ? current.Floor : 0, current ? current.Revision : 0);
  }
  internal static bool Fragment(ItemDrop.ItemData? item) => item?.m_dropPrefab && item.m_dropPrefab.name == "TorrorexUS_DreamFragment";
  /// <summary>
  /// Shared across threads. Report lets at most one warning through every two seconds of real time
  /// and drops the rest.
  /// </summary>
  private static float nextDiagnostic;
  internal static void Report(ItemDrop.ItemData? item, string? run, string operation, string reason, int floor = 0, string? prefab = null, string? source = null) {
    if (Time.realtimeSinceStartup < nextDiagnostic) return;
    nextDiagnostic = Time.realtimeSinceStartup + 2f;
    Debug.LogWarning(DreamItemProvenance.Rejected(item, run, "boundary", reason, floor, prefab, source, operation).Message);
  }
  /// <summary>
  /// Re-validates every item in a scoped inventory. Containers bound with a floor above zero are
  /// checked against that floor and revision; all others are checked with zeros and the last flag
  /// false. Unscoped inventories are skipped.
  /// </summary>
  internal static void TagInventory(Inventory inventory) {
    var run = Run(inventory);
    if (string.IsNullOrEmpty(run)) return;
    if (Containers.TryGetValue(inventory, out var scope) && scope.Floor > 0)
      DreamItemProvenance.ValidateInventory(inventory, run!, scope.Floor, scope.Revision, true);
    else DreamItemProvenance.ValidateInventory(inventory, run!, 0, 0, false);
  }

  /// <summary>
  /// Gate for AddItem overloads that build an item from a name, hash or prefab. Loads into the
  /// target always pass. An unscoped inventory accepts creation only when no creation run is
  /// active, and a scoped one only when the creation run equals its run. A dream fragment, matched
  /// by name, stable hash or prefab object, additionally needs special admission.
  /// </summary>
  private static bool CanCreate(Inventory target, object?[] args) {
    if (reading == target) return true;
    var destination = Run(target);
    var tags = args.OfType<Dictionary<string, string>>().FirstOrDefault();
    if (tags != null && tags.TryGetValue(ItemTag, out var supplied) && !Accepts(destination, supplied)) return false;
    if (string.IsNullOrEmpty(destination)) return string.IsNullOrEmpty(CreationRun);
    if (destination != CreationRun) return false;
    bool fragment = args[0] is string p && p == "TorrorexUS_DreamFragment" || args[0] is int h && h == "TorrorexUS_DreamFragment".GetStableHashCode() || args[0] is GameObject g && g && g.name == "TorrorexUS_DreamFragment";
    return !fragment || specialAdmission;
  }
  /// <summary>
  /// Checks every item before tagging any, so a conflicting tag or a fragment throws with the items
  /// untagged and the scope unchanged. Bind resets loot rows to zero before floor and revision are
  /// recorded.
  /// </summary>
  private static void BindContainer(Inventory inventory, DreamSpawnScope.Stamp stamp) {
    foreach (var item in inventory.GetAllItems())
      if (!DreamItemProvenance.CanEstablish(item, stamp.Id) || Fragment(item))
        throw DreamItemProvenance.Rejected(item, stamp.Id, "container", "conflicting-tag-or-protected-fragment", stamp.Floor, null, null, "inventory");
    foreach (var item in inventory.GetAllItems()) DreamItemProvenance.EstablishWorld(item, stamp);
    Bind(inventory, stamp.Id);
    var scope = Containers.GetValue(inventory, _ => new Scope());
    scope.Floor = stamp.Floor; scope.Revision = stamp.Revision;
  }
  /// <summary>
  /// Fragments can never be dropped, and nothing can be dropped during a protected teleport. From a
  /// dream inventory the item must be admitted for the context run, and the player must be inside
  /// the run region with a margin of 1.
  /// </summary>
  internal static bool CanDrop(Humanoid player, ItemDrop.ItemData? item) {
    if (item?.m_dropPrefab?.name == "TorrorexUS_DreamFragment") return false;
    if (TransitionProtected(player)) return false;
    string? run = DreamCharacterContext.IsDreamInventory(player as Player) ? DreamCharacterContext.Current!.RunId : null;
    return AdmitCurrent(run, item) &&
      (!DreamCharacterContext.IsDreamInventory(player as Player) || DreamRunManager.Current!.Inside(player.transform.position, 1f));
  }
  /// <summary>
  /// Only bound inventories with a non-zero loot-row count use dream placement; all others fall
  /// through to the native slot search.
  /// </summary>
  [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
  private static class OrdinaryLootCells {
    private static bool Prefix(Inventory __instance, ref Vector2i __result, bool topFirst) {
      if (!Containers.TryGetValue(__instance, out var scope) || scope.LootRows == 0) return true;
      __result = DreamInventoryPlacement.FindFree(__instance, scope.LootRows, topFirst);
      return false;
    }
  }
  /// <summary>
  /// Runs first so tagging happens before other patches see the change. It is skipped while this
  /// inventory is being loaded and while the character context is switching.
  /// </summary>
  [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
  private static class InventoryChanged { [HarmonyPriority(Priority.First)] private static void Prefix(Inventory __instance) {
    if (reading != __instance && DreamCharacterContext.Current?.Switching != true) TagInventory(__instance);
  } }
  /// <summary>
  /// Covers every bool-returning AddItem overload that receives existing item data. The prior
  /// admitting and special values go into the state because nested AddItem calls overwrite them,
  /// and the finalizer restores them even when an exception is thrown.
  /// </summary>
  [HarmonyPatch] private static class Add {
    private static IEnumerable<MethodBase> TargetMethods() => typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
      .Where(m => m.Name == "AddItem" && m.ReturnType == typeof(bool) && m.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData)));
    private static bool Prefix(Inventory __instance, object?[] __args, out (Inventory? Admitting, bool Special) __state) {
      __state = (admitting, specialAdmission);
      if (reading == __instance) return true;
      var item = __args.OfType<ItemDrop.ItemData>().FirstOrDefault();
      var destination = Run(__instance);
      if (!AdmitCurrent(destination, item)) {
        Report(item, destination, "add", AdmissionFailure(destination, item)!); return false;
      }
      admitting = __instance; specialAdmission = DreamItemProvenance.Special(item); return true;
    }
    [HarmonyFinalizer] private static Exception? Finalizer((Inventory? Admitting, bool Special) __state, Exception? __exception) {
      admitting = __state.Admitting; specialAdmission = __state.Special; return __exception;
    }
  }
  /// <summary>
  /// AddItem overloads that return bool and take no item data create the item themselves. When the
  /// first argument is the exact prefab registered in ObjectDB, its template data becomes the
  /// ingredient, so the Clone made from it gets fresh provenance.
  /// </summary>
  [HarmonyPatch] private static class CreateItems {
    private static IEnumerable<MethodBase> TargetMethods() => typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
      .Where(m => m.Name == "AddItem" && m.ReturnType == typeof(bool) && m.GetParameters().All(p => p.ParameterType != typeof(ItemDrop.ItemData)));
    private static bool Prefix(Inventory __instance, object?[] __args, out ItemDrop.ItemData? __state) {
      __state = ingredient;
      if (CanCreate(__instance, __args)) {
        if (__args[0] is GameObject prefab && prefab && ObjectDB.instance && ObjectDB.instance.GetItemPrefab(prefab.name) == prefab)
          ingredient = prefab.GetComponent<ItemDrop>()?.m_itemData;
        return true;
      }
      Report(null, Run(__instance), "create", "no-confirmed-native-source", 0, __args[0]?.ToString()); return false;
    }
    [HarmonyFinalizer] private static Exception? Finalizer(ItemDrop.ItemData? __state, Exception? __exception) { ingredient = __state; return __exception; }
  }
  /// <summary>
  /// AddItem overloads that return item data pass through the same creation gate but never set an
  /// ingredient.
  /// </summary>
  [HarmonyPatch] private static class CreatePrefabItems {
    private static IEnumerable<MethodBase> TargetMethods() => typeof(Inventory).GetMethods()
      .Where(m => m.Name == "AddItem" && m.ReturnType == typeof(ItemDrop.ItemData));
    private static bool Prefix(Inventory __instance, object?[] __args) {
      if (CanCreate(__instance, __args)) return true;
      Report(null, Run(__instance), "create-prefab", "no-confirmed-native-source", 0, __args[0]?.ToString()); return false;
    }
  }
  /// <summary>
  /// Patches both Inventory.Load overloads. State keeps the previous reading inventory and, for
  /// container loads, a snapshot of the items, the stamp and the header's item count.
  /// </summary>
  [HarmonyPatch] private static class ReadInventory {
    private sealed class State {
      internal Inventory? Previous; internal List<ItemDrop.ItemData>? Items;
      internal DreamSpawnScope.Stamp Stamp; internal int Count;
    }
    private static IEnumerable<MethodBase> TargetMethods() => [typeof(Inventory).GetMethod(nameof(Inventory.Load), [typeof(ZPackage)])!, typeof(Inventory).GetMethod(nameof(Inventory.Load), [typeof(ZPackage), typeof(bool)])!];
    /// <summary>
    /// A scoped inventory may only be reloaded as the container that Container.Load is currently
    /// filling for the same run.
    /// </summary>
    private static bool Prefix(Inventory __instance, ZPackage __0, out State __state) {
      __state = new State { Previous = reading }; var destination = Run(__instance);
      bool container = containerReading == __instance && containerStamp.Valid &&
        (string.IsNullOrEmpty(destination) || destination == containerStamp.Id);
      if (!string.IsNullOrEmpty(destination) && !container) { Report(null, Run(__instance), "load", "cannot-replace-live-dream-inventory"); return false; }
      if (container) {
        // The header is peeked and the position reset so the native load reads it again. Six bytes
        // cover the int version and the ushort count, and the count must fit the grid: for
        // example, an 8 by 4 inventory allows at most 32.
        var start = __0.GetPos();
        if (__0.Size() - start < 6) {
          Report(null, containerStamp.Id, "container-load", "truncated-header"); return false;
        }
        int version = __0.ReadInt();
        int count = __0.ReadUShort();
        __0.SetPos(start);
        if (version != 110 || count > __instance.GetWidth() * __instance.GetHeight()) {
          Report(null, containerStamp.Id, "container-load", "unsupported-header-or-capacity"); return false;
        }
        __state.Items = __instance.GetAllItems().ToList(); __state.Stamp = containerStamp;
        __state.Count = count;
      }
      reading = __instance; return true;
    }
    /// <summary>
    /// Non-container loads only restore reading. For a container, a native exception or an item
    /// count that differs from the header restores the pre-load items and is reported; otherwise
    /// the loaded items are bound to the stamp. The original exception is still returned, and
    /// reading is restored in every case.
    /// </summary>
    [HarmonyFinalizer] private static Exception? Finalizer(Inventory __instance, State __state, Exception? __exception) {
      if (__state == null) return __exception;
      try {
        if (__state.Items == null) return __exception;
        try {
          if (__exception != null) throw new InvalidDataException("native-load-failed");
          if (__instance.NrOfItems() != __state.Count)
            throw new InvalidDataException("missing-prefab-or-incomplete-load");
          BindContainer(__instance, __state.Stamp);
        } catch (InvalidDataException exception) {
          __instance.GetAllItems().Clear(); __instance.GetAllItems().AddRange(__state.Items);
          Report(null, __state.Stamp.Id, "container-load", exception.Message, __state.Stamp.Floor);
        }
        return __exception;
      } finally { reading = __state.Previous; }
    }
  }
  /// <summary>
  /// Publishes the container's inventory and source stamp for the Inventory.Load it triggers, then
  /// restores the previous pair so nested loads keep their own values.
  /// </summary>
  [HarmonyPatch(typeof(Container), "Load")]
  private static class ReadContainer {
    private static void Prefix(Container __instance, Inventory ___m_inventory, out (Inventory? Previous, DreamSpawnScope.Stamp Stamp) __state) {
      __state = (containerReading, containerStamp);
      containerReading = ___m_inventory;
      containerStamp = DreamSpawnScope.Source(__instance);
    }
    [HarmonyFinalizer] private static Exception? Finalizer((Inventory? Previous, DreamSpawnScope.Stamp Stamp) __state, Exception? __exception) {
      containerReading = __state.Previous; containerStamp = __state.Stamp; return __exception;
    }
  }
  /// <summary>
  /// Item data built with the parameterless constructor while a valid creation run is active is
  /// tagged with that run, the special flag, and the active spawn scope as its source.
  /// </summary>
  [HarmonyPatch] private static class NewData {
    private static MethodBase TargetMethod() => typeof(ItemDrop.ItemData).GetConstructor(Type.EmptyTypes)!;
    private static void Postfix(ItemDrop.ItemData __instance) {
      var run = CreationRun;
      if (DreamItemProvenance.ValidRun(run)) {
        DreamItemProvenance.Establish(__instance, run!, "native-factory", specialAdmission);
        DreamItemProvenance.RememberSource(__instance, DreamSpawnScope.Current);
      }
    }
  }
  /// <summary>
  /// Cloning the ingredient or a prefab's own template makes a new item. Provenance on both is
  /// cleared, and the clone is tagged with the creation run unless it is a fragment. Any other
  /// clone inherits its source's provenance.
  /// </summary>
  [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.Clone))]
  private static class CloneData { private static void Postfix(ItemDrop.ItemData __instance, ItemDrop.ItemData __result) {
    if (ingredient == __instance || __instance.m_dropPrefab && __instance.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData == __instance) {
      DreamItemProvenance.Forget(__instance); DreamItemProvenance.Forget(__result);
      if (DreamItemProvenance.ValidRun(CreationRun) && !Fragment(__instance)) {
        DreamItemProvenance.Establish(__result, CreationRun!, "native-prefab", false);
        DreamItemProvenance.RememberSource(__result, DreamSpawnScope.Current);
      }
    } else DreamItemProvenance.Copy(__instance, __result);
  } }
  /// <summary>
  /// These methods take the source inventory first. A move is refused if it touches the local
  /// player's inventory during a protected teleport, if it carries a fragment anywhere but into the
  /// local player's inventory, or if it crosses scopes (for example, a dream chest into an ordinary
  /// one). It is also refused when any moved item fails admission for the source run.
  /// </summary>
  [HarmonyPatch] private static class Move {
    private static IEnumerable<MethodBase> TargetMethods() => typeof(Inventory).GetMethods().Where(m => m.Name is "MoveItemToThis" or "MoveAll" or "StackAll");
    private static bool Prefix(Inventory __instance, Inventory? __0, object?[] __args) {
      var local = Player.m_localPlayer;
      if (TransitionProtected(local) && (local.GetInventory() == __instance || local.GetInventory() == __0)) return false;
      var item = __args.OfType<ItemDrop.ItemData>().FirstOrDefault();
      bool fragment = item != null ? item.m_dropPrefab && item.m_dropPrefab.name == "TorrorexUS_DreamFragment" :
        __0 != null && __0.GetAllItems().Any(i => i.m_dropPrefab && i.m_dropPrefab.name == "TorrorexUS_DreamFragment");
      if (fragment && local && __instance != local.GetInventory()) return false;
      string? source = Run(__0);
      if (!SameScope(Run(__instance), source)) return false;
      foreach (var candidate in item != null ? [item] : __0?.GetAllItems().ToArray() ?? Array.Empty<ItemDrop.ItemData>())
        if (!AdmitCurrent(source, candidate)) { Report(candidate, source, "move", AdmissionFailure(source, candidate)!); return false; }
      return true;
    }
  }
  /// <summary>
  /// The drop then runs inside a spawn scope taken from the player, so the SetPrefab postfix tags
  /// the spawned object's ZDO. The finalizer hands End the scope captured before Begin.
  /// </summary>
  [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
  private static class Drop { private static bool Prefix(Humanoid __instance, Inventory __0, ItemDrop.ItemData? __1, out DreamSpawnScope.Stamp? __state) {
    __state = DreamSpawnScope.Current;
    string? expected = DreamCharacterContext.IsDreamInventory(__instance as Player) ? DreamCharacterContext.Current!.RunId : null;
    if (!SameScope(Run(__0), expected) || !CanDrop(__instance, __1)) return false;
    DreamSpawnScope.Begin(DreamSpawnScope.Source(__instance)); return true;
  } [HarmonyFinalizer] private static Exception? Finalizer(DreamSpawnScope.Stamp? __state, Exception? __exception) {
    if (__state is { } stamp) DreamSpawnScope.End(stamp);
    return __exception;
  } }
  /// <summary>
  /// Runs first and blocks consumption by a player under teleport protection.
  /// </summary>
  [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
  private static class TransitionConsumption { [HarmonyPriority(Priority.First)]
    private static bool Prefix(Player __instance) => !TransitionProtected(__instance);
  }
  [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
  private static class TransitionInventory { private static bool Prefix() => !TransitionProtected(Player.m_localPlayer); }
  /// <summary>
  /// A container's inventory is bound the first time it is fetched with a valid source stamp. A
  /// rejected bind is reported and leaves the inventory unbound, so the next fetch tries again.
  /// </summary>
  [HarmonyPatch(typeof(Container), nameof(Container.GetInventory))]
  private static class ContainerInventory { private static void Postfix(Container __instance, Inventory __result) {
    if (__result == null) return;
    var stamp = DreamSpawnScope.Source(__instance);
    if (!stamp.Valid) return;
    if (!Containers.TryGetValue(__result, out _))
      try { BindContainer(__result, stamp); }
      catch (InvalidDataException exception) { Report(null, stamp.Id, "container", exception.Message); }
  } }
  /// <summary>
  /// Only the local player counts as being in a run. Outside a run, only ordinary-world containers
  /// open; inside one, the container's stamp must match the current run, floor and revision.
  /// </summary>
  [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
  private static class ContainerAccess { private static bool Prefix(Container __instance, Humanoid __0) {
    var stamp = DreamSpawnScope.Source(__instance);
    var run = __0 == Player.m_localPlayer ? DreamRunManager.Current?.RunId : null;
    if (string.IsNullOrEmpty(run)) return DreamItemProvenance.OrdinaryWorld(stamp.Id, stamp.Floor, stamp.Revision);
    var current = DreamRunManager.Current!;
    return DreamItemProvenance.SameWorld(run, current.Floor, current.Revision, stamp.Id, stamp.Floor, stamp.Revision);
  } }
  /// <summary>
  /// Outside a run, the object must come from the ordinary world and its item must be admissible
  /// without a run. Inside a run, the first failing check names the rejection. If all checks pass,
  /// the item takes the object's world stamp and is then admitted; a failure in either step is
  /// reported as a conflicting tag.
  /// </summary>
  [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
  private static class Pickup {
    private static bool Prefix(Humanoid __instance, GameObject __0) {
      if (TransitionProtected(__instance)) return false;
      if (!__0) return true;
      var run = __instance == Player.m_localPlayer ? DreamRunManager.Current?.RunId : null;
      var drop = __0.GetComponent<ItemDrop>();
      var stamp = DreamSpawnScope.Source(__0.transform);
      if (string.IsNullOrEmpty(run)) return DreamItemProvenance.OrdinaryWorld(stamp.Id, stamp.Floor, stamp.Revision)
        && (!drop || DreamItemBoundary.Admit(null, drop.m_itemData));
      var current = DreamRunManager.Current!;
      string? failure = !drop ? "not-item-drop" : Fragment(drop.m_itemData) ? "protected-fragment" :
        !stamp.Valid ? "invalid-world-stamp" :
        !DreamItemProvenance.SameWorld(run!, current.Floor, current.Revision, stamp.Id, stamp.Floor, stamp.Revision) ? "foreign-or-stale-world-stamp" :
        !current.Inside(__0.transform.position, 2) ? "outside-dream-region" : null;
      if (failure is null && (!DreamItemProvenance.EstablishWorld(drop!.m_itemData, stamp) || !AdmitCurrent(run, drop!.m_itemData))) failure = "conflicting-item-tag";
      if (failure is not null) {
        Report(drop ? drop.m_itemData : null, run, "pickup", failure);
        return false;
      }
      return true;
    }
  }
  /// <summary>
  /// A teleport is blocked only for the local player during an active run, outside a protected
  /// transition, when the target is not inside the run region at a margin of -0.4.
  /// </summary>
  [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
  private static class Portals {
    private static bool Prefix(Player __instance, Vector3 __0) {
      var run = DreamRunManager.Current;
      return !run || run.RunId is null || __instance != Player.m_localPlayer || run.Teleport.Protected || run.Inside(__0, -0.4f);
    }
  }
  /// <summary>
  /// Network objects created inside an active spawn scope are tagged with it; all others go to the
  /// current run manager, if there is one, to track.
  /// </summary>
  [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetPrefab))]
  private static class Created { private static void Postfix(ZDO __instance) {
    if (DreamSpawnScope.Current.Valid) DreamSpawnScope.Tag(__instance, DreamSpawnScope.Current);
    else DreamRunManager.Current?.Track(__instance);
  } }
  [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
  private static class Received { private static void Postfix(ZDO __instance) => DreamRunManager.Current?.Track(__instance); }
  /// <summary>
  /// Adds a single guard to each valid networked object that carries a dream run tag, except
  /// players and dream rooms.
  /// </summary>
  [HarmonyPatch(typeof(ZNetView), "Awake")]
  private static class Instantiated {
    private static void Postfix(ZNetView __instance) {
      if (!__instance.IsValid() || __instance.GetComponent<Player>() || __instance.GetComponent<DreamRoom>() || string.IsNullOrEmpty(__instance.GetZDO().GetString("torrorex.utilitysorcery.zdo.dream.run", ""))) return;
      if (!__instance.GetComponent<DreamObjectGuard>()) __instance.gameObject.AddComponent<DreamObjectGuard>();
    }
  }
}
