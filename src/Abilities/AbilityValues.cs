/*
 * Holds per-ability numbers as plain floats plus one int object limit; as a struct, each
 * assignment copies every field.
 */
namespace ElbeTec.Abilities
{
    internal struct AbilityValues
    {
        /// <summary>
        /// Each Base value sits just before its counterpart: Cost, Drain and Reserve.
        /// </summary>
        internal float BaseCost;
        internal float Cost;
        internal float BaseDrain;
        internal float Drain;
        internal float BaseReserve;
        internal float Reserve;
        internal float Range;
        internal float Cooldown;
        internal float AdditionalInvulnerability;
        internal float DamageBonusPercent;
        internal float VelocityBonusPercent;
        internal float ThrowSpeed;
        internal float ReturnSpeed;
        internal float ThrowPower;
        internal float ControlSpeedBonus;
        internal float ControlAccelerationBonus;
        internal float VerticalHeight;
        internal int MaxSuspendedObjects;
    }
}
