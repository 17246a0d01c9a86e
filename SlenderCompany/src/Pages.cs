/*
 * Registers eight illustrated page items, places them on the server in each level, and pays a
 * reward that grows with each page picked up. Harmony hooks cover start-up, level load, scrap
 * spawning and grab confirmation. The server owns the page count and sends each pickup to other
 * clients as a named message of object id, count and reward. Clients request snapshots, hold
 * rewards until the object exists locally, and update a HUD counter, all driven from NetworkTick
 * every frame.
 */
using BepInEx;
using HarmonyLib;
using LethalLib.Modules;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using SlenderCompany.Configuration;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace SlenderCompany
{
    [BepInPlugin("slendercompany.pages", "Slender Man (The Operator)", "0.2.5")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Pages : BaseUnityPlugin
    {
        private const string Message = "SlenderCompany.PagePickup.v2";
        private const string Request = "SlenderCompany.PagePickup.v2.Sync";
        /// <summary>
        /// Reward for each pickup, indexed by the count before it rises: the first pays 40, the
        /// eighth pays 5000, and all eight together pay 10080.
        /// </summary>
        internal static readonly int[] Rewards = { 40, 80, 160, 320, 640, 1280, 2560, 5000 };
        private const float PaperScale = 0.75f;
        private static Pages instance;
        /// <summary>
        /// Client-side rewards keyed by network object id, held until that object appears among the
        /// spawned objects.
        /// </summary>
        private readonly Dictionary<ulong,int> pending = new Dictionary<ulong,int>();
        private bool testMode;
        private CustomMessagingManager messaging;
        /// <summary>
        /// Count whose HUD display failed because the HUD was inactive; it is retried every tick
        /// until it succeeds.
        /// </summary>
        private int waitingHud;
        private bool snapshotReceived;
        private float retrySync;
        private static readonly string[] Artwork = { // Sequence order: Follows, Forest, Always Watches, Don't Look, Can't Run, Leave Me Alone, Help Me, NoNoNo.
            "Follows","Forest","AlwaysWatches","DontLook","CantRun","LeaveMeAlone","HelpMe","NoNoNo" };
        /// <summary>
        /// Aligned with Artwork by index; a null first entry means the designs are not registered
        /// yet.
        /// </summary>
        private static readonly Item[] designs = new Item[Artwork.Length];
        /// <summary>
        /// Server list of this round's unclaimed pages; removing a page from it is what lets a grab
        /// pay only once.
        /// </summary>
        private static readonly List<GrabbableObject> fresh = new List<GrabbableObject>();
        internal static int Stage => instance.count; private int count; private bool generated;
        private static readonly FieldInfo RpcStage = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");
        void Awake()
        {
            instance = this; Settings.Init(this, Rewards);
            Harmony harmony = new Harmony("slendercompany.pages");
            harmony.Patch(AccessTools.Method(typeof(StartOfRound),"Start"),prefix:new HarmonyMethod(typeof(Pages),nameof(AttachRoundServices)));
            harmony.Patch(AccessTools.Method(typeof(GameNetworkManager),"Start"),prefix:new HarmonyMethod(typeof(Pages),nameof(Prepare)));
            harmony.Patch(AccessTools.Method(typeof(RoundManager),"LoadNewLevel"),prefix:new HarmonyMethod(typeof(Pages),nameof(BeginRound)));
            harmony.Patch(AccessTools.Method(typeof(RoundManager),nameof(RoundManager.SpawnScrapInLevel)),postfix:new HarmonyMethod(typeof(Pages),nameof(Spawn)));
            harmony.Patch(AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB),"GrabObjectClientRpc"),prefix:new HarmonyMethod(typeof(Pages),nameof(OnConfirmedGrab)));
            harmony.Patch(AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB),"InspectItem_performed"),prefix:new HarmonyMethod(typeof(Pages),nameof(CaptureInspectAction)));
            ScrapCleanup.Install();
            Logger.LogInfo("Page prototype loaded.");
        }

        /// <summary>
        /// Acts only on the performed phase with a held item; the action that fired is stored on
        /// the page's label, and held items without a label are ignored.
        /// </summary>
        private static void CaptureInspectAction(GameNetcodeStuff.PlayerControllerB __instance, InputAction.CallbackContext __0)
        {
            if (!__0.performed || __instance.currentlyHeldObjectServer == null) return;
            PageValueLabel label = __instance.currentlyHeldObjectServer.GetComponent<PageValueLabel>();
            if (label != null) label.InspectAction = __0.action;
        }

        /// <summary>
        /// Runs before StartOfRound starts; each service is added only if missing, so a repeated
        /// start does not stack duplicates.
        /// </summary>
        private static void AttachRoundServices(StartOfRound __instance)
        {
            PageLedger.Catalogue(designs);
            GameObject controller = __instance.gameObject;
            if (!controller.GetComponent<GazeMonitor>()) controller.AddComponent<GazeMonitor>();
            if (!controller.GetComponent<ProxySession>()) controller.AddComponent<ProxySession>();
            if (!controller.GetComponent<StalkingDirector>()) controller.AddComponent<StalkingDirector>();
            if (!controller.GetComponent<CameraStatic>()) controller.AddComponent<CameraStatic>();
        }

        /// <summary>
        /// The first design slot guards this, so prefabs and items are registered once however
        /// often the network manager starts.
        /// </summary>
        private static void Prepare()
        {
            if (designs[0] != null) return;
            for (int i = 0; i < Artwork.Length; i++) designs[i] = RegisterDesign(i);
            ProxyMasks.Register(); StalkingDirector.Register(); instance.Logger.LogInfo("Registered eight illustrated page designs.");
        }

        /// <summary>
        /// Builds a page prefab in code: index 0 keeps the bare name and the others add their
        /// artwork name. The value range is 0 to 0, so scrap value comes only from the reward paid
        /// at grab.
        /// </summary>
        private static Item RegisterDesign(int index)
        {
            string suffix = index == 0 ? "" : "_" + Artwork[index];
            GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("SlenderCompany_CollectiblePage" + suffix);
            Item item = ScriptableObject.CreateInstance<Item>();
            item.name = "SlenderCompanyPage" + suffix;
            item.itemName = "???";
            item.requiresBattery = false; item.isScrap = true; item.weight = 1f; item.minValue = 0; item.maxValue = 0; item.spawnPrefab = prefab;
            item.itemSpawnsOnGround = true; item.verticalOffset = 0.0045f; item.restingRotation = Vector3.zero;
            item.floorYOffset = 0;
            item.grabAnim = "";
            item.canBeInspected = true;
            item.toolTips = new[] { "Inspect: [Z]" };
            item.meshVariants = new Mesh[0];
            item.materialVariants = new Material[0];
            item.spawnPositionTypes = new List<ItemGroup>();
            item.canBeGrabbedBeforeGameStart = true;
            prefab.layer = 6; prefab.tag = "PhysicsProp";
            // The collider is slightly larger than the visible sheet, 0.326 by 0.079 by 0.439
            // after the 0.75 scale.
            BoxCollider collider = prefab.AddComponent<BoxCollider>(); collider.size = new Vector3(0.435f,0.105f,0.585f) * PaperScale;
            Rigidbody body = prefab.AddComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false;
            GrabbableObject grab = prefab.AddComponent<PhysicsProp>();
            grab.itemProperties = item; grab.grabbable = true; grab.propBody = body;
            prefab.AddComponent<AudioSource>().playOnAwake = false;
            GameObject sheet = GameObject.CreatePrimitive(PrimitiveType.Cube);
            sheet.name = "Paper"; sheet.transform.SetParent(prefab.transform, false);
            Object.DestroyImmediate(sheet.GetComponent<Collider>()); sheet.transform.localScale = new Vector3(0.405f,0.006f,0.555f) * PaperScale;
            MeshRenderer sheetRenderer = sheet.GetComponent<MeshRenderer>(); grab.mainObjectRenderer = sheetRenderer;
            Material material = new Material(Shader.Find("HDRP/Lit") ?? Shader.Find("Standard"));
            Texture2D texture = new Texture2D(2,2,TextureFormat.RGBA32,true);
            // LoadImage replaces the 2x2 placeholder with the PNG's size; a failed decode aborts
            // registration and names the artwork.
            using (Stream s = typeof(Pages).Assembly.GetManifestResourceStream(Artwork[index] + ".png")) using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); if (!texture.LoadImage(m.ToArray())) throw new InvalidOperationException("Invalid page texture: " + Artwork[index]); }
            texture.wrapMode = TextureWrapMode.Clamp; texture.anisoLevel = 4;
            material.SetTexture(material.HasProperty("_BaseColorMap") ? "_BaseColorMap" : "_MainTex", texture);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.12f);
            material.SetOverrideTag("RenderType", "Opaque");
            material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.DisableKeyword("_ALPHATEST_ON");
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 1);
            material.renderQueue = (int)RenderQueue.Geometry;
            sheetRenderer.sharedMaterial = material;
            // Standard Unity cube UVs are sheared on its side edges.  Give the top
            // face planar page coordinates so the paper's own margins are visible.
            Mesh sheetMesh = sheet.GetComponent<MeshFilter>().mesh;
            Vector3[] vertices = sheetMesh.vertices, normals = sheetMesh.normals;
            Vector2[] uv = sheetMesh.uv;
            for (int i = 0; i < vertices.Length; i++) {
                // Top-face vertices span -0.5..0.5 in x and z, so a corner at (-0.5, 0.5, 0.5)
                // maps to UV (0, 1) and the whole image fills the face.
                if (normals[i].y > 0.9f) uv[i] = new Vector2(vertices[i].x + 0.5f, vertices[i].z + 0.5f);
            }
            sheetMesh.uv = uv;
            item.itemIcon = Sprite.Create(texture, new Rect(0,0,texture.width,texture.height), new Vector2(0.5f,0.5f));

            // The scan node is a child with its own kinematic body and a box slightly taller than
            // the page, raised 0.049 above it.
            GameObject node = new GameObject("ScanNode"); node.transform.SetParent(prefab.transform,false); node.layer = 22;
            Rigidbody nodeBody = node.AddComponent<Rigidbody>(); nodeBody.isKinematic = true; nodeBody.useGravity = false;
            node.transform.localPosition = Vector3.up * 0.04875f; node.AddComponent<BoxCollider>().size = new Vector3(0.435f,0.12f,0.585f) * PaperScale;
            ScanNodeProperties scan = node.AddComponent<ScanNodeProperties>();
            scan.headerText = "???"; scan.subText = "Uncollected"; scan.nodeType = 2; scan.minRange = 0; scan.maxRange = 12;
            prefab.AddComponent<PageValueLabel>();
            Items.RegisterItem(item);
            return item;
        }

        /// <summary>
        /// Runs before a level loads and clears per-round page state; StalkingDirector.Land runs
        /// only on the server.
        /// </summary>
        private static void BeginRound() { StalkingDirector.ResetRound(); if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) StalkingDirector.Land(); instance.testMode=false; instance.generated=false; instance.count=0; instance.waitingHud=0; fresh.Clear(); instance.pending.Clear(); PageEvents.Begin(); }
        private static void Spawn(RoundManager __instance) {
            if (!Settings.Active) return;
            // Runs only on the server, once per round, and only after the designs exist; spawn
            // points outside a valid scene are dropped.
            if(!__instance.IsServer||instance.generated||designs[0]==null)return; RandomScrapSpawn[] spawns=Object.FindObjectsOfType<RandomScrapSpawn>().Where(s=>s.gameObject.scene.IsValid()).ToArray();
            // The shuffle is seeded from the map seed, so the same seed gives the same order.
            if(spawns.Length==0)return; instance.generated=true; System.Random rng=new System.Random(StartOfRound.Instance.randomMapSeed ^ 0x7EE22); spawns=spawns.OrderBy(s=>rng.Next()).ToArray();
            // With fewer than eight points, pages wrap around and are nudged 0.29 units at
            // 45-degree steps: with five points, page 6 shares point 1 and is pushed along the
            // 270-degree heading.
            for(int i=0;i<8;i++){Vector3 p=spawns[i%spawns.Length].transform.position; if(i>=spawns.Length)p+=Quaternion.Euler(0,45*i,0)*Vector3.forward*0.29f; PlacePage(__instance,p+Vector3.up*0.1f,designs[i]);}
            // Keep the masks and the 8 pages separated rather than
            // letting multiple world objects collapse onto one map scrap point.
            for(int i=0;i<ProxyMasks.Items.Length;i++) ProxyMasks.Spawn(i,spawns[(8+i)%spawns.Length].transform.position+Vector3.up*0.12f,__instance,true);
            instance.Logger.LogInfo("Placed eight pages at facility scrap locations.");
        }
        /// <summary>
        /// Each page is parented to the scrap container, marked as inside the facility, spawned
        /// over the network at value 0, and listed as unclaimed.
        /// </summary>
        private static void PlacePage(RoundManager round,Vector3 position,Item item){ GameObject instance=Object.Instantiate(item.spawnPrefab,position,Quaternion.identity,round.spawnedScrapContainer); instance.SetActive(true); GrabbableObject grab=instance.GetComponent<GrabbableObject>(); grab.isInFactory=true; instance.GetComponent<NetworkObject>().Spawn(); grab.SetScrapValue(0); fresh.Add(grab);}
        /// <summary>
        /// Does nothing unless PickupRecovery.Tick allows it; a held unclaimed page that
        /// PickupRecovery reports is passed to OnConfirmedGrab as a confirmed grab with no player.
        /// </summary>
        internal static void NetworkTick()
        {
            if (instance==null||!PickupRecovery.Tick())return; instance.UpdatePageNetwork();
            PageLedger.Network(designs);
            GrabbableObject held=PickupRecovery.Held(fresh); if(held!=null)OnConfirmedGrab(null,true,PickupRecovery.Reference(held));
            PageEvents.Tick(instance);
        }
        /// <summary>
        /// Handlers are registered again whenever the messaging manager instance changes, and a
        /// client resets its sync timer so its first request goes out at once.
        /// </summary>
        private void UpdatePageNetwork()
        {
            if (waitingHud > 0 && Show(waitingHud)) waitingHud = 0;
            NetworkManager n=NetworkManager.Singleton;
            if(n==null||!n.IsListening){messaging=null;return;}
            if(n.CustomMessagingManager!=messaging){messaging=n.CustomMessagingManager;if(messaging!=null){messaging.RegisterNamedMessageHandler(Message,Receive);Settings.Register();if(n.IsServer)messaging.RegisterNamedMessageHandler(Request,SendSnapshot);else {snapshotReceived=false;retrySync=0;}}}
            if(messaging==null)return;
            // Clients resend an empty sync request to the server every four seconds of unscaled
            // time while connected.
            if(!n.IsServer&&n.IsConnectedClient&&Time.unscaledTime>=retrySync){retrySync=Time.unscaledTime+4f;using(FastBufferWriter w=new FastBufferWriter(1,Allocator.Temp))messaging.SendNamedMessage(Request,NetworkManager.ServerClientId,w);}
            // Iterates over a copy because entries are removed inside the loop. Ids that are not
            // spawned yet stay for a later tick, and a found id is dropped even if it is not a
            // page.
            foreach(KeyValuePair<ulong,int>entry in pending.ToArray())if(n.SpawnManager.SpawnedObjects.TryGetValue(entry.Key,out NetworkObject network)){GrabbableObject grab=network.GetComponent<GrabbableObject>();if(grab!=null&&network.GetComponent<PageValueLabel>()!=null){grab.SetScrapValue(entry.Value);PageLedger.Label(grab,Rewards);}pending.Remove(entry.Key);}
        }
        /// <summary>
        /// Replies with the settings first, then a message whose zero id and reward of -1 mark it
        /// as a snapshot of the current count.
        /// </summary>
        private void SendSnapshot(ulong client,FastBufferReader _)
        {
            Settings.Send(client);
            using(FastBufferWriter w=new FastBufferWriter(32,Allocator.Temp)){w.WriteValueSafe(0uL);w.WriteValueSafe(count);w.WriteValueSafe(-1);messaging.SendNamedMessage(Message,client,w);}
        }
        /// <summary>
        /// Acts only on the server and only for confirmed grabs of page objects. The player
        /// argument is never read, which lets NetworkTick pass null.
        /// </summary>
        private static void OnConfirmedGrab(GameNetcodeStuff.PlayerControllerB __instance, bool __0, NetworkObjectReference __1) {
            NetworkManager n=NetworkManager.Singleton; if(!__0||n==null||!n.IsServer)return;
            // A page pays only if it is still unclaimed and fewer than eight have paid; a repeat
            // grab pays nothing and sends no pickup message; PageEvents counts it as a repeat.
            if(!__1.TryGet(out NetworkObject g)||g.GetComponent<PageValueLabel>()==null)return; GrabbableObject page=g.GetComponent<GrabbableObject>(); bool valid=PickupRecovery.Claim(fresh,page)&&instance.count<Rewards.Length; PageEvents.Grab(page,valid);
            // The reward is read before the count rises, so the first pickup pays Rewards[0], 40,
            // and leaves the count at 1. The eighth pickup calls StalkingDirector.Banish. The
            // host's own client is skipped because this code already counted there.
            int reward=0; if(valid){reward=Rewards[instance.count++];PageLedger.Commit(page,instance.count,reward);if(instance.count==8)StalkingDirector.Banish();using (FastBufferWriter w=new FastBufferWriter(32,Allocator.Temp)){w.WriteValueSafe(g.NetworkObjectId);w.WriteValueSafe(instance.count);w.WriteValueSafe(reward);foreach(ulong client in n.ConnectedClientsIds)if(client!=n.LocalClientId)n.CustomMessagingManager.SendNamedMessage(Message,client,w);}CameraStatic.PageCollected();if(valid)instance.Alert(instance.count); }
        }
        /// <summary>
        /// Value the next pickup would pay, or 0 once all eight are paid or before the plugin has
        /// loaded.
        /// </summary>
        internal static int NextPickupValue=>instance==null||instance.count>=Rewards.Length?0:Rewards[instance.count];
        private void Receive(ulong from,FastBufferReader data)
        {
            // Only messages from the server are read, and a stage outside 0..8 is rejected.
            if(from!=NetworkManager.ServerClientId)return; data.ReadValueSafe(out ulong id); data.ReadValueSafe(out int stage); data.ReadValueSafe(out int reward);
            // A reward of -1 marks a snapshot: it sets the count and alerts only when the count
            // changed and is above zero.
            if(stage<0||stage>8)return; if(reward==-1){snapshotReceived=true;int previous=count;count=stage;if(stage>0&&previous!=stage)Alert(stage);return;}
            CameraStatic.PageCollected();
            if(reward>0){pending[id]=reward;count=stage;Alert(stage);}
        }
        /// <summary>
        /// Reports the count to PickupRecovery, then shows it or keeps it in waitingHud for a later
        /// retry.
        /// </summary>
        private void Alert(int stage)
        {
            PickupRecovery.Report(stage);
            waitingHud=Show(stage)?0:stage;
        }
        /// <summary>
        /// Returns false while the HUD is missing or hidden; the counter component is added to the
        /// HUD container on first use.
        /// </summary>
        private static bool Show(int stage)
        {
            HUDManager hud=HUDManager.Instance;
            if(hud==null||hud.HUDContainer==null||!hud.HUDContainer.activeInHierarchy)return false;
            PagePickupCounter counter=hud.HUDContainer.GetComponent<PagePickupCounter>();
            if(counter==null)counter=hud.HUDContainer.AddComponent<PagePickupCounter>();
            counter.Display(stage,hud.weightCounter);
            return true;
        }
        private void Update()=>NetworkTick();
    }
}
