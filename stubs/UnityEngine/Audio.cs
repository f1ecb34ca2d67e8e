// Stand-in for UnityEngine's audio (AudioClip sample storage, AudioSource play state timed by the clock, AudioListener, AudioMixer parameters) and UnityWebRequest for local audio files (WAV decoded here, Ogg Vorbis by the NVorbis package); nothing is heard.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        public AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public AudioDataLoadState loadState { get; internal set; } = AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length, channels and frequency must be positive.");
            // The stream argument is ignored, and the full sample buffer is always allocated up
            // front.
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }
        // offsetSamples counts sample frames; data is interleaved by channel.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels > this.data.Length) return false;
            int n = Math.Min(data.Length, this.data.Length - offsetSamples * channels);
            Array.Copy(data, 0, this.data, offsetSamples * channels, n);
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels > this.data.Length) return false;
            int n = Math.Min(data.Length, this.data.Length - offsetSamples * channels);
            Array.Copy(this.data, offsetSamples * channels, data, 0, n);
            return true;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }

    // Playback position follows Time.unscaledTime times pitch; a non-looping clip stops by itself at its end.
    public sealed class AudioSource : Behaviour
    {
        readonly AnimationCurve[] curves = new AnimationCurve[4];
        AudioClip current;
        bool playing, paused;
        float startedAt, startOffset, position, oneShotUntil;

        public AudioClip clip { get => current; set { if (value != current) { playing = paused = false; position = 0f; } current = value; } }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float reverbZoneMix { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        float Played => (Time.unscaledTime - startedAt) * Math.Abs(pitch);
        void Refresh()
        {
            if (playing && !loop && (!current || startOffset + Played >= current.length)) { playing = false; position = 0f; }
        }
        public bool isPlaying { get { Refresh(); return playing || Time.unscaledTime < oneShotUntil; } }
        public float time
        {
            get
            {
                Refresh();
                if (!playing || !current || current.length <= 0f) return position;
                float t = startOffset + Played;
                return loop ? t % current.length : Math.Min(t, current.length);
            }
            set { position = Math.Max(0f, value); if (playing) { startOffset = position; startedAt = Time.unscaledTime; } }
        }
        public int timeSamples { get => current ? (int)(time * current.frequency) : 0; set => time = current ? value / (float)current.frequency : 0f; }

        public void Play()
        {
            if (!current) return;
            if (!paused) position = playing ? 0f : position;
            startOffset = position; startedAt = Time.unscaledTime; playing = true; paused = false;
        }
        public void Stop() { playing = paused = false; position = 0f; oneShotUntil = 0f; }
        public void Pause() { if (!isPlaying) return; position = time; playing = false; paused = true; }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (!clip) return;
            // volumeScale is ignored and no samples are played; only the shot's end time is kept,
            // and isPlaying reads it.
            oneShotUntil = Math.Max(oneShotUntil, Time.unscaledTime + clip.length / Math.Max(0.01f, Math.Abs(pitch)));
        }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[(int)type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves[(int)type] ?? new AnimationCurve(new Keyframe(0f, type == AudioSourceCurveType.CustomRolloff ? 1f : 0f));
    }
}

