using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using Dalek;
using UnityEngine;
using Xunit;

// The plug-in keeps static state, so its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalek.Tests;

/// <summary>Does the loader's part: a fresh game, the plug-in's config file, and the plug-in added as BepInEx adds it.</summary>
internal sealed class Host : IDisposable
{
    internal readonly List<string> Log = [];
    internal readonly string Config = Path.Combine(Path.GetTempPath(), "dalek-tests", Guid.NewGuid().ToString("N"));

    internal Host(string cfg = "", bool boot = true)
    {
        if (boot) GameHost.Boot();
        Paths.ConfigPath = Config;
        Directory.CreateDirectory(Config);
        File.WriteAllText(CfgFile, cfg);
        BepInEx.Logging.Logger.Listeners += Heard;
    }

    internal string CfgFile => Path.Combine(Config, Plugin.Guid + ".cfg");

    /// <summary>Loads the plug-in through its own Awake, as BepInEx does.</summary>
    internal Host Load()
    {
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        return this;
    }

    /// <summary>A Dalek spawned at the origin as the debug key does, facing +z.</summary>
    internal static Brain Spawn() =>
        REPOLib.Modules.Enemies.SpawnEnemy(Shell.Setup, Vector3.zero, Quaternion.identity, false)[0].GetComponentInChildren<Brain>();

    internal static Body BodyOf(Brain brain) => brain.GetComponentInParent<EnemyParent>().GetComponentInChildren<Body>();

    void Heard(object? source, LogEventArgs line) => Log.Add($"{line.Level}: {line.Data}");

    public void Dispose()
    {
        BepInEx.Logging.Logger.Listeners -= Heard;
        Directory.Delete(Config, true);
    }
}
