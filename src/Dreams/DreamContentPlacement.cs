/*
 * Picks positions for a floor's finds and its encounter inside rooms of kind Room. Candidates
 * yields grid points in layout space, nearest to the room centre first, and Allowed filters them
 * by room box and clearance. Resolve validates the layout and content first. When nothing needs
 * physical placement, it just marks the content placed. Otherwise ResolvePending builds a
 * temporary measurement room 128 units above the run region. It raycasts candidates onto that
 * room's colliders and keeps the first supported, unoccupied point per find, then for the
 * encounter. The temporary room is destroyed and transforms resynced whether placement succeeds or
 * throws.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using ElbeTec;

namespace ElbeTec.Dreams;
internal static class DreamContentPlacement {
    /// <summary>
    /// Distances are squared and measured in the XZ plane only. The thresholds are 6.25 (2.5 units)
    /// from spawn, 16 (4 units) from next and wake, and 4 (2 units) from every port of the room's
    /// definition.
    /// </summary>
    internal static bool Allowed(DreamFloorLayout layout,int room,DreamPoint point) {
        float SquaredDistance(DreamPoint p) { DreamPoint delta=DreamFloorPlanner.Sub(point,p); return delta.x*delta.x+delta.z*delta.z; }
        DreamPlacement placement=layout.rooms[room];
        DreamVolume box=DreamFloorPlanner.Box(placement);
        DreamRoomDefinition definition=DreamFloorPlanner.Definition(placement.room);
        if(definition.kind!=DreamRoomKind.Room||!box.Contains(point,-0.7f)) return false;
        if(SquaredDistance(layout.spawn)<6.25f||SquaredDistance(layout.next)<16f||SquaredDistance(layout.wake)<16f) return false;
        for(int i=0;i<definition.ports.Length;i++) if(SquaredDistance(DreamFloorPlanner.Port(placement,i))<4f) return false;
        return true;
    }
    internal static System.Collections.Generic.IEnumerable<DreamPoint> Candidates(DreamFloorLayout layout,int index) {
        DreamPlacement room=layout.rooms[index];
        DreamRoomDefinition definition=DreamFloorPlanner.Definition(room.room);
        // Each distinct port height gets its own pass. The pass covers an 11 by 11 grid of cells
        // from -5 to 5 at 0.75 spacing, so ±3.75 units, sorted by squared radius, then x, then z,
        // which gives a deterministic centre-out order. For example, cell (1,0) at level 0 becomes
        // local (0.75, 0.2, 0) before the room turn and position are applied.
        foreach(float level in definition.ports.Select(p=>p.point.y).Distinct())
            foreach(var cell in Enumerable.Range(-5,11).SelectMany(x=>Enumerable.Range(-5,11).Select(z=>(x,z)))
                .OrderBy(p=>p.x*p.x+p.z*p.z).ThenBy(p=>p.x).ThenBy(p=>p.z)) {
                DreamPoint point=DreamFloorPlanner.Add(room.position,DreamFloorPlanner.Rotate(DreamFloorPlanner.P(cell.x*0.75f,level+0.2f,cell.z*0.75f),room.turn));
                if(Allowed(layout,index,point)) yield return point;
            }
    }
    internal static void Resolve(DreamRun run) {
        if(run.content==null||run.content.placed) return;
        DreamFloorPlanner.Validate(run.layout); DreamFloorContent.Validate(run.content,run.layout);
        // Layouts with generator 9 or above are marked placed without running physical placement.
        if(run.layout.generator>=9) {
            run.content.placed=true;
            return;
        }
        // With no finds and no encounter there is nothing to place, so the measurement room is
        // never built.
        if(run.content.finds.Count==0&&run.content.encounter==null) {
            run.content.placed=true;
            return;
        }
        ResolvePending(run);
    }
    sealed class PlacementContext {
        public DreamRun run; public Vector3 origin; public int mask; public System.Collections.Generic.List<Vector3> used;
        public DreamPreparationProfile profile; public DreamRoom room;
    }
    /// <summary>
    /// Every find prefab is checked for an ItemDrop and at least one renderer before any scene
    /// object is created. A bad prefab therefore throws without leaving a measurement room behind.
    /// </summary>
    static void ResolvePending(DreamRun run) {
        var context=new PlacementContext { run=run };
        foreach(DreamFind find in context.run.content.finds) {
            GameObject prefab=ObjectDB.instance?ObjectDB.instance.GetItemPrefab(find.prefab):null;
            if(prefab==null||prefab.GetComponent<ItemDrop>()==null||prefab.GetComponentsInChildren<Renderer>().Length==0)
                throw new InvalidOperationException("Dream find prefab is unavailable: "+find.prefab);
        }
        context.origin=(Vector3)context.run.region+Vector3.up*128f;
        context.profile=new DreamPreparationProfile(context.run.layout,"content-placement",false,0);
        context.room=DreamRoom.Measurement(context.run.layout,context.origin,context.profile);
        bool success=false;
        try {
        // Syncing transforms makes the just-built measurement room's colliders visible to the
        // raycasts that follow.
        using(context.profile.Measure(DreamStage.Sync)) Physics.SyncTransforms();
        context.mask=LayerMask.GetMask("piece","Default","static_solid","Default_small","terrain");
        context.used=new System.Collections.Generic.List<Vector3>();
        // The loop iterates over a copy because unplaceable optional finds are removed from the
        // list during it. Guaranteed finds throw instead.
        foreach(DreamFind find in context.run.content.finds.ToArray()) {
            DreamPoint point;
            if(PlaceFeet(context,find.room,false,out point)) find.position=point;
            else if(find.guaranteed) throw new InvalidOperationException("No supported surface for guaranteed dream loot: "+find.id);
            else context.run.content.finds.Remove(find);
        }
        DreamEncounter encounter=context.run.content.encounter;
        // An encounter with no valid spot is dropped from the content rather than failing the
        // floor.
        if(encounter!=null&&PlaceFeet(context,encounter.room,true,out DreamPoint npc)) encounter.position=npc;
        else if(encounter!=null) context.run.content.encounter=null;
        context.run.content.placed=true;
        // Content is validated again because positions were written and entries removed above.
        DreamFloorContent.Validate(context.run.content,context.run.layout);
        success=true;
        } finally {
            // Destroying the room and syncing again removes its colliders from physics before the
            // profile is finished with the success flag.
            UnityEngine.Object.DestroyImmediate(context.room.gameObject);
            Physics.SyncTransforms();
            context.profile.Finish(success);
        }
    }
    /// <summary>
    /// The ray starts 1.5 units above the candidate and goes 4 units down. The hit must belong to
    /// the measurement room, with a normal whose y is at least 0.7, and feet sit 0.05 above it. The
    /// layout-space result is checked with Allowed again. Spacing from already used points is 2
    /// units for the NPC and 1.15 for items. The NPC also needs an empty box of half extents 1.4,
    /// 0.95, 1.4 centred 1 unit above the feet. Finds and the encounter share the same used list.
    /// </summary>
    static bool PlaceFeet(PlacementContext context,int index,bool npc,out DreamPoint placed) {
        foreach(DreamPoint point in Candidates(context.run.layout,index)) {
            if(!context.profile.Raycast(context.origin+(Vector3)point+Vector3.up*1.5f,Vector3.down,out RaycastHit hit,4f,context.mask,QueryTriggerInteraction.Ignore)) continue;
            if(hit.collider.GetComponentInParent<DreamRoom>()!=context.room||hit.normal.y<0.7f) continue;
            Vector3 feet=hit.point+Vector3.up*0.05f;
            DreamPoint local=(DreamPoint)(feet-context.origin);
            if(!Allowed(context.run.layout,index,local)||context.used.Any(p=>Vector3.Distance(p,feet)<(npc?2f:1.15f))) continue;
            if(npc&&Physics.CheckBox(feet+Vector3.up,new Vector3(1.4f,0.95f,1.4f),Quaternion.identity,context.mask,QueryTriggerInteraction.Ignore)) continue;
            if(!DreamTeleportService.Clear(feet)) continue;
            context.used.Add(feet);placed=local;return true;
        }
        placed=default;return false;
    }
}
