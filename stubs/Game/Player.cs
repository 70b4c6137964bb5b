// Stand-in for the game's players and props (the game is not available here): the avatar, its
// health, tumble, controller and vision target, grabbable objects, and the post-processing overrides.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static partial class GameHost
{
    /// <summary>A player standing at a spot; the local one becomes PlayerAvatar.instance.</summary>
    public static PlayerAvatar AddPlayer(string name, Vector3 position, bool local = false)
    {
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
        player.tumble.playerAvatar = player;
        player.tumble.transform.localPosition = new Vector3(0f, 0.4f, 0f);
        player.PlayerVisionTarget = go.AddComponent<PlayerVisionTarget>();
        player.PlayerVisionTarget.VisionTransform = Child(go.transform, "Vision");
        player.PlayerVisionTarget.VisionTransform.localPosition = new Vector3(0f, 1.5f, 0f);
        GameDirector.instance.PlayerList.Add(player);
        if (local) PlayerAvatar.instance = player;
        return player;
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

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1) => health -= damage;
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1) => health -= damage;
}

public sealed class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public void TumbleRequest(bool isTumbling, bool playerInput) => playerAvatar.isTumbling = isTumbling;
    public void TumbleForce(Vector3 force) { }
    public void TumbleTorque(Vector3 torque) { }
    public void TumbleOverrideTime(float time) { }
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
    public Vector3 centerPoint;
    public PhysGrabObjectImpactDetector impactDetector;
}

public sealed class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;

    void Awake() => Instance = this;

    public void VignetteOverride(Color color, float intensity, float smoothness, float speedIn, float speedOut, float time, GameObject obj) { }
    public void SaturationOverride(float amount, float speedIn, float speedOut, float time, GameObject obj) { }
    public void ContrastOverride(float amount, float speedIn, float speedOut, float time, GameObject obj) { }
}

public static partial class SemiFunc
{
    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "Player", "PhysGrabObject", "Enemy");
    public static LayerMask LayerMaskGetPhysGrabObject() => LayerMask.GetMask("PhysGrabObject");
    public static int EnemyGetIndex(Enemy enemy) => EnemyDirector.instance ? EnemyDirector.instance.enemiesSpawned.FindIndex(p => p.Enemy == enemy) : -1;
}
