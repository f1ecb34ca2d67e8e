/*
 * Serializable records for dream boss receipts, ability parameter toggles and the shift modifier's
 * airShift switch.
 */
using System;
using System.Runtime.Serialization;
namespace ElbeTec.Progression;

[Serializable][DataContract]public sealed class DreamBossReceipt
{[DataMember]public string id = null!;[DataMember]public int skill;[DataMember]public float from;[DataMember]public float target;
[DataMember]public bool unlock,completed;}

[Serializable][DataContract]public sealed class AbilityParameterState
{
    /// <summary>
    /// Matches a parameter by id and stores whether it is enabled.
    /// </summary>
    [DataMember]public string? id;
    [DataMember]public bool enabled;
}

[Serializable][DataContract]public sealed class AbilityModifiers
{
    [DataMember]public ShiftModifierState shift = new();
}

[Serializable][DataContract]public sealed class ShiftModifierState
{
    [DataMember]public bool airShiftEnabled;
}
