/*
 * Checks the Dalek's sound. It covers the sets loaded at startup, the hover hum and his voice, and
 * the theme, which plays only while he is locked on a nearby, active player and the theme volume
 * is above zero. It also checks how clips group into sets, that Pick never repeats a clip twice in
 * a row, and the rolloff curve Carry builds. Each test boots its own host, and counts are compared
 * as differences because sets accumulate across loads.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Dalek.Tests;

public sealed class SoundTests
{
    [Fact]
    public void SpawnedDalek_LoadsTheSets_HumsSpeaksAndPlaysHisThemeWhileLockedNearby()
    {
        using var host = new Host("[Debug]\nVerboseLogging = true\n").Load();
        PlayerAvatar me = GameHost.AddPlayer("me", new Vector3(0f, 0f, 6f), local: true);
        GameHost.Generate(new Vector3(-30f, 0f, 0f), Vector3.zero, new Vector3(10f, 0f, 0f));
        Host.Spawn();
        GameHost.Run(0.5f);
        Body body = Object.FindObjectOfType<Body>();
        // The theme is the source with spatialBlend 0, which plays unpositioned, as a 2D sound.
        AudioSource theme = body.GetComponent<Theme>().GetComponents<AudioSource>().Single(s => s.spatialBlend == 0f);
        Assert.False(body.Locked || theme.isPlaying);

        GameHost.Run(1.5f);                                 // he spots me and says so
        string loaded = Assert.Single(host.Log, l => l.StartsWith("Info: sounds loaded: "));
        // The load line lists each set as " name ×" followed by its count.
        Assert.All(new[] { "idle", "combat", "exterminate", "stunned", "death", "gun_fire", "gun_fire_short", "hover_loop", "theme" }, set => Assert.Contains($" {set} ×", loaded));
        AudioSource hum = body.GetComponents<AudioSource>().Single(s => s.clip && s.clip.name == "Dalek hover_loop");
        Assert.True(hum.isPlaying && hum.loop);
        // The hum plays at 0.45 of 0.35 while he stands to fire.
        Assert.Equal(0.35f * 0.45f, hum.volume, 2);        // he stands still to fire
        AudioSource voice = body.transform.Find("Model/top/dome").GetComponent<AudioSource>();
        Assert.StartsWith("Dalek combat_", voice.clip.name);
        Assert.Equal(Plugin.VoiceRange.Value, voice.maxDistance);
        Assert.True(body.Locked && theme.isPlaying);
        Assert.Equal("Dalek theme", theme.clip.name);
        // The upper bound works out to 0.09 × (1 − 5/25) = 0.072.
        Assert.InRange(theme.volume, 0.01f, 0.09f * (1f - 5f / 25f));

        me.transform.position = new Vector3(0f, 0f, 40f);   // still locked, but beyond the range
        GameHost.Run(0.1f);
        Assert.True(body.Locked);
        Assert.False(theme.isPlaying);
        me.transform.position = new Vector3(0f, 0f, 6f);
        GameHost.Run(0.1f);
        Assert.True(theme.isPlaying);
        // A theme volume of zero silences the theme even with him locked and in range.
        Plugin.ThemeVolume.Value = 0f;
        GameHost.Run(0.1f);
        Assert.False(theme.isPlaying);
        Plugin.ThemeVolume.Value = 0.09f;
        me.isDisabled = true;                               // down: he lets go
        GameHost.Run(0.1f);
        Assert.False(body.Locked || theme.isPlaying);
    }

    [Fact]
    public void Sets_GroupOnlyByANumericTail_AndPickNeverRepeatsAClip()
    {
        using var host = new Host().Load();
        string[] sets = ["gun_fire", "gun_fire_short", "idle", "idle_1", "exterminate"];
        int[] before = sets.Select(Sfx.Count).ToArray();    // the sets grow with each load in a process
        GameHost.Run(0.5f);
        // "idle_1" gets no set of its own, because its numeric tail folds it into "idle" (3
        // clips). "gun_fire_short" stays a separate set of 1, because "short" is not numeric.
        Assert.Equal(new[] { 1, 1, 3, 0, 2 }, sets.Select((set, i) => Sfx.Count(set) - before[i]));
        Assert.Equal(-1, Sfx.Pick("nothing"));
        // Across 200 picks, each index falls inside the set, and no index repeats the one before
        // it.
        for (int i = 0, last = -1; i < 200; i++)
        {
            int pick = Sfx.Pick("combat");
            Assert.InRange(pick, 0, Sfx.Count("combat") - 1);
            Assert.NotEqual(last, pick);
            last = pick;
        }
    }

    [Fact]
    public void Carry_FloorsTheRangeAtSixMetres()
    {
        GameHost.Boot();
        AudioSource source = new GameObject("Voice").AddComponent<AudioSource>();
        Sfx.Carry(source, 20f);
        AnimationCurve curve = source.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
        Assert.Equal((AudioRolloffMode.Custom, 20f), (source.rolloffMode, source.maxDistance));
        // With a 20 m range, the curve is flat at full volume to 3/20 of it and falls to 0.33 at
        // the halfway point.
        Assert.Equal(1f, curve.Evaluate(3f / 20f));          // full out to 3 m
        Assert.Equal(0.33f, curve.Evaluate(0.5f), 3);

        Sfx.Carry(source, 2f);
        curve = source.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
        // A 2 m request is floored to 6 m, so the 3 m key sits at 3/6 = 0.5, not beyond the half.
        Assert.Equal(6f, source.maxDistance);
        Assert.Equal(0.5f, curve.keys[1].time);              // the 3 m key no later than the half
    }
}