namespace UnityEngine.Audio
{
    // Exposed parameters are the ones that have been set.
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> parameters = new Dictionary<string, float>(StringComparer.Ordinal);
        internal readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();
        public bool SetFloat(string name, float value) { if (string.IsNullOrEmpty(name)) return false; parameters[name] = value; return true; }
        public bool GetFloat(string name, out float value) => parameters.TryGetValue(name ?? "", out value);
        // Groups whose name contains the sub path (every group for an empty one).
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            groups.RemoveAll(g => !g || g.audioMixer != this);
            return groups.FindAll(g => string.IsNullOrEmpty(subPath) || g.name.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        }
    }

    public class AudioMixerGroup : Object
    {
        AudioMixer mixer;
        // Setting the mixer adds this group to it.
        public AudioMixer audioMixer { get => mixer; set { mixer = value; if (value && !value.groups.Contains(this)) value.groups.Add(this); } }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public bool isDone { get; internal set; }
        internal virtual void Complete(byte[] bytes) { data = bytes; isDone = true; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string uri; readonly AudioType type; AudioClip clip;
        public DownloadHandlerAudioClip(string url, AudioType audioType) { uri = url; type = audioType; }
        /// <summary>
        /// The flag is stored but never read; Complete always decodes the whole file at once.
        /// </summary>
        public bool streamAudio { get; set; }
        internal override void Complete(byte[] bytes)
        {
            base.Complete(bytes);
            // Any type other than OGGVORBIS goes to the WAV decoder, so data such as MPEG comes
            // back as a clip marked Failed rather than as decoded audio.
            clip = (type == AudioType.OGGVORBIS ? DecodeOgg(bytes) : DecodeWav(bytes)) ?? new AudioClip { loadState = AudioDataLoadState.Failed };
            clip.name = Path.GetFileNameWithoutExtension(new Uri(uri).LocalPath);
        }
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www == null || www.downloadHandler is not DownloadHandlerAudioClip handler) throw new ArgumentException("The request has no audio download handler.");
            if (!handler.isDone) throw new InvalidOperationException("The request has not finished.");
            return handler.clip;
        }
        // Ogg Vorbis, decoded whole by NVorbis; a stream it cannot read is not decoded.
        static AudioClip DecodeOgg(byte[] b)
        {
            try
            {
                using var reader = new NVorbis.VorbisReader(new MemoryStream(b ?? Array.Empty<byte>()), true);
                var samples = new List<float>();
                var buffer = new float[4096 * reader.Channels];
                for (int n; (n = reader.ReadSamples(buffer, 0, buffer.Length)) > 0;) samples.AddRange(new ArraySegment<float>(buffer, 0, n));
                int frames = samples.Count / reader.Channels;
                if (frames <= 0) return null;
                AudioClip clip = AudioClip.Create("", frames, reader.Channels, reader.SampleRate, false);
                clip.SetData(samples.ToArray(), 0);
                return clip;
            }
            catch (Exception e) when (e is ArgumentException or InvalidDataException or EndOfStreamException or NotSupportedException) { return null; }
        }

        // RIFF/WAVE with 16-bit PCM samples only; anything else is not decoded.
        static AudioClip DecodeWav(byte[] b)
        {
            if (b == null || b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F' || b[8] != 'W' || b[9] != 'A' || b[10] != 'V' || b[11] != 'E') return null;
            int channels = 0, rate = 0, bits = 0, format = 0, pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                int body = pos + 8;
                if (size < 0 || body + size > b.Length) size = b.Length - body;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToInt16(b, body); channels = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4); bits = BitConverter.ToInt16(b, body + 14);
                }
                else if (id == "data")
                {
                    if (format != 1 || bits != 16 || channels <= 0 || rate <= 0) return null;
                    int frames = size / 2 / channels;
                    if (frames <= 0) return null;
                    var samples = new float[frames * channels];
                    for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(b, body + i * 2) / 32768f;
                    AudioClip clip = AudioClip.Create("", frames, channels, rate, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                pos = body + size + (size & 1);
            }
            return null;
        }
    }

    public sealed class UnityWebRequestAsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public bool isDone => webRequest.isDone;
        public float progress => webRequest.isDone ? 1f : 0f;
    }

    // Only file:// URIs are served (read from disk when sent); other schemes fail with a connection error.
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public string url { get; set; }
        public string method { get; set; } = "GET";
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isDone { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (isDone || result != Result.InProgress) throw new InvalidOperationException("The request was already sent.");
            // The file is read synchronously, and the request is finished before this method
            // returns; in Unity the request completes later, over frames.
            try
            {
                var uri = new Uri(url);
                if (!uri.IsFile) { Fail(Result.ConnectionError, "Cannot connect to destination host"); }
                else
                {
                    byte[] bytes = File.ReadAllBytes(uri.LocalPath);
                    downloadHandler?.Complete(bytes);
                    result = Result.Success;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or UriFormatException) { Fail(Result.ConnectionError, e.Message); }
            isDone = true;
            return new UnityWebRequestAsyncOperation { webRequest = this };
        }
        void Fail(Result r, string message) { result = r; error = message; }
        public void Dispose() { downloadHandler?.Dispose(); }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
