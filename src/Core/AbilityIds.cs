/*
 * String ids for the two abilities and two debug entries.
 */
namespace ElbeTec.Core;

public static class AbilityIds
{
    public const string Shift = "shift";
    public const string Telekinesis = "telekinesis";
    public const string DebugSuccess = "debug_success";
    public const string DebugRejected = "debug_rejected";
}
