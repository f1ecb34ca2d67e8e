/*
 * Maintains the server-side network objects (ZDOs) of dream runs. Each object is tagged with its
 * run id, floor, revision, region origin and layout bounds, and its id is kept in a tracked set.
 * Ensure builds a floor: it reuses a single complete room root for the run's floor and revision,
 * or else clears the run, checks that the reserved region is vacant, creates the root, restores
 * saved objects and enemies, and marks the root complete last. Snapshot, the Clean methods and
 * RemoveEscaped then read or prune the same tracked set, and roots maps "id:revision" keys to root
 * ids.
 */
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
namespace ElbeTec.Dreams;

internal sealed class DreamFloorManager {
    /// <summary>
    /// Keys under which Tag and Ensure store run data on each object; the other keys in this class
    /// are written inline.
    /// </summary>
    internal const string RunTag="torrorex.utilitysorcery.zdo.dream.run",FloorTag="torrorex.utilitysorcery.zdo.dream.floor",RevisionTag="torrorex.utilitysorcery.zdo.dream.revision",CompleteTag="torrorex.utilitysorcery.zdo.dream.complete",SeedTag="torrorex.utilitysorcery.zdo.dream.seed",OriginTag="torrorex.utilitysorcery.zdo.dream.origin";
    /// <summary>
    /// Reads ZDOMan's private object dictionary by field name; only the constructor uses it, to
    /// find every tagged object at startup.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZDOMan,Dictionary<ZDOID,ZDO>> All=AccessTools.FieldRefAccess<ZDOMan,Dictionary<ZDOID,ZDO>>("m_objectsByID");
    /// <summary>
    /// Shared buffer that Nearby clears and refills on each call, so a returned list is only valid
    /// until the next call.
    /// </summary>
    private readonly List<ZDO> nearby=new();
    /// <summary>
    /// Ids of objects thought to belong to dream runs; Objects drops ids whose object no longer
    /// exists, and Destroy removes ids it deletes.
    /// </summary>
    private readonly HashSet<ZDOID> tracked=new();
    /// <summary>
    /// Keyed by run.id + ":" + run.revision, for example "abc:2", so the floor is not part of the
    /// key.
    /// </summary>
    private readonly Dictionary<string,ZDOID> roots=new();
    internal bool IsRoot(DreamRun run,ZDOID id)=>roots.TryGetValue(run.id+":"+run.revision,out var root)&&root==id;
    /// <summary>
    /// True only when a root is recorded and that object still exists with its complete flag set.
    /// </summary>
    internal bool HasRoot(DreamRun run)=>roots.TryGetValue(run.id+":"+run.revision,out var root)&&ZDOMan.instance.GetZDO(root)?.GetBool(CompleteTag,false)==true;
    internal DreamFloorManager(){foreach(var zdo in All(ZDOMan.instance).Values)if(!string.IsNullOrEmpty(zdo.GetString(RunTag,"")))tracked.Add(zdo.m_uid);}
    /// <summary>
    /// Box test around the assignment centre: horizontally within RegionHalfSize plus margin,
    /// vertically from -12 to +20 plus margin; with margin 40 the height range is -52 to 60.
    /// </summary>
    internal static bool Contains(DreamAssignment assignment,Vector3 position,float margin=0f){var local=position-(Vector3)assignment.position;return Mathf.Abs(local.x)<=DreamFloorPlanner.RegionHalfSize+margin&&Mathf.Abs(local.z)<=DreamFloorPlanner.RegionHalfSize+margin&&local.y>=-12f-margin&&local.y<=20f+margin;}
    /// <summary>
    /// Tests the point against the layout bounds after making it relative to run.region; a run with
    /// no layout never contains anything.
    /// </summary>
    internal static bool Contains(DreamRun run,Vector3 position,float margin=0f)=>run.layout!=null&&run.layout.bounds.Contains(DreamFloorPlanner.Sub((DreamPoint)position,run.region),margin);
    internal void CheckVacant(DreamAssignment assignment,string run){if(!IsVacant(assignment,run,out var blocker))throw new System.InvalidOperationException("Foreign network object occupies reserved dream instance: "+blocker);}
    internal bool IsVacant(DreamAssignment assignment,string run=null)=>IsVacant(assignment,run,out _);
    /// <summary>
    /// Checks objects in sectors around the assignment that fall inside its box with a 40 margin. A
    /// player id is read only when the prefab has a Player component, and transient effects are
    /// ignored. The first object that DreamRunRules reports as blocking stops the scan and is
    /// described in blocker.
    /// </summary>
    private bool IsVacant(DreamAssignment assignment,string run,out string blocker){blocker=null;foreach(var zdo in Nearby((Vector3)assignment.position))if(Contains(assignment,zdo.GetPosition(),40f)){var prefab=ZNetScene.instance.GetPrefab(zdo.GetPrefab());var player=prefab&&prefab.GetComponent<Player>()?zdo.GetLong(ZDOVars.s_playerID,0):0L;if(DreamRunRules.BlocksRegion(assignment.player,player,zdo.GetString(RunTag,""),run)&&!DreamRegionOccupancy.IsTransientEffect(zdo,prefab)){blocker="prefab="+(prefab?prefab.name:zdo.GetPrefab().ToString())+" position="+zdo.GetPosition()+" occupant="+player;return false;}}return true;}
    private List<ZDO> Nearby(Vector3 point){nearby.Clear();ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point),new(3,0,false),nearby);return nearby;}
    internal void Track(ZDO zdo)=>tracked.Add(zdo.m_uid);
    /// <summary>
    /// Destroys tracked objects whose run tag parses as a Guid in "N" format but is absent from
    /// liveRuns; objects with an empty or other tag are kept. The loop walks a copy because Destroy
    /// edits tracked.
    /// </summary>
    internal void CleanOrphans(HashSet<string> liveRuns)
    {
        foreach(var id in tracked.ToArray())
        {
            var zdo=ZDOMan.instance.GetZDO(id);
            if(zdo==null||!System.Guid.TryParseExact(zdo.GetString(RunTag,""),"N",out _)||liveRuns.Contains(zdo.GetString(RunTag,""))==true)continue;
            Destroy(zdo);
        }
    }
    /// <summary>
    /// Adds run-tagged objects near the destination to tracked, then returns every tracked object
    /// of the run, across all floors and revisions.
    /// </summary>
    private List<ZDO> Objects(DreamRun run)
    {
        foreach(var zdo in Nearby((Vector3)run.destination))if(zdo.GetString(RunTag,"")==run.id)tracked.Add(zdo.m_uid);
        var result=new List<ZDO>();
        foreach(var id in tracked.ToArray()){var zdo=ZDOMan.instance.GetZDO(id);if(zdo==null)tracked.Remove(id);else if(zdo.GetString(RunTag,"")==run.id)result.Add(zdo);}
        return result;
    }
    internal ZDO Ensure(DreamRun run,DreamAssignment assignment)
    {
        using var profile=DreamLoadProfile.Measure("server_network_objects",true);
        // Candidate roots must match the room prefab plus the run's floor and revision; -1
        // defaults exclude untagged objects.
        var roots=Objects(run).Where(z=>z.GetPrefab()=="TorrorexUS_DreamRoom".GetStableHashCode()&&z.GetInt(FloorTag,-1)==run.floor&&z.GetInt(RevisionTag,-1)==run.revision).ToArray();
        if(roots.Length==1&&roots[0].GetBool(CompleteTag,false)){this.roots[run.id+":"+run.revision]=roots[0].m_uid;return roots[0];}
        if(roots.Length>1)throw new System.InvalidOperationException("Duplicate dream floor roots.");
        // A single root without the complete flag marks an interrupted build, so every object of
        // the run is removed before rebuilding.
        if(roots.Length==1)Clean(run);
        CheckVacant(assignment,run.id);
        var root=ZDOMan.instance.CreateNewZDO((Vector3)assignment.position,"TorrorexUS_DreamRoom".GetStableHashCode());
        root.SetPrefab("TorrorexUS_DreamRoom".GetStableHashCode());root.Persistent=true;root.SetType(ZDO.ObjectType.Solid);root.SetRotation(Quaternion.identity);
        root.Set("torrorex.utilitysorcery.zdo.dream.layout",DreamCodec.Encode(run.layout));
        if(run.content!=null)root.Set("torrorex.utilitysorcery.zdo.dream.content",DreamCodec.Encode(run.content));
        Tag(root,run);root.Set(SeedTag,run.seed);Track(root);
        var recreated=new HashSet<string>(System.StringComparer.Ordinal);
        // Saved objects with an enemy id are skipped when the ledger says the enemy is dead, or
        // when that id was already recreated in this loop.
        foreach(var state in run.objects){
            if(state.enemy!=null&&(!DreamEnemyLedger.Alive(run,state.enemy)||!recreated.Add(state.enemy)))continue;
            var zdo=ZDOMan.instance.CreateNewZDO((Vector3)state.position,state.prefab);
            // Restores the saved data, then forces the saved position and re-tags the object with
            // the current run values.
            zdo.Deserialize(new ZPackage(System.Convert.FromBase64String(state.data)));zdo.SetPosition((Vector3)state.position);Tag(zdo,run);Track(zdo);
        }
        EnsureEnemies(run);
        // The complete flag is set only after all objects and enemies exist; if anything above
        // throws, the next Ensure finds an incomplete root and rebuilds.
        root.Set(CompleteTag,true);this.roots[run.id+":"+run.revision]=root.m_uid;
        if(run.layout.kind==DreamFloorKind.Arena){Debug.Log($"[DreamArena] run={run.id} floor={run.floor} seed={run.seed} generator={run.layout.arena.generator} preset={run.layout.arena.preset} decorations={run.layout.arena.decorations.Count} size={run.layout.arena.width}x{run.layout.arena.length} roots=1");}
        else Debug.Log($"[DreamFloor] run={run.id} floor={run.floor} seed={run.seed} generator={run.layout.generator} catalog={run.layout.catalog} rooms={run.layout.rooms.Count} transitions={run.layout.rooms.Count-1} rejected={run.layout.rejected} themes={string.Join(",",run.layout.rooms.Select(p=>DreamFloorPlanner.Definition(p.room).theme).Distinct())} depth={DreamFloorPlanner.Depth(run.layout,run.layout.exit)} attempt={run.layout.attempt} fallback=none");
        return root;
    }
    /// <summary>
    /// Spawns enemies that are not dead, whose wave is 0 or which have spawned, and whose id does
    /// not yet appear on an object of this floor and revision. Each prefab must have Character,
    /// MonsterAI and CharacterDrop, or it throws. Enemies are placed at region plus their relative
    /// position and flagged to drop nothing.
    /// </summary>
    internal void EnsureEnemies(DreamRun run)
    {
        var existing=new HashSet<string>(Objects(run).Where(z=>z.GetInt(FloorTag,0)==run.floor&&z.GetInt(RevisionTag,0)==run.revision).Select(z=>z.GetString("torrorex.utilitysorcery.zdo.dream.enemy.v1","")),System.StringComparer.Ordinal);
        foreach(var data in run.content?.enemies??new List<DreamEnemy>()){
            if(data.dead||data.wave!=0&&!data.spawned||existing.Contains(data.id))continue;
            var prefab=ZNetScene.instance.GetPrefab(data.prefab);if(!prefab||!prefab.GetComponent<Character>()||!prefab.GetComponent<MonsterAI>()||!prefab.GetComponent<CharacterDrop>())throw new System.InvalidOperationException("Vanilla dream enemy prefab unavailable: "+data.prefab);
            var zdo=ZDOMan.instance.CreateNewZDO((Vector3)DreamFloorPlanner.Add(run.region,data.position),data.prefab.GetStableHashCode());
            zdo.SetPrefab(data.prefab.GetStableHashCode());zdo.Persistent=true;zdo.SetType(ZDO.ObjectType.Default);zdo.SetRotation(Quaternion.Euler(0,data.yaw,0));Tag(zdo,run);zdo.Set("torrorex.utilitysorcery.zdo.dream.enemy.v1",data.id);zdo.Set("torrorex.utilitysorcery.zdo.dream.enemy_player.v1",run.player);zdo.Set("torrorex.utilitysorcery.zdo.dream.no_drops.v1",true);Track(zdo);
        }
    }
    internal void PublishContent(DreamRun run)
    {
        // Does nothing when no root is recorded for this run and revision, or when the recorded
        // object is gone.
        if(roots.TryGetValue(run.id+":"+run.revision,out var id))ZDOMan.instance.GetZDO(id)?.Set("torrorex.utilitysorcery.zdo.dream.content",DreamCodec.Encode(run.content));
    }
    internal static void Tag(ZDO zdo,DreamRun run)
    {
        // Requires run.layout to be non-null.
        zdo.Set(RunTag,run.id);zdo.Set(FloorTag,run.floor);zdo.Set(RevisionTag,run.revision);zdo.Set("torrorex.utilitysorcery.zdo.dream.arena.v1",run.layout.kind==DreamFloorKind.Arena);zdo.Set(OriginTag,(Vector3)run.region);zdo.Set("torrorex.utilitysorcery.zdo.dream.bounds_min",(Vector3)run.layout.bounds.min);zdo.Set("torrorex.utilitysorcery.zdo.dream.bounds_max",(Vector3)run.layout.bounds.max);
    }
    /// <summary>
    /// Serialises persistent non-root objects of the current floor and revision to base64. Enemies
    /// at zero or lower health are retired in the checkpoint ledger with a region-relative
    /// position, and any enemy the checkpoint no longer lists as alive is left out. Missing health
    /// defaults to float.MaxValue, which counts as alive.
    /// </summary>
    internal List<DreamObjectState> Snapshot(DreamRun run,DreamRun checkpoint)
    {
        var result=new List<DreamObjectState>();
        foreach(var zdo in Objects(run))
        {
            if(!zdo.Persistent||zdo.GetPrefab()=="TorrorexUS_DreamRoom".GetStableHashCode()||zdo.GetInt(FloorTag,-1)!=run.floor||zdo.GetInt(RevisionTag,-1)!=run.revision)continue;
            var enemy=zdo.GetString("torrorex.utilitysorcery.zdo.dream.enemy.v1","");
            if(DreamEnemyRuntime.IsEnemy(zdo))
            {
                if(enemy.Length>0&&zdo.GetFloat(ZDOVars.s_health,float.MaxValue)<=0)DreamEnemyLedger.Retire(checkpoint,run.floor,run.revision,enemy,DreamFloorPlanner.Sub((DreamPoint)zdo.GetPosition(),run.region));
                if(enemy.Length>0&&!DreamEnemyLedger.Alive(checkpoint,enemy))continue;
            }
            var package=new ZPackage();zdo.Serialize(package);result.Add(new(){prefab=zdo.GetPrefab(),position=(DreamPoint)zdo.GetPosition(),data=System.Convert.ToBase64String(package.GetArray()),enemy=enemy.Length==0?null:enemy});
        }
        return result;
    }
    internal void CleanPrevious(DreamRun run)
    {
        foreach(var zdo in Objects(run))if(zdo.GetInt(FloorTag,0)!=run.floor||zdo.GetInt(RevisionTag,0)!=run.revision)RemoveForUnload(zdo);
    }
    internal void Clean(DreamRun run){foreach(var zdo in Objects(run))RemoveForUnload(zdo);}
    /// <summary>
    /// Clears the enemy id before destroying the enemy object.
    /// </summary>
    private void RemoveForUnload(ZDO zdo){if(DreamEnemyRuntime.IsEnemy(zdo))zdo.Set("torrorex.utilitysorcery.zdo.dream.enemy.v1","");Destroy(zdo);}
    /// <summary>
    /// Destroys objects from other floors or revisions, and objects more than 12 units outside the
    /// layout bounds.
    /// </summary>
    internal void RemoveEscaped(DreamRun run,DreamAssignment assignment){foreach(var zdo in Objects(run))if(zdo.GetInt(FloorTag,-1)!=run.floor||zdo.GetInt(RevisionTag,-1)!=run.revision||!Contains(run,zdo.GetPosition(),12))Destroy(zdo);}
    /// <summary>
    /// Removing a root also drops its roots entry, rebuilt from its own tags; ownership is taken
    /// before the object is destroyed.
    /// </summary>
    private void Destroy(ZDO zdo){if(zdo.GetPrefab()=="TorrorexUS_DreamRoom".GetStableHashCode())roots.Remove(zdo.GetString(RunTag,"")+":"+zdo.GetInt(RevisionTag,0));zdo.SetOwner(ZNet.GetUID());ZDOMan.instance.DestroyZDO(zdo);tracked.Remove(zdo.m_uid);}
}
