// Stand-in for the game's players and props (the game is not available here): the avatar, its
// health, tumble, controller and vision target, grabbable objects, and the post-processing overrides.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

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
