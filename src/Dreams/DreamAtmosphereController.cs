/*
 * Swaps the global fog, ambient light, reflection intensity, camera clear settings, sun light, sun
 * shader globals and weather renderer visibility to a dream profile just before the local main
 * camera culls, then puts the captured values back. Prepare hooks BeforeCamera and AfterCamera
 * into Unity's camera callbacks. BeforeCamera snapshots the current values, then applies either a
 * native interior environment (when the layout names one) or the arena settings. The
 * DreamRenderScope then turns each later camera's enter and exit into suspend, resume or end. The
 * static fields rendering and postEffects let one controller hold the override and tell the
 * SunShafts patch which frame it belongs to, while ReleaseStaleRender restores an override left
 * from an earlier frame.
 */
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ElbeTec.Dreams
{
    // Applies the room's dream atmosphere only while the local main camera renders, and restores
    // the captured global render settings, shader globals and weather renderers afterwards.
    internal sealed class DreamAtmosphereController : MonoBehaviour
    {
        /// <summary>
        /// Reflection accessors for EnvMan's private particle systems and current environment
        /// object, read by CacheWeather to find weather renderers.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnvMan, GameObject[]> Particles = AccessTools.FieldRefAccess<EnvMan, GameObject[]>("m_currentPSystems");
        private static readonly AccessTools.FieldRef<EnvMan, GameObject> Environment = AccessTools.FieldRefAccess<EnvMan, GameObject>("m_currentEnvObject");
        /// <summary>
        /// Shader global IDs resolved once; each one is captured in BeforeCamera and written back
        /// in RestoreValues.
        /// </summary>
        private static readonly int Sun = Shader.PropertyToID("_SunColor");
        private static readonly int Ambient = Shader.PropertyToID("_AmbientColor");
        private static readonly int SunFog = Shader.PropertyToID("_SunFogColor");
        private static readonly int SunDir = Shader.PropertyToID("_SunDir");
        private static readonly int Wet = Shader.PropertyToID("_Wet");
        private static readonly int Rain = Shader.PropertyToID("_Rain");
        private static readonly int SkySunDir = Shader.PropertyToID("_SkyboxSunDir");

        /// <summary>
        /// The controller whose values are applied; while it is set, BeforeCamera of any other
        /// controller returns at once, so two rooms cannot stack overrides.
        /// </summary>
        private static DreamAtmosphereController rendering;
        /// <summary>
        /// Tracks cameras entering and exiting while the override is active; its Frame is compared
        /// with Time.frameCount to detect an override left from an earlier frame.
        /// </summary>
        private readonly DreamRenderScope<Camera> scope = new DreamRenderScope<Camera>();
        /// <summary>
        /// Records the sources the weather list was built from, so the renderer search reruns only
        /// when they change.
        /// </summary>
        private readonly DreamWeatherStamp<UnityEngine.Object> weatherStamp = new DreamWeatherStamp<UnityEngine.Object>();
        /// <summary>
        /// The controller whose override was applied in its postFrame; the SunShafts patch reads it
        /// to know whether the current frame is an interior dream frame.
        /// </summary>
        private static DreamAtmosphereController postEffects;
        private int postFrame;
        private DreamRoom room;
        private DreamArenaAtmosphere settings;
        private string interiorName;
        private EnvMan interiorOwner;
        private EnvSetup interior;
        /// <summary>
        /// Cached cloud, particle and environment renderers that are hidden while the dream is
        /// applied.
        /// </summary>
        private readonly List<Renderer> weather = new List<Renderer>();
        private bool subscribed;
        private bool applied;
        /// <summary>
        /// Set after the first apply, so the timing log is written once per controller instance.
        /// </summary>
        private bool measured;

        // Values captured before the camera renders and restored after it.
        private Camera camera;
        private CameraClearFlags clearFlags;
        private Color background;
        /// <summary>
        /// renderWeather is the weather list at apply time and hidden holds each entry's earlier
        /// forceRenderingOff at the same index, so restoring still works if weather is rebuilt
        /// meanwhile.
        /// </summary>
        private readonly List<Renderer> renderWeather = new List<Renderer>();
        private readonly List<bool> hidden = new List<bool>();
        private Color fogColor;
        private Color ambientLight;
        private Color sunColor;
        private Color shaderSun;
        private Color shaderAmbient;
        private Color shaderFog;
        private Vector4 shaderDirection;
        private Vector4 shaderSkyDirection;
        private bool fog;
        private FogMode fogMode;
        private UnityEngine.Rendering.AmbientMode ambientMode;
        private float density;
        private float sunIntensity;
        private float wet;
        private float rain;
        private float reflection;
        private Light sunLight;
        private Quaternion sunRotation;

        /// <summary>
        /// Calls OnDisable first, so an earlier override is restored and the old callback pair is
        /// removed before a new pair is added; a null interiorName selects the arena profile, and
        /// clearing the interior cache forces ResolveInterior to look it up again.
        /// </summary>
        internal void Prepare(DreamRoom owner)
        {
            OnDisable();
            room = owner;
            settings = owner.Layout.arena?.atmosphere;
            interiorName = DreamInteriorProfile.EnvironmentName(owner.Layout);
            interiorOwner = null;
            interior = null;
            // Dedicated servers do not render.
            if (ZNet.instance && ZNet.instance.IsDedicated()) return;
            // These subscriptions are removed in OnDisable; the subscribed flag keeps OnEnable
            // from adding a second pair.
            Camera.onPreCull += BeforeCamera;
            Camera.onPostRender += AfterCamera;
            subscribed = true;
        }

        /// <summary>
        /// Maps a point's x, y and z to red, green and blue with full alpha.
        /// </summary>
        private static Color ColorOf(DreamPoint p) { return new Color(p.x, p.y, p.z, 1f); }

        /// <summary>
        /// Reuses the cached list unless a cached renderer was destroyed or weatherStamp no longer
        /// matches the current sources and time; otherwise captures a new stamp and rebuilds.
        /// </summary>
        private void CacheWeather(EnvMan env)
        {
            var particles = Particles.Invoke(env);
            var weatherEnvironment = Environment.Invoke(env);
            bool valid = true;
            for (int c = 0; c < weather.Count; c++) if (!weather[c]) { valid = false; break; }
            if (valid && weatherStamp.Matches(env, weatherEnvironment, particles,
                env.m_clouds, env.m_rainClouds, env.m_rainCloudsDownside, Time.realtimeSinceStartup))
                return;
            weatherStamp.Capture(env, weatherEnvironment, particles,
                env.m_clouds, env.m_rainClouds, env.m_rainCloudsDownside, Time.realtimeSinceStartup);
            weather.Clear();
            Collect(weatherEnvironment);
            if (particles != null) foreach (var p in particles) Collect(p);
            // Cloud renderers are added directly rather than searched, and duplicates are skipped.
            foreach (var cloud in new[] { env.m_clouds, env.m_rainClouds, env.m_rainCloudsDownside })
                if (cloud && !weather.Contains(cloud)) weather.Add(cloud);
        }

        private void Collect(GameObject source)
        {
            if (!source) return;
            // Passing true includes renderers on inactive children, so effects that activate later
            // are hidden too.
            foreach (var c in source.GetComponentsInChildren<Renderer>(true))
                if (c && !weather.Contains(c)) weather.Add(c);
        }

        // Runs before each camera renders. Only the local main camera receives the dream
        // atmosphere.
        private void BeforeCamera(Camera target)
        {
            // Restores any override left from an earlier frame before deciding whether this camera
            // applies.
            ReleaseStaleRender();
            if (rendering && rendering != this) return;
            // Already applied this frame: the scope decides whether this camera suspends, resumes
            // or ends the override.
            if (applied)
            {
                Change(scope.Enter(target));
                return;
            }
            // The override is applied only to the main camera, for a ready room whose run says the
            // atmosphere applies, and only when an EnvMan exists.
            if (!room || !room.Ready || !DreamRunManager.Current ||
                !DreamRunManager.Current.AtmosphereApplies(room) || !target ||
                target != Utils.GetMainCamera() || !EnvMan.instance) return;
            long start = measured ? 0L : System.Diagnostics.Stopwatch.GetTimestamp();
            var env = EnvMan.instance;
            // An interior profile whose environment cannot be found leaves the scene untouched.
            if (interiorName != null && !ResolveInterior(env)) return;
            CacheWeather(env);
            // Everything ApplyValues changes is captured first, because RestoreValues writes these
            // fields back.
            camera = target;
            fog = RenderSettings.fog;
            fogMode = RenderSettings.fogMode;
            fogColor = RenderSettings.fogColor;
            density = RenderSettings.fogDensity;
            ambientMode = RenderSettings.ambientMode;
            ambientLight = RenderSettings.ambientLight;
            reflection = RenderSettings.reflectionIntensity;
            clearFlags = camera.clearFlags;
            background = camera.backgroundColor;
            shaderSun = Shader.GetGlobalColor(Sun);
            shaderAmbient = Shader.GetGlobalColor(Ambient);
            shaderFog = Shader.GetGlobalColor(SunFog);
            shaderDirection = Shader.GetGlobalVector(SunDir);
            shaderSkyDirection = Shader.GetGlobalVector(SkySunDir);
            wet = Shader.GetGlobalFloat(Wet);
            rain = Shader.GetGlobalFloat(Rain);
            // The sun is captured only if EnvMan has one; RestoreValues checks sunLight again
            // before writing it back.
            sunLight = env.m_dirLight;
            if (sunLight)
            {
                sunColor = sunLight.color;
                sunIntensity = sunLight.intensity;
                sunRotation = sunLight.transform.rotation;
            }
            renderWeather.Clear();
            hidden.Clear();
            for (int i = 0; i < weather.Count; i++)
            {
                renderWeather.Add(weather[i]);
                // A destroyed renderer records false; its entry is skipped on restore anyway.
                hidden.Add(weather[i] && weather[i].forceRenderingOff);
            }
            // applied is set before ApplyValues, so a throwing apply still passes Restore's
            // applied check and gets rolled back.
            applied = true;
            rendering = this;
            scope.Begin(target, Time.frameCount);
            try
            {
                ApplyValues();
                // postEffects is set only after a successful apply, so the SunShafts patch never
                // sees a half-applied frame.
                postEffects = this;
                postFrame = Time.frameCount;
                if (!measured)
                {
                    measured = true;
                    // Converts stopwatch ticks to milliseconds; for example 50000 ticks at a
                    // frequency of 10000000 gives 5 ms.
                    double first = (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 /
                        System.Diagnostics.Stopwatch.Frequency;
                    Debug.Log("[DreamAtmosphere] profile=" + (interiorName ?? "Misty Meadow") + " seed=" + room.Layout.seed +
                        " first_apply_ms=" + first.ToString("0.###",
                            System.Globalization.CultureInfo.InvariantCulture) +
                        " scope=local-main-camera");
                }
            }
            catch
            {
                // Rolls back the partly applied values and the applied state before the exception
                // continues.
                Restore();
                throw;
            }
        }

        /// <summary>
        /// Used both for the first apply and when the scope resumes after a suspend.
        /// </summary>
        private void ApplyValues()
        {
            if (interiorName != null) ApplyInteriorValues();
            else ApplyArenaValues();
            // Weather renderers are forced off after the profile values, using the snapshot taken
            // at apply time.
            for (int i = 0; i < renderWeather.Count; i++)
                if (renderWeather[i]) renderWeather[i].forceRenderingOff = true;
        }

        /// <summary>
        /// Caches the lookup per EnvMan instance, including a failed one, so a missing environment
        /// is warned about once per EnvMan and later frames skip it.
        /// </summary>
        private bool ResolveInterior(EnvMan env)
        {
            if (interiorOwner == env) return interior != null;
            interiorOwner = env;
            interior = env.m_environments.Find(e => e.m_name == interiorName);
            if (interior == null)
                Debug.LogWarning("[DreamAtmosphere] Native interior environment is missing: " + interiorName);
            return interior != null;
        }

        private void ApplyInteriorValues()
        {
            // The native interior environment is applied with its night palette.
            var ambient = interior.m_ambColorNight;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogColor = interior.m_fogColorNight;
            RenderSettings.fogDensity = interior.m_fogDensityNight;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = ambient;
            RenderSettings.reflectionIntensity = 0f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = interior.m_fogColorNight;
            if (sunLight)
            {
                sunLight.color = interior.m_sunColorNight;
                sunLight.intensity = interior.m_lightIntensityNight;
                // The light is rotated from the environment's sun angle, and both sun direction
                // globals are then read from the rotated transform so shaders match the light.
                sunLight.transform.rotation = Quaternion.Euler(-90f + interior.m_sunAngle, 0f, 0f) *
                    Quaternion.Euler(0f, -90f, 0f) * Quaternion.Euler(90f, 0f, 0f);
                Shader.SetGlobalVector(SunDir, -sunLight.transform.forward);
                Shader.SetGlobalVector(SkySunDir, -sunLight.transform.forward);
            }
            Shader.SetGlobalColor(Sun, interior.m_sunColorNight * interior.m_lightIntensityNight);
            Shader.SetGlobalColor(Ambient, ambient);
            Shader.SetGlobalColor(SunFog, interior.m_fogColorSunNight);
            Shader.SetGlobalFloat(Wet, interior.m_isWet ? 1f : 0f);
            // Rain is always zeroed, while wetness follows the environment's flag.
            Shader.SetGlobalFloat(Rain, 0f);
        }

        private void ApplyArenaValues()
        {
            // Fog thickens toward the room's edge: the larger horizontal offset from the room
            // centre is mapped from 30..51 to 0..1; for example an offset of (40, 10) gives about
            // 0.476.
            var offset = camera.transform.position - room.transform.position;
            float edge = Mathf.InverseLerp(30f, 51f,
                Mathf.Max(Mathf.Abs(offset.x), Mathf.Abs(offset.z)));
            Color fog = ColorOf(settings.fog), sky = ColorOf(settings.sky), ambient = ColorOf(settings.ambient);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = fog;
            // The squared edge factor keeps density near the base value until the outer part,
            // about 0.227 at offset 40, while the background blend uses the linear factor.
            RenderSettings.fogDensity = Mathf.Lerp(settings.fogDensity, settings.edgeDensity, edge * edge);
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = ambient;
            RenderSettings.reflectionIntensity = 0.15f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.Lerp(sky, fog, edge);
            if (sunLight)
            {
                sunLight.color = new Color(0.72f, 0.81f, 0.9f);
                sunLight.intensity = settings.lightIntensity;
                sunLight.transform.rotation = Quaternion.Euler(25f, 120f, 0f);
                // Only the sun direction global is set here; the skybox sun direction keeps its
                // captured value.
                Shader.SetGlobalVector(SunDir, -sunLight.transform.forward);
            }
            Shader.SetGlobalColor(Sun, new Color(0.72f, 0.81f, 0.9f) * settings.lightIntensity);
            Shader.SetGlobalColor(Ambient, ambient);
            Shader.SetGlobalColor(SunFog, fog);
            Shader.SetGlobalFloat(Wet, 0f);
            Shader.SetGlobalFloat(Rain, 0f);
        }

        /// <summary>
        /// Suspend writes the captured values back but keeps the snapshot so Resume can reapply;
        /// End restores fully, and any other change leaves values as they are.
        /// </summary>
        private void Change(DreamRenderChange change)
        {
            try
            {
                if (change == DreamRenderChange.Suspend) RestoreValues();
                else if (change == DreamRenderChange.Resume) ApplyValues();
                else if (change == DreamRenderChange.End) Restore();
            }
            catch
            {
                Restore();
                throw;
            }
        }

        private void AfterCamera(Camera target)
        {
            // Only an active override reports exits to the scope.
            if (applied) Change(scope.Exit(target));
        }

        /// <summary>
        /// Clears the post-effect marker and restores whichever controller holds the override.
        /// </summary>
        internal static void RestoreCurrent()
        {
            postEffects = null;
            if (rendering) rendering.Restore();
        }

        /// <summary>
        /// postEffects expires once its frame has passed, and an override whose scope frame is not
        /// the current frame is restored.
        /// </summary>
        private static void ReleaseStaleRender()
        {
            if (postEffects && postEffects.postFrame != Time.frameCount)
                postEffects = null;
            if (rendering && rendering.scope.Frame != Time.frameCount) RestoreCurrent();
        }

        /// <summary>
        /// Drops the override when the room is gone or the run no longer applies its atmosphere.
        /// </summary>
        private void Update()
        {
            ReleaseStaleRender();
            if (applied && (!room || !DreamRunManager.Current || !DreamRunManager.Current.AtmosphereApplies(room)))
                Restore();
        }

        /// <summary>
        /// Repeated calls do nothing; the flags are cleared before restoring, and the finally block
        /// drops the references even if restoring throws.
        /// </summary>
        private void Restore()
        {
            if (!applied) return;
            applied = false;
            scope.Clear();
            if (rendering == this) rendering = null;
            try { RestoreValues(); }
            finally { camera = null; sunLight = null; renderWeather.Clear(); hidden.Clear(); }
        }

        /// <summary>
        /// Writes the captured snapshot back without clearing it, which lets Suspend use it and a
        /// later Resume reapply.
        /// </summary>
        private void RestoreValues()
        {
            RenderSettings.fog = fog;
            RenderSettings.fogMode = fogMode;
            RenderSettings.fogColor = fogColor;
            RenderSettings.fogDensity = density;
            RenderSettings.ambientMode = ambientMode;
            RenderSettings.ambientLight = ambientLight;
            RenderSettings.reflectionIntensity = reflection;
            if (camera)
            {
                camera.clearFlags = clearFlags;
                camera.backgroundColor = background;
            }
            if (sunLight)
            {
                sunLight.color = sunColor;
                sunLight.intensity = sunIntensity;
                sunLight.transform.rotation = sunRotation;
            }
            Shader.SetGlobalColor(Sun, shaderSun);
            Shader.SetGlobalColor(Ambient, shaderAmbient);
            Shader.SetGlobalColor(SunFog, shaderFog);
            Shader.SetGlobalVector(SunDir, shaderDirection);
            Shader.SetGlobalVector(SkySunDir, shaderSkyDirection);
            Shader.SetGlobalFloat(Wet, wet);
            Shader.SetGlobalFloat(Rain, rain);
            for (int i = 0; i < renderWeather.Count; i++)
                if (renderWeather[i]) renderWeather[i].forceRenderingOff = hidden[i];
        }

        /// <summary>
        /// Restores before unsubscribing; also called from OnDestroy and at the start of Prepare.
        /// </summary>
        private void OnDisable()
        {
            if (postEffects == this) postEffects = null;
            Restore();
            if (subscribed)
            {
                Camera.onPreCull -= BeforeCamera;
                Camera.onPostRender -= AfterCamera;
                subscribed = false;
            }
        }
        private void OnEnable()
        {
            // Resubscribes only after Prepare has set a room, and never on a dedicated server.
            if (room && !subscribed && (!ZNet.instance || !ZNet.instance.IsDedicated()))
            {
                Camera.onPreCull += BeforeCamera;
                Camera.onPostRender += AfterCamera;
                subscribed = true;
            }
        }
        private void OnDestroy() { OnDisable(); }

        /// <summary>
        /// Harmony prefixes on EnvMan's Update and FixedUpdate release a stale override before the
        /// game's environment code runs.
        /// </summary>
        [HarmonyPatch(typeof(EnvMan), "Update")]
        private static class ReleaseAbortedRender
        {
            private static void Prefix() { ReleaseStaleRender(); }
        }

        [HarmonyPatch(typeof(EnvMan), "FixedUpdate")]
        private static class ReleaseBeforeEnvironment
        {
            private static void Prefix() { ReleaseStaleRender(); }
        }

        [HarmonyPatch(typeof(UnityStandardAssets.ImageEffects.SunShafts), "OnRenderImage")]
        private static class InteriorSunShafts
        {
            /// <summary>
            /// For the main camera in an interior dream frame, the sun shafts effect is replaced by
            /// a plain copy of source to destination; returning true in every other case lets the
            /// original effect run.
            /// </summary>
            private static bool Prefix(UnityStandardAssets.ImageEffects.SunShafts __instance,
                                       RenderTexture source, RenderTexture destination)
            {
                var c = postEffects;
                if (!c || c.postFrame != Time.frameCount || c.interiorName == null ||
                    !c.room || !c.room.Ready || !DreamRunManager.Current ||
                    !DreamRunManager.Current.AtmosphereApplies(c.room) ||
                    __instance.GetComponent<Camera>() != Utils.GetMainCamera())
                    return true;
                Graphics.Blit(source, destination);
                return false;
            }
        }

    }
}
