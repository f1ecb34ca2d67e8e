/*
 * Slows players caught by a stone ring and shows particles and a light while the slow lasts. Apply
 * attaches or reuses a TelekineticBindings component on the target player and records a lease
 * keyed by bear and cast, remembering which RunicBearCombat supplied it. Release and Prune drop
 * leases whose source has gone or expired. A Harmony transpiler swaps the first
 * ApplyStatusEffectSpeedMods call in Character.UpdateWalking for WalkingSpeed. WalkingSpeed
 * multiplies the speed by the factor found through a static map from SEMan to component.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using ElbeTec.Effects;
using UnityEngine;

namespace ElbeTec.Creatures;

internal sealed class TelekineticBindings : MonoBehaviour
{
    /// <summary>
    /// Instances lets Release and ShutdownAll reach every component. Movement lets the walking
    /// patch find a component from the SEMan it receives.
    /// </summary>
    private static readonly HashSet<TelekineticBindings> Instances = new();
    private static readonly Dictionary<SEMan, TelekineticBindings> Movement = new();
    private readonly TelekineticBindingsState state = new();
    private readonly Dictionary<BindingId, RunicBearCombat> sources = new();
    private readonly List<BindingId> remove = new();
    private Player player; private ZNetView view; private SEMan seman; private ParticleSystem particles; private Light glow;
    private float nextParticles, lastEmission; private bool stopped;

    private void Awake()
    {
        player = GetComponent<Player>(); view = GetComponent<ZNetView>();
        // Without a valid player and network view the component marks itself stopped and never
        // registers. Apply then adds a fresh component instead, and Update does nothing.
        if (!player || !view || !view.IsValid()) { stopped = true; return; }
        seman = player.GetSEMan(); Movement[seman] = this; Instances.Add(this);
        // Death clears all leases, so a dead player carries no slow.
        player.m_onDeath += Clear;
    }

    internal static void Apply(RunicBearCombat source,ZDOID bearId,StoneRingState ring)
    {
        RunicBearContent content = RunicBearContent.Current;
        // Disabled, already-expired, stopped, or local/owner-inactive rings
        // must never create or refresh the independent movement lease.
        if (content == null || !content.Config.SlowEnabled.Value || ring.SlowPercent <= 0 || !source.BindingActive(ring.Id,ring.Owner))
        {
            // Release drops every lease this source supplied on any player, not only the lease for
            // this ring.
            Release(source); return;
        }
        var target = ZNetScene.instance ? ZNetScene.instance.FindInstance(ring.Target) : null;
        var candidate = target ? target.GetComponent<Player>() : null;
        var candidateView = candidate ? candidate.GetComponent<ZNetView>() : null;
        // Missing, inactive or dead targets, or targets without a valid view, are ignored and
        // their existing leases stay unchanged.
        if (!candidate || !candidate.isActiveAndEnabled || candidate.IsDead() || !candidateView || !candidateView.IsValid())
            return;
        TelekineticBindings binding = candidate.GetComponent<TelekineticBindings>();
        if (!binding || binding.stopped) binding = candidate.gameObject.AddComponent<TelekineticBindings>();
        if (binding.stopped) return;
        var id = new BindingId(bearId, ring.Id);
        // Set rejects invalid percentages and deadlines. When it does, any lease and source
        // already stored for this id are removed rather than left stale.
        if (binding.state.Set(id, ring.SlowPercent, TelekineticBindingsState.Deadline(ring), ring.SlowVfx, RunicBearCombat.Now))
            binding.sources[id] = source;
        else
        {
            binding.sources.Remove(id); binding.state.Remove(id);
        }
    }

    internal static void Release(RunicBearCombat source)
    {
        foreach (var binding in Instances)
        {
            binding.remove.Clear();
            // Keys are gathered into the reused remove list first because a dictionary cannot be
            // changed while it is being enumerated.
            foreach (var pair in binding.sources) if (pair.Value == source) binding.remove.Add(pair.Key);
            foreach (var id in binding.remove) { binding.sources.Remove(id); binding.state.Remove(id); }
        }
    }

    private void Prune()
    {
        remove.Clear();
        double now = RunicBearCombat.Now;
        foreach (var pair in sources)
            if (!state.Contains(pair.Key,now) || !pair.Value || !pair.Value.BindingActive(pair.Key.Cast,0))
                remove.Add(pair.Key);
        foreach (var id in remove) { sources.Remove(id); state.Remove(id); }
    }

    internal static float WalkingFactor(SEMan seman)
    {
        // Returns 1, meaning no slow, unless this client owns the player view, the player is alive
        // and neither dodging nor teleporting, and slowing is enabled. Otherwise a 40 percent
        // lease, for example, gives 0.6.
        if (!Movement.TryGetValue(seman,out var binding) || !binding || binding.stopped || !binding.player || !binding.view ||
            !binding.view.IsValid() || !binding.view.IsOwner() || binding.player.IsDead() || binding.player.InDodge() ||
            binding.player.IsTeleporting() || RunicBearContent.Current?.Config.SlowEnabled.Value != true) return 1;
        binding.Prune();
        return binding.state.Factor(RunicBearCombat.Now);
    }

    private void Update()
    {
        if (stopped) return;
        RunicBearContent content = RunicBearContent.Current;
        if (content == null || !player || !view || !view.IsValid()) { Shutdown(); return; }
        if (player.IsDead() || !content.Config.SlowEnabled.Value) Clear();
        Prune();
        // Effects show only while the option is on and at least one unexpired lease asked for
        // them.
        bool presentation = !player.IsDead() && content.Config.SlowVFXEnabled.Value && state.HasVfx(RunicBearCombat.Now);
        if (presentation && content.Particles != null)
        {
            if (!particles) particles = content.Particles.Create(transform,"TelekineticBindings");
            if (!glow)
            {
                var lightObject = new GameObject("TelekineticBindingsGlow");
                lightObject.transform.SetParent(transform,false);
                glow = lightObject.AddComponent<Light>(); glow.type = LightType.Point; glow.color = content.Palette.Primary; glow.range = 1.2f;
                glow.shadows = LightShadows.None; glow.intensity = 0;
            }
            if (Time.time >= nextParticles)
            {
                // A burst fires every 0.08 seconds and emits two particles on each side of the
                // player, four in all.
                nextParticles = Time.time + .08f; lastEmission = Time.time;
                for (int side = -1; side <= 1; side += 2) for (int i = 0; i < 2; i++)
                    SorceryParticles.Emit(particles, transform.position + transform.right * (side * .13f) + Vector3.up * .08f + UnityEngine.Random.insideUnitSphere * .08f,
                        Vector3.up * UnityEngine.Random.Range(.15f, .3f), content.Palette.Primary, .4f, .055f);
            }
        }
        if (glow)
        {
            glow.transform.position = transform.position + Vector3.up * .22f;
            // Intensity moves toward 0.30 at 2 per second, so a full fade takes about 0.15
            // seconds. The light is destroyed only once it reaches zero.
            glow.intensity = Mathf.MoveTowards(glow.intensity, presentation ? .30f : 0, Time.deltaTime * 2);
            if (!presentation && glow.intensity == 0) { Destroy(glow.gameObject); glow = null; }
        }
        // The particle system is kept for half a second after the last burst before it is handed
        // back.
        if (!presentation && particles && Time.time - lastEmission > .5f) { content.Particles?.Release(particles); particles = null; }
    }

    private void Clear() { state.Clear(); sources.Clear(); }
    private void Shutdown()
    {
        if (stopped) return;
        stopped = true; Clear(); Instances.Remove(this);
        if (seman != null && Movement.TryGetValue(seman, out var owner) && owner == this) Movement.Remove(seman);
        if (player) player.m_onDeath -= Clear;
        if (particles) RunicBearContent.Current?.Particles?.Release(particles);
        particles = null;
        if (glow) Destroy(glow.gameObject); glow = null;
    }
    /// <summary>
    /// Iterates over a copy because Shutdown removes each item from Instances.
    /// </summary>
    internal static void ShutdownAll() { foreach (var item in new List<TelekineticBindings>(Instances)) { if (item) { item.Shutdown(); Destroy(item); } } }
    /// <summary>
    /// Disabling ends the binding and destroys the component, so re-enabling cannot restore it.
    /// OnDestroy then calls Shutdown again, which returns early on the stopped flag.
    /// </summary>
    private void OnDisable() { Shutdown(); Destroy(this); }
    private void OnDestroy() { Shutdown(); }
}

/// <summary>
/// Wraps the first native walking-speed status modifier call so the
/// binding factor is applied right after the status effect modifiers.
/// </summary>
[HarmonyPatch(typeof(Character), "UpdateWalking")]
internal static class TelekineticBindingsMovement
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = new List<CodeInstruction>(instructions);
        MethodInfo native = AccessTools.Method(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods));
        MethodInfo replacement = AccessTools.Method(typeof(TelekineticBindingsMovement), nameof(WalkingSpeed));
        int called = 0; foreach (var i in list) if (i.Calls(native)) called++;
        // Exactly two native calls are expected. Any other count throws, so patching fails
        // outright instead of replacing an unknown call, and the break below replaces only the
        // first call.
        if (called != 2) throw new InvalidOperationException("TelekineticBindings: expected two native walking/turn-speed calls; inspect Character.UpdateWalking.");
        foreach (CodeInstruction i in list)
        {
            if (i.Calls(native)) { i.opcode = OpCodes.Call; i.operand = replacement; break; }
        }
        return list;
    }
    /// <summary>
    /// Matches the stack shape of the native instance call: its SEMan receiver becomes the first
    /// argument, so the static call consumes the same values.
    /// </summary>
    private static void WalkingSpeed(SEMan seman, ref float speed, Vector3 direction)
    {
        seman.ApplyStatusEffectSpeedMods(ref speed, direction);
        speed *= TelekineticBindings.WalkingFactor(seman);
    }
}
