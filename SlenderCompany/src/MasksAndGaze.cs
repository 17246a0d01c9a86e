/*
 * Builds three wearable mask scrap items from embedded mesh and PNG resources, and runs the local
 * player's per-frame gaze logic against the current watcher. ProxyMasks reads a binary mesh format
 * into renderers, registers one network prefab and Item per mask, and spawns them as scrap.
 * GazeMonitor.Update reads WatcherBody and the player each frame. It feeds StareClock for the
 * camera static level and GazeClock for proxy exposure and timed hallucinations, and it can lock
 * the player into a capture that ends in death. MarkerIndicator draws an on-screen marker label,
 * and VisionMesh frees meshes baked for hallucinations.
 */
using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace SlenderCompany;

internal static class ProxyMasks
{
    /// <summary>
    /// Target world height of a mask model; Model divides it by the mesh's own height to get a
    /// uniform scale.
    /// </summary>
    internal const float MaskHeight=0.42f;
    private static Stream Resource(string name)=>typeof(Pages).Assembly.GetManifestResourceStream(name);
    /// <summary>
    /// LoadImage replaces the 2x2 placeholder size, and a failed decode throws InvalidDataException
    /// carrying the resource name. Pass linear as true for normal maps so they skip sRGB
    /// conversion.
    /// </summary>
    private static Texture2D Texture(string name,bool linear=false){using var resource=Resource(name);using var buffer=new MemoryStream();resource.CopyTo(buffer);Texture2D texture=new(2,2,TextureFormat.RGBA32,true,linear);return ImageConversion.LoadImage(texture,buffer.ToArray())?texture:throw new InvalidDataException(name);}
    private static Vector3 Vector(BinaryReader r)=>new(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
    /// <summary>
    /// Reads name.mesh in a fixed order: an int vertex count, then a position, normal and UV per
    /// vertex, then an int sub-mesh count. Each sub-mesh holds an RGB albedo, an alpha, a
    /// has-texture flag and an int-counted index list. Any change to this read order shifts every
    /// later value.
    /// </summary>
    internal static MeshRenderer Model(GameObject parent,string name,Item item)
    {
        GameObject model=new(name);model.transform.SetParent(parent.transform,false);
        MeshRenderer renderer=model.AddComponent<MeshRenderer>();Mesh mesh=new(){name=name};
        using(BinaryReader r=new(Resource(name+".mesh")))
        {int count=r.ReadInt32();Vector3[] vertices=new Vector3[count],normals=new Vector3[count];Vector2[] uvs=new Vector2[count];
            for(int i=0;i<count;i++){vertices[i]=Vector(r);normals[i]=Vector(r);uvs[i]=new(r.ReadSingle(),r.ReadSingle());}
            mesh.vertices=vertices;mesh.normals=normals;mesh.uv=uvs;mesh.subMeshCount=r.ReadInt32();Material[] materials=new Material[mesh.subMeshCount];
            // Prefers HDRP/Lit and falls back to Standard, choosing property names with
            // HasProperty so either shader gets its texture and color.
            for(int part=0;part<materials.Length;part++)
            {Material material=new(Shader.Find("HDRP/Lit")??Shader.Find("Standard"));Vector3 albedo=Vector(r);Color color=new(albedo.x,albedo.y,albedo.z,r.ReadSingle());
             if(r.ReadBoolean())
             {Texture2D texture=Texture(name+part.ToString()+".png");color=Color.white;
                 material.SetTexture(material.HasProperty("_BaseColorMap")?"_BaseColorMap":"_MainTex",texture);
                 // Watcher loads one normal map per part (name, part index, then n), while
                 // Fracture shares a single file; both load as linear textures.
                 if((name=="Fracture"||name=="Watcher")&&material.HasProperty("_NormalMap")){material.SetTexture("_NormalMap",Texture(name=="Watcher"?name+part.ToString()+"n.png":"Fracture-normal.png",true));material.EnableKeyword("_NORMALMAP");material.EnableKeyword("_NORMALMAP_TANGENT_SPACE");}
             }
                material.SetColor(material.HasProperty("_BaseColor")?"_BaseColor":"_Color",color);if(material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness",0.27f);
                // Each part's indices follow its material fields in the file, so they must be read
                // inside this loop.
                materials[part]=material;int[] triangles=new int[r.ReadInt32()];for(int t=0;t<triangles.Length;t++){triangles[t]=r.ReadInt32();}mesh.SetTriangles(triangles,part);
            }renderer.sharedMaterials=materials;
        }
        // Bounds must be recomputed before the scale below reads them, and tangents are needed by
        // the normal maps.
        mesh.RecalculateBounds();mesh.RecalculateTangents();model.AddComponent<MeshFilter>().sharedMesh=mesh;
        // A null item means the watcher body, sized to WatcherBody.Height instead of MaskHeight;
        // for example, a mesh 2 units tall built as a mask gets scale 0.42/2 = 0.21.
        model.transform.localScale=Vector3.one*((item==null?WatcherBody.Height:MaskHeight)/mesh.bounds.size.y);
        return renderer;
    }
    /// <summary>
    /// The index into Names also selects the display name and becomes the mask's SkinIndex; Names
    /// also forms the resource and prefab names.
    /// </summary>
    private static readonly string[] Names={"Porcelain","Grimace","Fracture"},DisplayNames={"Masky's Mask","Skully's Mask","The Chaser's Mask"};
    /// <summary>
    /// Register fills these slots by index, so Spawn can only work after Register has run.
    /// </summary>
    internal static readonly Item[] Items=new Item[3];
    internal static void Register()
    {
        for(int index=0;index<Names.Length;index++)
        {
            string material=Names[index];
            GameObject prefab=LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab("SlenderCompany_ProxyMask_"+material);
            Item item=ScriptableObject.CreateInstance<Item>();item.name="ProxyMask"+material;item.itemName=DisplayNames[index];
            item.isScrap=true;item.minValue=item.maxValue=125;item.weight=1;item.itemSpawnsOnGround=true;item.spawnPrefab=prefab;item.toolTips=Array.Empty<string>();item.grabAnim="";
            item.meshVariants=Array.Empty<Mesh>();item.materialVariants=Array.Empty<Material>();item.spawnPositionTypes=[];
            item.canBeGrabbedBeforeGameStart=true;item.restingRotation=new(90,0,0);
            prefab.layer=6;prefab.tag="PhysicsProp";BoxCollider collider=prefab.AddComponent<BoxCollider>();Rigidbody body=prefab.AddComponent<Rigidbody>();body.isKinematic=true;body.useGravity=false;
            Texture2D icon=Texture(material+"Icon.png");item.itemIcon=Sprite.Create(icon,new(0,0,icon.width,icon.height),new(.5f,.5f));
            item.holdButtonUse=true;item.syncUseFunction=true;item.toolTips=["Wear mask : [LMB] (Hold)"];
            WearableMask grabbable=prefab.AddComponent<WearableMask>();grabbable.SkinIndex=index;grabbable.propBody=body;grabbable.itemProperties=item;grabbable.grabbable=true;
            // The collider matches the model bounds after scaling, and the resting vertical offset
            // is half of the scaled z extent.
            grabbable.mainObjectRenderer=Model(prefab,material,item);MeshRenderer meshRenderer=grabbable.mainObjectRenderer;Vector3 size=Vector3.Scale(meshRenderer.localBounds.size,meshRenderer.transform.localScale);collider.size=size;item.verticalOffset=size.z*.5f;prefab.AddComponent<AudioSource>().playOnAwake=false;
            // The scan node's collider is 0.035 larger per axis than the prop's collider.
            GameObject node=new("ScanNode");node.transform.SetParent(prefab.transform,false);node.layer=22;Rigidbody nodeBody=node.AddComponent<Rigidbody>();nodeBody.isKinematic=true;nodeBody.useGravity=false;node.AddComponent<BoxCollider>().size=size+Vector3.one*.035f;
            ScanNodeProperties scan=node.AddComponent<ScanNodeProperties>();scan.nodeType=2;scan.maxRange=12;scan.scrapValue=125;scan.headerText=item.itemName;scan.subText="Value: $125";
            prefab.AddComponent<ProxyMask>();
            LethalLib.Modules.Items.RegisterItem(item);Items[index]=item;}
    }
    /// <summary>
    /// Parents the prop under the round's scrap container and network-spawns it. Only after that
    /// does it apply the configured price for this index, which can differ from the 125 set at
    /// registration.
    /// </summary>
    internal static void Spawn(int index,Vector3 position,RoundManager round,bool inside=true)
    {GameObject prop=UnityEngine.Object.Instantiate(Items[index].spawnPrefab,position,Quaternion.identity,round.spawnedScrapContainer);prop.SetActive(true);prop.GetComponent<GrabbableObject>().isInFactory=inside;prop.GetComponent<Unity.Netcode.NetworkObject>().Spawn();prop.GetComponent<GrabbableObject>().SetScrapValue(Configuration.Settings.MaskPrice(index));}
}

/// <summary>
/// Keeps a shared list of enabled instances, so gaze checks can iterate them without searching the
/// scene.
/// </summary>
public sealed class SlenderGazeTarget:MonoBehaviour
{
    internal static readonly System.Collections.Generic.List<SlenderGazeTarget> Active=[];
    private void OnEnable(){Active.Add(this);}
    private void OnDisable(){Active.Remove(this);}
}

/// <summary>
/// Counts watched seconds: Exposure sets ProxyReady, and Charge builds toward a 20-second Remaining
/// window.
/// </summary>
public sealed class GazeClock
{
    public float Exposure,Charge,Remaining;
    public bool ProxyReady;
    /// <summary>
    /// Remaining drains on every call, watched or not. Only watched time falling outside that
    /// window adds to Charge. At 6 s the overflow is taken off a new window, so Charge 5.9 plus 0.2
    /// gives Remaining 19.9. With a mask the proxy threshold is 7.5 s instead of 15.
    /// </summary>
    public void Step(float elapsed,bool watching,bool carryingMask)
    {
        float covered=Math.Min(elapsed,Remaining);
        Remaining-=covered;
        if(!watching)return;
        Exposure+=elapsed;
        if(Exposure>=(carryingMask?7.5f:15)) ProxyReady=true;
        Charge+=elapsed-covered;
        if(Charge>=6){Remaining=Math.Max(0,20-(Charge-6));Charge=0;}
    }
}

/// <summary>
/// Step returns exactly 1 only once exposure is strictly above 1; anything up to 1 returns at most
/// 0.99999994, the largest float below 1. For example, head-on at 10 units under a lamp (radius
/// 10), the rate is 0.11+0.39*0.5 = 0.305 per second before host scaling.
/// </summary>
public sealed class StareClock
{
    /// <summary>
    /// Floored at 0 but not capped; only the returned value is clamped.
    /// </summary>
    private double exposure;
    public void Reset()=>exposure=0;
    /// <summary>
    /// Rate per second: captured always adds 0.5, out of sight always drains 0.85, visible adds
    /// 0.11 plus 0.39 halved every radius of distance, scaled from 1 at 0° down to 0.3 at 45° or
    /// more. Head-on at distance 0 gives 0.5/s, so static peaks after about 2 s. Rising rates are
    /// scaled by the host's gaze speed.
    /// </summary>
    public float Step(float elapsed,bool visible,float distance,bool daylight,bool lit,bool captured,float viewAngle=0)
    {double radius=daylight?15:lit?10:5,width=1-.7*Math.Min(1f,Math.Max(0f,viewAngle)/45f);double rate=captured?.5:visible?width*(.11+.39*Math.Pow(.5,distance/radius)):-.85;exposure=Math.Max(0,exposure+elapsed*Configuration.Settings.Exposure(rate));return exposure>1?1:Math.Min((float)exposure,.99999994f);}
}

/// <summary>
/// Runs gaze, static, capture and hallucination logic for the local player only.
/// </summary>
public sealed class GazeMonitor:MonoBehaviour
{
    /// <summary>
    /// Not readonly because Clear replaces the whole clock.
    /// </summary>
    private GazeClock clock=new();private readonly StareClock stare=new();
    /// <summary>
    /// oldMove and oldLook hold the player's input flags from before a capture, so ReleaseCapture
    /// can restore them.
    /// </summary>
    private PlayerControllerB owner;private WatcherBody lastSeen;private bool closeSeen,noticedThisVisit,captured,oldMove,oldLook;
    private Vector3 capturePoint;
    private float captureElapsed;
    private int watchedEncounters;private GameObject phantom;private float nextVision;private int visionIndex;
    private bool waitForMarkerLookAway;
    /// <summary>
    /// Distance is measured in full 3D, so a height difference between the feet also counts toward
    /// the 1-unit reach.
    /// </summary>
    internal static bool WithinReach(Vector3 feet,Vector3 basePoint)=>(feet-basePoint).sqrMagnitude<=1;
    /// <summary>
    /// Restores input only while a capture is active, so calling it repeatedly is harmless.
    /// </summary>
    private void ReleaseCapture(){if(captured&&owner!=null){owner.disableMoveInput=oldMove;owner.disableLookInput=oldLook;}captured=false;}
    /// <summary>
    /// Raised once per crossing of the proxy threshold, on the frame ProxyReady turns true.
    /// </summary>
    public static event Action<PlayerControllerB> ProxyThresholdReached;
    /// <summary>
    /// Clears only proxy exposure; Charge and any open Remaining window keep running.
    /// </summary>
    internal void ResetExposure(){clock.Exposure=0;clock.ProxyReady=false;}
    private void Clear(){ReleaseCapture();lastSeen=null;stare.Reset();closeSeen=false;CameraStatic.Clear();owner=null;watchedEncounters=0;noticedThisVisit=false;clock=new();nextVision=0;visionIndex=0;if(phantom!=null) Destroy(phantom);}
    private void OnDisable(){Clear();}
    private bool Watching(Camera camera)
    {
        Transform view=camera.transform;foreach(SlenderGazeTarget target in SlenderGazeTarget.Active)
        {Vector3 point=target.transform.position,toPoint=point-view.position;if(Vector3.Angle(view.forward,toPoint)>12)continue;if(Physics.Linecast(view.position,point,StartOfRound.Instance.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore))continue;return true;}
        return false;
    }
    private void Update()
    {
        GameNetworkManager manager=GameNetworkManager.Instance;PlayerControllerB player=manager==null?null:manager.localPlayerController;
        // Clears only if a player was being tracked, so idle frames cost nothing.
        if(player==null||!player.isPlayerControlled||player.isPlayerDead||StartOfRound.Instance==null||StartOfRound.Instance.inShipPhase){if(owner!=null)Clear();return;}
        if(owner!=player){if(owner!=null)Clear();owner=player;}
        // While sheltered or transforming, capture and static end, but the clock steps unwatched
        // so an open window keeps counting down.
        if(StalkingDirector.Sheltered(player)||ProxySession.Transforming){ReleaseCapture();stare.Reset();closeSeen=false;CameraStatic.Clear();clock.Step(Time.deltaTime,false,false);if(phantom!=null)Destroy(phantom);return;}
        // Snapshots taken before the clock steps, so later checks can detect transitions on this
        // frame.
        bool thresholdAlreadyCrossed=clock.ProxyReady,showingCard=clock.Remaining>0;
        WatcherBody watcher=WatcherBody.Current;
        // Compares plain references, bypassing Unity's overloaded equality. Stare is kept during a
        // capture so the capture can run its course.
        if((object)watcher!=lastSeen)
        {
            if(!captured)stare.Reset();
            lastSeen=watcher;closeSeen=false;noticedThisVisit=false;
        }
        // An angle of 180 marks the watcher as not visible.
        float visibleAngle=watcher?watcher.VisibleAngle(player.gameplayCamera):180f;
        bool watcherVisible=watcher!=null&&visibleAngle<180f;
        Vector3 cameraPosition=player.gameplayCamera.transform.position;
        // Measured to a point 1.33 above the watcher's origin; 100 stands in for no watcher and
        // stays far beyond every range check.
        float watcherDistance=watcher!=null?Vector3.Distance(cameraPosition,watcher.transform.position+Vector3.up*1.33f):100f;
        if(!captured&&watcher!=null)
        {
            // Uses the bottom of the character controller as the feet when the controller is
            // enabled.
            Vector3 playerFeet=player.transform.position;if(player.thisController!=null&&player.thisController.enabled)playerFeet.y=player.thisController.bounds.min.y;
            // The sight point sits at camera height above the watcher's feet, clamped between 0.4
            // and 2.948.
            Vector3 watcherFeet=watcher.transform.position,sightPoint=watcherFeet+Vector3.up*Mathf.Clamp(cameraPosition.y-watcherFeet.y,.4f,2.948f);
            if(WithinReach(playerFeet,watcherFeet)&&!WatcherBody.Blocked(cameraPosition,sightPoint)){capturePoint=watcherFeet+Vector3.up*3.3165f;captureElapsed=0;captured=true;oldMove=player.disableMoveInput;oldLook=player.disableLookInput;player.disableMoveInput=true;player.disableLookInput=true;}
        }
        if(captured)
        {
            captureElapsed+=Time.deltaTime;
            // follow = 1-exp(-13·dt) turns at the same speed at any frame rate; at 60 fps it
            // closes about 0.195 of the remaining angle each frame.
            Vector3 toCapture=capturePoint-cameraPosition,flat=Vector3.ProjectOnPlane(toCapture,Vector3.up);float follow=1-Mathf.Exp(-13*Time.deltaTime);
            if(flat.sqrMagnitude>1e-6f)player.transform.rotation=Quaternion.Slerp(player.transform.rotation,Quaternion.LookRotation(flat),follow);
            // The elevation is negated because a positive x Euler angle pitches the camera down.
            float pitch=-Mathf.Atan2(toCapture.y,flat.magnitude)*Mathf.Rad2Deg,upward=Mathf.LerpAngle(player.gameplayCamera.transform.localEulerAngles.x,pitch,follow);
            player.gameplayCamera.transform.localEulerAngles=new Vector3(upward,0,0);
        }
        bool watchedNow=watcherVisible&&watcher.Hostile,freshWatched=watchedNow&&visibleAngle<=20f;
        // Counts at most once per watcher instance, capped at 3, which adds up to 0.06 to the card
        // threshold.
        if(freshWatched&&!noticedThisVisit){noticedThisVisit=true;watchedEncounters=Mathf.Min(3,watchedEncounters+1);}
        // Daylight counts only outside the factory at Dawn or Noon.
        var daylightAtDoor=TimeOfDay.Instance;bool doorDaylight=!player.isInsideFactory&&daylightAtDoor!=null&&(daylightAtDoor.dayMode==DayMode.Dawn||daylightAtDoor.dayMode==DayMode.Noon);
        bool lampLit=(player.currentlyHeldObjectServer is FlashlightItem held&&held.isBeingUsed)||(player.pocketedFlashlight is FlashlightItem pocket&&pocket.isBeingUsed);
        float staticLevel=stare.Step(Time.deltaTime,watcherVisible,watcherDistance,doorDaylight,lampLit,captured,visibleAngle);
        // Needs a velocity component toward the watcher above 0.8 units per second; the velocity
        // is not normalized.
        bool towardWatcher=watchedNow&&watcherDistance<12f&&visibleAngle<24f&&player.thisController!=null&&Vector3.Dot(player.thisController.velocity,(watcher.transform.position-player.transform.position).normalized)>.8f;
        // Fires at most once per watcher visit, since closeSeen stays set until the watcher
        // changes.
        bool closeStrike=watchedNow&&!closeSeen&&(watcherDistance<8||towardWatcher);
        closeSeen|=closeStrike;
        // Head-on this is 0.34, at 20° it is 0.235, and from 40° on it is 0.13.
        float cardThreshold=watcherVisible?Mathf.Lerp(.13f,.34f,1-visibleAngle/40f)+.02f*watchedEncounters:0;
        if(watcher!=null&&watcherDistance<=6f&&!WatcherBody.Blocked(cameraPosition,watcher.transform.position+Vector3.up*1.33f))
        {
            // At 3 units, near is 0.5, so the threshold is at least 0.33 and static at least 0.26.
            float near=Mathf.Clamp01(1-watcherDistance/6f);cardThreshold=Mathf.Max(cardThreshold,.16f+.34f*near);
            CameraStatic.Drive(cardThreshold+staticLevel*staticLevel*.8f,Mathf.Max(staticLevel,.1f+.32f*near),closeStrike);
        }
        else if(cardThreshold>0)CameraStatic.Drive(cardThreshold+staticLevel*staticLevel*.8f,staticLevel,closeStrike);
        else CameraStatic.Drive(staticLevel*.8f,staticLevel,false);
        // Death comes after 0.75 s of capture, or when uncaptured static reaches 1.
        if(captured?captureElapsed>=.75f:staticLevel>=1)
        {CameraStatic.DeathBurst();ReleaseCapture();player.KillPlayer(Vector3.zero,true,CauseOfDeath.Unknown,0,default,false);Clear();return;}
        // Mask carrying matters only on frames of fresh watching, the only frames that add
        // exposure.
        bool carryingMask=freshWatched&&player.ItemSlots!=null&&Array.Exists(player.ItemSlots,x=>x is WearableMask);
        // A captured player's clock is frozen, including any open window.
        if(captured)return;
        clock.Step(Time.deltaTime,freshWatched,carryingMask);
        if(!thresholdAlreadyCrossed&&clock.ProxyReady)ProxyThresholdReached?.Invoke(player);
        if(clock.Remaining<=0){if(phantom!=null)Destroy(phantom);return;}
        // Shows a new vision when a window has just opened, then every 5 s while it lasts.
        if(!showingCard||Time.time>=nextVision){if(phantom!=null)Destroy(phantom);ShowVision(player);nextVision=Time.time+5;}
        if(phantom==null)return;
        Vector3 direction=player.transform.position-phantom.transform.position;direction.y=0;
        // The phantom vanishes once within 1 unit of the player horizontally.
        if(direction.sqrMagnitude<1){Destroy(phantom);return;}
        // Walks toward the player at 1.1 units per second.
        phantom.transform.rotation=Quaternion.LookRotation(direction);phantom.transform.position+=direction.normalized*Time.deltaTime*1.1f;
    }
    private void ShowVision(PlayerControllerB player)
    {
        PlayerControllerB[] players=StartOfRound.Instance.allPlayerScripts.Where(x=>x!=null&&x!=player&&x.isPlayerControlled&&!x.isPlayerDead).ToArray();
        EnemyAI[] enemies=RoundManager.Instance.SpawnedEnemies.Where(x=>x!=null&&!x.isEnemyDead&&x.isOutside==!player.isInsideFactory).ToArray();
        Transform target=player.transform;
        // Alternates between enemies on the player's side of the factory and other living players.
        // If neither exists, the player's own transform is the target.
        if(enemies.Length>0&&(visionIndex%2==0||players.Length==0))target=enemies[UnityEngine.Random.Range(0,enemies.Length)].transform;
        else if(players.Length>0)target=players[UnityEngine.Random.Range(0,players.Length)].transform;
        visionIndex++;
        Vector3 forward=Vector3.ProjectOnPlane(player.gameplayCamera.transform.forward,Vector3.up).normalized,spot=player.transform.position+forward*4;
        // Stops 0.5 short of a wall within 4 units, but never closer than 0.25 to the player.
        if(Physics.Raycast(player.gameplayCamera.transform.position,forward,out RaycastHit wall,4,StartOfRound.Instance.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore))spot=player.transform.position+forward*Mathf.Max(.25f,wall.distance-.5f);
        // Drops the spot to the floor found within 4 units below a point 1 unit above it.
        if(Physics.Raycast(spot+Vector3.up,Vector3.down,out RaycastHit floor,4,StartOfRound.Instance.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore))spot=floor.point;
        // Placed at the target's pose first so the baked parts keep their offsets, then moved to
        // the spot.
        phantom=new GameObject("Local hallucination");phantom.transform.position=target.position;phantom.transform.rotation=target.rotation;
        PlayerControllerB loadedPlayer=target.GetComponent<PlayerControllerB>();var targetModels=loadedPlayer==null?target.GetComponentsInChildren<SkinnedMeshRenderer>():new[]{loadedPlayer.thisPlayerModel};
        // BakeMesh snapshots each skinned model's current pose. VisionMesh takes ownership of the
        // baked mesh and destroys it with the child.
        foreach(SkinnedMeshRenderer renderer in targetModels){if(renderer==null||renderer.sharedMesh==null)continue;GameObject child=new("Apparition");child.transform.SetPositionAndRotation(renderer.transform.position,renderer.transform.rotation);child.transform.localScale=renderer.transform.lossyScale;child.transform.SetParent(phantom.transform,true);Mesh mesh=new();renderer.BakeMesh(mesh);child.AddComponent<MeshFilter>().sharedMesh=mesh;child.AddComponent<MeshRenderer>().sharedMaterials=renderer.sharedMaterials;child.AddComponent<VisionMesh>().Owned=mesh;}
        phantom.transform.position=spot;
    }
}

public sealed class MarkerIndicator:MonoBehaviour
{
    internal Material Material;internal string Status="Look at marker";
    private void OnDestroy(){if(Material!=null)Destroy(Material);}
    private void OnGUI()
    {
        // Draws only on Repaint events, to avoid work on layout and input passes.
        if(Event.current.type!=EventType.Repaint||GameNetworkManager.Instance==null)return;
        PlayerControllerB player=GameNetworkManager.Instance.localPlayerController;if(player==null||player.isPlayerDead||player.gameplayCamera==null)return;
        Camera camera=player.gameplayCamera;Vector3 point=camera.WorldToViewportPoint(transform.position);
        // Set before the visibility checks, so the status changes even while the marker is hidden.
        if(ProxySession.Transforming)Status="Proxy threshold reached";
        // Hidden when the marker is behind the camera or blocked by level geometry.
        if(point.z<=camera.nearClipPlane||Physics.Linecast(camera.transform.position,transform.position,StartOfRound.Instance.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore))return;
        // Viewport y is flipped because GUI coordinates start at the top-left.
        float x=Screen.width*point.x,y=Screen.height*(1-point.y);Color saved=GUI.color;GUI.color=new(.18f,1,.73f);
        GUI.DrawTexture(new Rect(x-10,y-1,20,2),Texture2D.whiteTexture);GUI.DrawTexture(new Rect(x-1,y-10,2,20),Texture2D.whiteTexture);
        // The status box is clamped horizontally to stay within the screen.
        GUI.Label(new Rect(x+12,y-11,140,24),"GAZE TEST");GUI.Box(new Rect(Mathf.Clamp(x-185,0,Mathf.Max(0,Screen.width-370)),y+16,370,28),Status);GUI.color=saved;
    }
}

/// <summary>
/// Destroys the mesh it owns when its object is destroyed, so phantom meshes do not accumulate.
/// </summary>
public sealed class VisionMesh:MonoBehaviour{internal Mesh Owned;private void OnDestroy(){if(Owned!=null)Destroy(Owned);}}
