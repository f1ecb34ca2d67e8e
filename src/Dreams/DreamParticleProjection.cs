/*
 * Clones one ParticleSystem's settings onto a new component by reflection over a fixed list of
 * modules, then copies custom data, bursts and renderer settings explicitly. Copy handles a single
 * system. Remap runs afterwards over the whole map from source to copy, pointing custom simulation
 * spaces and sub-emitters at the copied counterparts. It throws when either of them refers to
 * something outside the copied hierarchy, so every system must be copied and the transform map
 * filled before Remap.
 */
namespace ElbeTec.Dreams;

using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

internal static class DreamParticleProjection {
    /// <summary>
    /// Each name is a ParticleSystem property returning a module struct whose setters write
    /// straight through to the owning system.
    /// </summary>
    private static readonly string[] Modules = {
        "main", "emission", "shape", "velocityOverLifetime", "limitVelocityOverLifetime",
        "inheritVelocity", "forceOverLifetime", "colorOverLifetime", "colorBySpeed",
        "sizeOverLifetime", "sizeBySpeed", "rotationOverLifetime", "rotationBySpeed",
        "noise", "textureSheetAnimation", "trails"
    };

    internal static ParticleSystem Copy(ParticleSystem source, GameObject into) {
        ParticleSystem target = into.AddComponent<ParticleSystem>();
        // Stops and clears the new system before configuring it, because Unity rejects some
        // changes, such as duration, while a system plays.
        target.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        foreach (string name in Modules) {
            PropertyInfo info = typeof(ParticleSystem).GetProperty(name);
            object from = info.GetValue(source), to = info.GetValue(target);
            // Copies only settable, non-indexed, non-obsolete properties. The types copied are
            // value types, curves, gradients, meshes and textures. Other references are skipped,
            // such as the transform and the sub-emitters that Remap handles. Setting values on the
            // boxed module still reaches the target.
            foreach (PropertyInfo property in info.PropertyType.GetProperties()) {
                if (property.GetGetMethod() == null || property.GetSetMethod() == null
                    || property.GetIndexParameters().Length > 0 || Attribute.IsDefined(property, typeof(System.ObsoleteAttribute))) continue;
                Type type = property.PropertyType;
                if (type.IsValueType || type == typeof(AnimationCurve) || type == typeof(Gradient)
                    || type == typeof(Mesh) || typeof(Texture).IsAssignableFrom(type)) property.SetValue(to, property.GetValue(from));
            }
        }
        // Custom data is read and written through per-stream methods, not properties, so the
        // reflection loop cannot copy it.
        ParticleSystem.CustomDataModule sourceData = source.customData, targetData = target.customData;
        targetData.enabled = sourceData.enabled;
        foreach (ParticleSystemCustomData stream in new[] { ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2 }) {
            ParticleSystemCustomDataMode mode = sourceData.GetMode(stream);
            targetData.SetMode(stream, mode);
            // Only the Color and Vector modes carry values; any other mode copies just the mode
            // itself.
            if (mode == ParticleSystemCustomDataMode.Color) targetData.SetColor(stream, sourceData.GetColor(stream));
            else if (mode == ParticleSystemCustomDataMode.Vector) {
                int count = sourceData.GetVectorComponentCount(stream);
                targetData.SetVectorComponentCount(stream, count);
                for (int i = 0; i < count; i++) targetData.SetVector(stream, i, sourceData.GetVector(stream, i));
            }
        }
        // Whatever the source does, the copy never acts on stop and never collides, triggers or
        // takes external forces.
        ParticleSystem.MainModule main = target.main; main.stopAction = ParticleSystemStopAction.None;
        ParticleSystem.CollisionModule collision = target.collision; collision.enabled = false;
        ParticleSystem.TriggerModule trigger = target.trigger; trigger.enabled = false;
        ParticleSystem.ExternalForcesModule externalForces = target.externalForces; externalForces.enabled = false;
        // Bursts are reached through methods, so they are copied through an array sized by the
        // burst count.
        ParticleSystem.Burst[] bursts = new ParticleSystem.Burst[source.emission.burstCount];
        source.emission.GetBursts(bursts);
        ParticleSystem.EmissionModule emission = target.emission; emission.SetBursts(bursts);
        ParticleSystemRenderer sourceRenderer = source.GetComponent<ParticleSystemRenderer>();
        // AddComponent of a ParticleSystem also adds its renderer, so this lookup finds it.
        ParticleSystemRenderer targetRenderer = target.GetComponent<ParticleSystemRenderer>();
        targetRenderer.sharedMaterials = sourceRenderer.sharedMaterials; targetRenderer.renderMode = sourceRenderer.renderMode; targetRenderer.alignment = sourceRenderer.alignment;
        targetRenderer.pivot = sourceRenderer.pivot; targetRenderer.minParticleSize = sourceRenderer.minParticleSize; targetRenderer.maxParticleSize = sourceRenderer.maxParticleSize;
        targetRenderer.sortingFudge = sourceRenderer.sortingFudge; targetRenderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
        targetRenderer.receiveShadows = sourceRenderer.receiveShadows; targetRenderer.enabled = sourceRenderer.enabled;
        List<ParticleSystemVertexStream> streams = new(sourceRenderer.activeVertexStreamsCount);
        // Copies the vertex stream layout so materials that expect custom streams receive the same
        // data.
        sourceRenderer.GetActiveVertexStreams(streams); targetRenderer.SetActiveVertexStreams(streams);
        // Meshes are copied only in mesh render mode, where the renderer uses them.
        if (sourceRenderer.renderMode == ParticleSystemRenderMode.Mesh) {
            Mesh[] meshes = new Mesh[sourceRenderer.meshCount]; sourceRenderer.GetMeshes(meshes); targetRenderer.SetMeshes(meshes);
        }
        return target;
    }

    internal static void Remap(Dictionary<ParticleSystem, ParticleSystem> particles, Dictionary<Transform, Transform> transforms) {
        foreach (var entry in particles) {
            ParticleSystem.MainModule main = entry.Value.main;
            Transform customSpace = entry.Key.main.customSimulationSpace;
            // Remaps only a custom simulation space that has a transform; that transform must be
            // in the copied hierarchy.
            if (customSpace && entry.Key.main.simulationSpace == ParticleSystemSimulationSpace.Custom) {
                if (!transforms.TryGetValue(customSpace, out Transform mapped)) throw new InvalidOperationException("External VFX simulation transform.");
                main.customSimulationSpace = mapped;
            }
            ParticleSystem.SubEmittersModule from = entry.Key.subEmitters, to = entry.Value.subEmitters;
            to.enabled = from.enabled;
            for (int i = 0; i < from.subEmittersCount; i++) {
                // Every sub-emitter must itself be a copied source. It is appended to the copy
                // with the same type and properties, in the source's order.
                if (!particles.TryGetValue(from.GetSubEmitterSystem(i), out ParticleSystem child)) throw new InvalidOperationException("External VFX sub-emitter.");
                to.AddSubEmitter(child, from.GetSubEmitterType(i), from.GetSubEmitterProperties(i));
            }
        }
    }
}
