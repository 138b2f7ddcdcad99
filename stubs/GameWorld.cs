// Stand-in for the game's spawning and level (global namespace): builds an avatar the way the game's
// prefab would, kills and revives it (in a room on every client), and lays the level's floor.
using Photon.Pun;
using UnityEngine;

public static class GameWorld
{
    private static int Layer(string name) => LayerMask.NameToLayer(name);

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition, string layer = "Player")
    {
        var go = new GameObject(name) { layer = Layer(layer) };
        go.transform.SetParent(parent.transform);
        go.transform.localPosition = localPosition;
        go.transform.localRotation = Quaternion.identity;
        return go;
    }

    private static BoxCollider Box(GameObject go, Vector3 size, Vector3 center, bool trigger = false)
    {
        var c = go.AddComponent<BoxCollider>();
        c.size = size; c.center = center; c.isTrigger = trigger;
        return c;
    }

    /// <summary>Spawns actor's avatar (view id actor * 1000 + 1) at a position, facing a yaw in degrees.</summary>
    public static PlayerAvatar Spawn(int actor, string name, Vector3 position, float yaw = 0f)
    {
        if (GameDirector.instance == null) new GameObject("GameDirector").AddComponent<GameDirector>();

        var root = new GameObject("Player " + name) { layer = Layer("Player") };
        root.transform.position = position;
        root.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        var view = root.AddComponent<PhotonView>();
        view.ViewID = actor * 1000 + 1;
        root.AddComponent<Rigidbody>().isKinematic = true;
        Box(root, new Vector3(0.6f, 1.8f, 0.6f), new Vector3(0f, 0.9f, 0f));
        var avatar = root.AddComponent<PlayerAvatar>();
        avatar.photonView = view;
        avatar.playerName = name;
        avatar.clientPosition = position;
        avatar.clientRotation = root.transform.rotation;
        avatar.physGrabber = root.AddComponent<PhysGrabber>();
        avatar.localCamera = Child(root, "Camera", new Vector3(0f, 1.6f, 0f), "Default").AddComponent<Camera>();

        var tumbleGo = Child(root, "Tumble", Vector3.zero);
        var tumble = tumbleGo.AddComponent<PlayerTumble>();
        tumble.playerAvatar = avatar;
        tumble.rb = tumbleGo.AddComponent<Rigidbody>();
        tumble.rb.isKinematic = true;
        tumble.physGrabObject = tumbleGo.AddComponent<PhysGrabObject>();
        tumble.physGrabObject.rb = tumble.rb;
        tumble.physGrabObject.impactDetector = tumbleGo.AddComponent<PhysGrabObjectImpactDetector>();
        tumble.colliders.Add(Box(tumbleGo, new Vector3(0.5f, 1f, 0.5f), new Vector3(0f, 0.5f, 0f)));
        var hurtGo = Child(tumbleGo, "HurtCollider", Vector3.zero);
        tumble.hurtCollider = hurtGo.AddComponent<HurtCollider>();
        Box(hurtGo, new Vector3(0.7f, 1f, 0.7f), new Vector3(0f, 0.5f, 0f), true);
        avatar.tumble = tumble;

        var grabGo = Child(root, "HealthGrab", new Vector3(0f, 1.2f, -0.3f));
        avatar.healthGrab = grabGo.AddComponent<PlayerHealthGrab>();
        avatar.healthGrab.staticGrabObject = grabGo.AddComponent<StaticGrabObject>();
        avatar.healthGrab.staticGrabObject.enabled = false;

        var wings = root.AddComponent<ItemUpgradePlayerTumbleWingsLogic>();
        wings.playerAvatar = avatar;
        wings.transformWings = Child(root, "Wings", new Vector3(0f, 1.2f, -0.2f)).transform;
        wings.transformWings.gameObject.SetActive(false);

        if (view.IsMine)
        {
            var controllerGo = new GameObject("Controller") { layer = Layer("Player") };
            controllerGo.transform.position = position;
            var controller = controllerGo.AddComponent<PlayerController>();
            controller.rb = controllerGo.AddComponent<Rigidbody>();
            controller.CollisionController = controllerGo.AddComponent<PlayerCollisionController>();
            Box(controllerGo, new Vector3(0.6f, 1.8f, 0.6f), new Vector3(0f, 0.9f, 0f));
        }
        return avatar;
    }

    /// <summary>Kills a player: dead and disabled, with its head (view id actor * 1000 + 2) spawned.</summary>
    public static PlayerDeathHead Kill(PlayerAvatar avatar)
    {
        avatar.deadSet = true;
        avatar.isDisabled = true;
        avatar.isTumbling = false;
        avatar.health = 0;
        var go = new GameObject("Head " + avatar.playerName) { layer = Layer("PhysGrabObject") };
        go.transform.position = avatar.transform.position + Vector3.up * 0.3f;
        var view = go.AddComponent<PhotonView>();
        view.ViewID = avatar.photonView.ViewID / 1000 * 1000 + 2;
        var head = go.AddComponent<PlayerDeathHead>();
        head.playerAvatar = avatar;
        var pgo = go.AddComponent<PhysGrabObject>();
        pgo.rb = go.AddComponent<Rigidbody>();
        pgo.impactDetector = go.AddComponent<PhysGrabObjectImpactDetector>();
        Box(go, new Vector3(0.3f, 0.3f, 0.3f), Vector3.zero);
        return head;
    }

    /// <summary>Revives a dead player through its ReviveRPC; its head goes away.</summary>
    public static void Revive(PlayerAvatar avatar)
    {
        var head = PhotonView.Find(avatar.photonView.ViewID / 1000 * 1000 + 2);
        if (head != null) Object.Destroy(head.gameObject);
        avatar.ReviveRPC();
    }

    /// <summary>Turns an avatar toward another and points its camera at that one's chest, as the player's mouse would.</summary>
    public static void Look(PlayerAvatar who, PlayerAvatar target)
    {
        Vector3 flat = target.transform.position - who.transform.position;
        flat.y = 0f;
        who.transform.rotation = Quaternion.LookRotation(flat);
        Transform cam = who.localCamera.transform;
        cam.rotation = Quaternion.LookRotation(target.transform.position + Vector3.up * 0.9f - cam.position);
    }

    public const byte LevelEventCode = 202, KillEventCode = 203, ReviveEventCode = 204;

    private static void ToAll(byte code, object data)
        => PhotonNetwork.RaiseEvent(code, data, new Photon.Realtime.RaiseEventOptions { Receivers = Photon.Realtime.ReceiverGroup.All }, ExitGames.Client.Photon.SendOptions.SendReliable);

    /// <summary>Kills a player: in a room on every client, as the game's death reaches every client; offline here.</summary>
    public static void KillEverywhere(PlayerAvatar avatar)
    {
        if (PhotonNetwork.InRoom) ToAll(KillEventCode, avatar.photonView.ViewID);
        else Kill(avatar);
    }

    /// <summary>Revives a player: in a room on every client, as the game's revive does; offline here.</summary>
    public static void ReviveEverywhere(PlayerAvatar avatar)
    {
        if (PhotonNetwork.InRoom) ToAll(ReviveEventCode, avatar.photonView.ViewID);
        else Revive(avatar);
    }

    /// <summary>Loads the next level: in a room the master makes every client load it, as the game's run manager does.</summary>
    public static void LoadLevel()
    {
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) ToAll(LevelEventCode, new object[0]);
        else if (!PhotonNetwork.InRoom) UnityEngine.SceneManagement.SceneManager.LoadScene("Level");
    }

    /// <summary>The level's floor: its top at y = 0, on layer Level.</summary>
    public static GameObject LayFloor()
    {
        var floor = new GameObject("Floor") { layer = Layer("Level") };
        Box(floor, new Vector3(200f, 1f, 200f), new Vector3(0f, -0.5f, 0f));
        return floor;
    }
}
