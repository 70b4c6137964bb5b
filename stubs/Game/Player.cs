// Stand-in for the game's players and props (the game is not available here): the avatar, its
// health, tumble, controller and vision target, grabbable objects, the post-processing overrides, and the layers
// that block sight.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public static partial class GameHost
{
    /// <summary>A player standing at a spot; the local one becomes PlayerAvatar.instance.</summary>
    public static PlayerAvatar AddPlayer(string name, Vector3 position, bool local = false)
    {
        // LayerMask.AddLayer is this stub's own call; Unity's LayerMask has no such method and
        // only looks up layers already named in the project, through NameToLayer or GetMask.
        var go = new GameObject("Player " + name) { tag = "Player", layer = LayerMask.AddLayer("Player") };
        go.transform.position = position;
        PlayerAvatar player = go.AddComponent<PlayerAvatar>();
        player.playerName = name;
        player.playerHealth = go.AddComponent<PlayerHealth>();
        player.photonView = go.AddComponent<PhotonView>();
        go.AddComponent<PlayerController>().playerAvatarScript = player;
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.height = 1.8f;
        body.radius = 0.35f;
        player.tumble = Child(go.transform, "Tumble").gameObject.AddComponent<PlayerTumble>();
        player.tumble.gameObject.AddComponent<Rigidbody>();
        player.tumble.playerAvatar = player;
        player.tumble.transform.localPosition = new Vector3(0f, 0.4f, 0f);
        player.PlayerVisionTarget = go.AddComponent<PlayerVisionTarget>();
        player.PlayerVisionTarget.VisionTransform = Child(go.transform, "Vision");
        player.PlayerVisionTarget.VisionTransform.localPosition = new Vector3(0f, 1.5f, 0f);
        GameDirector.instance.PlayerList.Add(player);
        if (local) PlayerAvatar.instance = player;
        return player;
    }

    /// <summary>A grabbable prop (a box on the props' layer) at a spot.</summary>
    public static PhysGrabObject AddProp(Vector3 position)
    {
        var go = new GameObject("Prop") { tag = "Phys Grab Object", layer = LayerMask.AddLayer("PhysGrabObject") };
        go.transform.position = position;
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.5f;
        PhysGrabObject prop = go.AddComponent<PhysGrabObject>();
        prop.impactDetector = go.AddComponent<PhysGrabObjectImpactDetector>();
        return prop;
    }
}

public sealed class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string playerName;
    public bool isDisabled, isCrouching, isCrawling, isTumbling;
    public PlayerTumble tumble;
    public PlayerHealth playerHealth;
    public PhotonView photonView;
    public PlayerVisionTarget PlayerVisionTarget;
}

public sealed class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public sealed class PlayerHealth : MonoBehaviour
{
    public int health = 100;

    /// <summary>Takes health, down to zero, which disables the player.</summary>
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        health = Mathf.Max(0, health - damage);
        if (health == 0) GetComponent<PlayerAvatar>().isDisabled = true;
    }

    /// <summary>Another machine's player hurt from here: the same, for the one who owns it.</summary>
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1) => Hurt(damage, savingGrace, enemyIndex);
}

public sealed class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    float overrideLeft;

    public void TumbleRequest(bool isTumbling, bool playerInput) => playerAvatar.isTumbling = isTumbling;
    public void TumbleForce(Vector3 force) => Body.velocity += force / Body.mass;
    public void TumbleTorque(Vector3 torque) => Body.angularVelocity += torque / Body.mass;

    /// <summary>Holds the tumble for a time, then ends it.</summary>
    public void TumbleOverrideTime(float time) => overrideLeft = time;

    Rigidbody Body => GetComponent<Rigidbody>();

    void Update()
    {
        if (overrideLeft > 0f && (overrideLeft -= Time.deltaTime) <= 0f) TumbleRequest(false, false);
    }
}

public sealed class PlayerController : MonoBehaviour
{
    public PlayerAvatar playerAvatarScript;
}

public sealed class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public sealed class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public int breaks;
    public void BreakLight(Vector3 contactPoint, bool forceBreak) => breaks++;
}

public sealed class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = [];
    public Vector3 centerPoint => transform.position;
    public PhysGrabObjectImpactDetector impactDetector;
}

public sealed class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;

    /// <summary>The overrides last asked for, held.</summary>
    public Color vignetteColor;
    public float vignetteIntensity, saturation, contrast;

    void Awake() => Instance = this;

    public void VignetteOverride(Color color, float intensity, float smoothness, float speedIn, float speedOut, float time, GameObject obj)
        => (vignetteColor, vignetteIntensity) = (color, intensity);

    public void SaturationOverride(float amount, float speedIn, float speedOut, float time, GameObject obj)
        => saturation = amount;

    public void ContrastOverride(float amount, float speedIn, float speedOut, float time, GameObject obj)
        => contrast = amount;
}

public static partial class SemiFunc
{
    // Walls (and here the monsters' colliders) sit on Default, players on Player, props on PhysGrabObject.
    public static LayerMask LayerMaskGetVisionObstruct() => Layers("Default", "Player", "PhysGrabObject", "Enemy");
    public static LayerMask LayerMaskGetPhysGrabObject() => Layers("PhysGrabObject");
    static int Layers(params string[] names) => names.Aggregate(0, (mask, name) => mask | 1 << LayerMask.AddLayer(name));
    public static int EnemyGetIndex(Enemy enemy) => EnemyDirector.instance ? EnemyDirector.instance.enemiesSpawned.FindIndex(p => p.Enemy == enemy) : -1;
}
