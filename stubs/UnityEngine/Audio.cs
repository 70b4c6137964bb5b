// Stand-in for Unity's audio (Unity is not available here): clips, sources with their play state,
// and the web request that loads a clip from a file.
using System;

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
        public float length;
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, time;
        public bool loop, playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        AnimationCurve rolloff;

        // Moves every playing source on by a frame.
        internal static void Advance(float deltaTime) { }

        public void Play() => isPlaying = clip;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f) { }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => rolloff = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => rolloff;
        public void GetOutputData(float[] samples, int channel) => Array.Clear(samples);
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler { }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public bool compressed;
        public static AudioClip GetContent(UnityWebRequest request) => null;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public Result result { get; protected set; }
        public string error { get; protected set; }
        public DownloadHandler downloadHandler { get; protected set; }
        public UnityWebRequestAsyncOperation SendWebRequest() => new();
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new();
    }
}
