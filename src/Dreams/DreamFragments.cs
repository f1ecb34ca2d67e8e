/*
 * Registers the dream fragment item and holds its rules: a per-floor drop chance, a repeatable
 * per-enemy roll, inventory counting, a check that a client's fragment count matches the server
 * checkpoint, and validation of the floor's drop ledger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ElbeTec.Dreams;

internal static class DreamFragments
{
    internal const string Prefab="TorrorexUS_DreamFragment",WaveRewardId="reward-waves";
    internal static void Register()
    {
        var item=new CustomItem(Prefab,"Crystal",new ItemConfig{Name="$reddequs_dream_fragment_name",Description="$reddequs_dream_fragment_description",Enabled=false});
        var shared=item.ItemDrop.m_itemData.m_shared;shared.m_maxStackSize=1000;shared.m_weight=0f;shared.m_value=0;shared.m_questItem=false;shared.m_useDurability=false;
        if(!ItemManager.Instance.AddItem(item))throw new InvalidOperationException("Dream fragment registration rejected.");
    }
    internal static IEnumerable<DreamFind> Drops(DreamFloorContent content)=>content?.fragmentDrops??Enumerable.Empty<DreamFind>();
    /// <summary>
    /// Returns 0 below floor 1, otherwise floor/10+1 capped at 100; floor 25 gives 3 and floor 990
    /// gives 100.
    /// </summary>
    internal static int Chance(int floor)=>floor<1?0:Math.Min(100,floor/10+1);
    /// <summary>
    /// Seeds from the run seed, the floor in the high 32 bits, the enemy id's stable hash and a
    /// constant, so the same run, floor and enemy always give the same result of 1 or 0.
    /// </summary>
    internal static int Roll(DreamRun run,DreamEnemy enemy)=>new DreamRandom(unchecked((uint)run.seed^((ulong)(uint)run.floor<<32)^(uint)StringExtensionMethods.GetStableHashCode(enemy.id)^9345975101142903847UL)).Next(100)<Chance(run.floor)?1:0;
    internal static long Count(Inventory inventory)
    {
        // A checked sum, so an overflowing total throws instead of wrapping.
        long amount=0;foreach(var stack in inventory.GetAllItems())if(stack.m_dropPrefab&&stack.m_dropPrefab.name==Prefab)amount=checked(amount+stack.m_stack);return amount;
    }
    internal static void ValidateInventory(DreamRun run,DreamCharacterState state)
    {
        // Without a checkpoint character, the client must hold zero fragments.
        var expected=run.character==null?0L:Count(DreamContentTransactions.Decode(run.character,run.id));
        if(Count(DreamContentTransactions.Decode(state,run.id))!=expected)throw new InvalidDataException("Dream fragment inventory differs from the accepted server checkpoint.");
    }
    internal static void Validate(DreamFloorContent content,DreamFloorLayout layout)
    {
        var drops=Drops(content).ToArray();
        // Allows at most 4096 drops with unique ids. Each drop must be a fragment of 1 to 1000 at
        // a finite position within the bounds plus 1. A wave reward needs a completed non-boss
        // challenge and exactly waveFragments; any other drop must be "drop-" plus a dead enemy's
        // id.
        if(drops.Length>4096||drops.Any(d=>d==null||d.prefab!=Prefab||d.amount<1||d.amount>1000||!d.position.Finite||!layout.bounds.Contains(d.position,1f)||(d.id!=WaveRewardId?!content.enemies.Any(e=>e.dead&&d.id=="drop-"+e.id):content.challenge?.completed!=true||content.challenge.boss||d.amount!=content.challenge.waveFragments))||drops.Select(d=>d.id).Distinct().Count()!=drops.Length)throw new InvalidDataException("Invalid dream fragment death ledger.");
    }
}
