// Stand-in for the game's enemy machinery (the game is not available here): the enemy's parts, its
// health, states and nav agent, the enemy director and the setups it spawns.
using System.Collections.Generic;
using UnityEngine;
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

    public bool IsStunned() => Time.time < stunnedUntil;

    /// <summary>For a host: stuns the enemy for a time.</summary>
    public void Stun(float seconds) => stunnedUntil = Time.time + seconds;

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

public sealed class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public float grabForceNeeded;
    public float positionSpeedIdle, positionSpeedChase, rotationSpeedIdle, rotationSpeedChase;
    public float notMovingTimer;
}

public sealed class EnemyNavMeshAgent : MonoBehaviour
{
    public Vector3 AgentVelocity;
    public float DefaultAcceleration = 8f;
    public Vector3 Destination;
    public bool HasPath;
    public float OverrideSpeed, OverrideAcceleration;

    public void SetDestination(Vector3 destination)
    {
        Destination = destination;
        HasPath = true;
    }

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        OverrideSpeed = speed;
        OverrideAcceleration = acceleration;
    }

    public void ResetPath() => HasPath = false;

    public void Warp(Vector3 position, bool keepPath = false)
    {
        transform.position = position;
        if (!keepPath) HasPath = false;
    }

    public void Disable(float time) { }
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

public sealed class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = [], enemiesDifficulty2 = [], enemiesDifficulty3 = [];
    public List<EnemyParent> enemiesSpawned = [];

    void Awake() => instance = this;

    /// <summary>Lists a setup in the pool for its tier, read off its spawn object's parent.</summary>
    internal static void Register(EnemySetup setup)
    {
        if (!instance) return;
        var tier = setup.spawnObjects[0].GetComponent<EnemyParent>().difficulty;
        (tier switch { EnemyParent.Difficulty.Difficulty1 => instance.enemiesDifficulty1, EnemyParent.Difficulty.Difficulty2 => instance.enemiesDifficulty2, _ => instance.enemiesDifficulty3 }).Add(setup);
    }
}
