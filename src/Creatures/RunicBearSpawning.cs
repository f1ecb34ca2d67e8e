/*
 * Lets the Black Forest Bjorn rows of the base spawn list sometimes spawn a runic bear instead,
 * and makes the native spawn limits for those rows treat runic bears as Bjorn. One transpiler
 * rewrites SpawnSystem.Spawn so the prefab read from the spawn row passes through SelectPrefab
 * before Instantiate. A second transpiler reroutes the two limit checks in UpdateSpawnList to
 * Count and InRange, appending the spawn system, row list, event flag and salt to their arguments.
 * The eligibility helpers check that the row or list belongs to the list named by BaseList, so
 * other lists and event spawners keep native behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ElbeTec.Creatures;

/// <summary>
///     Narrow runic eligibility for native bear spawning. Only the base spawn
///     list's Bjorn rows are eligible, and the native spawn limits count runic
///     bears as Bjorn.
/// </summary>
internal static class RunicBearSpawning
{
    internal const string NativeBear = "Bjorn";
    internal const string BaseList = "_SpawnList_base";
    internal const string DayRow = "Bjorn DAY";
    internal const string NightRow = "Bjorn NIGHT";

    /// <summary>
    /// RunicPrefab compares ZDO prefab ids against these hashes, so both the awake and the sleeping
    /// variant count as runic bears.
    /// </summary>
    static readonly int BearHash = "TorrorexUS_RunicBear".GetStableHashCode();
    static readonly int SleepingHash = "TorrorexUS_RunicBearSleeping".GetStableHashCode();

    internal static bool NativeRow(string name, Heightmap.Biome biome)
    {
        return (name == DayRow || name == NightRow) && biome == Heightmap.Biome.BlackForest;
    }

    internal static bool Roll(float chance, float roll)
    {
        // Percent roll: a non-finite or non-positive chance never succeeds and 100 or more always
        // does; otherwise roll must fall below chance. With chance 5, a roll of 4.9 succeeds and a
        // roll of 5.0 fails.
        return RunicBearConfig.Finite(chance) && chance > 0 && (chance >= 100 || roll < chance);
    }

    internal static bool RunicPrefab(int hash)
    {
        return hash == BearHash || hash == SleepingHash;
    }

    static bool NativeList(SpawnSystem system, List<SpawnSystem.SpawnData> rows, bool events, string salt)
    {
        // Only the non-event pass with salt "b_" can be the base list's pass; any other call
        // leaves the counts native.
        if (events || salt != "b_" || !system)
            return false;

        foreach (var list in system.m_spawnLists)
        {
            // The match is by reference, so a different list with equal contents is not treated as
            // the base list's spawners.
            if (list && Utils.GetPrefabName(list.gameObject) == BaseList && ReferenceEquals(list.m_spawners, rows))
                return true;
        }

        return false;
    }

    static bool Eligible(SpawnSystem system, SpawnSystem.SpawnData row, bool events)
    {
        if (!system || events || row == null || !row.m_prefab || row.m_prefab.name != NativeBear ||
            !NativeRow(row.m_name, row.m_biome))
            return false;

        foreach (var list in system.m_spawnLists)
        {
            // Unlike NativeList, this tests whether the single row is a member, so the row can be
            // identified without the list it was read from.
            if (list && Utils.GetPrefabName(list.gameObject) == BaseList && list.m_spawners.Contains(row))
                return true;
        }

        return false;
    }

    internal static GameObject SelectPrefab(GameObject original, SpawnSystem system, SpawnSystem.SpawnData row, Vector3 point, bool events)
    {
        var content = RunicBearContent.Current;
        // Any failed precondition returns the prefab unchanged, including the case where the
        // prefab on the stack is not the row's own prefab.
        if (content?.Creature == null || !content.Config.Enabled.Value || content.Config.SpawnChance.Value <= 0 ||
            row == null || original != row.m_prefab || !Eligible(system, row, events))
            return original;

        var view = system.GetComponent<ZNetView>();
        // Only the spawn system's owner rolls, and the spawn point itself must sample as Black
        // Forest, not just the row's biome setting.
        if (!view || !view.IsValid() || !view.IsOwner() || WorldGenerator.instance == null ||
            WorldGenerator.instance.GetBiome(point) != Heightmap.Biome.BlackForest)
            return original;

        // Random.value times 100 gives Roll a value in the 0..100 range.
        return Roll(content.Config.SpawnChance.Value, UnityEngine.Random.value * 100f) ? content.Creature.Prefab : original;
    }

    internal static int Count(GameObject prefab, List<ZDO> zdos, bool eventOnly, SpawnSystem system,
        List<SpawnSystem.SpawnData> rows, bool events, string salt)
    {
        // Starts from the native count and adds runic instances only for Bjorn on the base list
        // pass. For example, one Bjorn and one runic bear in zdos give 2. With eventOnly set, a
        // runic ZDO counts only if it is flagged as an event creature.
        var count = SpawnSystem.GetNrOfZDOInstances(prefab, zdos, eventOnly);
        if (!prefab || prefab.name != NativeBear || !NativeList(system, rows, events, salt))
            return count;

        foreach (var zdo in zdos)
        {
            if (RunicPrefab(zdo.GetPrefab()) && (!eventOnly || zdo.GetBool(ZDOVars.s_eventCreature)))
                count++;
        }

        return count;
    }

    /// <summary>
    /// Bound once, at type initialisation, to the private static native range check so InRange can
    /// call it directly.
    /// </summary>
    static readonly Func<GameObject, Vector3, float, bool> NativeInRange =
        (Func<GameObject, Vector3, float, bool>)Delegate.CreateDelegate(
            typeof(Func<GameObject, Vector3, float, bool>),
            typeof(SpawnSystem).GetMethod("HaveInstanceInRange",
                BindingFlags.NonPublic | BindingFlags.Static));

    internal static bool InRange(GameObject prefab, Vector3 center, float distance,
        SpawnSystem system, List<SpawnSystem.SpawnData> rows, bool events, string salt)
    {
        // A native hit returns at once; runic bears are scanned only when the native check finds
        // nothing.
        if (NativeInRange(prefab, center, distance))
            return true;
        if (!prefab || prefab.name != NativeBear || !NativeList(system, rows, events, salt))
            return false;

        foreach (var ai in BaseAI.BaseAIInstances)
        {
            if (!ai) continue;
            var name = Utils.GetPrefabName(ai.gameObject);
            // Scans the live AI list using horizontal XZ distance, so height difference is
            // ignored.
            if ((name == "TorrorexUS_RunicBear" || name == "TorrorexUS_RunicBearSleeping") &&
                Utils.DistanceXZ(ai.transform.position, center) < distance)
                return true;
        }

        return false;
    }
}

[HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
internal static class RunicBearNaturalSpawn
{
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = instructions.ToList();
        var prefabField = typeof(SpawnSystem.SpawnData).GetField(nameof(SpawnSystem.SpawnData.m_prefab));
        // Only the first load of SpawnData.m_prefab is considered, and the Instantiate call must
        // sit exactly three instructions after it.
        var load = list.FindIndex(i => i.LoadsField(prefabField));
        if (load < 0 || load + 3 >= list.Count ||
            list[load + 3].operand is not MethodInfo method ||
            method.Name != nameof(UnityEngine.Object.Instantiate) ||
            method.DeclaringType != typeof(UnityEngine.Object))
            throw new InvalidOperationException("Runic Bear: SpawnSystem.Spawn creation site changed; refusing unsafe patch.");

        var selector = typeof(RunicBearSpawning).GetMethod(nameof(RunicBearSpawning.SelectPrefab),
            BindingFlags.NonPublic | BindingFlags.Static);
        // These are inserted right after the field load, so the stack holds the row prefab
        // followed by the first four arguments of Spawn, matching SelectPrefab's parameters. Its
        // result replaces the prefab that the intervening instructions pass on to Instantiate.
        list.InsertRange(load + 1, new[]
        {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(OpCodes.Ldarg_2),
            new CodeInstruction(OpCodes.Ldarg_3),
            new CodeInstruction(OpCodes.Call, selector)
        });
        return list;
    }
}

[HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
internal static class RunicBearNaturalLimits
{
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = instructions.ToList();
        var counts = 0;
        var ranges = 0;

        for (var index = 0; index < list.Count; index++)
        {
            // Checks every instruction whose operand is a SpawnSystem method; the two native limit
            // checks are recognised by name.
            if (list[index].operand is not MethodInfo method || method.DeclaringType != typeof(SpawnSystem))
                continue;

            string helper;
            if (method.Name == nameof(SpawnSystem.GetNrOfZDOInstances))
            {
                helper = nameof(RunicBearSpawning.Count);
                counts++;
            }
            else if (method.Name == "HaveInstanceInRange")
            {
                helper = nameof(RunicBearSpawning.InRange);
                ranges++;
            }
            else
                continue;

            // The native arguments are already on the stack. These loads append arguments 0, 1, 3
            // and 4 of UpdateSpawnList, which fill the system, rows, events and salt parameters of
            // the helpers.
            var rows = new CodeInstruction(OpCodes.Ldarg_0);
            // Labels and exception blocks move to the first inserted load, so any jump that
            // targeted the call now pushes the extra arguments before reaching it.
            list[index].MoveLabelsTo(rows);
            list[index].MoveBlocksTo(rows);
            list.InsertRange(index, new[] { rows, new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Ldarg_3), new CodeInstruction(OpCodes.Ldarg_S, (byte)4) });
            // Steps past the four inserted loads to the original call and swaps its target for the
            // helper, leaving the native arguments in place.
            index += 4;
            list[index].operand = typeof(RunicBearSpawning).GetMethod(helper,
                BindingFlags.NonPublic | BindingFlags.Static);
        }

        // Exactly one site of each kind must be found; zero sites or duplicates abort the patch.
        if (counts != 1 || ranges != 1)
            throw new InvalidOperationException("Runic Bear: native spawn limit sites changed; refusing incomplete patch.");
        return list;
    }
}
