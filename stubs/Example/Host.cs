// Stand-in for the host: what BepInEx and the game do around the plug-in. It loads the Pages
// plug-in on a GameObject as BepInEx does, builds the scene objects the game would have (network
// host and one client, ship, round, HUD, two players, scrap points) and calls the game's own
// methods in the game's order. Everything the mod does happens in its own patches and components.
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public static class Host
{
    public static NetworkManager Server, Client;
    public static BaseUnityPlugin Plugin;
    public static StartOfRound Round;
    public static RoundManager Manager;
    public static HUDManager Hud;
    public static PlayerControllerB[] Players;

    /// Loads the plug-in, starts the network and the game's managers, once per process.
    public static void Boot()
    {
        if (Plugin != null) return;
        Server = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Server.StartHost(); Server.SetSingleton();
        Client = new GameObject("Client NetworkManager").AddComponent<NetworkManager>();
        Client.StartClient();

        // BepInEx: the plug-in's config file, then Awake as the chainloader adds the component.
        var loader = new GameObject("BepInEx_Manager");
        loader.SetActive(false);
        Plugin = (BaseUnityPlugin)loader.AddComponent(typeof(SlenderCompany.Pages));
        Plugin.Config.Bind("Encounter", "Encounter chance (%)", 20, "").Value = 100;
        loader.SetActive(true);

        var game = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        FrameLoop.Tick();

        var ship = new GameObject("Ship");
        var hull = ship.AddComponent<BoxCollider>(); hull.size = new Vector3(12, 6, 6);
        var round = new GameObject("StartOfRound");
        round.SetActive(false);
        Round = round.AddComponent<StartOfRound>();
        Manager = round.AddComponent<RoundManager>();
        round.AddComponent<TimeOfDay>();
        Manager.spawnedScrapContainer = new GameObject("Scrap").transform;
        Round.shipBounds = hull;
        Round.shipDoorNode = new GameObject("Door").transform; Round.shipDoorNode.position = new Vector3(6, 0, 0);
        Round.voiceChatModule = new GameObject("Voice").AddComponent<Dissonance.DissonanceComms>();
        Hud = new GameObject("HUD").AddComponent<HUDManager>();
        Hud.HUDContainer = new GameObject("HUDContainer", typeof(RectTransform));
        Hud.weightCounter = new GameObject("Weight", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        Players = new[] { Player(0, new Vector3(40, 0, 0)), Player(1, new Vector3(40, 0, 6)) };
        Round.allPlayerScripts = Players;
        game.localPlayerController = Players[0];
        round.SetActive(true);
        FrameLoop.Tick();
        ClientFrame();
        FrameLoop.Tick();
    }

    /// One frame as seen on the client's machine: the mod's components run there with the
    /// client's NetworkManager, and so register its message handlers on it.
    static void ClientFrame()
    {
        Client.SetSingleton();
        try { FrameLoop.Tick(); } finally { Server.SetSingleton(); }
    }

    static PlayerControllerB Player(ulong id, Vector3 position)
    {
        var body = new GameObject("Player" + id);
        body.SetActive(false);
        body.transform.position = position;
        var network = body.AddComponent<NetworkObject>();
        var p = body.AddComponent<PlayerControllerB>();
        p.actualClientId = p.playerClientId = id;
        p.thisController = body.AddComponent<CharacterController>();
        p.thisPlayerBody = body.transform;
        var camera = new GameObject("Camera").AddComponent<Camera>();
        camera.transform.SetParent(body.transform, false); camera.transform.localPosition = Vector3.up * 1.6f;
        p.gameplayCamera = camera; p.playerGlobalHead = camera.transform;
        p.upperSpine = Bone("spine.003", body.transform, Vector3.up * 1.2f);
        Transform neck = Bone("spine.004", p.upperSpine, Vector3.up * 0.3f);
        Transform arm = Bone("arm.R_upper", p.upperSpine, Vector3.right * 0.2f), fore = Bone("arm.R_lower", arm, Vector3.down * 0.3f), hand = Bone("hand.R", fore, Vector3.down * 0.3f);
        p.rightArmProceduralTarget = Bone("RightArm_target", body.transform, Vector3.up);
        p.thisPlayerModel = Skin("Body", body, p.upperSpine, neck, arm, fore, hand);
        p.thisPlayerModelArms = Skin("Arms", body, arm, fore, hand);
        p.playerBodyAnimator = body.AddComponent<Animator>();
        p.quickMenuManager = body.AddComponent<QuickMenuManager>();
        body.SetActive(true);
        network.Spawn(); network.ChangeOwnership(id);
        return p;
    }
    static Transform Bone(string name, Transform parent, Vector3 at)
    {
        var bone = new GameObject(name).transform;
        bone.SetParent(parent, false); bone.localPosition = at;
        return bone;
    }
    static SkinnedMeshRenderer Skin(string name, GameObject body, params Transform[] bones)
    {
        var skin = new GameObject(name).AddComponent<SkinnedMeshRenderer>();
        skin.transform.SetParent(body.transform, false);
        skin.bones = bones;
        skin.sharedMesh = new Mesh { bindposes = bones.Select(b => new Matrix4x4 { rotation = Quaternion.Inverse(b.rotation), position = -b.position }).ToArray() };
        return skin;
    }

    /// The game's landing: a new level with its scrap points, then the scrap spawn.
    public static void Land(int seed, int points)
    {
        // A round still running ends first, and the ship phase passes for one frame.
        if (!Round.inShipPhase) { Manager.DespawnPropsAtEndOfRound(false); FrameLoop.Tick(); }
        NetworkManager.Deliver();
        foreach (var old in Object.FindObjectsOfType<RandomScrapSpawn>()) Object.DestroyImmediate(old.gameObject);
        foreach (var old in Manager.spawnedScrapContainer.GetComponentsInChildren<NetworkObject>(true)) old.Despawn();
        for (int i = 0; i < Players.Length; i++)
        {
            var p = Players[i];
            p.isPlayerDead = false; p.isPlayerControlled = true; p.health = 100; p.ItemSlots = new GrabbableObject[4]; p.currentlyHeldObjectServer = null;
            p.transform.SetPositionAndRotation(new Vector3(40, 0, 6 * i), Quaternion.identity);
            p.gameplayCamera.transform.localRotation = Quaternion.identity;
        }
        Manager.LoadNewLevel(seed);
        for (int i = 0; i < points; i++)
            new GameObject("Scrap point " + i).AddComponent<RandomScrapSpawn>().transform.position = new Vector3(30 + 4 * i, 0, -20 + 3 * (i % 5));
        Manager.SpawnScrapInLevel();
        Round.shipHasLanded = true;
        FrameLoop.Tick();
    }

    public static GrabbableObject[] Pages() =>
        Object.FindObjectsOfType<GrabbableObject>().Where(g => g.GetComponent("PageValueLabel") != null && g.IsSpawned).OrderBy(g => g.NetworkObjectId).ToArray();
    public static GrabbableObject[] Masks() =>
        Object.FindObjectsOfType<GrabbableObject>().Where(g => g.GetComponent("WearableMask") != null && g.IsSpawned).ToArray();

    /// The server confirms a grab and runs the client RPC, then a few frames pass.
    public static void Grab(PlayerControllerB player, GrabbableObject item)
    {
        player.GrabObjectClientRpc(true, new NetworkObjectReference(item.NetworkObject));
        FrameLoop.Run(1);
    }

    /// The text the pickup counter put on the HUD, if any.
    public static string Counter() =>
        string.Join(" | ", Hud.HUDContainer.GetComponentsInChildren<TextMeshProUGUI>(true).Where(t => t != Hud.weightCounter).Select(t => t.text));

    /// Every player dies, the round ends and the game clears its props.
    public static void Wipe()
    {
        foreach (var p in Players) p.KillPlayer(Vector3.zero);
        Manager.DespawnPropsAtEndOfRound(false);
        FrameLoop.Tick();
    }
}
