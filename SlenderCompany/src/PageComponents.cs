using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SlenderCompany;

// An older repeat of the Pages plugin in Pages.cs, which holds everything it adds; kept out of the build (see README).
#if LEGACY_PAGES
[BepInPlugin("slendercompany.pages", "Slender Company Pages", "0.1.38")]
[BepInDependency(LethalLib.Plugin.ModGUID)]
public sealed class Pages : BaseUnityPlugin
{
    internal static Pages instance;
    const string Message = "SlenderCompany.PagePickup.v2";
    const string Request = "SlenderCompany.PagePickup.v2.Sync";

    const float PaperScale = 0.75f;
    readonly Dictionary<ulong, int> pending = new Dictionary<ulong, int>();
    bool testMode;
    int count;
    bool generated;
    CustomMessagingManager messaging;
    int waitingHud;
    bool snapshotReceived;
    float retrySync;
    void Awake()
    {
        instance = this;
        var harmony = new Harmony("slendercompany.pages");
        harmony.Patch(AccessTools.Method(typeof(StartOfRound), "Start"), new HarmonyMethod(typeof(Pages), nameof(AttachRoundServices)));
        harmony.Patch(AccessTools.Method(typeof(GameNetworkManager), "Start"), new HarmonyMethod(typeof(Pages), nameof(Prepare)));
        harmony.Patch(AccessTools.Method(typeof(RoundManager), "LoadNewLevel"),
            new HarmonyMethod(typeof(Pages), nameof(BeginRound)));
        harmony.Patch(AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel"), null,
            new HarmonyMethod(typeof(Pages), nameof(Spawn)));
        harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), nameof(PlayerControllerB.GrabObjectClientRpc)), new HarmonyMethod(typeof(Pages), nameof(OnConfirmedGrab)));
        harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), "InspectItem_performed"), new HarmonyMethod(typeof(Pages), nameof(CaptureInspectAction)));

        Logger.LogInfo("Page prototype loaded.");
    }
    static void CaptureInspectAction(PlayerControllerB __instance, InputAction.CallbackContext __0)
    {
        // The action is kept so UpdateGrip can read whether the key is still held.
        if (!__0.performed || __instance.currentlyHeldObjectServer == null) return;
        var label = __instance.currentlyHeldObjectServer.GetComponent<PageValueLabel>();
        if (label != null) label.InspectAction = __0.action;
    }
    static void AttachRoundServices(StartOfRound __instance)
    {
        var host = __instance.gameObject;
        // Each check prevents duplicate components when Start runs more than once on the same
        // object.
        if (!host.GetComponent<GazeMonitor>()) host.AddComponent<GazeMonitor>();
        if (!host.GetComponent<ProxySession>()) host.AddComponent<ProxySession>();
        if (!host.GetComponent<StalkingDirector>()) host.AddComponent<StalkingDirector>();
        if (!host.GetComponent<CameraStatic>()) host.AddComponent<CameraStatic>();
    }
    static void Prepare()
    {
        // Prefabs are registered only once, even if GameNetworkManager.Start runs again.
        if (designs[0]) return;
        for (int i = 0; i < Artwork.Length; i++) designs[i] = RegisterDesign(i);
        ProxyMasks.Register();
        StalkingDirector.Register();
        instance.Logger.LogInfo("Registered eight illustrated page designs.");
    }
    static Item RegisterDesign(int index)
    {
        // The first design keeps the unsuffixed prefab and item names.
        var suffix = index == 0 ? "" : "_" + Artwork[index];
        var prefab = NetworkPrefabs.CreateNetworkPrefab("SlenderCompany_CollectiblePage" + suffix);
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = "SlenderCompanyPage" + suffix;
        item.itemName = "Missing page";
        item.isScrap = true;
        item.weight = 1f;
        // The value comes from the pickup reward table, not from the scrap range.
        item.minValue = 0;
        item.maxValue = 0;
        item.spawnPrefab = prefab;
        item.itemSpawnsOnGround = true;
        item.verticalOffset = 0.0045f;
        item.restingRotation = Vector3.zero;
        item.floorYOffset = 0;
        item.grabAnim = "";
        item.canBeInspected = true;
        item.toolTips = new[] { "Inspect: [Z]" };
        item.meshVariants = new Mesh[0];
        item.materialVariants = new Material[0];
        item.spawnPositionTypes = new List<ItemGroup>();
        // Collectibles must also be grabbable before landing.
        item.canBeGrabbedBeforeGameStart = true;

        prefab.layer = 6;
        prefab.tag = "PhysicsProp";
        prefab.AddComponent<BoxCollider>().size = new Vector3(0.435f, 0.105f, 0.585f) * PaperScale;
        var body = prefab.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        var prop = (GrabbableObject)prefab.AddComponent<PhysicsProp>();
        prop.itemProperties = item;
        prop.grabbable = true;
        prop.propBody = body;
        prefab.AddComponent<AudioSource>().playOnAwake = false;

        var paper = GameObject.CreatePrimitive(PrimitiveType.Cube);
        paper.name = "Paper";
        paper.transform.SetParent(prefab.transform, false);
        UnityEngine.Object.DestroyImmediate(paper.GetComponent<Collider>());
        paper.transform.localScale = new Vector3(0.405f, 0.006f, 0.555f) * PaperScale;
        var renderer = paper.GetComponent<MeshRenderer>();
        prop.mainObjectRenderer = renderer;
        var material = new Material((Shader.Find("HDRP/Lit") ?? Shader.Find("Standard")));
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        // Each artwork name must exist as an embedded resource named name + ".png".
        using (var file = typeof(Pages).Assembly.GetManifestResourceStream(Artwork[index] + ".png"))
        using (var copied = new System.IO.MemoryStream())
        {
            file.CopyTo(copied);
            // An undecodable image stops registration of the remaining designs.
            if (!texture.LoadImage(copied.ToArray())) throw new InvalidOperationException("Invalid page texture: " + Artwork[index]);
        }
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.anisoLevel = 4;
        material.SetTexture(material.HasProperty("_BaseColorMap") ? "_BaseColorMap" : "_MainTex", texture);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.12f);
        material.SetOverrideTag("RenderType", "Opaque");
        material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.DisableKeyword("_ALPHATEST_ON");
        if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 1);
        material.renderQueue = (int)RenderQueue.Geometry;
        renderer.sharedMaterial = material;

        // Reading .mesh gives this renderer its own mesh copy, so the UV edit does not change the
        // shared cube mesh.
        var cube = paper.GetComponent<MeshFilter>().mesh;
        var cubeVertices = cube.vertices;
        var cubeNormals = cube.normals;
        var cubeUvs = cube.uv;
        // Paint only the actual top face.
        for (int i = 0; i < cubeVertices.Length; i++)
            if (cubeNormals[i].y > 0.9f)
                cubeUvs[i] = new Vector2(cubeVertices[i].x + 0.5f, cubeVertices[i].z + 0.5f);
        cube.uv = cubeUvs;
        item.itemIcon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));

        var scan = new GameObject("ScanNode");
        scan.transform.SetParent(prefab.transform, false);
        scan.layer = 22;
        var anchor = scan.AddComponent<Rigidbody>();
        anchor.isKinematic = true;
        anchor.useGravity = false;
        scan.transform.localPosition = Vector3.up * 0.04875f;
        scan.AddComponent<BoxCollider>().size = new Vector3(0.435f, 0.12f, 0.585f) * PaperScale;
        var properties = scan.AddComponent<ScanNodeProperties>();
        properties.headerText = "Missing page";
        properties.subText = "Uncollected";
        properties.nodeType = 2;
        properties.minRange = 0;
        properties.maxRange = 12;
        prefab.AddComponent<PageValueLabel>();

        Items.RegisterItem(item);
        return item;
    }
    internal static int Stage => instance.count;
    static void BeginRound()
    {
        StalkingDirector.ResetRound();
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) StalkingDirector.Land();
        instance.testMode = false;
        instance.generated = false;
        instance.count = 0;
        instance.waitingHud = 0;
        fresh.Clear();
        instance.pending.Clear();
    }
    static void Spawn(RoundManager __instance)
    {
        // Pages are placed only by the server, only once per round, and only after the designs are
        // registered.
        if (!__instance.IsServer || instance.generated || designs[0] == null) return;
        var candidates = UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>()
            .Where(s => s.gameObject.scene.IsValid()).ToArray();
        // With no spawn points, generated stays false, so a later call in the same round can still
        // place pages.
        if (candidates.Length == 0) return;
        instance.generated = true;
        // Seeding from the map seed gives the same shuffle for the same map.
        var rng = new System.Random(StartOfRound.Instance.randomMapSeed ^ 519714);
        candidates = candidates.OrderBy(s => rng.Next()).ToArray();
        // With fewer than eight spawn points, points are reused. Each reused point is offset 0.29
        // on a ring in 45° steps. For example, with 3 points, page 5 uses point 2, turned 225°.
        for (int i = 0; i < 8; i++)
        {
            var position = candidates[i % candidates.Length].transform.position;
            if (i >= candidates.Length)
                position += Quaternion.Euler(0, 45 * i, 0) * Vector3.forward * .29f;
            PlacePage(__instance, position + Vector3.up * .1f, designs[i]);
        }
        // Masks take the spawn points after the eight pages, wrapping around the shuffled list.
        for (int i = 0; i < ProxyMasks.Items.Length; i++)
            ProxyMasks.Spawn(i, candidates[(8 + i) % candidates.Length].transform.position + Vector3.up * .12f,
                    __instance, true);
        instance.Logger.LogInfo("Placed eight pages at facility scrap locations.");
    }
    static void PlacePage(RoundManager round, Vector3 position, Item item)
    {
        var page = UnityEngine.Object.Instantiate(item.spawnPrefab, position, Quaternion.identity, round.spawnedScrapContainer);
        page.SetActive(true);
        var grabbable = page.GetComponent<GrabbableObject>();
        grabbable.isInFactory = true;
        page.GetComponent<NetworkObject>().Spawn(false);
        // A scrap value of 0 marks a page as uncollected. PageValueLabel treats any value above 0
        // as collected.
        grabbable.SetScrapValue(0);
        fresh.Add(grabbable);
    }
    internal static void NetworkTick()
    {
        if (instance != null) instance.UpdatePageNetwork();
    }
    void UpdatePageNetwork()
    {
        // This retries a counter display that was deferred until the HUD existed.
        if (waitingHud > 0 && Show(waitingHud)) waitingHud = 0;
        var network = NetworkManager.Singleton;
        if (network == null || !network.IsListening)
        {
            messaging = null;
            return;
        }
        // A new messaging manager means a new session, so the handlers must be registered on it
        // again.
        if (!ReferenceEquals(network.CustomMessagingManager, messaging))
        {
            messaging = network.CustomMessagingManager;
            if (messaging != null)
            {
                messaging.RegisterNamedMessageHandler(Message, Receive);
                if (network.IsServer) messaging.RegisterNamedMessageHandler(Request, SendSnapshot);
                else { snapshotReceived = false; retrySync = 0; }
            }
        }
        if (messaging == null) return;
        // Clients repeat the request once a second until a snapshot arrives.
        if (!network.IsServer && network.IsConnectedClient && !snapshotReceived && Time.unscaledTime >= retrySync)
        {
            retrySync = Time.unscaledTime + 1f;
            using (var empty = new FastBufferWriter(1, Unity.Collections.Allocator.Temp))
                messaging.SendNamedMessage(Request, 0, empty, NetworkDelivery.ReliableSequenced);
        }
        // This iterates over a copy because entries are removed inside the loop.
        foreach (var result in pending.ToArray())
        {
            // Values for objects not yet spawned stay queued for a later tick.
            if (!network.SpawnManager.SpawnedObjects.TryGetValue(result.Key, out var spawned)) continue;
            var label = spawned.GetComponent<PageValueLabel>();
            var page = spawned.GetComponent<GrabbableObject>();
            // Entries for objects that are not pages are discarded without applying.
            if (page != null && label != null) page.SetScrapValue(result.Value);
            pending.Remove(result.Key);
        }
    }
    /// <summary>
    /// The snapshot uses item id 0 and payout -1 so Receive treats it as a stage sync. It is 16
    /// bytes, which fits the 32-byte buffer.
    /// </summary>
    void SendSnapshot(ulong client, FastBufferReader _)
    {
        using var writer = new FastBufferWriter(32, Unity.Collections.Allocator.Temp);
        ulong no_item = 0;
        writer.WriteValueSafe(no_item);
        writer.WriteValueSafe(count);
        int no_payout = -1;
        writer.WriteValueSafe(no_payout);
        messaging.SendNamedMessage(Message, client, writer, NetworkDelivery.ReliableSequenced);
    }
    static readonly FieldInfo RpcStage = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");
    static void OnConfirmedGrab(PlayerControllerB __instance, bool __0, NetworkObjectReference __1)
    {
        var network = NetworkManager.Singleton;
        // The prefix runs on more than one pass of this RPC. Only successful grabs on the server,
        // in a pass whose execution stage is not 1, go on, so each grab is handled once.
        if (!__0 || network == null || !network.IsServer || Convert.ToInt32(RpcStage.GetValue(__instance)) == 1) return;
        if (!__1.TryGet(out var spawned, network) || spawned.GetComponent<PageValueLabel>() == null) return;
        var page = spawned.GetComponent<GrabbableObject>();
        // A page pays only the first time anyone grabs it, because removing it from the fresh list
        // succeeds once. Later grabs carry a payout of 0, and the count stops at the eight
        // rewards.
        bool firstTouch = fresh.Remove(page) && instance.count < Rewards.Length;
        int payout = 0;
        if (firstTouch)
        {
            // Example: with two pages already found, this pays 160 and the count becomes 3.
            payout = Rewards[instance.count++];
            page.SetScrapValue(payout);
            if (instance.count == 8) StalkingDirector.Banish();
        }
        using (var writer = new FastBufferWriter(32, Unity.Collections.Allocator.Temp))
        {
            var id = spawned.NetworkObjectId;
            writer.WriteValueSafe(id);
            writer.WriteValueSafe(instance.count);
            writer.WriteValueSafe(payout);
            // The host has already applied the grab locally, so it sends only to the other
            // clients. The same buffer goes to each of them.
            foreach (var peer in network.ConnectedClientsIds)
                if (peer != network.LocalClientId)
                    network.CustomMessagingManager.SendNamedMessage(Message, peer, writer, NetworkDelivery.ReliableSequenced);
        }
        CameraStatic.PageCollected();
        // The static effect plays on every grab, but the counter shows only when a page is first
        // collected.
        if (firstTouch) instance.Alert(instance.count);
    }
    /// <summary>
    /// This returns 0 once all eight rewards are paid.
    /// </summary>
    internal static int NextPickupValue => instance != null && instance.count < Rewards.Length ? Rewards[instance.count] : 0;
    void Receive(ulong from, FastBufferReader data)
    {
        // Only messages from the server's client id 0 are accepted.
        if (from != 0) return;
        data.ReadValueSafe(out ulong id); data.ReadValueSafe(out int nextStage); data.ReadValueSafe(out int value);
        // The message layout is id, stage, value. Stages outside 0..8 are dropped.
        if (nextStage < 0 || nextStage > 8) return;
        // A value of -1 marks a sync snapshot, not a pickup. The counter shows only when the stage
        // is nonzero and differs from the local one.
        if (value == -1) { snapshotReceived = true; int previous = count; count = nextStage; if (nextStage > 0 && previous != nextStage) Alert(nextStage); return; }
        // A payout must match the reward table for its stage. For example, stage 3 must carry 160.
        // A value of 0 is a repeat grab, which plays static but leaves the count alone.
        if (value != 0 && (nextStage == 0 || value != Rewards[nextStage - 1])) return;
        CameraStatic.PageCollected();
        // The value is queued by object id because the page may not be spawned here yet.
        // UpdatePageNetwork applies it later.
        if (value > 0) { pending[id] = value; count = nextStage; Alert(nextStage); }
    }
    /// <summary>
    /// If the HUD is not ready, the stage is remembered and retried on the next network tick.
    /// </summary>
    void Alert(int stage) => waitingHud = Show(stage) ? 0 : stage;
    static bool Show(int stage)
    {
        var hud = HUDManager.Instance;
        if (hud == null || hud.HUDContainer == null || !hud.HUDContainer.activeInHierarchy) return false;
        var counter = hud.HUDContainer.GetComponent<PagePickupCounter>();
        if (counter == null) counter = hud.HUDContainer.AddComponent<PagePickupCounter>();
        counter.Display(stage, hud.weightCounter);
        return true;
    }
    static readonly int[] Rewards = { 40, 80, 160, 320, 640, 1280, 2560, 5000 };
    static readonly string[] Artwork = {
        "Follows", "Forest", "AlwaysWatches", "DontLook",
        "CantRun", "LeaveMeAlone", "HelpMe", "NoNoNo"
    };
    static readonly Item[] designs = new Item[Artwork.Length];
    static readonly List<GrabbableObject> fresh = new List<GrabbableObject>();
}
#endif
public sealed class PagePickupCounter : MonoBehaviour
{
    TextMeshProUGUI label;
    float hideAt;
    public void Display(int stage, TextMeshProUGUI style)
    {
        if (label == null)
        {
            var host = new GameObject("Page pickup count", typeof(RectTransform));
            host.layer = gameObject.layer;
            host.transform.SetParent(transform, false);
            label = host.AddComponent<TextMeshProUGUI>();
            if (style != null) label.font = style.font;
            label.fontSize = style != null ? style.fontSize * 2.4f : 42;
            label.alignment = TextAlignmentOptions.Top; label.raycastTarget = false;
            var r = label.rectTransform; r.anchorMin = new Vector2(.03f, .35f); r.anchorMax = new Vector2(.97f, .68f); r.offsetMin = r.offsetMax = Vector2.zero;
        }
        label.text = stage == 8 ? "8/8\nEscape The Moon." : stage.ToString() + "/8";
        label.alpha = 1; label.enabled = true;
        // The final page message stays up for 4 s, and other counts for 2 s.
        hideAt = Time.unscaledTime + (stage == 8 ? 4f : 2f);
    }
    void Update()
    {
        if (label == null || !label.enabled) return;
        float left = hideAt - Time.unscaledTime;
        // The label fades out over its last 0.35 s.
        label.alpha = Mathf.Clamp01(left / .35f);
        if (left <= 0) label.enabled = false;
    }
}

