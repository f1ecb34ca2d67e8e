// Stand-in for UnityEngine's AssetBundle (placeholder text bundles), animation assets, Animator and the Playables graph (state is kept, nothing animates), plus the imported-only SceneManagement and Unity.Collections namespaces.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54, LastBone = 55 }

    // Placeholder format: UTF-8 text whose first line is "UnityFS-placeholder" and whose other lines are asset paths.
    // Like Unity, the same bundle cannot be loaded twice while it is still loaded.
    public sealed class AssetBundle : Object
    {
        const string Header = "UnityFS-placeholder";
        static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        readonly string content;
        readonly List<string> names = new List<string>();
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.Ordinal);

        AssetBundle(string content, IEnumerable<string> names) { this.content = content; this.names.AddRange(names); }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null) return null;
            string text;
            try { text = new UTF8Encoding(false, true).GetString(binary); } catch (DecoderFallbackException) { return null; }
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            if (lines.Length == 0 || lines[0].Trim().TrimStart('\uFEFF') != Header) return null;
            loaded.RemoveAll(b => !b);
            if (loaded.Exists(b => b.content == text))
            {
                Debug.LogError("The AssetBundle can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            var list = new List<string>();
            for (int i = 1; i < lines.Length; i++) { string n = lines[i].Trim(); if (n.Length > 0) list.Add(n); }
            var bundle = new AssetBundle(text, list) { name = "placeholder bundle" };
            loaded.Add(bundle);
            return bundle;
        }
        public static AssetBundle LoadFromStream(Stream stream)
        {
            if (stream == null) return null;
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return LoadFromMemory(copy.ToArray());
        }

        public string[] GetAllAssetNames() => names.ConvertAll(n => n.ToLowerInvariant()).ToArray();

        string Match(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (string n in names)
                if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileNameWithoutExtension(n), name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetFileName(n), name, StringComparison.OrdinalIgnoreCase)) return n;
            return null;
        }

        // A blank asset of the requested type, made once per listed path and type.
        Object Create(string path, Type type)
        {
            string key = type.FullName + "|" + path;
            if (assets.TryGetValue(key, out Object existing) && existing) return existing;
            string assetName = Path.GetFileNameWithoutExtension(path);
            Object asset;
            if (type == typeof(GameObject) || type == typeof(Object)) asset = new GameObject(assetName);
            else if (typeof(Component).IsAssignableFrom(type)) asset = new GameObject(assetName).AddComponent(type);
            else if (type == typeof(Material)) asset = new Material(Shader.Find("Standard"));
            else if (type == typeof(Texture) || type == typeof(Texture2D)) asset = new Texture2D(2, 2);
            else if (type == typeof(Sprite)) { var t = new Texture2D(2, 2) { name = assetName }; asset = Sprite.Create(t, new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f)); }
            else if (type == typeof(Shader)) asset = new Shader();
            else asset = (Object)Activator.CreateInstance(type, true);
            asset.name = assetName;
            assets[key] = asset;
            return asset;
        }

        public T LoadAsset<T>(string name) where T : Object { string path = Match(name); return path == null ? null : (T)Create(path, typeof(T)); }
        public Object LoadAsset(string name, Type type) { string path = Match(name); return path == null ? null : Create(path, type); }
        public T[] LoadAllAssets<T>() where T : Object => names.ConvertAll(n => (T)Create(n, typeof(T))).ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            loaded.Remove(this);
            if (unloadAllLoadedObjects) foreach (Object asset in assets.Values) if (asset) DestroyImmediate(asset is Component c ? c.gameObject : asset);
            assets.Clear();
            Destroy(this);
        }
    }

    public sealed class AnimationClip : Object
    {
        public AnimationClip() { }
        public bool legacy { get; set; }
        public float length { get; set; }
        public bool isLooping { get; set; }
    }

    public sealed class Avatar : Object
    {
        public bool isHuman { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public sealed class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isHuman => avatar && avatar.isHuman;
        /// <summary>
        /// Rebind and Update have empty bodies here, so nothing is rebound or evaluated; Unity's
        /// Animator.Update advances and applies the animation state by deltaTime.
        /// </summary>
        public void Rebind() { }
        public void Update(float deltaTime) { }
        // A humanoid's bone is the first transform below the animator whose name ends with the bone's name.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            string bone = humanBoneId.ToString();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t != transform && t.name.EndsWith(bone, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public struct PlayableGraph
    {
        internal sealed class State { public string name; public bool destroyed, playing; public DirectorUpdateMode mode = DirectorUpdateMode.GameTime; public readonly List<Animations.AnimationClipPlayable.State> clips = new(); }
        internal State state;
        public static PlayableGraph Create(string name) => new PlayableGraph { state = new State { name = name } };
        public bool IsValid() => state != null && !state.destroyed;
        public void Destroy() { if (state != null) state.destroyed = true; }
        /// <summary>
        /// Only a flag is set here, and clip time moves only through Evaluate; in Unity a playing
        /// graph is advanced and applied by the engine each frame.
        /// </summary>
        public void Play() { if (IsValid()) state.playing = true; }
        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (IsValid()) state.mode = value; }
        // Advances the clip playables' local time.
        public void Evaluate(float deltaTime) { if (!IsValid()) return; foreach (var clip in state.clips) clip.time += deltaTime; }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable
    {
        internal sealed class State { public AnimationClip clip; public double time; public bool footIK = true, playableIK; }
        internal State state;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            if (!graph.IsValid()) throw new ArgumentException("The graph is invalid.");
            var s = new State { clip = clip };
            graph.state.clips.Add(s);
            return new AnimationClipPlayable { state = s };
        }
        public void SetApplyFootIK(bool value) => state.footIK = value;
        public void SetApplyPlayableIK(bool value) => state.playableIK = value;
        public void SetTime(double value) => state.time = value;
    }

    public struct AnimationPlayableOutput
    {
        internal Animator target; internal AnimationClipPlayable source; internal string name;
        /// <summary>
        /// The graph argument is ignored and the output is not added to it, unlike Unity, where the
        /// output belongs to the graph that made it.
        /// </summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { target = target, name = name };
        public void SetSourcePlayable(AnimationClipPlayable value) => source = value;
    }
}

namespace UnityEngine.SceneManagement
{
    // Only imported by the plug-in; no scene API is used.
    internal static class SceneManagementPlaceholder { }
}

namespace Unity.Collections
{
    // Only imported by the plug-in; no collection type is used.
    internal static class CollectionsPlaceholder { }
}
