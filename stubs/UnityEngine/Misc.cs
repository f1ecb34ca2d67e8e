// Stand-in for UnityEngine's Time, Debug, Application, SystemInfo, Screen, Cursor, Resources, ScriptableObject and LayerMask.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}

namespace UnityEngine
{
    public static class Time
    {
        internal static float s_time, s_deltaTime, s_unscaledTime, s_unscaledDeltaTime, s_realtime, s_fixedTime;
        internal static bool s_inFixedStep;
        internal static int s_frameCount;
        static float s_fixedDeltaTime = 0.02f, s_timeScale = 1f;

        public static float time => s_inFixedStep ? s_fixedTime : s_time;
        public static float deltaTime => s_inFixedStep ? s_fixedDeltaTime : s_deltaTime;
        public static float unscaledTime => s_unscaledTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        public static float realtimeSinceStartup => s_realtime;
        public static float fixedTime => s_fixedTime;
        public static int frameCount => s_frameCount;
        public static float fixedDeltaTime { get => s_fixedDeltaTime; set => s_fixedDeltaTime = Math.Max(0.0001f, value); }
        public static float timeScale { get => s_timeScale; set => s_timeScale = Math.Max(0f, value); }
    }

    public static class Debug
    {
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
        static void Write(string level, object? message) => System.Console.Out.WriteLine("[Unity] " + level + (message ?? "Null"));
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        static bool s_focused = true;
        public static bool isFocused
        {
            get => s_focused;
            set
            {
                if (s_focused == value) return;
                s_focused = value;
                foreach (MonoBehaviour b in EngineLoop.s_behaviours.ToArray())
                    if (b.isActiveAndEnabled) EngineLoop.Send(b, "OnApplicationFocus", value);
            }
        }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true)!;
            EngineLoop.Call(so, "Awake");
            EngineLoop.Call(so, "OnEnable");
            return so;
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().Where(o => !o.m_destroyed).ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (s_builtin.TryGetValue(typeof(T).Name + "/" + path, out Object? found) && found is T t && t) return t;
            var created = (T)Activator.CreateInstance(typeof(T), true)!;
            created.name = System.IO.Path.GetFileNameWithoutExtension(path);
            s_builtin[typeof(T).Name + "/" + path] = created;
            return created;
        }
    }

    public struct LayerMask
    {
        static readonly string[] s_names = new string[32];

        static LayerMask()
        {
            string[] table = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain",
                "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small",
                "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "", "" };
            for (int i = 0; i < 32; i++) s_names[i] = table[i];
        }

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }
}
