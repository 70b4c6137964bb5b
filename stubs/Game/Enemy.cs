// Stand-in for the game's enemy machinery (the game is not available here): the enemy's parts, its
// health, states and nav agent, the enemy director and the setups it spawns.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }

public enum EnemyState { None, Spawn, Roaming, ChaseBegin, Chase, ChaseSlow, ChaseEnd, Investigate, Sneak, LookUnder, Stunned, Leave, Despawn }

public sealed class RarityPreset : ScriptableObject
{
    public float chance = 100f;
}

public sealed class EnemySetup : ScriptableObject
{
    public List<GameObject> spawnObjects = [];
    public RarityPreset rarityPreset;
    public bool levelsCompletedCondition;
    public int levelsCompletedMin, levelsCompletedMax;
    public int runsPlayed;
}

public sealed class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    public string enemyName;
    public string enemyNameLocalized;
    public Difficulty difficulty;
    public GameObject EnableObject;
    public Enemy Enemy;
    public bool Spawned { get; private set; }

    /// <summary>Seconds until a despawned enemy comes back; counted only while it is despawned.</summary>
    public float DespawnedTimer;

    public void Spawn()
    {
        Spawned = true;
        EnableObject.SetActive(true);
        Enemy.CurrentState = EnemyState.Spawn;
        Enemy.GetComponent<EnemyStateSpawn>().OnSpawn.Invoke();
    }

    public void Despawn()
    {
        Spawned = false;
        Enemy.CurrentState = EnemyState.Despawn;
        EnableObject.SetActive(false);
        DespawnedTimer = EnemyDirector.instance.despawnedTime;
    }

    // Back later at a level point, as monsters come back.
    void Update()
    {
        if (Spawned || DespawnedTimer <= 0f || (DespawnedTimer -= Time.deltaTime) > 0f) return;
        if (EnemyDirector.Spot() is { } spot) transform.position = spot.transform.position;
        Spawn();
    }
}

public sealed class Enemy : MonoBehaviour
{
    public EnemyType Type;
    public EnemyState CurrentState;
    public bool EnemyNearMusic = true;
    public Transform CenterTransform;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public EnemyHealth Health;
    public bool HasHealth => Health;
    internal float stunnedUntil = -1f;
    internal bool forceLeave;

    public bool IsStunned() => Time.time < stunnedUntil;

    /// <summary>For a host: stuns the enemy for a time.</summary>
    public void Stun(float seconds) => stunnedUntil = Time.time + seconds;

    /// <summary>For a host: the game orders this enemy to leave.</summary>
    public void ForceLeave() => forceLeave = true;

    public void EnemyTeleported(Vector3 position) => NavMeshAgent.Warp(position);
}

public sealed class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;
    public Transform meshParent;
    public UnityEvent onHurt = new();
    public UnityEvent onDeath = new();
    bool dead;

    void OnEnable()
    {
        healthCurrent = health;
        dead = false;
    }

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead || damage <= 0) return;
        healthCurrent -= damage;
        onHurt.Invoke();
        if (healthCurrent > 0) return;
        dead = true;
        onDeath.Invoke();
    }
}

/// <summary>The physics body: it goes where the controller's Follow point is, turned as it is, and counts how long it has stood still.</summary>
public sealed class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public float grabForceNeeded;
    public float positionSpeedIdle, positionSpeedChase, rotationSpeedIdle, rotationSpeedChase;
    public float notMovingTimer;

    void LateUpdate()
    {
        Transform follow = enemy.transform.Find("Follow Parent/Follow");
        bool still = Vector3.Distance(transform.position, follow.position) < 0.01f * Time.deltaTime;
        notMovingTimer = still ? notMovingTimer + Time.deltaTime : 0f;
        transform.SetPositionAndRotation(follow.position, follow.rotation);
    }
}

/// <summary>Moves the enemy along straight floor paths toward its destination at the agent's speed, or at the override while it lasts.</summary>
public sealed class EnemyNavMeshAgent : MonoBehaviour
{
    public Vector3 AgentVelocity;
    public float DefaultSpeed = 2f, DefaultAcceleration = 8f;
    public Vector3 Destination;
    public bool HasPath;
    public float OverrideSpeed, OverrideAcceleration;
    float overrideUntil, disabledUntil;
    readonly NavMeshPath path = new();

