using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

namespace Dalek;

/// <summary>
/// The Dalek's sound library. Clips ship inside the DLL as embedded Ogg Vorbis resources named
/// <c>&lt;set&gt;_&lt;index&gt;.ogg</c> (or just <c>&lt;set&gt;.ogg</c>),
/// are written out to the cache, and are decoded by Unity at load.
/// A new sound needs no code changing: files are grouped by the name before the last underscore.
/// </summary>
internal static class Sfx
{
    private static readonly Dictionary<string, List<AudioClip>> sets = [];
    private static readonly Dictionary<string, int> lastPicked = [];

    /// <summary>True once the clips have been decoded and are safe to play.</summary>
    internal static bool Loaded { get; private set; }

    /// <summary>The first clip of a set, or null if the set is empty or missing.</summary>
    internal static AudioClip? One(string name) => sets.TryGetValue(name, out List<AudioClip>? set) && set.Count > 0 ? set[0] : null;

    /// <summary>How many clips a set holds.</summary>
    internal static int Count(string set) => sets.TryGetValue(set, out List<AudioClip>? list) ? list.Count : 0;

    /// <summary>One clip of a set by index, or null out of range.</summary>
    internal static AudioClip? Get(string set, int index) => sets.TryGetValue(set, out List<AudioClip>? list) && index >= 0 && index < list.Count ? list[index] : null;

    /// <summary>
    /// Which clip of a set to play from a roll. The same clip never plays twice in a row,
    /// so a dice that lands on the one just played is thrown once more onto a different one.
    /// </summary>
    /// <returns>the chosen index, or -1 if the set is empty</returns>
    internal static int Pick(string set)
    {
        int count = Count(set);
        if (count == 0)
        {
            return -1;
        }
        // A set that has never been picked reads as previous 0, so a first roll of 0 is also
        // moved.
        lastPicked.TryGetValue(set, out int previous);
        int roll = Random.Range(0, count);
        if (count > 1 && roll == previous)
        {
            // The offset runs from 1 to count-1, so the roll never lands on itself and wraps
            // evenly. With count 4 and roll 2, offsets 1, 2 and 3 give 3, 0 and 1.
            roll = (roll + 1 + Random.Range(0, count - 1)) % count;
        }
        lastPicked[set] = roll;
        return roll;
    }

    /// <summary>Writes the bundled <c>.ogg</c> clips to the cache and decodes them with Unity.</summary>
    internal static IEnumerator LoadEmbedded()
    {
        string folder = Path.Combine(Application.temporaryCachePath, "Dalek");
        Directory.CreateDirectory(folder);
        Assembly dll = typeof(Sfx).Assembly;
        // Sorting by name fixes each clip's index within its set. The order is textual, so "_10"
        // comes before "_2".
        foreach (string resource in dll.GetManifestResourceNames().Where(n => n.EndsWith(".ogg")).OrderBy(n => n))
        {
            // File.Create truncates, so each load overwrites the cached copy from the last run.
            string path = Path.Combine(folder, resource);
            using (Stream? stream = dll.GetManifestResourceStream(resource))
            using (FileStream file = File.Create(path))
            {
                stream!.CopyTo(file);
            }
            using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS);
            ((DownloadHandlerAudioClip)request.downloadHandler).compressed = resource == "theme.ogg"; // the long one stays compressed in memory
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                Plugin.Log.LogWarning($"couldn't load {resource}: {request.error}");
                // A clip that fails is left out of its set, and Loaded still turns true at the
                // end.
                continue;
            }
            AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
            string stem = Path.GetFileNameWithoutExtension(resource);
            clip.name = "Dalek " + stem;
            int split = stem.LastIndexOf('_');
            // Only a numeric tail after the last underscore is dropped: "gun_fire_short_3" joins
            // "gun_fire_short", and "gun_fire_short" keeps its own name. An underscore at position
            // 0 keeps the whole name.
            string key = split > 0 && int.TryParse(stem[(split + 1)..], out _) ? stem[..split] : stem;
            if (!sets.TryGetValue(key, out List<AudioClip>? set))
            {
                sets[key] = set = [];
            }
            set.Add(clip);
        }
        Loaded = true;
        Plugin.Debug("sounds loaded: " + string.Join(", ", sets.Select(s => $"{s.Key} ×{s.Value.Count}")));
    }

    /// <summary>A custom rolloff: full volume out to three metres, then falling to nothing at the range.</summary>
    internal static void Carry(AudioSource source, float range)
    {
        // The curve's times are fractions of maxDistance, so the floor of 6 keeps the 3 m key at
        // or before the 0.5 key. At range 20, volume is full to 0.15 (3 m), a third at 10 m and
        // silent at 20 m.
        range = Mathf.Max(6f, range);
        source.rolloffMode = AudioRolloffMode.Custom;
        source.maxDistance = range;
        source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(
            new Keyframe(0f, 1f), new Keyframe(3f / range, 1f), new Keyframe(0.5f, 0.33f), new Keyframe(1f, 0f)));
    }

    /// <summary>A source on a host, spatial unless told otherwise, using the game's sound mixer group.</summary>
    internal static AudioSource Source(GameObject host, float range, bool looped = false, bool spatial = true)
    {
        AudioSource source = host.AddComponent<AudioSource>();
        source.spatialBlend = spatial ? 1f : 0f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 4f;
        source.maxDistance = range;
        source.playOnAwake = false;
        source.loop = looped;
        source.dopplerLevel = 0f;
        if (AudioManager.instance) // the Dalek is heard through the same path as everything else
        {
            source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        }
        return source;
    }
}
