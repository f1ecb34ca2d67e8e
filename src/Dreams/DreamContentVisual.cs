/*
 * Builds a static visual copy of a transform hierarchy. CloneState recreates active nodes
 * recursively, copying local transforms and shared mesh renderers, and records each source to
 * clone mapping. Project then adds skinned renderers with bones remapped through that map, and
 * optionally animators posed once and disabled. Fit shrinks a visual to a maximum extent and rests
 * its bounds just above its parent's position.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using Jotunn.Entities;
using UnityEngine;
using ElbeTec;

namespace ElbeTec.Dreams;
internal static class DreamContentVisual {
    sealed class CloneState {
        public System.Collections.Generic.Dictionary<Transform,Transform> map; public Func<Transform,Transform> boneLookup;
        internal GameObject Clone(Transform node,Transform into) {
            GameObject clone=new GameObject(node.name);
            clone.transform.SetParent(into,false);
            clone.transform.localPosition=node.localPosition;
            clone.transform.localRotation=node.localRotation;
            clone.transform.localScale=node.localScale;
            map[node]=clone.transform;
            var mesh=node.GetComponent<MeshFilter>();
            var renderer=node.GetComponent<MeshRenderer>();
            // A mesh is only copied when the node has both a MeshFilter and a MeshRenderer. Mesh
            // and materials are shared with the source, not duplicated.
            if(mesh&&renderer) {
                clone.AddComponent<MeshFilter>().sharedMesh=mesh.sharedMesh;
                clone.AddComponent<MeshRenderer>().sharedMaterials=renderer.sharedMaterials;
            }
            // Inactive children and their whole subtrees are skipped, so they never enter the map.
            foreach(Transform child in node) if(child.gameObject.activeSelf) Clone(child,clone.transform);
            return clone;
        }
        internal Transform Bone(Transform bone) { return bone&&this.map.TryGetValue(bone,out Transform mapped)?mapped:null; }
    }
    internal static GameObject Project(Transform source,Transform parent,bool copyAnimator=true) {
        CloneState state = new CloneState();
        state.map=new System.Collections.Generic.Dictionary<Transform,Transform>();
        GameObject root = state.Clone(source,parent);
        // Only the root's local position is reset to the parent's origin. Its rotation and scale
        // still come from the source.
        root.transform.localPosition=Vector3.zero;
        foreach(SkinnedMeshRenderer sourceRenderer in source.GetComponentsInChildren<SkinnedMeshRenderer>()) {
            if(!state.map.TryGetValue(sourceRenderer.transform,out Transform target)) continue;
            var renderer=target.gameObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh=sourceRenderer.sharedMesh;
            renderer.sharedMaterials=sourceRenderer.sharedMaterials;
            // Bones that were not cloned resolve to null through Bone. The lookup delegate is
            // created on first use and reused for later renderers.
            renderer.bones=sourceRenderer.bones.Select(state.boneLookup??(state.boneLookup=new Func<Transform, Transform>(state.Bone))).ToArray();
            renderer.rootBone=sourceRenderer.rootBone&&state.map.TryGetValue(sourceRenderer.rootBone,out Transform rootBone)?rootBone:null;
            renderer.localBounds=sourceRenderer.localBounds;
        }
        // Animator components are only added to nodes that were cloned.
        foreach(Animator sourceAnimator in copyAnimator?source.GetComponentsInChildren<Animator>():System.Array.Empty<Animator>()) {
            if(!state.map.TryGetValue(sourceAnimator.transform,out Transform target)) continue;
            var animator=target.gameObject.AddComponent<Animator>();
            animator.avatar=sourceAnimator.avatar;
            animator.runtimeAnimatorController=sourceAnimator.runtimeAnimatorController;
            // Rebind followed by Update(0) evaluates the controller once. Disabling the animator
            // then freezes that pose, and with root motion off it cannot move the clone.
            animator.applyRootMotion=false;
            animator.Rebind();
            animator.Update(0);
            animator.enabled=false;
        }
        return root;
    }
    internal static void Fit(GameObject visual,float maximumSize) {
        Renderer[] renderers=visual.GetComponentsInChildren<Renderer>();
        if(renderers.Length==0) throw new InvalidOperationException("Dream content has no vanilla renderers.");
        Bounds bounds=renderers[0].bounds;
        foreach(Renderer renderer in renderers.Skip(1)) bounds.Encapsulate(renderer.bounds);
        float size=Mathf.Max(bounds.size.x,Mathf.Max(bounds.size.y,bounds.size.z));
        // Scaling is uniform and only ever shrinks: a 4-unit visual with a maximum of 2 is halved,
        // and smaller visuals are left as they are.
        if(size>maximumSize) visual.transform.localScale*=maximumSize/size;
        // Renderer bounds are in world space, so they are recomputed after the scale change before
        // positioning.
        bounds=renderers[0].bounds;
        foreach(Renderer renderer in renderers.Skip(1)) bounds.Encapsulate(renderer.bounds);
        Vector3 origin=visual.transform.parent.position;
        // The visual is centred on the parent in X and Z, and its lowest bound is lifted 0.03
        // above the parent. The visual must have a parent.
        visual.transform.position+=new Vector3(origin.x-bounds.center.x,origin.y-bounds.min.y+0.03f,origin.z-bounds.center.z);
    }
}
