/*
 * Reroutes Player.Update's reads of the Use and JoyUse buttons through ReadDown or ReadHeld. Each
 * read still queries ZInput, then asks a shared InteractionPressLatch whether sorcery is capturing
 * interaction. While it is, the game sees the button as unpressed, and a fresh press triggers
 * SorceryInput.UseInteraction instead.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace ElbeTec.Input;

[HarmonyPatch(typeof(Player), nameof(Player.Update))]
internal static class AbilityInteractionInput
{
    internal const string Use = "Use";
    internal const string JoyUse = "JoyUse";
    private static readonly InteractionPressLatch press = new();

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var down = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonDown));
        var held = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButton));
        var code = new List<CodeInstruction>(instructions);
        int count = 0;
        // Matches a string load of the button name immediately followed by the ZInput call. This
        // way the replacement receives that same name as its only argument.
        for (int i = 1; i < code.Count; i++)
            if (code[i - 1].opcode == OpCodes.Ldstr && code[i - 1].operand is string text
                && (text == Use || text == JoyUse) && (code[i].Calls(down) || code[i].Calls(held)))
            { code[i].operand = AccessTools.Method(typeof(AbilityInteractionInput),
                code[i].Calls(down) ? nameof(ReadDown) : nameof(ReadHeld)); code[i].opcode = OpCodes.Call; count++; }
        // Exactly four rewritten reads are required. Any other count throws, so the patch is not
        // applied partially.
        if (count != 4) throw new System.InvalidOperationException("Ability interaction interception expected four Use/JoyUse reads; got " + count);
        return code;
    }

    private static bool ReadDown(string name) => Read(name, true);
    private static bool ReadHeld(string name) => Read(name, false);
    private static bool Read(string name, bool down)
    {
        bool value = down ? ZInput.GetButtonDown(name) : ZInput.GetButton(name);
        // The latch is told whether either interaction button is still held, so a captured press
        // stays suppressed until both are released.
        bool suppress = press.Consume(SorceryInput.AllowsGameplayInput, SorceryInput.CapturesInteraction,
            down, value, ZInput.GetButton(Use) || ZInput.GetButton(JoyUse),
            UnityEngine.Time.frameCount, out bool invoke);
        if (invoke) SorceryInput.UseInteraction();
        return value && !suppress;
    }
}
