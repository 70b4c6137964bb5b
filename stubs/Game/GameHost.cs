// Stand-in for the game's start-up (the game is not available here): what a host calls to boot the
// game's lasting objects and to put the enemy prefabs that the plug-in loads into the resources.
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

public static partial class GameHost
{
    /// <summary>For a host: the run's stats that the enemy director's gates read (levels completed this run, runs played).</summary>
    public static int LevelsCompleted, RunsPlayed;

    /// <summary>A fresh game: the engine reset, the game's directors made, and the enemy prefabs in the resources.</summary>
    public static void Boot()
    {
        Engine.Reset();
        LevelsCompleted = RunsPlayed = 0;
        Multiplayer = false;
        PhotonNetwork.IsMasterClient = true;
        NavMesh.SetFloor(null);
        var game = new GameObject("Game");
        game.AddComponent<EnemyDirector>();
        GameDirector director = game.AddComponent<GameDirector>();
        director.CameraShake = new GameObject("Camera Shake").AddComponent<CameraShake>();
        director.CameraImpact = new GameObject("Camera Impact").AddComponent<CameraShake>();
        game.AddComponent<AudioManager>().SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };
        game.AddComponent<PostProcessing>();
        GameObject prefabs = new("Prefabs");
        prefabs.SetActive(false);
        Resources.Add("Enemies/Enemy - Floater", Enemy("Enemy - Floater", prefabs.transform, "Mentalist", EnemyType.Light, 20f, 2f).gameObject);
        Resources.Add("Enemies/Enemy - Robe", Enemy("Enemy - Robe", prefabs.transform, "Robe", EnemyType.Heavy, 60f, 4f).gameObject);
    }

    /// <summary>
    /// A level with a point at each spot (the first is the truck) on a floor at the truck's height,
    /// generated: the enemy director then spawns what the level's gates allow.
    /// </summary>
    public static LevelGenerator Generate(params Vector3[] points)
    {
        var level = new GameObject("Level");
        LevelGenerator generator = level.AddComponent<LevelGenerator>();
        for (int i = 0; i < points.Length; i++)
        {
            Transform point = Child(level.transform, "Level Point " + i);
            point.position = points[i];
            point.gameObject.AddComponent<LevelPoint>().Truck = i == 0;
        }
        NavMesh.SetFloor(points[0].y);
        generator.Generated = true;
        return generator;
    }

    /// <summary>Runs frames of the given step for a number of seconds.</summary>
    public static void Run(float seconds, float step = 0.02f)
    {
        for (int frames = Mathf.RoundToInt(seconds / step); frames > 0; frames--) Engine.Step(step);
    }

    internal static Transform Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    // An enemy laid out as the game's are: the parent, its enable object holding the controller and the
    // physics body, the visuals and audio, and the death particles beside them.
    static EnemyParent Enemy(string prefab, Transform holder, string name, EnemyType type, float grabForce, float mass)
    {
        Transform root = Child(holder, prefab);
        EnemyParent parent = root.gameObject.AddComponent<EnemyParent>();
        parent.enemyName = parent.enemyNameLocalized = name;
        parent.difficulty = EnemyParent.Difficulty.Difficulty2;
        Transform enable = Child(root, "Enable");
        parent.EnableObject = enable.gameObject;
        enable.gameObject.SetActive(false);

        Transform controller = Child(enable, "Controller");
        Enemy enemy = parent.Enemy = controller.gameObject.AddComponent<Enemy>();
        enemy.Type = type;
        controller.gameObject.AddComponent<PhotonView>();
        enemy.Health = controller.gameObject.AddComponent<EnemyHealth>();
        enemy.NavMeshAgent = controller.gameObject.AddComponent<EnemyNavMeshAgent>();
        controller.gameObject.AddComponent<EnemyStateSpawn>();
        controller.gameObject.AddComponent<EnemyStateInvestigate>();
        controller.gameObject.AddComponent<EnemyOnScreen>();
        if (type == EnemyType.Light) controller.gameObject.AddComponent<EnemyFloater>().enemy = enemy;
        Child(Child(controller, "Follow Parent"), "Follow");

        Transform body = Child(enable, "Rigidbody");
        body.gameObject.AddComponent<Rigidbody>().mass = mass;
        enemy.Rigidbody = body.gameObject.AddComponent<EnemyRigidbody>();
        enemy.Rigidbody.enemy = enemy;
        enemy.Rigidbody.grabForceNeeded = grabForce;
        foreach (string point in new[] { "Center", "Kill Look At", "Vision Transform", "Feet Transform" }) Child(body, point);
        enemy.CenterTransform = body.Find("Center");
        Child(body, "Collider").gameObject.AddComponent<CapsuleCollider>();

        Transform visuals = Child(enable, "[VISUALS]");
        Child(visuals, "Mesh").gameObject.AddComponent<MeshRenderer>();
        enemy.Health.meshParent = visuals;
        Child(enable, "[AUDIO]").gameObject.AddComponent<AudioSource>();
        Child(Child(root, "Particles"), "Death Smoke").gameObject.AddComponent<ParticleSystem>();
        return parent;
    }
}
