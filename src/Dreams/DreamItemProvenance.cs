/*
 * Tracks which dream run produced each item-data object by pairing in-memory evidence with a
 * persistent run tag in the item's custom data, and classifies items as ordinary, current,
 * pending, other-run or invalid. Evidence must be recorded with Establish before Complete will
 * write the tag, so a tag found with no in-memory evidence classifies as Invalid. EstablishWorld
 * adds a floor and revision binding that WorldMatches checks, and a floor of 0 means the item is
 * not bound to any world. Network reads, clones, inventory snapshots and capture all pass through
 * these same checks, and Rejected builds the text of each failure.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ElbeTec.Dreams
{
  internal static class DreamItemProvenance
  {
    /// <summary>
    /// Keyed by object identity; an entry is dropped when its item is collected and does not keep
    /// the item alive.
    /// </summary>
    static readonly ConditionalWeakTable<ItemDrop.ItemData, Evidence> Items = new();
    sealed class Evidence
    {
      internal string Run;
      internal string Source;
      internal bool Special;
      /// <summary>
      /// A poisoned entry makes Classify return Invalid whatever the tag says, and KnownRun and
      /// SourceStamp report nothing for it.
      /// </summary>
      internal bool Invalid;
      /// <summary>
      /// Floor 0 means the item is not bound to a world, and WorldMatches then accepts any floor
      /// and revision.
      /// </summary>
      internal int Floor;
      internal int Revision;
      internal DreamSpawnScope.Stamp SourceStamp;
    }
    internal static bool ValidRun(string run)
    {
      // Only 32 hex digits with no hyphens parse under the "N" format, so null and empty strings
      // fail.
      return Guid.TryParseExact(run, "N", out _);
    }
    internal static string KnownRun(ItemDrop.ItemData item)
    {
      return item != null && Items.TryGetValue(item, out var evidence) && !evidence.Invalid
          ? evidence.Run
          : null;
    }
    internal static bool Special(ItemDrop.ItemData item)
    {
      return item != null && Items.TryGetValue(item, out var evidence) && evidence.Special;
    }
    internal static void Forget(ItemDrop.ItemData item)
    {
      if (item != null) Items.Remove(item);
    }
    internal static DreamItemOrigin Classify(ItemDrop.ItemData item, string run)
    {
      // Returning Invalid here also covers items with no custom data dictionary.
      if (item?.m_customData == null) return DreamItemOrigin.Invalid;
      bool persistent = item.m_customData.TryGetValue("torrorex.utilitysorcery.item.dream_run", out var saved);
      bool runtime = Items.TryGetValue(item, out var evidence);
      // Three conflicts are checked: a poisoned entry, a tag that is not a valid run id, and a tag
      // that names a different run from the evidence.
      if (runtime && evidence.Invalid ||
          persistent && !ValidRun(saved) ||
          (runtime && persistent && saved != evidence.Run))
        return DreamItemOrigin.Invalid;
      // A tag with no in-memory evidence is Invalid because tags are only written after evidence
      // exists; with neither, the item is Ordinary.
      if (!runtime)
        return persistent ? DreamItemOrigin.Invalid : DreamItemOrigin.Ordinary;
      if (evidence.Run != run) return DreamItemOrigin.Other;
      // Pending means the evidence is recorded but Complete has not written the tag yet, e.g.
      // Establish(item, r) then Classify(item, r) gives Pending, and after Complete(item, r) it
      // gives Current.
      return persistent ? DreamItemOrigin.Current : DreamItemOrigin.Pending;
    }
    internal static bool CanEstablish(ItemDrop.ItemData item, string run)
    {
      // Refuses an invalid run, a tag for another run, or evidence for another run; a poisoned
      // entry has a null Run, so it also fails for any valid run.
      if (item?.m_customData == null || !ValidRun(run)) return false;
      if (item.m_customData.TryGetValue("torrorex.utilitysorcery.item.dream_run", out var saved) && saved != run)
        return false;
      return !Items.TryGetValue(item, out var evidence) || evidence.Run == run;
    }
    // Explain the first gate that separates a foreign token from one eligible
    // for pickup, recipe use, auto-equip, or capture.
    internal static string AdmissionFailure(ItemDrop.ItemData item, string run,
        bool fragment, int floor, int revision)
    {
      if (item == null) return "missing-item-data";
      if (item.m_customData == null) return "missing-item-metadata";
      DreamItemOrigin origin = Classify(item, run);
      // With no run, the player is in the ordinary world, and only items with neither evidence nor
      // a tag pass.
      if (string.IsNullOrEmpty(run))
        return origin == DreamItemOrigin.Ordinary
            ? null : "dream-or-invalid-item-into-ordinary";
      if (origin == DreamItemOrigin.Invalid) return "unverified-or-conflicting-tag";
      if (origin == DreamItemOrigin.Other) return "different-run";
      if (origin == DreamItemOrigin.Ordinary) return "unverified-ordinary-item";
      // Fragments also need the Special flag, which only special establishment, accepted snapshots
      // or copies of special items set.
      if (fragment && !Special(item)) return "unconfirmed-fragment-source";
      return WorldMatches(item, floor, revision) ? null : "stale-floor-or-revision";
    }
    internal static bool Establish(ItemDrop.ItemData item, string run, string source,
        bool special = false)
    {
      if (!CanEstablish(item, run)) return false;
      // An existing entry keeps its run, which CanEstablish has already matched; a special call
      // upgrades the flag and source, and a later non-special call never clears them.
      if (!Items.TryGetValue(item, out var evidence))
        Items.Add(item, new Evidence { Run = run, Source = source, Special = special });
      else if (special)
      {
        evidence.Special = true;
        evidence.Source = source;
      }
      return true;
    }
    internal static bool Complete(ItemDrop.ItemData item, string run)
    {
      switch (Classify(item, run))
      {
        case DreamItemOrigin.Current:
        case DreamItemOrigin.Pending:
          // Writing the tag again for a Current item is harmless because it holds the same value.
          item.m_customData["torrorex.utilitysorcery.item.dream_run"] = run;
          return true;
        default:
          return false;
      }
    }
    internal static bool EstablishWorld(ItemDrop.ItemData item, string run,
        int floor, int revision)
    {
      // Zero or negative floor or revision is refused, so a world binding is always positive; an
      // existing entry gets its binding overwritten.
      if (floor <= 0 || revision <= 0 || !Establish(item, run, "network-object"))
        return false;
      var evidence = Items.GetValue(item, _ => new Evidence());
      evidence.Floor = floor;
      evidence.Revision = revision;
      return true;
    }
    internal static bool EstablishWorld(ItemDrop.ItemData item, DreamSpawnScope.Stamp stamp)
    {
      if (!stamp.Valid || !EstablishWorld(item, stamp.Id, stamp.Floor, stamp.Revision))
        return false;
      RememberSource(item, stamp);
      return true;
    }
    // Preserve an item's true generating level without weakening its floor and
    // run evidence. Reference data only; it grants no authority.
    internal static void RememberSource(ItemDrop.ItemData item,
        DreamSpawnScope.Stamp stamp)
    {
      // Stored only when the stamp names the same run and world as the evidence, so a stamp can't
      // move an item to another floor.
      if (stamp.Valid && Items.TryGetValue(item, out var evidence) &&
          evidence.Run == stamp.Id &&
          WorldMatches(item, stamp.Floor, stamp.Revision))
        evidence.SourceStamp = stamp;
    }
    internal static DreamSpawnScope.Stamp SourceStamp(ItemDrop.ItemData item)
    {
      return item != null && Items.TryGetValue(item, out var evidence) && !evidence.Invalid
          ? evidence.SourceStamp : default;
    }
    internal static bool WorldMatches(ItemDrop.ItemData item, int floor, int revision)
    {
      // True when there is no entry, the entry is unbound, or both values match exactly: an item
      // bound to floor 3, revision 7 passes only for (3, 7).
      return !Items.TryGetValue(item, out var evidence) ||
             (evidence.Floor == 0 || (evidence.Floor == floor &&
              evidence.Revision == revision));
    }
    internal static bool ObserveWorldRead(ItemDrop.ItemData item, string run, int floor,
        int revision, bool valid)
    {
      // In the ordinary world the evidence is dropped, and the read succeeds only if the item also
      // carries no saved tag.
      if (OrdinaryWorld(run, floor, revision))
      {
        Forget(item);
        return Classify(item, null) == DreamItemOrigin.Ordinary;
      }
      if (valid)
      {
        // Evidence for another run is discarded first so it can be established again; a saved tag
        // for another run still makes EstablishWorld fail.
        if (KnownRun(item) != run) Forget(item);
        if (EstablishWorld(item, run, floor, revision) && Complete(item, run)) return true;
      }
      // Any failure leaves a poisoned entry, so the item stays Invalid until something calls
      // Forget.
      Forget(item);
      Items.Add(item, new Evidence { Source = "invalid-network-object", Invalid = true });
      return false;
    }
    internal static bool ObserveWorldRead(ItemDrop.ItemData item, DreamSpawnScope.Stamp stamp)
    {
      bool valid = ObserveWorldRead(item, stamp.Id, stamp.Floor, stamp.Revision, stamp.Valid);
      if (valid && stamp.Valid) RememberSource(item, stamp);
      return valid;
    }
    internal static bool Copy(ItemDrop.ItemData source, ItemDrop.ItemData clone)
    {
      // The clone's old entry is cleared first because ConditionalWeakTable.Add throws when the
      // key is already present.
      Items.Remove(clone);
      if (Items.TryGetValue(source, out var invalid) && invalid.Invalid)
      {
        Items.Add(clone, new Evidence { Source = invalid.Source, Invalid = true });
        return false;
      }
      // Evidence is copied only when the source is Current or Pending under its own run and the
      // clone's tag does not conflict.
      if (Items.TryGetValue(source, out var evidence) &&
          CanEstablish(clone, evidence.Run) &&
          (Classify(source, evidence.Run) == DreamItemOrigin.Current ||
           Classify(source, evidence.Run) == DreamItemOrigin.Pending))
      {
        Establish(clone, evidence.Run, evidence.Source, evidence.Special);
        var cloned = Items.GetValue(clone, _ => new Evidence());
        cloned.Floor = evidence.Floor;
        cloned.Revision = evidence.Revision;
        cloned.SourceStamp = evidence.SourceStamp;
        return true;
      }
      return false;
    }
    // Runtime run evidence must precede save-data token tags.
    internal static void AcceptSnapshot(Inventory inventory, string run)
    {
      // All items are checked before any is changed, so one conflict leaves the whole inventory
      // untouched.
      if (!ValidRun(run)) throw Rejected(null, run, "snapshot", "invalid-run-identity");
      foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        if (!CanEstablish(item, run)) throw Rejected(item, run, "snapshot", "conflicting-tag");
      foreach (ItemDrop.ItemData item in inventory.GetAllItems())
      {
        Establish(item, run, "accepted-snapshot", special: true);
        Complete(item, run);
        var evidence = Items.GetValue(item, _ => new Evidence());
        // Snapshot items are left unbound to any world.
        evidence.Floor = evidence.Revision = 0;
      }
    }
    // Tokens are revalidated against the given or current world.
    // Stale data is a rejection, never a hint.
    internal static void ValidateInventory(Inventory inventory, string run,
        int floor = 0, int revision = 0, bool world = false)
    {
      // Without an explicit world, the current manager's floor and revision are used, or zeros
      // when there is no manager.
      if (!world && floor == 0)
      {
        var manager = DreamRunManager.Current;
        floor = manager ? manager.Floor : 0;
        revision = manager ? manager.Revision : 0;
      }
      // Every item is checked before any is completed, so a rejection leaves the whole inventory
      // as it was.
      foreach (ItemDrop.ItemData item in inventory.GetAllItems())
      {
        DreamItemOrigin origin = Classify(item, run);
        if (origin != DreamItemOrigin.Current && origin != DreamItemOrigin.Pending)
          throw Rejected(item, run, "capture", origin.ToString());
        if (!WorldMatches(item, floor, revision))
          throw Rejected(item, run, "capture", "stale-world-source");
        if (item.m_dropPrefab &&
            item.m_dropPrefab.name == "TorrorexUS_DreamFragment" &&
            !Special(item))
          throw Rejected(item, run, "capture", "unconfirmed-fragments");
      }
      foreach (ItemDrop.ItemData item in inventory.GetAllItems())
      {
        Complete(item, run);
        var evidence = Items.GetValue(item, _ => new Evidence());
        // A capture made outside a world unbinds its items, and a world capture binds them to the
        // given floor and revision.
        evidence.Floor = world ? floor : 0;
        evidence.Revision = world ? revision : 0;
      }
    }
    internal static InvalidDataException Rejected(ItemDrop.ItemData item, string run,
        string stage, string reason, int floor = 0, string prefab = null, string source = null,
        string operation = "inventory")
    {
      // The floor shown falls back to the current manager's floor, then to 0.
      source ??= item != null && Items.TryGetValue(item, out var evidence) ? evidence.Source : "unverified";
      prefab ??= item?.m_dropPrefab ? item.m_dropPrefab.name : "<unresolved>";
      var manager = DreamRunManager.Current;
      return new InvalidDataException(
        "[DreamItem] source=" + source + " prefab=" + prefab + " run=" + run +
        " floor=" + (floor > 0 ? floor : manager ? manager.Floor : 0) +
        " operation=" + operation + " stage=" + stage + " rejected=" + reason);
    }
    internal static bool SameWorld(string run, int floor, int revision, string other,
        int otherFloor, int otherRevision)
    {
      return ValidRun(run) && run == other && floor > 0 && revision > 0 && floor == otherFloor &&
             revision == otherRevision;
    }
    internal static bool OrdinaryWorld(string run, int floor, int revision) =>
        string.IsNullOrEmpty(run) && floor == 0 && revision == 0;

    internal static bool CanStamp(string id, int floor, int revision, string run,
        int expectedFloor, int expectedRevision)
    {
      // The expected world must be a dream world, and the stamp must be either blank (empty id,
      // floor and revision 0) or exactly that world.
      return ValidRun(run) && expectedFloor > 0 && expectedRevision > 0 &&
             ((string.IsNullOrEmpty(id) && floor == 0 && revision == 0) ||
              SameWorld(run, expectedFloor, expectedRevision, id, floor, revision));
    }
  }
}
