/*
 * Lifts an arena exit marker's contents to a fixed pedestal height and, except on a dedicated
 * server, fits a copy of a stock pedestal prefab under it. Mount shifts the marker's children and
 * capsule first, then measures the copy's mesh bounds and averaged top snap point in marker space
 * and uses Scale and Offset to size and place it.
 */
using System;
using UnityEngine;

namespace ElbeTec.Dreams
{
    internal static class DreamArenaPedestal
    {
        /// <summary>
        /// Height is the target pedestal height and Footprint the target for its wider horizontal
        /// side, both in marker-space units.
        /// </summary>
        internal const string Prefab="blackmarble_base_1"; internal const float Height=.8f, Footprint=1.2f;
        internal static DreamPoint Scale(DreamPoint size)
        {
            if(!size.Finite || size.x<=0 || size.y<=0 || size.z<=0) throw new ArgumentOutOfRangeException("size");
            // One factor for x and z keeps the footprint's proportions; e.g. size (2, 1.6, 3)
            // gives (0.4, 0.5, 0.4).
            float factor=Footprint/Math.Max(size.x,size.z); return DreamFloorPlanner.P(factor,Height/size.y,factor);
        }
        internal static float Lift(float ground,float anchor)
        {
            if(!DreamPoint.FiniteValue(ground) || !DreamPoint.FiniteValue(anchor)) throw new ArgumentOutOfRangeException("ground");
            // E.g. ground 10 and anchor 10.3 give 0.5, the rise that puts the marker's contents
            // Height above ground.
            return ground+Height-anchor;
        }
        /// <summary>
        /// Centres the scaled top point over the marker origin horizontally and sets the scaled
        /// lowest point at ground.
        /// </summary>
        internal static DreamPoint Offset(DreamPoint min,DreamPoint top,DreamPoint scale,float ground) { return DreamFloorPlanner.P(-top.x*scale.x,ground-min.y*scale.y,-top.z*scale.z); }
        internal static void Mount(GameObject marker,float groundHeight)
        {
            var collider=marker.GetComponent<CapsuleCollider>();
            if(collider==null) throw new InvalidOperationException("Arena exit has no targeting capsule.");
            float lift=Lift(groundHeight,marker.transform.localPosition.y); int children=marker.transform.childCount;
            for(int index=0;index<children;index++) marker.transform.GetChild(index).localPosition+=Vector3.up*lift;
            collider.center+=Vector3.up*lift;
            // Dedicated servers keep the lifted capsule but build no pedestal mesh.
            if(ZNet.instance && ZNet.instance.IsDedicated()) return;
            var original=Jotunn.Managers.PrefabManager.Instance.GetPrefab(Prefab);
            if(original==null) throw new InvalidOperationException("Vanilla arena pedestal unavailable: "+Prefab);
            var pedestal=DreamGeometry.Project(original.transform,marker.transform,false,false,false,false); pedestal.name="Dream arena exit pedestal";
            var local=Measure(pedestal.transform,marker.transform); var top=marker.transform.InverseTransformPoint(pedestal.transform.TransformPoint(Top(original.transform)));
            // Height is measured from the lowest mesh point up to the top snap point, not to the
            // top of the mesh.
            var scale=Scale(new Vector3(local.size.x,top.y-local.min.y,local.size.z));
            pedestal.transform.localScale=Vector3.Scale(pedestal.transform.localScale,scale);
            pedestal.transform.localPosition=Offset(local.min,top,scale,groundHeight-marker.transform.localPosition.y);
        }
        /// <summary>
        /// Averages all top snap points in prefab space, inactive ones included.
        /// </summary>
        private static Vector3 Top(Transform prefab)
        {
            var sum=Vector3.zero; int count=0;
            foreach(var child in prefab.GetComponentsInChildren<Transform>(true))
                if(child.name.StartsWith("$hud_snappoint_top",StringComparison.Ordinal)) { sum+=prefab.InverseTransformPoint(child.position); count++; }
            if(count==0) throw new InvalidOperationException("Vanilla arena pedestal top snap points unavailable.");
            return sum/count;
        }
        /// <summary>
        /// Encloses the eight corners of every mesh's local box, converted into the anchor's space;
        /// filters without a mesh are skipped.
        /// </summary>
        private static Bounds Measure(Transform pedestal,Transform anchor)
        {
            bool found=false; Bounds result=default(Bounds);
            foreach(var filter in pedestal.GetComponentsInChildren<MeshFilter>(true))
            {
                if(!filter.sharedMesh) continue; var mesh=filter.sharedMesh.bounds;
                for(int x=-1;x<=1;x+=2) for(int y=-1;y<=1;y+=2) for(int z=-1;z<=1;z+=2)
                {
                    var point=anchor.InverseTransformPoint(filter.transform.TransformPoint(mesh.center+Vector3.Scale(mesh.extents,new Vector3(x,y,z))));
                    if(!found) { result=new Bounds(point,Vector3.zero); found=true; } else result.Encapsulate(point);
                }
            }
            if(!found) throw new InvalidOperationException("Arena pedestal has no measurable geometry.");
            return result;
        }
    }
}
