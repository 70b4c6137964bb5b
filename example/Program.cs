// The start: does the hosts' part around the plug-in, and no more. As BepInEx, it keeps the config in
// BepInEx/config under the current folder and adds the plug-in to a loader object, whose own Awake binds
// the settings, registers the Dalek and makes his world. As the game, it hosts a shared game, generates a
// small level with the local player and one more, so that the enemy director spawns him, and runs frames
// for the seconds given.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 60f;

GameHost.Boot();
// Two players are a shared game, and this machine, the master client, hosts it.
GameHost.Multiplayer = true;
Paths.ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
new GameObject("BepInEx_Manager").AddComponent<Dalek.Plugin>();

PlayerAvatar[] players =
[
    GameHost.AddPlayer("You", new Vector3(3f, 0f, 2f), local: true),
    GameHost.AddPlayer("Friend", new Vector3(31f, 0f, 16f)),
];
// Rooms about 15 m apart; the first point is the truck.
GameHost.Generate(new Vector3(0f, 0f, 0f), new Vector3(15f, 0f, 0f), new Vector3(30f, 0f, 0f), new Vector3(45f, 0f, 0f),
    new Vector3(15f, 0f, 15f), new Vector3(30f, 0f, 15f), new Vector3(45f, 0f, 15f), new Vector3(45f, 0f, 30f));
GameHost.Run(seconds, 0.02f);

foreach (PlayerAvatar player in players)
    Console.WriteLine($"{player.playerName}: health {player.playerHealth.health}{(player.isDisabled ? ", down" : "")}");
Console.WriteLine($"Dalek spawned: {(EnemyDirector.instance.enemiesSpawned.Any(p => p && p.enemyName == "Dalek" && p.Spawned) ? "yes" : "no")}");
