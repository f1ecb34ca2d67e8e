/*
 * Serializable records for learned modifiers, slot assignments, and learned abilities with their
 * parameter toggles.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElbeTec.Progression;

[Serializable][DataContract]public sealed class LearnedModifierState
{
    /// <summary>
    /// level is the bought level and fragmentsSpent is this entry's spend ledger. SelectPower keeps
    /// power between 0 and level.
    /// </summary>
    [DataMember]public int level;
    [DataMember]public int power;
    [DataMember]public long fragmentsSpent;
    [DataMember]public string? abilityId; [DataMember]public string? id;
}

[Serializable][DataContract]public sealed class AbilitySlotState
{
    [DataMember]public int id;
    [DataMember]public string? abilityId;
}

[Serializable][DataContract]public sealed class LearnedAbilityState
{
    [DataMember]public int level;
    [DataMember]public int power;
    [DataMember]public long fragmentsSpent;
    [DataMember]public string? id;
    [DataMember] public List<AbilityParameterState> parameters = new();
}
