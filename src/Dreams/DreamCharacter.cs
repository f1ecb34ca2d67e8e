/*
 * Swaps one Player object between its real character and a saved dream character, in place.
 * Capture turns the inventory, vitals, regen timers, foods, status effects, hidden and ammo slot
 * cells and ability cooldowns into a DreamCharacterState, and Validate bounds-checks such a state.
 * Enter keeps references to the player's own item, food and status-effect collections. It then
 * overwrites those private fields through Harmony accessors with decoded dream objects and
 * publishes the context as the static Current. Restore writes the kept references back and clears
 * Current. Switching is true during either swap, and DreamGameplayRestrictions.Refresh runs around
 * each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using HarmonyLib;
using ElbeTec.Abilities.Shift;
using ElbeTec.Concentration;

namespace ElbeTec.Dreams;

/// <summary>
/// Serialisable copy of a Vector3, with implicit conversions both ways, used for the saved
/// character position.
/// </summary>
[Serializable, DataContract]
internal struct DreamPoint
{
    [DataMember] public float x, y, z;
    public static implicit operator UnityEngine.Vector3(DreamPoint p) { return new(p.x, p.y, p.z); }
    public static implicit operator DreamPoint(UnityEngine.Vector3 p) { return new DreamPoint { x = p.x, y = p.y, z = p.z }; }
    /// <summary>
    /// True only when no component is NaN or infinite; Validate rejects a state whose position
    /// fails this.
    /// </summary>
    internal bool Finite { get { return FiniteValue(x) && FiniteValue(y) && FiniteValue(z); } }
    internal static bool FiniteValue(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
}

/// <summary>
/// Data-contract checkpoint of one character; Capture and New produce it, Validate checks it, and
/// Enter and Restore apply it.
/// </summary>
[Serializable, DataContract]
internal sealed class DreamCharacterState
{
    /// <summary>
    /// Base64 of the inventory's native ZPackage save; DecodeInventory accepts it only when the
    /// package's leading int is 110 and every counted item survives loading.
    /// </summary>
    [DataMember] public string inventory;
    /// <summary>
    /// With EmitDefaultValue false, zero dimensions are left out of the output; Validate accepts
    /// zero width only together with zero height.
    /// </summary>
    [DataMember(EmitDefaultValue = false)] public int inventoryWidth;
    [DataMember(EmitDefaultValue = false)] public int inventoryHeight;
    [DataMember(EmitDefaultValue = false)] public int inventoryLootRows;
    [DataMember] public float health, maxHealth, stamina, maxStamina, eitr, maxEitr, concentration, guardianCooldown,
        staminaTimer, eitrTimer, foodTimer, foodRegenTimer, adrenaline, adrenalineTimer, adrenalinePower;
    /// <summary>
    /// Capture fills this by dividing a ZDO long by 1e7, so a stored 600000000 becomes 60.0;
    /// Validate requires it finite and non-negative.
    /// </summary>
    [DataMember] public double passiveCooldown;
    [DataMember] public DreamPoint position;
    /// <summary>
    /// Slots hold grid cells rather than items; RestoreSlots looks up whatever item sits at each
    /// cell once the matching inventory is installed.
    /// </summary>
    [DataMember] public DreamSlot hiddenLeft, hiddenRight, ammo;
    [DataMember] public Dictionary<string, float> cooldowns = new();
    [DataMember] public List<DreamFood> foods = new();
    [DataMember] public List<DreamEffect> effects = new();
}

[Serializable, DataContract]
internal sealed class DreamFood
{
    [DataMember] public string name;
    [DataMember] public float time, health, stamina, eitr;
}

/// <summary>
/// One status effect, keyed by its object name; RestoreEffects re-adds it by the stable hash of
/// that name, and fields carries values captured by DreamEffectState.
/// </summary>
[Serializable, DataContract]
internal sealed class DreamEffect
{
    [DataMember] public string name;
    [DataMember] public float time, duration;
    [DataMember] public List<DreamScalar> fields = new();
}

/// <summary>
/// Owns one active dream switch for one player, keeping the real collections so Restore can put
/// them back unchanged.
/// </summary>
internal sealed class DreamCharacterContext
{
    /// <summary>
    /// Harmony field refs to private game fields; assigning through one replaces the object's own
    /// field, which is how whole lists are swapped without copying their items.
    /// </summary>
    private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> Items =
        AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");
    private static readonly AccessTools.FieldRef<Player, List<Player.Food>> Foods =
        AccessTools.FieldRefAccess<Player, List<Player.Food>>("m_foods");
    private static readonly AccessTools.FieldRef<Player, float> Stamina =
        AccessTools.FieldRefAccess<Player, float>("m_stamina");
    private static readonly AccessTools.FieldRef<Player, float> Eitr =
        AccessTools.FieldRefAccess<Player, float>("m_eitr");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Ammo =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_ammoItem");
    /// <summary>
    /// Delegate to the private visual-equipment refresh, called after hidden and ammo slots change
    /// so the shown model matches them.
    /// </summary>
    private static readonly Action<Humanoid, VisEquipment, bool> SetupVisuals =
        AccessTools.MethodDelegate<Action<Humanoid, VisEquipment, bool>>(
            AccessTools.Method(typeof(Humanoid), "SetupVisEquipment"));
    private static readonly AccessTools.FieldRef<Player, float> StaminaTimer =
        AccessTools.FieldRefAccess<Player, float>("m_staminaRegenTimer");
    private static readonly AccessTools.FieldRef<Player, float> EitrTimer =
        AccessTools.FieldRefAccess<Player, float>("m_eitrRegenTimer");
    private static readonly AccessTools.FieldRef<Player, float> FoodTimer =
        AccessTools.FieldRefAccess<Player, float>("m_foodUpdateTimer");
    private static readonly AccessTools.FieldRef<Player, float> FoodRegenTimer =
        AccessTools.FieldRefAccess<Player, float>("m_foodRegenTimer");
    private static readonly AccessTools.FieldRef<Player, float> Adrenaline =
        AccessTools.FieldRefAccess<Player, float>("m_adrenaline");
    private static readonly AccessTools.FieldRef<Player, float> AdrenalineTimer =
        AccessTools.FieldRefAccess<Player, float>("m_adrenalineDegenTimer");
    private static readonly AccessTools.FieldRef<Player, float> AdrenalinePower =
        AccessTools.FieldRefAccess<Player, float>("m_adrenalineGuardianPower");
    private static readonly Action<Player, float, bool> SetMaxEitr =
        AccessTools.MethodDelegate<Action<Player, float, bool>>(
            AccessTools.Method(typeof(Player), "SetMaxEitr"));
    /// <summary>
    /// Clears the player's queued actions before each swap.
    /// </summary>
    private static readonly Action<Player> ClearActions =
        AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "ClearActionQueue"));
    private static readonly Action<Inventory, bool, bool> Changed =
        AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed"));
    private static readonly AccessTools.FieldRef<SEMan, List<StatusEffect>> Effects =
        AccessTools.FieldRefAccess<SEMan, List<StatusEffect>>("m_statusEffects");
    private static readonly AccessTools.FieldRef<SEMan, HashSet<int>> EffectHashes =
        AccessTools.FieldRefAccess<SEMan, HashSet<int>>("m_statusEffectsHashSet");
    /// <summary>
    /// Removes or re-triggers an effect's start visuals, so real effects stay invisible while their
    /// list is detached and reappear when it is restored.
    /// </summary>
    private static readonly Action<StatusEffect> HideEffect =
        AccessTools.MethodDelegate<Action<StatusEffect>>(AccessTools.Method(typeof(StatusEffect), "RemoveStartEffects"));
    private static readonly Action<StatusEffect> ShowEffect =
        AccessTools.MethodDelegate<Action<StatusEffect>>(AccessTools.Method(typeof(StatusEffect), "TriggerStartEffects"));
    private static readonly AccessTools.FieldRef<StatusEffect, float> EffectTime =
        AccessTools.FieldRefAccess<StatusEffect, float>("m_time");
    /// <summary>
    /// At most one context exists at a time: Enter throws while this is set, and Restore or
    /// ForgetDestroyed clear it.
    /// </summary>
    internal static DreamCharacterContext Current { get; private set; }
    internal bool Switching { get; private set; }
    /// <summary>
    /// Set in Enter once the dream item list is installed and cleared at the start of Restore;
    /// IsDreamInventory and InstallEconomyInventory depend on it.
    /// </summary>
    internal bool DreamItemsInstalled { get; private set; }
    internal double PassiveCooldown { get; private set; }
    internal static bool IsDreamInventory(Player player) { return Current?.DreamItemsInstalled == true && ReferenceEquals(Current.Player, player); }
    /// <summary>
    /// Yields 0 and false unless the given player currently holds the dream inventory.
    /// </summary>
    internal static bool TryGetPassiveCooldown(Player player, out double until)
    {
        until = IsDreamInventory(player) ? Current.PassiveCooldown : 0;
        return IsDreamInventory(player);
    }
    internal static bool TrySetPassiveCooldown(Player player, double until)
    {
        if (!IsDreamInventory(player)) return false;
        Current.PassiveCooldown = until;
        return true;
    }
    /// <summary>
    /// Unity's destroyed-object check makes Current.Player false once the player is gone; the
    /// context is then dropped and its concentration resource disposed, with no state restored.
    /// </summary>
    internal static void ForgetDestroyed()
    {
        if (Current == null || Current.Player) return;
        Current.resource?.Dispose();
        Current = null;
        DreamGameplayRestrictions.Refresh();
    }
    /// <summary>
    /// A Guid in "N" format, checked in Enter and handed to DreamItemProvenance.
    /// </summary>
    internal readonly string RunId;
    internal readonly Player Player;
    internal readonly Inventory RealInventory;
    internal readonly DreamCharacterState Real;
    /// <summary>
    /// References to the player's own food, effect, hash and item collections, captured before
    /// Enter replaces them and written back by Restore.
    /// </summary>
    internal readonly List<Player.Food> RealFoods;
    private readonly List<StatusEffect> realEffects;
    private readonly HashSet<int> realHashes;
    private readonly List<ItemDrop.ItemData> realItems;
    /// <summary>
    /// Array copy of the items equipped before the switch, so Enter and Restore can re-flag them.
    /// </summary>
    private readonly ItemDrop.ItemData[] realEquipped;
    private IDisposable resource;

    /// <summary>
    /// Strips every effect with this name hash from the kept real list and hash set, so Restore
    /// does not bring it back.
    /// </summary>
    internal void ConsumePermit()
    {
        int hash = "TorrorexUS_SE_Dreaming".GetStableHashCode();
        realEffects.RemoveAll(effect => effect.NameHash() == hash);
        realHashes.Remove(hash);
    }
    /// <summary>
    /// Snapshots the real state first; RealInventory is a separate decoded copy of that snapshot,
    /// not the live inventory.
    /// </summary>
    private DreamCharacterContext(Player player, string runId)
    {
        RunId = runId;
        Player = player; Real = Capture(player);
        RealInventory = DecodeInventory(Real.inventory, player.GetInventory()); realItems = Items(player.GetInventory());
        RealFoods = Foods(player); realEquipped = player.GetInventory().GetEquippedItems().ToArray();
        realEffects = Effects(player.GetSEMan()); realHashes = EffectHashes(player.GetSEMan());
    }

    /// <summary>
    /// Validation, decoding and provenance checks run before Current is set, so a bad checkpoint
    /// throws with the player untouched; any failure after that point rolls back through Restore
    /// and then rethrows.
    /// </summary>
    internal static DreamCharacterContext Enter(Player player, DreamCharacterState dream, string runId)
    {
        // Requires DreamSaveBoundary.Ready and no switch already in progress.
        if (Current != null || !DreamSaveBoundary.Ready) throw new InvalidOperationException("Dream save boundary unavailable or already active.");
        if (!Guid.TryParseExact(runId, "N", out _)) throw new ArgumentException("Invalid dream run identity.", nameof(runId));
        Validate(dream);
        var inventory = DecodeInventory(dream.inventory, player.GetInventory());
        DreamItemProvenance.AcceptSnapshot(inventory, runId);
        DreamInventoryPlacement.RecoverHidden(inventory, player.GetInventory());
        var foods = DecodeFoods(dream.foods); var context = new DreamCharacterContext(player, runId); Current = context;
        try
        {
            context.Switching = true; DreamGameplayRestrictions.Refresh(); ClearActions(player); player.UnequipAllItems();
            // UnequipAllItems cleared these flags; setting them again on the detached real items
            // lets Restore's Equip find and re-equip them later.
            foreach (var item in context.realEquipped) item.m_equipped = true;
            // Hidden and ammo slots are nulled so they stop pointing at real items while dream
            // items are installed.
            HiddenLeft(player) = HiddenRight(player) = Ammo(player) = null;
            foreach (var effect in context.realEffects) HideEffect(effect);
            // The dream gets a fresh effect list and hash set, leaving the real ones intact inside
            // the context.
            Effects(player.GetSEMan()) = new(); EffectHashes(player.GetSEMan()) = new();
            // The live inventory now uses the decoded dream inventory's own item list.
            Items(player.GetInventory()) = inventory.GetAllItems(); context.DreamItemsInstalled = true; context.PassiveCooldown = dream.passiveCooldown; Foods(player) = foods;
            // The concentration resource is kept so Restore and ForgetDestroyed can dispose it; it
            // stays null when there is no ConcentrationService.
            context.resource = ConcentrationService.Current?.BeginDream(player, dream.concentration);
            // Vitals come first, then effects, then equipment from the dream items' equipped
            // flags; RestoreSlots follows and needs the dream items in place to find its cells.
            context.Apply(dream); context.RestoreEffects(dream.effects); context.Equip();
            context.RestoreSlots(dream); DreamItemBoundary.TagInventory(player.GetInventory()); Changed(player.GetInventory(), false, false); return context;
        }
        catch { context.Restore(); throw; }
        finally { context.Switching = false; }
    }
    /// <summary>
    /// Does nothing unless this context is Current; Current is cleared only after every step in the
    /// try succeeds.
    /// </summary>
    internal void Restore()
    {
        if (!ReferenceEquals(Current, this)) return;
        DreamSpawnScope.Stamp spawn = DreamSpawnScope.Begin(new DreamSpawnScope.Stamp());
        Switching = true;
        DreamItemsInstalled = false;
        try
        {
        ClearActions(Player); Player.UnequipAllItems(); HiddenLeft(Player) = HiddenRight(Player) = Ammo(Player) = null;
        // Dream effects are removed while the dream lists are still attached, and then the real
        // collections are put back.
        Player.GetSEMan().RemoveAllStatusEffects(true); Items(Player.GetInventory()) = realItems; Foods(Player) = RealFoods;
        Effects(Player.GetSEMan()) = realEffects; EffectHashes(Player.GetSEMan()) = realHashes;
        // Start visuals hidden in Enter are re-triggered, the concentration resource is released,
        // and vitals revert to the snapshot taken at construction.
        foreach (var effect in realEffects) ShowEffect(effect); resource?.Dispose(); resource = null; Apply(Real);
        // The dream inventory was unequipped above, so these real items are flagged again for
        // Equip to pick up.
        foreach (var item in realEquipped) item.m_equipped = true;
        Equip(); RestoreSlots(Real); Changed(Player.GetInventory(), false, false); Current = null;
        }
        finally
        {
            // In the finally block, so the spawn scope, Switching and the gameplay restrictions
            // are reset even when a restore step throws.
            DreamSpawnScope.End(spawn);
            Switching = false;
            DreamGameplayRestrictions.Refresh();
        }
    }
    /// <summary>
    /// Writes a state's maxima first, then current values, timers, adrenaline, the passive cooldown
    /// and ability cooldowns onto the player.
    /// </summary>
    private void Apply(DreamCharacterState state)
    {
        Player.SetMaxHealth(state.maxHealth, false); Player.SetMaxStamina(state.maxStamina, false); SetMaxEitr(Player, state.maxEitr, false);
        Player.SetHealth(state.health); Stamina(Player) = state.stamina; Eitr(Player) = state.eitr; Player.m_guardianPowerCooldown = state.guardianCooldown;
        StaminaTimer(Player) = state.staminaTimer; EitrTimer(Player) = state.eitrTimer; FoodTimer(Player) = state.foodTimer; FoodRegenTimer(Player) = state.foodRegenTimer;
        Adrenaline(Player) = state.adrenaline; AdrenalineTimer(Player) = state.adrenalineTimer; AdrenalinePower(Player) = state.adrenalinePower;
        // Each component call is skipped when that component is absent.
        Player.GetComponent<DefensiveShiftController>()?.SwitchCharacterContext(state.passiveCooldown);
        Player.GetComponent<Abilities.AbilityController>()?.RestoreCooldowns(state.cooldowns);
    }
    /// <summary>
    /// Items arrive already flagged as equipped; clearing the flag before EquipItem makes the equip
    /// call run for each one. The list is copied to an array because flags change inside the loop.
    /// </summary>
    private void Equip()
    {
        foreach (var item in Player.GetInventory().GetEquippedItems().ToArray()) { item.m_equipped = false; Player.EquipItem(item, false); }
    }
    /// <summary>
    /// An absent slot maps to null; a present slot whose cell is empty throws, which inside Enter
    /// triggers the rollback.
    /// </summary>
    private void RestoreSlots(DreamCharacterState state)
    {
        ItemDrop.ItemData Find(DreamSlot slot) { return !slot.present ? null : Player.GetInventory().GetItemAt(slot.x, slot.y) ?? throw new FormatException("Dream equipment slot is missing."); }
        HiddenLeft(Player) = Find(state.hiddenLeft); HiddenRight(Player) = Find(state.hiddenRight); Ammo(Player) = Find(state.ammo);
        SetupVisuals(Player, Player.GetVisEquipment(), false);
    }
    /// <summary>
    /// Null gives an absent slot; an item that is not in the given inventory throws rather than
    /// recording a cell from another container.
    /// </summary>
    private static DreamSlot Slot(ItemDrop.ItemData item, Inventory inventory)
    {
        if (item == null) return default;
        if (!inventory.ContainsItem(item)) throw new InvalidOperationException("Equipment references an item outside its character inventory.");
        return new DreamSlot { present = true, x = item.m_gridPos.x, y = item.m_gridPos.y };
    }
    /// <summary>
    /// Unlike Slot, ammo outside the inventory is recorded as absent instead of throwing.
    /// </summary>
    internal static DreamSlot AmmoSlot(ItemDrop.ItemData item, Inventory inventory)
    {
        if (item == null || !inventory.ContainsItem(item)) return default;
        return Slot(item, inventory);
    }
    /// <summary>
    /// A dream inventory is tagged before saving. Concentration falls back to 0 without a
    /// ConcentrationService, and cooldowns fall back to an empty map without an AbilityController.
    /// </summary>
    internal static DreamCharacterState Capture(Player player)
    {
        if (IsDreamInventory(player)) DreamItemBoundary.TagInventory(player.GetInventory());
        var package = new ZPackage(); player.GetInventory().Save(package);
        var state = new DreamCharacterState { inventory = Convert.ToBase64String(package.GetArray()), position = player.transform.position,
            inventoryWidth = player.GetInventory().GetWidth(), inventoryHeight = player.GetInventory().GetHeight(),
            inventoryLootRows = DreamInventoryPlacement.LootRows(player.GetInventory()),
            health = player.GetHealth(), maxHealth = player.GetMaxHealth(), stamina = player.GetStamina(), maxStamina = player.GetMaxStamina(),
            eitr = player.GetEitr(), maxEitr = player.GetMaxEitr(), concentration = ConcentrationService.Current?.Amount(player) ?? 0f,
            guardianCooldown = player.m_guardianPowerCooldown, staminaTimer = StaminaTimer(player), eitrTimer = EitrTimer(player),
            foodTimer = FoodTimer(player), foodRegenTimer = FoodRegenTimer(player), adrenaline = Adrenaline(player), adrenalineTimer = AdrenalineTimer(player),
            adrenalinePower = AdrenalinePower(player), passiveCooldown = player.GetComponent<ZNetView>().GetZDO().GetLong("torrorex.utilitysorcery.zdo.defensive_shift.cooldown", 0L) / 1e7, cooldowns = player.GetComponent<Abilities.AbilityController>()?.SnapshotCooldowns() ?? new(),
            hiddenLeft = Slot(HiddenLeft(player), player.GetInventory()), hiddenRight = Slot(HiddenRight(player), player.GetInventory()), ammo = AmmoSlot(Ammo(player), player.GetInventory()) };
        foreach (var food in player.GetFoods()) state.foods.Add(new DreamFood { name = food.m_name, time = food.m_time, health = food.m_health, stamina = food.m_stamina, eitr = food.m_eitr });
        foreach (var effect in player.GetSEMan().GetStatusEffects())
            state.effects.Add(new DreamEffect { name = effect.name, time = EffectTime(effect), duration = effect.m_ttl, fields = DreamEffectState.Capture(effect) });
        return state;
    }

    /// <summary>
    /// Builds a starting state: an empty inventory with the player's dimensions, and health and
    /// stamina at the base values. Eitr, position, foods, effects and cooldowns are left at their
    /// defaults.
    /// </summary>
    internal static DreamCharacterState New(Player player, int slot, bool allowItemTransfer = false)
    {
        var inventory = new Inventory("Dream starting item", null, player.GetInventory().GetWidth(), player.GetInventory().GetHeight());
        var source = player.GetInventory().GetItemAt(slot, 0);
        // Only with allowItemTransfer is the item at column slot of row 0 added, by reference, to
        // the temporary inventory; the player's own list is not changed.
        if (allowItemTransfer && source != null) Items(inventory).Add(source);
        var package = new ZPackage(); inventory.Save(package);
        return new DreamCharacterState { inventory = Convert.ToBase64String(package.GetArray()), inventoryWidth = inventory.GetWidth(), inventoryHeight = inventory.GetHeight(), inventoryLootRows = DreamInventoryPlacement.LootRows(player.GetInventory()), health = player.m_baseHP, maxHealth = player.m_baseHP,
            stamina = player.m_baseStamina, maxStamina = player.m_baseStamina };
    }
    /// <summary>
    /// Width and height come from the template, not from the saved dimensions.
    /// </summary>
    private static Inventory DecodeInventory(string encoded, Inventory template)
    {
        var inventory = new Inventory("Dream decoded items", null, template.GetWidth(), template.GetHeight());
        // Reads the version int and item count ushort, then rewinds so Load parses the whole
        // package. If the count is 12 but only 11 items load, the check after Load throws.
        var package = new ZPackage(Convert.FromBase64String(encoded)); int version = package.ReadInt(); ushort count = package.ReadUShort(); package.SetPos(0);
        if (version != 110) throw new InvalidOperationException("Unsupported native inventory schema.");
        inventory.Load(package);
        if (inventory.NrOfItems() != count) throw new InvalidOperationException("A dream item prefab is missing; checkpoint preserved.");
        return inventory;
    }
    /// <summary>
    /// Validates, decodes and re-saves; true only when the re-encoded base64 matches the stored
    /// string exactly. Validation and decode errors propagate as exceptions.
    /// </summary>
    internal static bool VerifyCheckpoint(Player player, DreamCharacterState state)
    {
        Validate(state);
        var decoded = DecodeInventory(state.inventory, player.GetInventory());
        var package = new ZPackage(); decoded.Save(package);
        return Convert.ToBase64String(package.GetArray()) == state.inventory;
    }
    /// <summary>
    /// Replaces dream inventory contents from a state while the dream is installed. When a cell
    /// already holds an item with the same drop prefab, that object is kept and its stack, quality
    /// and durability are overwritten; otherwise the decoded item is used.
    /// </summary>
    internal void InstallEconomyInventory(DreamCharacterState state)
    {
        if (!DreamItemsInstalled || Switching) throw new InvalidOperationException("Dream inventory is unavailable.");
        var target = Player.GetInventory(); DreamItemBoundary.TagInventory(target);
        var decoded = DecodeInventory(state.inventory, target); DreamItemProvenance.AcceptSnapshot(decoded, RunId);
        DreamInventoryPlacement.RecoverHidden(decoded, target);
        var saved = decoded.GetAllItems().Select(saved =>
        {
            var current = target.GetItemAt(saved.m_gridPos.x, saved.m_gridPos.y);
            if (current == null || current.m_dropPrefab != saved.m_dropPrefab) return saved;
            current.m_stack = saved.m_stack;
            current.m_quality = saved.m_quality;
            current.m_durability = saved.m_durability;
            return current;
        }).ToList();
        // The list built above replaces the live item list wholesale, so items without a saved
        // counterpart are gone.
        Items(target) = saved;
        DreamItemBoundary.TagInventory(target);
        Changed(target, false, false); SetupVisuals(Player, Player.GetVisEquipment(), false);
    }
    /// <summary>
    /// Any unknown food name throws, so the whole list is rejected rather than partly restored.
    /// </summary>
    private static List<Player.Food> DecodeFoods(List<DreamFood> saved)
    {
        var foods = new List<Player.Food>();
        foreach (var food in saved)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(food.name); if (!prefab) throw new InvalidOperationException("Missing dream food: " + food.name);
            foods.Add(new Player.Food { m_name = food.name, m_item = prefab.GetComponent<ItemDrop>().m_itemData, m_time = food.time, m_health = food.health, m_stamina = food.stamina, m_eitr = food.eitr });
        }
        return foods;
    }
    /// <summary>
    /// Each effect is added by name hash and its captured fields are restored; ttl and elapsed time
    /// are set last.
    /// </summary>
    private void RestoreEffects(List<DreamEffect> saved)
    {
        foreach (var savedEffect in saved)
        {
            var effect = Player.GetSEMan().AddStatusEffect(savedEffect.name.GetStableHashCode(), false);
            if (!effect) throw new InvalidOperationException("Missing dream status effect: " + savedEffect.name);
            DreamEffectState.Restore(effect, savedEffect.fields);
            effect.m_ttl = savedEffect.duration; EffectTime(effect) = savedEffect.time;
        }
    }
    /// <summary>
    /// Rejects a checkpoint outside these caps: inventory text up to 4194304 characters, 64
    /// cooldowns, 32 foods, 128 effects, dimensions 0..32 and slot cells 0..255.
    /// </summary>
    internal static void Validate(DreamCharacterState state)
    {
        if (state == null || string.IsNullOrEmpty(state.inventory) || state.inventory.Length > 4194304 || state.foods == null || state.effects == null ||
            state.cooldowns == null || state.cooldowns.Count > 64 || state.foods.Count > 32 || state.effects.Count > 128 || !state.position.Finite) throw new FormatException("Invalid dream character checkpoint.");
        if (state.inventoryWidth < 0 || state.inventoryHeight < 0 || state.inventoryWidth > 32 || state.inventoryHeight > 32 ||
            (state.inventoryWidth == 0) != (state.inventoryHeight == 0)) throw new FormatException("Invalid dream inventory dimensions.");
        // Loot rows may not exceed the height, or 4 when no dimensions are stored; for example a
        // height of 5 allows 0..5.
        if (state.inventoryLootRows < 0 || state.inventoryLootRows > (state.inventoryHeight == 0 ? 4 : state.inventoryHeight))
            throw new FormatException("Invalid ordinary dream inventory rows.");
        foreach (float value in new[] { state.health, state.maxHealth, state.stamina, state.maxStamina, state.eitr, state.maxEitr, state.concentration, state.guardianCooldown })
            if (!ConcentrationPool.Valid(value)) throw new FormatException("Invalid dream resource.");
        foreach (float value in new[] { state.staminaTimer, state.eitrTimer, state.foodTimer, state.foodRegenTimer, state.adrenaline, state.adrenalineTimer, state.adrenalinePower })
            if (!DreamPoint.FiniteValue(value)) throw new FormatException("Invalid dream resource timer.");
        if (double.IsNaN(state.passiveCooldown) || double.IsInfinity(state.passiveCooldown) || state.passiveCooldown < 0)
            throw new FormatException("Invalid dream passive cooldown.");
        foreach (var cooldown in state.cooldowns)
            if (string.IsNullOrEmpty(cooldown.Key) || cooldown.Key.Length > 128 || !ConcentrationPool.Valid(cooldown.Value))
                throw new FormatException("Invalid dream ability cooldown.");
        foreach (var slot in new[] { state.hiddenLeft, state.hiddenRight, state.ammo })
            if (slot.present && (slot.x < 0 || slot.y < 0 || slot.x > byte.MaxValue || slot.y > byte.MaxValue))
                throw new FormatException("Invalid dream equipment slot.");
        // Health must be positive and no more than max health, and stamina and eitr may not exceed
        // their maxima.
        if (state.health <= 0 || state.maxHealth <= 0 || state.health > state.maxHealth || state.stamina > state.maxStamina || state.eitr > state.maxEitr)
            throw new FormatException("Invalid dream health or capacity.");
        // The decode result is discarded; the call only makes malformed base64 throw here.
        Convert.FromBase64String(state.inventory); foreach (var food in state.foods)
            if (food == null || string.IsNullOrEmpty(food.name) || !ConcentrationPool.Valid(food.time) || !ConcentrationPool.Valid(food.health) || !ConcentrationPool.Valid(food.stamina) || !ConcentrationPool.Valid(food.eitr)) throw new FormatException("Invalid dream food.");
        foreach (var effect in state.effects)
        {
            // Each effect may carry at most 512 fields; a field needs an owner and a name of up to
            // 256 characters each, and a value of at most 16384 characters.
            if (effect == null || string.IsNullOrEmpty(effect.name) || !ConcentrationPool.Valid(effect.time) || !ConcentrationPool.Valid(effect.duration) || effect.fields == null || effect.fields.Count > 512) throw new FormatException("Invalid dream effect.");
            foreach (var field in effect.fields)
                if (field == null || string.IsNullOrEmpty(field.owner) || field.owner.Length > 256 || string.IsNullOrEmpty(field.name) || field.name.Length > 256 || (field.value != null && field.value.Length > 16384))
                throw new FormatException("Invalid dream effect field.");
        }
    }
}
