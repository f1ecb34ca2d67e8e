/*
 * Serializable per-player sorcery state. It holds the fragment balance and the spend ledgers, the
 * capacity and regeneration upgrade counts and the mark tier. It also holds learned abilities and
 * modifiers, slot assignments and dream receipts.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElbeTec.Progression;

[Serializable][DataContract]public sealed class PlayerSorceryData
{
    /// <summary>
    /// LevelProgressionRules.Quote allows purchases only when version equals this value.
    /// </summary>
    public const int CurrentVersion = 6;
    [DataMember]public bool DreamAwakeningCompleted;
    [DataMember]public bool DreamEikthyrDefeated;
    [DataMember]public long slotFragmentsSpent;
    [DataMember]public List<DreamBossReceipt>? dreamBossReceipts;
    [DataMember]public int capacityUpgrades;
    [DataMember]public int regenUpgrades;
    /// <summary>
    /// Spendable fragment balance: upgrade purchases subtract their cost from it and debug grants
    /// add to it.
    /// </summary>
    [DataMember]public long fragments;
    [DataMember]public List<string>? dreamRewardReceipts;
    [DataMember]public long capacityFragmentsSpent;
    [DataMember]public long regenFragmentsSpent;
    [DataMember]public double passiveDefensiveShiftCooldownUntil;
    [DataMember]public long passiveDefensiveShiftCooldownWorld;
    [DataMember]public bool TranceUnlocked;
    [DataMember]public bool FirstAwakeningCompleted;
    [DataMember]public List<LearnedModifierState> learnedModifiers = new();
    [DataMember]public int version;
    [DataMember]public bool initiated;
    /// <summary>
    /// New data starts with slot 1 active.
    /// </summary>
    [DataMember]public int activeSlot = 1;
    [DataMember]public bool? MarkVisible;
    [DataMember]public int highestUnlockedMarkTier;
    [DataMember]public List<AbilitySlotState> slots = new();
    [DataMember]public List<LearnedAbilityState> learnedAbilities = new();
    [DataMember]public AbilityModifiers abilities = new();
}
