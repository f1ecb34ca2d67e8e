/*
 * Pure helpers that restrict map and inventory use while the local player is in a dream inventory,
 * switching or transitioning.
 */
using System;

namespace ElbeTec.Dreams;

internal static class DreamGameplayRestrictionRules
{
    internal static bool Active(bool localPlayer,bool dreamInventory,bool switching,bool transition)=>localPlayer&&(dreamInventory||switching||transition);
    internal static Minimap.MapMode ReturnMode(Minimap.MapMode previous)=>previous==Minimap.MapMode.Large?Minimap.MapMode.Small:previous;
    internal static bool MayUpdateMap(bool active,bool initialized)=>!active||!initialized;
    internal static int InventoryGroup(int index,int count,bool cycling,bool containerOpen)
    {
        if(cycling){if(index==0&&!containerOpen)index=count-1;index=(index+count)%count;}
        else index=Math.Max(0,Math.Min(index,count-1));
        // Index 3 maps to group 1, as does 0 when cycling with no container open; cycling from -1
        // with count 4 gives 3, then 1.
        return index==3||(cycling&&!containerOpen&&index==0)?1:index;
    }
}
