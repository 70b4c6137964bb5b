// Stand-in for the game's level (the game is not available here): the level generator, level points,
// the game director with its players and camera shakes, and SemiFunc's level helpers.
using System.Collections.Generic;
using System.Linq;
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

/// <summary>Holds the last shake asked for: its strength, where, and until when.</summary>
public sealed class CameraShake : MonoBehaviour
{
    public float strength, until;
    public Vector3 position;

    public void Shake(float strength, float time) => ShakeDistance(strength, 0f, 0f, transform.position, time);

    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time) =>
        (this.strength, this.position, until) = (strength, position, Time.time + time);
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

    /// <summary>A random level point (in the truck's room only, if asked) whose nearest player is minDistance to maxDistance away; null if none.</summary>
    public static LevelPoint LevelPointGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool startRoomOnly = false)
    {
        var fit = LevelPointsGetAll().Where(p => (!startRoomOnly || p.Truck) && PlayerDistance(p) is float d && d >= minDistance && d <= maxDistance).ToList();
        return fit.Count > 0 ? fit[Random.Range(0, fit.Count)] : null;
    }

    /// <summary>Of the level points at least minDistance from the position, the one whose nearest player is furthest.</summary>
    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 position, float minDistance) =>
        LevelPointsGetAll().Where(p => Vector3.Distance(p.transform.position, position) >= minDistance).OrderByDescending(PlayerDistance).FirstOrDefault();

    static float PlayerDistance(LevelPoint point) => GameDirector.instance.PlayerList.Where(p => p && !p.isDisabled)
        .Select(p => Vector3.Distance(p.transform.position, point.transform.position)).DefaultIfEmpty(float.PositiveInfinity).Min();

    public static bool EnemySpawnIdlePause() => EnemyDirector.instance && Time.time < EnemyDirector.instance.spawnIdlePauseUntil;
    public static bool EnemyForceLeave(Enemy enemy) => enemy.forceLeave;

    /// <summary>The enemy has set off: the order is carried out, and its state is Leave.</summary>
    public static void EnemyLeaveStart(Enemy enemy) => (enemy.forceLeave, enemy.CurrentState) = (false, EnemyState.Leave);

    /// <summary>Brings the enemy to its parent's spawn spot.</summary>
    public static void EnemySpawn(Enemy enemy) => enemy.EnemyTeleported(enemy.GetComponentInParent<EnemyParent>().transform.position);
}
