/*
 * Patches ItemDrop.AutoStackItems so that two ground items merge only when their names match and
 * their dream origins agree. The transpiler swaps the method's single string inequality test for
 * Different, which adds Allowed's provenance check to the name test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ElbeTec.Dreams
{
    /// <summary>Native ground item auto-stacking only merges items whose dream origin allows it.</summary>
    [HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
    internal static class DreamWorldItemStacking
    {
        /// <summary>
        /// Two ordinary-world items stack if the boundary admits both. Otherwise both stamps must
        /// be valid and from the same world, and neither item may be a fragment. Both items must
        /// then pass EstablishWorld and Complete, checked in order and stopping at the first
        /// failure.
        /// </summary>
        internal static bool Allowed(ItemDrop.ItemData left, DreamSpawnScope.Stamp a, ItemDrop.ItemData right, DreamSpawnScope.Stamp b)
        {
            if (DreamItemProvenance.OrdinaryWorld(a.Id, a.Floor, a.Revision) && DreamItemProvenance.OrdinaryWorld(b.Id, b.Floor, b.Revision))
                return DreamItemBoundary.Admit(null, left, false, 0, 0) && DreamItemBoundary.Admit(null, right, false, 0, 0);
            if (!a.Valid || !b.Valid || !DreamItemProvenance.SameWorld(a.Id, a.Floor, a.Revision, b.Id, b.Floor, b.Revision)
                || DreamItemBoundary.Fragment(left) || DreamItemBoundary.Fragment(right)) return false;
            return DreamItemProvenance.EstablishWorld(left, a) && DreamItemProvenance.EstablishWorld(right, b)
                && DreamItemProvenance.Complete(left, a.Id) && DreamItemProvenance.Complete(right, b.Id);
        }

        static bool Different(string leftName, string rightName, ItemDrop left, ItemDrop right)
        { return leftName != rightName || !Allowed(left.m_itemData, DreamSpawnScope.Source(left), right.m_itemData, DreamSpawnScope.Source(right)); }

        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> input, MethodBase __originalMethod)
        {
            // Single throws unless the method has exactly one ItemDrop local; that local becomes
            // Different's right-hand drop.
            LocalVariableInfo candidate = __originalMethod.GetMethodBody().LocalVariables.Single(v => v.LocalType == typeof(ItemDrop));
            int replaced = 0;
            foreach (CodeInstruction instruction in input)
            {   if (instruction.opcode != OpCodes.Call || !(instruction.operand is MethodInfo called) || called.DeclaringType != typeof(string) || called.Name != "op_Inequality")
                { yield return instruction; continue; }
                // Labels that reached the call must reach the added arguments and the condition, not only String.op_Inequality.
                CodeInstruction first = new CodeInstruction(instruction) { opcode = OpCodes.Ldarg_0, operand = null };
                CodeInstruction compare = new CodeInstruction(OpCodes.Call, typeof(DreamWorldItemStacking).GetMethod("Different", BindingFlags.NonPublic | BindingFlags.Static));
                // End-of-exception-block markers move to the new call, so a protected region
                // closes after the whole replacement rather than before its added arguments.
                for (int b = first.blocks.Count - 1; b >= 0; b--) if (first.blocks[b].blockType == ExceptionBlockType.EndExceptionBlock) { compare.blocks.Insert(0, first.blocks[b]); first.blocks.RemoveAt(b); }
                yield return first;
                yield return candidate.LocalIndex <= 255 ? new CodeInstruction(OpCodes.Ldloc_S, (byte)candidate.LocalIndex) : new CodeInstruction(OpCodes.Ldloc, (short)candidate.LocalIndex);
                yield return compare;
                replaced++;
            }
            // The transpiler must never install a partial or missed join.
            if (replaced != 1) throw new InvalidOperationException("Unsupported native ItemDrop auto-stack comparison: " + replaced);
        }
    }
}
