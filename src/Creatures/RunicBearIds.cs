/*
 * Three plain string names, without the mod's TorrorexUS_ prefix.
 */
namespace ElbeTec.Creatures;

internal static class RunicBearIds
{
    internal const string Cave = "BearCave";
    internal const string NativeSleeping = "Bjorn_sleeping";
    internal const string Slam = "bjorn_slam";
}
