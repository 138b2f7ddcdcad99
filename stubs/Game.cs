// Stand-in for the game's own classes (global namespace, as the game ships them): the player avatar
// and its parts, with every field and method the plugin reads by name. Patched originals are marked
// NoInlining so the patches hold, and each does something that can be seen.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    public PhotonView photonView;
    public PlayerHealthGrab healthGrab;
    public PhysGrabber physGrabber;
    public Camera localCamera;
    public int health = 100;

    public bool isLocal;
    public bool deadSet;
    public bool isDisabled;
    public bool isTumbling;
    public bool isCrouching;
    public bool isSprinting;
    public bool isCrawling;
    public bool isSliding;
    public bool isMoving;
    public PlayerTumble tumble;
    public string playerName;
    public Vector3 clientPosition;
    public Vector3 clientPositionCurrent;
    public Quaternion clientRotation;
    public Quaternion clientRotationCurrent;

    private const byte SyncEventCode = 201;
    private float _syncTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (photonView.IsMine)
        {
            isLocal = true;
            instance = this;
        }
        if (!GameDirector.instance.PlayerList.Contains(this)) GameDirector.instance.PlayerList.Add(this);
        PhotonNetwork.NetworkingClient.EventReceived -= OnSync;
        PhotonNetwork.NetworkingClient.EventReceived += OnSync;
    }

    /// <summary>In a room the owner sends its transform ten times a second; other clients follow clientPosition.</summary>
    private void Update()
    {
        if (!PhotonNetwork.InRoom) return;
        if (!photonView.IsMine)
        {
            transform.position = clientPositionCurrent = clientPosition;
            transform.rotation = clientRotationCurrent = clientRotation;
            return;
        }
        _syncTimer -= Time.deltaTime;
        if (_syncTimer > 0f) return;
        _syncTimer = 0.1f;
        Vector3 p = transform.position;
        Quaternion r = transform.rotation;
        PhotonNetwork.RaiseEvent(SyncEventCode, new object[] { photonView.ViewID, p.x, p.y, p.z, r.x, r.y, r.z, r.w },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    private static void OnSync(EventData e)
    {
        if (e.Code == GameWorld.LevelEventCode && e.Sender == PhotonNetwork.MasterClient?.ActorNumber) UnityEngine.SceneManagement.SceneManager.LoadScene("Level");
        if (e.Code == GameWorld.KillEventCode || e.Code == GameWorld.ReviveEventCode)
        {
            PlayerAvatar target = PhotonView.Find((int)e.CustomData)?.GetComponent<PlayerAvatar>();
            if (target == null) return;
            if (e.Code == GameWorld.KillEventCode) GameWorld.Kill(target);
            else GameWorld.Revive(target);
        }
        if (e.Code != SyncEventCode) return;
        var d = (object[])e.CustomData;
        PlayerAvatar avatar = PhotonView.Find((int)d[0])?.GetComponent<PlayerAvatar>();
        if (avatar == null || avatar.photonView.IsMine) return;
        avatar.clientPosition = new Vector3((float)d[1], (float)d[2], (float)d[3]);
        avatar.clientRotation = new Quaternion((float)d[4], (float)d[5], (float)d[6], (float)d[7]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (GameDirector.instance != null) GameDirector.instance.PlayerList.Remove(this);
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveRPC()
    {
        deadSet = false;
        isDisabled = false;
        health = 100;
    }

    public void TumbleStop()
    {
        isTumbling = false;
        if (tumble != null) tumble.isPlayerInputTriggered = false;
    }

    public void UpdateState(bool _isCrouching, bool _isSprinting, bool _isCrawling, bool _isSliding, bool _isMoving)
    {
        isCrouching = _isCrouching;
        isSprinting = _isSprinting;
        isCrawling = _isCrawling;
        isSliding = _isSliding;
        isMoving = _isMoving;
    }
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public HurtCollider hurtCollider;
    public List<Collider> colliders = new List<Collider>();
    public bool isPlayerInputTriggered;
    public float tumbleOverrideTimer;
    public float overrideTumbleUIDisableTimer;
    public float overrideEnemyHurtTimer;
    public float overrideDisableTumbleMoveSoundTimer;

    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        playerAvatar.isTumbling = _isTumbling;
        isPlayerInputTriggered = _isTumbling && _playerInput;
    }

    public void TumbleOverrideTime(float _time) => tumbleOverrideTimer = _time;
    public void OverrideEnemyHurt(float _time) => overrideEnemyHurtTimer = _time;
    public void OverrideTumbleUIDisable(float _time) => overrideTumbleUIDisableTimer = _time;
    public void OverrideDisableTumbleMoveSound(float _time) => overrideDisableTumbleMoveSoundTimer = _time;

    /// <summary>A tumbling body is left to physics; otherwise it is held to the avatar.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        tumbleOverrideTimer = Mathf.Max(0f, tumbleOverrideTimer - Time.deltaTime);
        if (rb != null) rb.isKinematic = !playerAvatar.isTumbling;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public PhysGrabObjectImpactDetector impactDetector;
    public float mass = 1f;
    public float zeroGravityTimer;
    public PhysicMaterial overrideMaterial;

    public void OverrideMaterial(PhysicMaterial material, float _time) => overrideMaterial = material;
    public void OverrideZeroGravity(float _time) => zeroGravityTimer = _time;
    public void OverrideMass(float _mass, float _time) => mass = _mass;

    public void Teleport(Vector3 _position, Quaternion _rotation)
    {
        transform.position = _position;
        transform.rotation = _rotation;
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public int impactCount;
    public float impactDisabledTimer;

    public void ImpactDisable(float _time) => impactDisabledTimer = _time;

    private void Update() => impactDisabledTimer = Mathf.Max(0f, impactDisabledTimer - Time.deltaTime);

    /// <summary>Called by the engine while something touches the object: counts an impact.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionStay(Collision collision)
    {
        if (impactDisabledTimer > 0f) return;
        impactCount++;
    }
}

public class HurtCollider : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerHurt(PlayerAvatar _player)
    {
        _player.health -= 10;
    }
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }
}

public class Sound
{
    public bool isPlaying;
    public void Play() => isPlaying = true;
    public void Stop() => isPlaying = false;
}

public class ItemUpgradePlayerTumbleWingsLogic : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Transform transformWings;
    public Sound soundWingsLoop = new Sound();
    /// <summary>0 active, 1 off, 2 gliding.</summary>
    public int currentState = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoopSound()
    {
        if (currentState == 1) soundWingsLoop.Stop();
        else soundWingsLoop.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        transformWings.gameObject.SetActive(currentState != 1);
        LoopSound();
    }
}