/// <summary>
/// A later execution order lets this LateUpdate pose the paper after default-order scripts have
/// run.
/// </summary>
[DefaultExecutionOrder(500)]
public sealed class PageValueLabel : MonoBehaviour
{
    GrabbableObject page;
    ScanNodeProperties scan;
    Transform paper;
    bool posed;
    Quaternion gripFrame = Quaternion.AngleAxis(-90, Vector3.up);
    Vector3 heldCenter;
    static Item clipboard;
    static readonly Quaternion PrintAlignment = Quaternion.AngleAxis(191, Vector3.up);
    int lastValue = -1;
    internal InputAction InspectAction;
    bool wasCollected;

    void Start()
    {
        page = GetComponent<GrabbableObject>();
        paper = page.mainObjectRenderer.transform;
        // The clipboard lookup is cached statically and shared by every page.
        if (clipboard == null) clipboard = Resources.FindObjectsOfTypeAll<Item>()
            .FirstOrDefault(i => string.Equals(i.itemName, "Clipboard", StringComparison.OrdinalIgnoreCase) && i.spawnPrefab != null);
        if (clipboard != null)
        {
            // These writes change the design's shared Item, so every page of that design takes on
            // the clipboard's hold pose.
            page.itemProperties.rotationOffset = clipboard.rotationOffset;
            page.itemProperties.positionOffset = clipboard.positionOffset;
            page.itemProperties.grabAnim = clipboard.grabAnim;
            page.itemProperties.twoHandedAnimation = clipboard.twoHandedAnimation;
            gripFrame = Quaternion.Inverse(Quaternion.Euler(clipboard.restingRotation)) * gripFrame;
            var clipboardProp = clipboard.spawnPrefab.GetComponent<GrabbableObject>();
            if (clipboardProp != null && clipboardProp.mainObjectRenderer != null)
            {
                var nested = clipboardProp.mainObjectRenderer;
                var centerWorld = nested.transform.TransformPoint(nested.localBounds.center);
                // The clipboard mesh centre is kept in the clipboard root's space, to be used as
                // the held paper position.
                heldCenter = clipboardProp.transform.InverseTransformPoint(centerWorld);
                paper.gameObject.layer = nested.gameObject.layer;
            }
        }
        scan = GetComponentInChildren<ScanNodeProperties>(true);
    }
    Transform inspectTarget;
    float originalDepth;
    void OnDisable() => RestoreInspectDistance();
    void RestoreInspectDistance()
    {
        if (inspectTarget == null) return;
        var restored = inspectTarget.localPosition;
        restored.z = originalDepth;
        inspectTarget.localPosition = restored;
        inspectTarget = null;
    }
    void AdjustInspection(PlayerControllerB holder)
    {
        var hand = holder.rightArmProceduralTarget; var camera = holder.gameplayCamera.transform;
        if (hand != null && hand.parent != null)
        {
            // The original depth is recorded once per hand, so repeated frames do not add up the
            // pull.
            if (hand != inspectTarget) { RestoreInspectDistance(); inspectTarget = hand; originalDepth = hand.localPosition.z; }
            var pulled = hand.localPosition;
            // This pulls the hand 0.13 units along the camera's forward direction while
            // inspecting.
            pulled.z = originalDepth + hand.parent.InverseTransformVector(camera.forward * 0.13f).z;
            hand.localPosition = pulled;
        }
        var pivot = paper.TransformPoint(new Vector3(.42f, 0, 0));
        var aim = paper.up;
        float delta = Mathf.Atan2(-Vector3.Dot(paper.right, camera.up),
            Vector3.Dot(Vector3.Cross(aim, paper.right), camera.up)) * Mathf.Rad2Deg;
        // The roll is folded into -90..90 and then clamped to ±25°. For example, 170 becomes -10.
        delta = Mathf.Repeat(delta + 90, 180) - 90;
        paper.RotateAround(pivot, aim, Mathf.Clamp(delta, -25, 25));
    }
    void LateUpdate()
    {
        if (page == null || !page.NetworkObject.IsSpawned) return;
        UpdateGrip();
        // Any scrap value above 0 means the page is collected and shows its own value. Otherwise
        // it shows the next reward.
        bool collected = page.scrapValue > 0;
        int value = collected ? page.scrapValue : Pages.NextPickupValue;
        // The texts are rewritten only when the value, the collected state or the scan value
        // changes.
        if (lastValue == value && wasCollected == collected && scan != null && scan.scrapValue == value) return;
        lastValue = value; wasCollected = collected;
        var text = collected ? "Value: $" + value : "Next pickup: $" + value;
        page.customGrabTooltip = "Missing page - " + text + " [E]";
        if (scan != null) { scan.subText = text; scan.scrapValue = value; }
    }
    void UpdateGrip()
    {
        var holder = page.playerHeldBy;
        if (page.isHeld && !page.isPocketed && holder != null)
        {
            paper.localRotation = gripFrame * PrintAlignment;
            paper.localPosition = heldCenter + gripFrame * Vector3.left * (paper.localScale.x * 0.22f);

            // Vanilla inspect stays toggled after key lift.
            // Use the current press only to exit, not the toggled state.
            if (holder == GameNetworkManager.Instance.localPlayerController && holder.currentlyHeldObjectServer == page && holder.IsInspectingItem
                && InspectAction != null && !InspectAction.IsPressed())
                page.InspectItem();
            // Only the local holder gets the inspect pull. Every other case restores the hand.
            if (holder == GameNetworkManager.Instance.localPlayerController
                && holder.currentlyHeldObjectServer == page && holder.IsInspectingItem)
                AdjustInspection(holder);
            else RestoreInspectDistance();
            posed = true;
        }
        else if (posed)
        {
            RestoreInspectDistance();
            paper.localPosition = Vector3.zero;
            paper.localRotation = Quaternion.identity;
            InspectAction = null;
            posed = false;
        }
    }
}

public sealed class ProxyMask : MonoBehaviour
{
    void Start() => GetComponent<GrabbableObject>().SetScrapValue(Configuration.Settings.MaskPrice(GetComponent<WearableMask>().SkinIndex));
}
