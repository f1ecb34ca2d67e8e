/*
 * Turns the game's bear and sleeping-bear prefabs into two Runic Bear creatures that keep their
 * native drops and gain a Runic Claw drop plus combat and presentation components. It also builds
 * an inactive, tinted stone template for the ring attack and registers the ring and ambient sounds
 * when a graphics device exists. The constructor publishes the instance through the static
 * Current, which the creature components read. Registration hangs off two Jotunn events and
 * retries until the three source prefabs exist. Dispose unhooks those events, shuts down live
 * bears and bindings, and destroys the template and the cloned materials.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ElbeTec.Audio;
using ElbeTec.Core;
using ElbeTec.Effects;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace ElbeTec.Creatures;

internal sealed class RunicBearContent : IDisposable
{
    /// <summary>
    /// Maps each native stone material to its tinted clone, so a material shared by several
    /// renderers is copied once; Dispose destroys every clone.
    /// </summary>
    private readonly Dictionary<Material, Material> stoneMaterials = new();
    internal readonly RunicBearConfig Config;
    internal readonly ManualLogSource Log;
    internal readonly SorceryParticles Particles;
    internal readonly SorceryAudioRegistry Audio;
    internal readonly AbilityEffectDefinition Palette;
    internal readonly Func<bool> DebugEnabled;
    internal CustomCreature Creature;
    internal CustomCreature SleepingCreature;
    internal GameObject Stone;
    private bool invalidDistancesLogged;
    internal static RunicBearContent Current { get; private set; }

    internal RunicBearContent(RunicBearConfig config, ManualLogSource log, SorceryEffectRegistry effects, Func<bool> debugEnabled)
    {
        Config = config;
        Log = log;
        // The newest instance replaces any earlier Current; Dispose clears Current only while it
        // still points here.
        Current = this;
        DebugEnabled = debugEnabled;
        Palette = effects.Resolve("telekinesis");
        // With a null graphics device, Particles and Audio stay null, and RunicBearPresentation
        // then skips all visuals and sound.
        if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
        {
            Particles = new SorceryParticles(log);
            Audio = new SorceryAudioRegistry(log);
            Audio.Register("runic_bear_cast_hold", "ElbeTec.Assets.telekinesis_loop.wav");
            Audio.Register("runic_bear_launch", "ElbeTec.Assets.impulse.wav");
            Audio.Register("runic_bear_hit", null);
            // The ambient clip comes from the first source found: the bear's own resource, then
            // the deer resource passed with LowerDeer, then generated samples.
            if (typeof(RunicBearContent).Assembly.GetManifestResourceInfo("ElbeTec.Assets.runic_bear_ambient.wav") != null)
            {
                Audio.Register("runic_bear_ambient", "ElbeTec.Assets.runic_bear_ambient.wav");
            }
            else if (typeof(RunicBearContent).Assembly.GetManifestResourceInfo("ElbeTec.Assets.runic_deer_ambient.wav") != null)
            {
                Audio.Register("runic_bear_ambient", "ElbeTec.Assets.runic_deer_ambient.wav", RunicBearAmbient.LowerDeer);
            }
            else
            {
                Audio.RegisterGenerated("runic_bear_ambient", RunicBearAmbient.CreateSamples(), RunicBearAmbient.SampleRate);
            }
        }
        // Both events call Register, and the Creature check at its start makes every call after a
        // successful one do nothing.
        CreatureManager.OnVanillaCreaturesAvailable += Register;
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        ApplyConfiguration();
    }

    private void Register()
    {
        if (Creature != null)
        {
            return;
        }
        GameObject claw = PrefabManager.Instance.GetPrefab("TorrorexUS_RunicClaw");
        // If any source prefab is still missing, Register returns with Creature still null, so a
        // later event tries again.
        if (!claw ||
            !PrefabManager.Instance.GetPrefab("Bjorn") ||
            !PrefabManager.Instance.GetPrefab("Bjorn_sleeping"))
        {
            return;
        }
        try
        {
            Creature = Create("TorrorexUS_RunicBear", "Bjorn", claw);
            SleepingCreature = Create("TorrorexUS_RunicBearSleeping", "Bjorn_sleeping", claw);
            GameObject nativeStone = PrefabManager.Instance.GetPrefab("Stone");
            if (nativeStone != null)
            {
                Stone = new GameObject("TorrorexUS_RunicBearStone");
                // The template stays inactive, so only the instantiated copies that are switched
                // on ever show.
                Stone.SetActive(false);
                Stone.transform.SetParent(Creature.Prefab.transform.parent, false);
                foreach (MeshRenderer renderer in nativeStone.GetComponentsInChildren<MeshRenderer>(true))
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter && filter.sharedMesh)
                    {
                        GameObject part = new("NativeStoneMesh");
                        part.transform.SetParent(Stone.transform, false);
                        // Scales each mesh so the length of its bounds extents equals StoneRadius;
                        // for example, extents of length 0.5 give a scale of 2 × StoneRadius. The
                        // 0.001 floor avoids dividing by zero on a degenerate mesh.
                        float size = StoneRingRules.StoneRadius / Mathf.Max(0.001f, filter.sharedMesh.bounds.extents.magnitude);
                        part.transform.localScale = Vector3.one * size;
                        // Moves the scaled mesh so its bounds center sits on the template origin.
                        part.transform.localPosition = -filter.sharedMesh.bounds.center * size;
                        part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                        // Unity's sharedMaterials getter returns a new array, so swapping entries
                        // here leaves the native stone's materials unchanged.
                        Material[] materials = renderer.sharedMaterials;
                        for (int i = 0; i < materials.Length; i++)
                        {
                            materials[i] = BrightStoneMaterial(materials[i]);
                        }
                        part.AddComponent<MeshRenderer>().sharedMaterials = materials;
                    }
                }
            }
            Log.LogInfo("Registered Runic Bear from Bjorn/Bjorn_sleeping; native stats, attacks, sleep and drops retained.");
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so a failed registration leaves the game
            // running without the creature.
            Log.LogError("Runic Bear registration failed: " + ex);
        }
    }

    /// <summary>
    /// Returns a tinted clone of the material and caches it. Null or destroyed materials come back
    /// unchanged.
    /// </summary>
    private Material BrightStoneMaterial(Material original)
    {
        if (!original)
        {
            return original;
        }
        if (stoneMaterials.TryGetValue(original, out Material existing))
        {
            return existing;
        }
        Material material = new(original);
        if (material.HasProperty("_Color"))
        {
            // Base color is 35% of the way from white to the palette's primary color.
            material.SetColor("_Color", Color.Lerp(Color.white, Palette.Primary, 0.35f));
        }
        if (material.HasProperty("_EmissionColor"))
        {
            // Emission is 1.5× the primary color, and the keyword turns emission on for shaders
            // that support it.
            material.SetColor("_EmissionColor", Palette.Primary * 1.5f);
            material.EnableKeyword("_EMISSION");
        }
        stoneMaterials.Add(original, material);
        return material;
    }

    /// <summary>
    /// Clones the source prefab under the given id, sets its display name, adds the claw drop and
    /// both behaviours, and registers it. A rejected registration throws, and Register catches it.
    /// </summary>
    private static CustomCreature Create(string id, string source, GameObject claw)
    {
        CreatureConfig config = new()
        {
            Name = "$reddequs_creature_runic_bear_name"
        };
        CustomCreature creature = new(id, source, config);
        creature.Prefab.GetComponent<Character>().m_name = "$reddequs_creature_runic_bear_name";
        // Runic Claw is extra, never a substitute for the source's native token drops.
        CharacterDrop drops = creature.Prefab.GetComponent<CharacterDrop>();
        drops.m_drops = new List<CharacterDrop.Drop>(drops.m_drops)
        {
            ClawDrop(claw)
        };
        creature.Prefab.AddComponent<RunicBearCombat>();
        creature.Prefab.AddComponent<RunicBearPresentation>();
        if (!CreatureManager.Instance.AddCreature(creature))
        {
            throw new InvalidOperationException("Creature registration rejected: " + id);
        }
        return creature;
    }

    /// <summary>
    /// Each drop gives 1 to 6 claws every time and is not scaled by creature level or player count.
    /// </summary>
    internal static CharacterDrop.Drop ClawDrop(GameObject claw)
    {
        return new()
        {
            m_prefab = claw,
            m_amountMin = 1,
            m_amountMax = 6,
            m_chance = 1f,
            m_onePerPlayer = false,
            m_levelMultiplier = false,
            m_dontScale = true
        };
    }

    internal void Trace(string message)
    {
        // The delegate runs on every call, so turning debug on or off takes effect at once.
        if (DebugEnabled())
        {
            Log.LogInfo("Runic Bear: " + message);
        }
    }

    internal void ApplyConfiguration()
    {
        // Warns once each time the distances become invalid. The flag resets while they are valid,
        // so a later invalid value warns again.
        if (!Config.ValidDistances && !invalidDistancesLogged)
        {
            Log.LogWarning("RunicBear: StoneRingMaxDistance must exceed StoneRingMinDistance; attack disabled until corrected.");
        }
        invalidDistancesLogged = !Config.ValidDistances;
    }

    public void Dispose()
    {
        // The events are unhooked first, so Register cannot rebuild content during teardown.
        CreatureManager.OnVanillaCreaturesAvailable -= Register;
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        // Loops over a snapshot, so Shutdown calls can't break the loop if they change the live
        // set.
        foreach (RunicBearCombat combat in new List<RunicBearCombat>(RunicBearCombat.Instances))
        {
            if (combat)
            {
                combat.Shutdown();
            }
        }
        TelekineticBindings.ShutdownAll();
        Particles?.Dispose();
        Audio?.Dispose();
        if (Stone)
        {
            UnityEngine.Object.Destroy(Stone);
        }
        foreach (Material material in stoneMaterials.Values)
        {
            if (material)
            {
                UnityEngine.Object.Destroy(material);
            }
        }
        stoneMaterials.Clear();
        if (Current == this)
        {
            Current = null;
        }
    }
}
