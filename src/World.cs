using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Dalek;

/// <summary>
/// The hidden object that lasts the whole session: it loads the sounds, knows who can be hunted, and
/// answers the host's debug keys.
/// </summary>
internal sealed class World : MonoBehaviour
{
    /// <summary>The level whose grid Nav has looked up.</summary>
    private LevelGenerator? level;

    private void Start() => StartCoroutine(Sfx.LoadEmbedded());

    /// <summary>The players that can be hunted: those still in the game and not disabled.</summary>
    internal static List<PlayerAvatar> Targets() =>
        GameDirector.instance ? GameDirector.instance.PlayerList.Where(p => p && !p.isDisabled).ToList() : [];

    private void Update() => Safe.Run("world", Tick);

    private void Tick()
    {
        // A new level's grid is its own, so Nav looks up its agent shape again.
        if (LevelGenerator.Instance != level)
        {
            level = LevelGenerator.Instance;
            Nav.Forget();
        }
        if (!Net.IsHost || !level || !level.Generated)
        {
            return;
        }
        if (Pressed(Plugin.SpawnKey.Value))
        {
            Spawn();
        }
        if (Pressed(Plugin.DespawnKey.Value))
        {
            Brain.DebugDespawn();
        }
    }

    private static bool Pressed(Key key) => key != Key.None && Keyboard.current[key].wasPressedThisFrame;

    /// <summary>Brings him to a level point SpawnMin to SpawnMax metres' walk from the local player; a Dalek newly spawned there faces them, one that exists keeps its heading.</summary>
    private static void Spawn()
    {
        PlayerAvatar me = PlayerAvatar.instance;
        if (!me)
        {
            return;
        }
        Vector3 from = me.transform.position;
        List<Vector3> spots = SemiFunc.LevelPointsGetAll().Where(p => p).Select(p => p.transform.position)
            .Where(p => Nav.Length(Nav.Path(from, p)) is float walk && walk >= Plugin.SpawnMin.Value && walk <= Plugin.SpawnMax.Value)
            .ToList();
        if (spots.Count == 0)
        {
            Plugin.Log.LogInfo($"debug: no level point {Plugin.SpawnMin.Value:0}-{Plugin.SpawnMax.Value:0} m' walk from you");
            return;
        }
        Nav.Sample(spots[Random.Range(0, spots.Count)], 3f, out Vector3 spot);
        Vector3 toMe = from - spot;
        toMe.y = 0f;
        Brain.DebugSpawn(spot, toMe.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toMe) : Quaternion.identity);
    }
}
