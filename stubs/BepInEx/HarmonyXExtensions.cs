// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which Lib.Harmony 2.4.3 lacks: removes every patch made under this Harmony id.
public static class HarmonyXExtensions
{
    public static void UnpatchSelf(this HarmonyLib.Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
