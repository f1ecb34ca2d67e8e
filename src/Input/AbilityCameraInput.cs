/*
 * Reroutes every ZInput.GetMouseScrollWheel call inside GameCamera.UpdateCamera to
 * ReadCameraScroll. ReadCameraScroll returns zero while sorcery input has captured the wheel. As a
 * result, the camera does not zoom while an ability is using the scroll.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace ElbeTec.Input;

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
internal static class AbilityCameraInput
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var original = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel));
        var replacement = AccessTools.Method(typeof(AbilityCameraInput), nameof(ReadCameraScroll));
        int count = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            // Each matching call is retargeted in place and counted. The opcode becomes a plain
            // call because the replacement is a static method.
            if (instruction.Calls(original)) { instruction.opcode = OpCodes.Call; instruction.operand = replacement; count++; }
            yield return instruction;
        }
        // A zero count means nothing matched, so the camera would keep zooming during scroll
        // capture. The patch still applies; only a warning is logged.
        if (count == 0)
            Jotunn.Logger.LogWarning("Telekinesis: camera wheel interception unavailable; inspect GameCamera.UpdateCamera.");
    }

    private static float ReadCameraScroll()
    {
        return SorceryInput.CapturesScroll
            ? 0f
            : ZInput.GetMouseScrollWheel();
    }
}
