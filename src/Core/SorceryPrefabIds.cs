/*
 * Prefab names for the mod's creatures, status effects, items and world objects, grouped in nested
 * static classes; every name carries the TorrorexUS_ prefix.
 */
namespace ElbeTec.Core;

public static class SorceryPrefabIds
{
    public static class Creatures
    {
        public const string RunicDeer = "TorrorexUS_RunicDeer";
        public const string RunicBear = "TorrorexUS_RunicBear";
        /// <summary>
        /// A different name from the Bjorn_sleeping string held in RunicBearIds.
        /// </summary>
        public const string RunicBearSleeping = "TorrorexUS_RunicBearSleeping";
    }

    public static class Effects
    {
        /// <summary>
        /// Effect names begin with TorrorexUS_SE_ rather than the plain prefix.
        /// </summary>
        public const string Dreaming = "TorrorexUS_SE_Dreaming";
        public const string OffensiveShift = "TorrorexUS_SE_OffensiveShift";
    }


    public static class Items
    {
        public const string RunicAntler = "TorrorexUS_RunicAntler";
        public const string TremblingDust = "TorrorexUS_TremblingDust";
        public const string RunicClaw = "TorrorexUS_RunicClaw";
        public const string WeightlessDust = "TorrorexUS_WeightlessDust";
        public const string TremblingNeckTail = "TorrorexUS_TremblingNeckTail";
        public const string SorceryDust = "TorrorexUS_SorceryDust";
        public const string DreamPotion = "TorrorexUS_DreamPotion";
        public const string DreamFragment = "TorrorexUS_DreamFragment";
    }

    public static class World
    {
        public const string DreamRoom = "TorrorexUS_DreamRoom";
        public const string DreamTransition = "TorrorexUS_DreamTransition";
        public const string RunicBearStone = "TorrorexUS_RunicBearStone";
        /// <summary>
        /// Apart from its prefix, this matches the SorcerersMarkVisual config section name.
        /// </summary>
        public const string SorcerersMarkVisual = "TorrorexUS_SorcerersMarkVisual";
    }
}