public class StaticGrabObject : MonoBehaviour { }

public class PlayerHealthGrab : MonoBehaviour
{
    public StaticGrabObject staticGrabObject;
}

public class PhysGrabber : MonoBehaviour
{
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public StaticGrabObject grabbedStaticGrabObject;
    public Rigidbody grabbedObject;

    public void GrabStatic(StaticGrabObject target)
    {
        grabbed = true;
        grabbedStaticGrabObject = target;
    }

    public void ReleaseObject(int _photonViewId, float _disableTimer)
    {
        grabbed = false;
        grabbedPhysGrabObject = null;
        grabbedStaticGrabObject = null;
        grabbedObject = null;
    }
}

public class PlayerCollisionController : MonoBehaviour
{
    public float disableFallLoopTimer;
    public void OverrideDisableFallLoop(float _time) => disableFallLoopTimer = _time;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
    public PlayerCollisionController CollisionController;
    public bool Crouching;
    public bool toggleCrouch;
    public float crouchOverrideTimer;

    private void Awake() => instance = this;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake() => instance = this;
}

public class Item : MonoBehaviour { }

public enum InputKey { Jump }

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static PhysicMaterial PhysicMaterialSlippery() => new PhysicMaterial { name = "Slippery" };

    public static bool InputDown(InputKey key) => key == InputKey.Jump && Input.GetKeyDown(KeyCode.Space);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float InputMovementX() => (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float InputMovementY() => (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 InputMovement() => new Vector2(InputMovementX(), InputMovementY());

    public static string PlayerGetName(PlayerAvatar player) => player.playerName;

    /// <summary>The torque that turns a body from its current rotation toward the target one.</summary>
    public static Vector3 PhysFollowRotation(Transform transform, Quaternion targetRotation, Rigidbody rb, float strength)
    {
        Quaternion delta = targetRotation * Quaternion.Inverse(transform.rotation);
        if (delta.w < 0f) delta = new Quaternion(-delta.x, -delta.y, -delta.z, -delta.w);
        Vector3 axis = new Vector3(delta.x, delta.y, delta.z);
        float angle = 2f * (float)System.Math.Acos(Mathf.Clamp(delta.w, -1f, 1f));
        return axis.normalized * (angle * strength) - rb.angularVelocity;
    }
}
