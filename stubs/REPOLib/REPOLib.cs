// Stand-in for the REPOLib library mod (not available here): enemy content, its registration with
// the game's enemy director, and spawning a registered enemy at a spot.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public sealed class EnemyContent : ScriptableObject
    {
#pragma warning disable CS0649 // set by the content's author, here through reflection
        EnemySetup _setup;
#pragma warning restore CS0649
        public EnemySetup Setup => _setup;
        public List<GameObject> SpawnObjects { get; } = [];
    }
}

namespace REPOLib.Modules
{
    using REPOLib.Objects.Sdk;

    public static class Enemies
    {
        /// <summary>Keeps the content's spawn objects on its setup and lists the setup in the director's pool for its tier.</summary>
        public static void RegisterEnemy(EnemyContent content)
        {
            EnemySetup setup = content.Setup;
            setup.spawnObjects = [.. content.SpawnObjects];
            EnemyDirector.Register(setup);
        }

        /// <summary>A copy of each of the setup's spawn objects at the spot, listed and spawned (or despawned, to come later); the parents.</summary>
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = true) =>
            EnemyDirector.instance.Spawn(enemySetup, position, rotation, spawnDespawned);
    }
}
