// Stand-in for Unity's audio (Unity is not available here): clips, sources with their play state,
// and the web request that loads a clip from a file, decoded by the real NVorbis.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14, WAV = 20 }

    public sealed class AudioClip : Object
    {
        internal readonly float[] data;   // interleaved by channel

        internal AudioClip(float[] data, int channels, int frequency)
        {
            this.data = data;
            this.channels = channels;
            this.frequency = frequency;
        }

        public int channels { get; }
        public int frequency { get; }
        public int samples => data.Length / channels;
        public float length => (float)samples / frequency;
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public bool loop, playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = [];
        readonly List<(AudioClip clip, float at)> oneShots = [];
        bool playing;
        float position;

        public bool isPlaying => playing || oneShots.Count > 0;

        /// <summary>The play position in the clip, in seconds.</summary>
        public float time
        {
            set => position = clip ? Mathf.Clamp(value, 0f, clip.length) : 0f;
        }

        // Moves every playing source on by a frame, at its pitch; a clip stops at its end unless looped.
        internal static void Advance(float deltaTime)
        {
            foreach (AudioSource s in Live.OfType<AudioSource>().Where(s => s && s.isActiveAndEnabled).ToList())
            {
                float step = deltaTime * Mathf.Abs(s.pitch);
                for (int i = s.oneShots.Count - 1; i >= 0; i--)
                {
                    (AudioClip shot, float at) = s.oneShots[i];
                    if (at + step >= shot.length) s.oneShots.RemoveAt(i);
                    else s.oneShots[i] = (shot, at + step);
                }
                if (!s.playing) continue;
                if (!s.clip) { s.Stop(); continue; }
                s.position += step;
                if (s.position < s.clip.length) continue;
                if (s.loop && s.clip.length > 0f) s.position %= s.clip.length;
                else s.Stop();
            }
        }

        // Plays the clip from the current position.
        public void Play() => playing = clip;

        public void Stop()
        {
            playing = false;
            position = 0f;
            oneShots.Clear();
        }

        // The clip plays once beside whatever is playing, leaving clip and position alone.
        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f)
        {
            if (oneShot) oneShots.Add((oneShot, 0f));
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves.GetValueOrDefault(type);

        // The last samples.Length samples of a channel up to the play position, at the volume.
        public void GetOutputData(float[] samples, int channel)
        {
            Array.Clear(samples);
            if (!playing || !clip || channel >= clip.channels) return;
            int end = (int)(position * clip.frequency);
            for (int i = 0; i < samples.Length; i++)
            {
                int frame = end - samples.Length + i;
                if (frame >= 0 && frame < clip.samples) samples[i] = clip.data[frame * clip.channels + channel] * volume;
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler { }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public bool compressed;
        internal AudioClip audioClip;
        public static AudioClip GetContent(UnityWebRequest request) => (request.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    /// <summary>Done from the frame after the request was sent, as a download is never done at once.</summary>
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly int sent = Time.frameCount;
        public override bool isDone => Time.frameCount > sent;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public Result result { get; protected set; }
        public string error { get; protected set; }
        public string url { get; }
        public DownloadHandler downloadHandler { get; protected set; }

        internal UnityWebRequest(string url, DownloadHandler handler)
        {
            this.url = url;
            downloadHandler = handler;
        }

        // Reads the file that the URI names; an audio handler decodes it as Ogg Vorbis.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            byte[] bytes;
            try { bytes = File.ReadAllBytes(new Uri(url).LocalPath); }
            catch (Exception e) { (result, error) = (Result.ConnectionError, e.Message); return op; }
            if (downloadHandler is DownloadHandlerAudioClip audio)
            {
                try
                {
                    using var reader = new NVorbis.VorbisReader(new MemoryStream(bytes), true);
                    var data = new float[reader.TotalSamples * reader.Channels];
                    int read = 0, n;
                    while (read < data.Length && (n = reader.ReadSamples(data, read, data.Length - read)) > 0) read += n;
                    audio.audioClip = new AudioClip(data[..read], reader.Channels, reader.SampleRate);
                }
                catch (Exception e) { (result, error) = (Result.DataProcessingError, e.Message); return op; }
            }
            result = Result.Success;
            return op;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri, new DownloadHandlerAudioClip());
    }
}
