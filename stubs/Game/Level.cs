// Stand-in for the game's level (the game is not available here): the level generator, level points,
// the game director with its players and camera shakes, and SemiFunc's level helpers.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public sealed class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    void Awake() => Instance = this;
}

public sealed class LevelPoint : MonoBehaviour
{
    public bool Truck;
}

public sealed class CameraShake : MonoBehaviour
{
    public void Shake(float strength, float time) { }
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time) { }
}

public sealed class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = [];
    public CameraShake CameraShake, CameraImpact;

    void Awake() => instance = this;
}

public sealed class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;

    void Awake() => instance = this;
}

public static partial class SemiFunc
{
    public static List<LevelPoint> LevelPointsGetAll() => [.. Object.FindObjectsOfType<LevelPoint>()];
    public static LevelPoint LevelPointGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool startRoomOnly = false) => null;
    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 position, float minDistance) => null;
    public static bool EnemySpawnIdlePause() => false;
    public static bool EnemyForceLeave(Enemy enemy) => false;
    public static void EnemyLeaveStart(Enemy enemy) { }
    public static void EnemySpawn(Enemy enemy) { }
}