    public void SetDestination(Vector3 destination)
    {
        Destination = destination;
        HasPath = true;
    }

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        OverrideSpeed = speed;
        OverrideAcceleration = acceleration;
        overrideUntil = Time.time + time;
    }

    public void ResetPath()
    {
        HasPath = false;
        AgentVelocity = Vector3.zero;
    }

    public void Warp(Vector3 position, bool keepPath = false)
    {
        transform.position = position;
        if (!keepPath) ResetPath();
    }

    /// <summary>The agent stands still for a time.</summary>
    public void Disable(float time)
    {
        disabledUntil = Time.time + time;
        AgentVelocity = Vector3.zero;
    }

    void Update()
    {
        if (Time.time < disabledUntil || !HasPath) return;
        var filter = new NavMeshQueryFilter { areaMask = NavMesh.AllAreas };
        if (!NavMesh.SamplePosition(Destination, out NavMeshHit end, 2f, filter) || !NavMesh.CalculatePath(transform.position, end.position, filter, path))
        {
            AgentVelocity = Vector3.zero;
            return;
        }
        bool over = Time.time < overrideUntil;
        Vector3 to = path.corners[1] - transform.position;
        AgentVelocity = Vector3.MoveTowards(AgentVelocity, to.normalized * (over ? OverrideSpeed : DefaultSpeed), (over ? OverrideAcceleration : DefaultAcceleration) * Time.deltaTime);
        float step = AgentVelocity.magnitude * Time.deltaTime;
        if (step < to.magnitude) transform.position += AgentVelocity * Time.deltaTime;
        else
        {
            transform.position = path.corners[1];
            ResetPath();
        }
    }
}

public sealed class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new();
}

public sealed class EnemyStateInvestigate : MonoBehaviour
{
    public UnityEvent onInvestigateTriggered = new();
    public Vector3 onInvestigateTriggeredPosition;

    /// <summary>For a host: a noise that this enemy hears.</summary>
    public void Hear(Vector3 position)
    {
        onInvestigateTriggeredPosition = position;
        onInvestigateTriggered.Invoke();
    }
}

public sealed class EnemyOnScreen : MonoBehaviour
{
    public Transform[] points = [];
}

/// <summary>The Mentalist's own mind, which the plug-in strips.</summary>
public sealed class EnemyFloater : MonoBehaviour
{
    public Enemy enemy;
}

/// <summary>
/// Spawns, when a level is generated, one setup from each tier's list: of those whose level and run gates let
/// them in, the one with the highest roll of its rarity chance. Despawned enemies come back despawnedTime later.
/// </summary>
public sealed class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = [], enemiesDifficulty2 = [], enemiesDifficulty3 = [];
    public List<EnemyParent> enemiesSpawned = [];
    public float despawnedTime = 60f, spawnIdlePause = 5f;
    internal float spawnIdlePauseUntil;
    LevelGenerator level;

    void Awake() => instance = this;

    /// <summary>Lists a setup in the pool for its tier, read off its spawn object's parent.</summary>
    internal static void Register(EnemySetup setup)
    {
        if (!instance) return;
        var tier = setup.spawnObjects[0].GetComponent<EnemyParent>().difficulty;
        (tier switch { EnemyParent.Difficulty.Difficulty1 => instance.enemiesDifficulty1, EnemyParent.Difficulty.Difficulty2 => instance.enemiesDifficulty2, _ => instance.enemiesDifficulty3 }).Add(setup);
    }

    void Update()
    {
        if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated || level == LevelGenerator.Instance) return;
        level = LevelGenerator.Instance;
        spawnIdlePauseUntil = Time.time + spawnIdlePause;
        foreach (var tier in new[] { enemiesDifficulty1, enemiesDifficulty2, enemiesDifficulty3 })
            if (tier.Where(Allowed).OrderByDescending(s => Random.Range(0f, s.rarityPreset ? s.rarityPreset.chance : 100f)).FirstOrDefault() is { } pick
                && Spot() is { } spot)
                Spawn(pick, spot.transform.position, spot.transform.rotation, false);
    }

    static bool Allowed(EnemySetup s) => GameHost.RunsPlayed >= s.runsPlayed && (!s.levelsCompletedCondition
        || GameHost.LevelsCompleted >= s.levelsCompletedMin && (s.levelsCompletedMax <= 0 || GameHost.LevelsCompleted <= s.levelsCompletedMax));

    /// <summary>A random level point outside the truck, where monsters come in.</summary>
    internal static LevelPoint Spot()
    {
        var points = SemiFunc.LevelPointsGetAll().Where(p => !p.Truck).ToList();
        return points.Count > 0 ? points[Random.Range(0, points.Count)] : null;
    }

    /// <summary>A copy of each of the setup's spawn objects at the spot, listed, and spawned or left despawned to come later.</summary>
    internal List<EnemyParent> Spawn(EnemySetup setup, Vector3 position, Quaternion rotation, bool despawned)
    {
        var spawned = new List<EnemyParent>();
        foreach (GameObject prefab in setup.spawnObjects)
        {
            EnemyParent parent = Instantiate(prefab, position, rotation).GetComponent<EnemyParent>();
            enemiesSpawned.Add(parent);
            if (despawned) parent.Despawn();
            else parent.Spawn();
            spawned.Add(parent);
        }
        return spawned;
    }
}
