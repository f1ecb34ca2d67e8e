/*
 * Overrides the game's ambient audio while a dream floor layout is active. Harmony prefixes on
 * AudioMan replace the queued loop and the random event clips with those of a named environment
 * profile, fade wind and ocean sources to silence, and skip lava and weather thunder. The one live
 * controller sits in a static field. Sync runs from Update, after EnvMan.FixedUpdate and from
 * several patches; it resolves the profile, stops stale sounds and mutes weather audio. The
 * issuing flag lets the controller's own AudioMan calls pass through its patches, and Release
 * undoes everything and requeues the native environment's loop.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ElbeTec.Dreams
{
    /// <summary>
    /// Applies one resolved uninterrupted Dream ambience for the complete
    /// session frame by frame without accumulating copied same-name sounds.
    /// </summary>
    internal sealed class DreamAmbientController : MonoBehaviour
    {
        private const float Transition = 2f;

        /// <summary>
        /// Accessors for private AudioMan and EnvMan fields, used to reach the loop, wind and ocean
        /// sources, the lava loops, and the current weather object and particle systems.
        /// </summary>
        private static readonly AccessTools.FieldRef<AudioMan, AudioSource> Loop =
            AccessTools.FieldRefAccess<AudioMan, AudioSource>("m_ambientLoopSource");
        private static readonly AccessTools.FieldRef<AudioMan, AudioSource> Wind =
            AccessTools.FieldRefAccess<AudioMan, AudioSource>("m_windLoopSource");
        private static readonly AccessTools.FieldRef<AudioMan, AudioSource> Ocean =
            AccessTools.FieldRefAccess<AudioMan, AudioSource>("m_oceanAmbientSource");
        private static readonly AccessTools.FieldRef<AudioMan, List<ZSFX>> Lava =
            AccessTools.FieldRefAccess<AudioMan, List<ZSFX>>("m_ambientLavaLoops");
        private static readonly AccessTools.FieldRef<EnvMan, GameObject[]> Particles =
            AccessTools.FieldRefAccess<EnvMan, GameObject[]>("m_currentPSystems");
        private static readonly AccessTools.FieldRef<EnvMan, GameObject> Environment =
            AccessTools.FieldRefAccess<EnvMan, GameObject>("m_currentEnvObject");
        /// <summary>
        /// Holds ZSFX instances that the native random or lava ambience started while a capture
        /// scope was open. StopEvents stops and empties it on each profile change and on release.
        /// </summary>
        private static readonly List<ZSFX> Events = new List<ZSFX>();

        /// <summary>
        /// The controller the patches act on. It is set by Initialize, and by OnEnable after
        /// initialization, and cleared by OnDisable.
        /// </summary>
        private static DreamAmbientController current;
        private ManualLogSource log;
        private AudioMan owner;
        private EnvMan envOwner;
        private string profile;
        private EnvSetup environment;
        private AudioMan.BiomeAmbients events;
        /// <summary>
        /// True from a profile change in Sync until the next Release. While it is false, Sync
        /// re-resolves the profile and Release returns at once.
        /// </summary>
        private bool owned;
        /// <summary>
        /// Set while the controller calls AudioMan itself, so that SelectLoop and KeepLoop let
        /// those calls through instead of overriding them.
        /// </summary>
        private bool issuing;

        [HarmonyPatch(typeof(AudioMan), "QueueAmbientLoop")]
        private static class SelectLoop
        {
            private static void Prefix(ref AudioClip clip, ref float vol)
            {
                // Outside a dream, or for the controller's own call, the native clip and volume
                // are kept.
                if (!Active || current.issuing)
                {
                    return;
                }
                // Sync(false) refreshes the profile and the weather mutes without calling Queue,
                // which would call QueueAmbientLoop again from inside this patch.
                current.Sync(false);
                // A missing environment yields a null clip and zero volume, so the profile stays
                // silent instead of keeping the biome loop.
                clip = current.environment?.m_ambientLoop;
                vol = current.environment?.m_ambientVol ?? 0f;
            }
        }

        [HarmonyPatch(typeof(AudioMan), "StopAmbientLoop")]
        private static class KeepLoop
        {
            private static bool Prefix()
            {
                // The original stop runs only outside a dream, for the controller's own call, or
                // when the profile has no loop; otherwise the dream loop keeps playing.
                return !Active || current.issuing ||
                       current.environment?.m_ambientLoop == null;
            }
        }

        [HarmonyPatch(typeof(AudioMan), "UpdateAmbientLoop")]
        private static class LoopTransition
        {
            private static void Prefix(AudioMan __instance, out float __state)
            {
                // The original fade time is saved in __state so that the Finalizer can put it
                // back.
                __state = __instance.m_ambientFadeTime;
                // Sync also runs when the controller is inactive, so a controller whose layout has
                // ended releases its ownership here.
                if (current != null)
                {
                    current.Sync(true);
                }
                if (Active)
                {
                    // A two-second crossfade is forced only for the duration of this call.
                    __instance.m_ambientFadeTime = 2f;
                }
            }

            private static System.Exception Finalizer(AudioMan __instance, float __state, System.Exception __exception)
            {
                // Runs even when the original throws, so the temporary fade time never leaks;
                // returning the exception rethrows it unchanged.
                __instance.m_ambientFadeTime = __state;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(AudioMan), "SelectRandomAmbientClip")]
        private static class SelectEvents
        {
            private static bool Prefix(ref AudioClip clip, ref float fadeoutDuration, ref bool __result)
            {
                if (!Active)
                {
                    return true;
                }
                current.Sync(true);
                // With no event profile, or with an empty list, the result is false and the clip
                // is null, so no random ambience plays. Otherwise one clip is picked uniformly,
                // because integer Random.Range excludes its upper bound. Returning false skips the
                // native selection.
                clip = null;
                fadeoutDuration = current.events?.m_forceFadeout ?? 0f;
                var candidates = current.events?.m_randomAmbientClips;
                __result = candidates != null && candidates.Count > 0;
                if (__result)
                {
                    clip = candidates[Random.Range(0, candidates.Count)];
                }
                return false;
            }
        }

        /// <summary>
        /// Depth of the open capture scopes. It is positive only while UpdateRandomAmbient or
        /// UpdateLavaAmbient is running.
        /// </summary>
        private static int eventScope;

        [HarmonyPatch]
        private static class CaptureEvents
        {
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(AudioMan), "UpdateRandomAmbient");
                yield return AccessTools.Method(typeof(AudioMan), "UpdateLavaAmbient");
            }

            private static void Prefix(out int __state)
            {
                // The previous depth is saved so that nested or throwing calls restore it exactly
                // instead of relying on a matching decrement.
                __state = eventScope;
                eventScope++;
                // Drops entries whose objects have been destroyed, since UnityEngine.Object
                // equality treats those as null.
                Events.RemoveAll(s => s == null);
            }

            private static System.Exception Finalizer(int __state, System.Exception __exception)
            {
                eventScope = __state;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(ZSFX), "Play")]
        private static class RememberEvent
        {
            private static void Postfix(ZSFX __instance)
            {
                // Only sounds played inside a scope and parented directly to the AudioMan
                // transform are remembered, and each of them only once.
                if (eventScope <= 0 || AudioMan.instance == null ||
                    __instance.transform.parent != AudioMan.instance.transform ||
                    Events.Contains(__instance))
                {
                    return;
                }
                Events.Add(__instance);
            }
        }

        [HarmonyPatch(typeof(AudioMan), "UpdateWindAmbience")]
        private static class SuppressWind
        {
            private static bool Prefix(AudioMan __instance, float dt)
            {
                if (!Active)
                {
                    return true;
                }
                // The native source is lowered toward silence, and the original update is skipped
                // so that it cannot raise the volume again.
                Fade(Wind(__instance), dt);
                return false;
            }
        }

        [HarmonyPatch(typeof(AudioMan), "UpdateOceanAmbiance")]
        private static class SuppressOcean
        {
            private static bool Prefix(AudioMan __instance, float dt)
            {
                if (!Active)
                {
                    return true;
                }
                Fade(Ocean(__instance), dt);
                return false;
            }
        }

        [HarmonyPatch(typeof(AudioMan), "UpdateLavaAmbient")]
        private static class SuppressLava
        {
            private static bool Prefix()
            {
                // Dream delegates all three protected ambience slots to its
                // consolidated manager. Never mix them into Lava's persistent
                // loop stream.
                return !Active;
            }
        }

        [HarmonyPatch(typeof(Thunder), "DoThunder")]
        private static class SuppressWeatherThunder
        {
            private static bool Prefix(Thunder __instance)
            {
                // Thunder is skipped only when it comes from the current weather object or its
                // particle systems; other Thunder instances still run.
                return !Active || !WeatherOwns(__instance.transform);
            }
        }

        [HarmonyPatch(typeof(EnvMan), "FixedUpdate")]
        private static class RefreshWeather
        {
            private static void Postfix()
            {
                // Runs after each weather step, so that weather objects swapped in by that step
                // are checked against the stamp and muted.
                if (current != null)
                {
                    current.Sync(true);
                }
            }
        }
        /// <summary>
        /// The current run's ambient layout, or null when there is no run manager. A null layout
        /// makes Active false.
        /// </summary>
        private static DreamFloorLayout Layout =>
            DreamRunManager.Current ? DreamRunManager.Current.AmbientLayout : null;
        private static bool Active => current && current.isActiveAndEnabled && Layout != null;

        /// <summary>
        /// Maps each muted weather source to the mute value it had before muting, so that
        /// RestoreWeather can put that value back.
        /// </summary>
        private readonly Dictionary<AudioSource, bool> weather = new Dictionary<AudioSource, bool>();
        /// <summary>
        /// Records the weather objects last muted. A new stamp is made on each profile change so
        /// that the next MuteWeather captures again.
        /// </summary>
        private DreamWeatherStamp<UnityEngine.Object> weatherStamp = new DreamWeatherStamp<UnityEngine.Object>();
        internal void Initialize(ManualLogSource logger)
        {
            log = logger;
            current = this;
        }

        private void OnEnable()
        {
            // Before Initialize has run there is no logger, so the component does not claim the
            // static slot.
            if (log != null)
            {
                current = this;
            }
        }

        private void Update()
        {
            Sync();
        }

        private void Sync(bool queue = true)
        {
            // Release returns at once when nothing is owned, so this path costs little on every
            // frame outside a dream.
            if (!Active || !AudioMan.instance || !EnvMan.instance)
            {
                Release();
                return;
            }

            string desired = DreamAmbientProfile.EnvironmentName(Layout);
            bool changed = owner != AudioMan.instance ||
                envOwner != EnvMan.instance ||
                profile != desired ||
                !owned;
            if (changed)
            {
                // Only a new AudioMan needs a full release. A profile change on the same manager
                // keeps the loop source, so the next queued loop can use the forced crossfade.
                if (owner != AudioMan.instance)
                {
                    Release();
                }
                RestoreWeather();
                weatherStamp = new DreamWeatherStamp<UnityEngine.Object>();
                owner = AudioMan.instance;
                envOwner = EnvMan.instance;
                profile = desired;
                owned = true;
                // Query by exact name so absent profiles remain silent.
                environment = envOwner.m_environments.Find(e => e.m_name == profile);
                // Only the Crypt and SunkenCrypt profiles have event lists of the same name; every
                // other profile looks up an empty name.
                string eventsName = DreamAmbientProfile.EventList(profile);
                events = owner.m_randomAmbients.Find(e => e.m_name == eventsName);
                // Sounds and lava loops from the previous profile are stopped so that they do not
                // overlap the new one.
                StopEvents();
                foreach (ZSFX lava in Lava(owner))
                {
                    if (lava)
                    {
                        lava.Stop();
                    }
                }
                log.LogInfo(
                    "[DreamAmbient] profile=" + (profile == "" ? "neutral" : profile) +
                    "; events=" + (events?.m_name ?? "none"));
                // Warns when the environment is missing or when an expected event list is absent;
                // an empty events name is not reported.
                if (environment == null || (eventsName != "" && events == null))
                {
                    log.LogWarning("[DreamAmbient] Native profile incomplete; missing loop/events remain silent: " +
                        profile);
                }
            }

            if (queue)
            {
                Queue();
            }
            // Weather muting runs on every Sync, including the calls that skip queueing.
            MuteWeather();
        }

        private void Queue()
        {
            // With issuing set, the patches pass these calls through as they are. The finally
            // block clears the flag even if AudioMan throws.
            issuing = true;
            try
            {
                if (environment?.m_ambientLoop)
                {
                    owner.QueueAmbientLoop(environment.m_ambientLoop, environment.m_ambientVol);
                }
                else
                {
                    // A profile without a loop stops the current loop. KeepLoop lets this through
                    // because issuing is set.
                    owner.StopAmbientLoop();
                }
            }
            finally
            {
                issuing = false;
            }
        }

        private static void StopEvents()
        {
            foreach (ZSFX sound in Events)
            {
                if (sound)
                {
                    sound.Stop();
                }
            }
            Events.Clear();
        }

        private void MuteWeather()
        {
            GameObject[] particles = Particles(envOwner);
            GameObject environment = Environment(envOwner);
            // When the stamp matches the current weather objects, the mutes already in place are
            // kept. Otherwise the earlier mutes are undone before the new state is recorded.
            if (weatherStamp.Matches(
                envOwner,
                environment,
                particles,
                envOwner.m_clouds,
                envOwner.m_rainClouds,
                envOwner.m_rainCloudsDownside,
                Time.realtimeSinceStartup))
            {
                return;
            }
            RestoreWeather();
            weatherStamp.Capture(
                envOwner,
                environment,
                particles,
                envOwner.m_clouds,
                envOwner.m_rainClouds,
                envOwner.m_rainCloudsDownside,
                Time.realtimeSinceStartup);
            void Mute(GameObject go)
            {
                if (!go)
                {
                    return;
                }
                // Includes inactive children, so sources that are enabled later are already muted.
                // A source that is already recorded keeps its first mute value.
                foreach (AudioSource source in go.GetComponentsInChildren<AudioSource>(true))
                {
                    if (source && !weather.ContainsKey(source))
                    {
                        weather.Add(source, source.mute);
                        source.mute = true;
                    }
                }
            }

            Mute(environment);
            if (particles != null)
            {
                foreach (GameObject particle in particles)
                {
                    Mute(particle);
                }
            }
        }

        private void RestoreWeather()
        {
            foreach (KeyValuePair<AudioSource, bool> item in weather)
            {
                // Destroyed sources are skipped, and the dictionary is emptied either way.
                if (item.Key)
                {
                    item.Key.mute = item.Value;
                }
            }
            weather.Clear();
        }

        private void Release()
        {
            if (!owned)
            {
                return;
            }
            owned = false;
            StopEvents();
            RestoreWeather();
            if (owner)
            {
                // The loop source is stopped and its clip cleared, so no dream clip is left on it
                // before the native environment's loop is queued.
                AudioSource loop = Loop(owner);
                if (loop)
                {
                    loop.Stop();
                    loop.clip = null;
                }

                EnvSetup env = EnvMan.instance ? EnvMan.instance.GetCurrentEnvironment() : null;
                // The native loop is requeued with issuing set, so the loop patches pass this call
                // through unchanged.
                issuing = true;
                try
                {
                    if (env?.m_ambientLoop)
                    {
                        owner.QueueAmbientLoop(env.m_ambientLoop, env.m_ambientVol);
                    }
                    else
                    {
                        owner.StopAmbientLoop();
                    }
                }
                finally
                {
                    issuing = false;
                }
            }
            // Clearing these fields makes the next active Sync see a change and resolve the
            // profile again.
            owner = null;
            envOwner = null;
            environment = null;
            events = null;
            profile = null;
        }

        private void OnDisable()
        {
            if (current == this)
            {
                current = null;
            }
            // Release is a no-op once ownership is gone, so disabling twice, or destroying after a
            // disable, does no extra work.
            Release();
        }

        private void OnDestroy()
        {
            OnDisable();
        }

        private static void Fade(AudioSource source, float dt)
        {
            if (source)
            {
                // Lowers the volume by dt/2 per call, so full volume 1 reaches silence in two
                // seconds; for example, dt 0.02 takes 1.0 to 0.99.
                source.volume = Mathf.MoveTowards(source.volume, 0f, dt / 2f);
            }
        }

        private static bool WeatherOwns(Transform source)
        {
            EnvMan env = EnvMan.instance;
            if (!env)
            {
                return false;
            }
            GameObject environment = Environment(env);
            // IsChildOf is also true for the object itself, so thunder placed on the weather root
            // counts as well.
            if (environment && source.IsChildOf(environment.transform))
            {
                return true;
            }
            GameObject[] particles = Particles(env);
            if (particles != null)
            {
                foreach (GameObject particle in particles)
                {
                    if (particle && source.IsChildOf(particle.transform))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
