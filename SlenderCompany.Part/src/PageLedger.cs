/*
 * Gives each of up to eight collected pages a ranked title and value, keeps those values in step
 * across the network, and plays pickup alerts from a shared count. PageLedger clones each page
 * Item into eight ranked variants and adds them to the round's item list. It attaches a PageRecord
 * to each page to hold its rank and price, and the server rebroadcasts every ranked page every
 * three seconds for clients to apply through Commit. PageEvents reads a count field by reflection
 * from the object passed to Tick and sends round, count and repeat totals to clients on change or
 * each second, and RoundFeed turns these into a queue of alerts played one at a time.
 * PickupRecovery finds held pages that have no rank yet, and ScrapCleanup despawns leftover pages
 * and masks after the whole crew dies.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Rank 0 means unranked. design is the Item the page had when first recorded, and fallback is a
/// per-page clone destroyed with the record. shown is the rank last written to the scan node and
/// stays -1 until the first render.
/// </summary>
public sealed class PageRecord : MonoBehaviour { public int rank; public int price; public Item design; public Item fallback; public ScanNodeProperties scan; public int shown=-1; private void OnDestroy(){ if(fallback) Destroy(fallback); } }
public static class PageLedger {
    /// <summary>
    /// Each design maps to nine Items: index 0 is the design itself and indexes 1 to 8 are clones
    /// titled by rank, so a rank indexes the array directly.
    /// </summary>
    private static readonly Dictionary<Item,Item[]> variants = new Dictionary<Item,Item[]>();
    /// <summary>
    /// Indexed by rank; titles[0] is shown for pages with no rank.
    /// </summary>
    private static readonly string[] titles = {"???","First page","Second page","Third page","Fourth page","Fifth page","Sixth page","Seventh page","Eighth page"};
    private const string Channel = "SlenderCompany.PageLedger.022";
    private static CustomMessagingManager channel;
    /// <summary>
    /// The server will not rebroadcast before this unscaled time, and setting it to 0 forces a send
    /// on the next Network call.
    /// </summary>
    private static float next;
    /// <summary>
    /// Holds the item list the variants were last added to, so a new list causes them to be added
    /// again.
    /// </summary>
    private static List<Item> catalogue;

    /// <summary>
    /// Returns early unless designs[0] is already in the round's item list. Work is skipped when
    /// the list is the same, there is one variant set per design, and the rank 8 clone of the first
    /// design is still present. Otherwise each design is cloned once, the clones are cached in
    /// variants across lists, and only missing clones are appended.
    /// </summary>
    public static void Catalogue(Item[] designs) {
        StartOfRound round=StartOfRound.Instance; if(!round || !round.allItemsList || designs==null || designs.Length==0 || !designs[0]) return;
        List<Item> items=round.allItemsList.itemsList; if(items==null || !items.Contains(designs[0])) return;
        if(catalogue==items && variants.Count==designs.Length && items.Contains(variants[designs[0]][8])) return;
        catalogue=items;
        foreach(Item design in designs) { if(!design) continue;
            Item[] set; if(!variants.TryGetValue(design,out set)){ set=new Item[9]; set[0]=design;
                // For example, a design named X gets clones X_Reward1 to X_Reward8 with item names
                // "First page" to "Eighth page".
                for(int i=1;i<=8;i++){ set[i]=Object.Instantiate(design); set[i].name=design.name+"_Reward"+i; set[i].itemName=titles[i]; }
                variants[design]=set;
            }
            for(int i=1;i<=8;i++) if(!items.Contains(set[i])) items.Add(set[i]);
        }
    }
    /// <summary>
    /// itemProperties is captured only when the record is added, so design stays the original Item
    /// even after Render swaps in a ranked clone.
    /// </summary>
    private static PageRecord Record(GrabbableObject item){ PageRecord r=item.GetComponent<PageRecord>(); if(!r){ r=item.gameObject.AddComponent<PageRecord>(); r.design=item.itemProperties; r.scan=item.GetComponentInChildren<ScanNodeProperties>(true); } return r; }
    /// <summary>
    /// Zeroing next makes the server's next Network call resend all ranks at once instead of
    /// waiting up to three seconds.
    /// </summary>
    public static void Commit(GrabbableObject item,int rank,int value){
        next=0; PageRecord record=Record(item); record.rank=rank; record.price=value; item.SetScrapValue(value); Render(item,record);
    }
    /// <summary>
    /// Picks the displayed Item in three steps: the cached variant for the design, then a variant
    /// whose design has the same spawn prefab, then a per-record clone renamed to the title. The
    /// title check after each step decides whether the next step runs.
    /// </summary>
    private static void Render(GrabbableObject item,PageRecord record){
        Item[] rewards; if(variants.TryGetValue(record.design,out rewards)) item.itemProperties=rewards[record.rank];
        // For ranked pages, a scrap value changed elsewhere is set back to the recorded price.
        if(record.rank>0 && item.scrapValue!=record.price) item.SetScrapValue(record.price);
        if(record.rank>0 && item.itemProperties.itemName!=titles[record.rank]){
            foreach(KeyValuePair<Item,Item[]> loaded in variants) if(loaded.Key.spawnPrefab==record.design.spawnPrefab){ item.itemProperties=loaded.Value[record.rank]; break; }
            if(item.itemProperties.itemName!=titles[record.rank]){
                if(!record.fallback) record.fallback=Object.Instantiate(record.design);
                record.fallback.itemName=titles[record.rank]; item.itemProperties=record.fallback;
            }
        }
        if(!record.scan) record.scan=item.GetComponentInChildren<ScanNodeProperties>(true);
        // Skips rewriting when the rank, price and title already match. With no scan node this
        // check fails, so the tooltip is rewritten on every call.
        if(record.shown==record.rank && record.scan && record.scan.scrapValue==record.price && record.scan.headerText==titles[record.rank]) return;
        record.shown=record.rank; string title=titles[record.rank];
        item.customGrabTooltip=title+" [E]"; if(record.scan){ record.scan.headerText=title; record.scan.scrapValue=record.price; record.scan.subText=record.rank==0?"Uncollected":"Value: $"+record.price; }
    }
    /// <summary>
    /// Only unranked pages with a positive value get a rank, taken from the value's position in
    /// rewards. For example, rewards {50,60,...} and value 60 give index 1 and rank 2. With
    /// duplicate values the first match, the lower rank, wins, and matches past the eighth entry
    /// are ignored.
    /// </summary>
    public static void Label(GrabbableObject item,int[] rewards){ if(!item || !item.IsSpawned) return; PageRecord record=Record(item); if(record.rank==0 && item.scrapValue>0){ int index=System.Array.IndexOf(rewards,item.scrapValue); if(index>=0 && index<8){ record.rank=index+1; record.price=item.scrapValue; } } Render(item,record); }
    public static void Network(Item[] designs){
        // Losing the session clears channel, so the handler is registered again on the next
        // session's messaging manager.
        NetworkManager net=NetworkManager.Singleton; if(!net || !net.IsListening || net.CustomMessagingManager==null){ channel=null; next=0; return; }
        Catalogue(designs); if(channel!=net.CustomMessagingManager){ channel=net.CustomMessagingManager; channel.RegisterNamedMessageHandler(Channel,Receive); next=0; }
        // Only the server sends, and at most every three unscaled seconds unless Commit or a new
        // channel has zeroed next.
        if(!net.IsServer || Time.unscaledTime<next) return; next=Time.unscaledTime+3;
        foreach(PageRecord record in Object.FindObjectsOfType<PageRecord>(true)){ if(record.rank<=0) continue; GrabbableObject item=record.GetComponent<GrabbableObject>(); if(!item || !item.IsSpawned) continue;
            // The 16 bytes are an 8-byte object id followed by 4-byte rank and price, matching the
            // size Receive checks.
            using(FastBufferWriter packet=new FastBufferWriter(16,Allocator.Temp)){ packet.WriteValueSafe(item.NetworkObjectId); packet.WriteValueSafe(record.rank); packet.WriteValueSafe(record.price);
                // The host's own client is skipped because it already holds the records.
                foreach(ulong client in net.ConnectedClientsIds) if(client!=net.LocalClientId) channel.SendNamedMessage(Channel,client,packet,NetworkDelivery.ReliableSequenced);
            }
        }
    }
    private static void Receive(ulong sender,FastBufferReader data){
        NetworkManager net=NetworkManager.Singleton; if(!net || net.IsServer || sender!=NetworkManager.ServerClientId || !data.TryBeginRead(16)) return;
        ulong objectId; data.ReadValueSafe(out objectId); data.ReadValueSafe(out int rank); data.ReadValueSafe(out int value);
        // Drops out-of-range ranks, negative prices and objects not spawned on this client. The
        // component looked up by name limits this to page objects.
        if(rank<1 || rank>8 || value<0 || !net.SpawnManager.SpawnedObjects.TryGetValue(objectId,out NetworkObject page)) return;
        GrabbableObject grab=page.GetComponent<GrabbableObject>();
        if(grab && page.GetComponent("PageValueLabel")) Commit(grab,rank,value);
    }

    /// <summary>
    /// Inside the factory from attempt 16 on, the radius is capped at a value that cycles 7, 8.5,
    /// 10, 11.5 and 13 with attempt % 5. For example, attempt 17 gives 7 + 2 * 1.5 = 10, and a
    /// configured value below the cap is kept.
    /// </summary>
    public static float SearchDistance(float configured,PlayerControllerB target,int attempt){
        return target.isInsideFactory && attempt>=16 ? Mathf.Min(configured,7f+(attempt%5)*1.5f) : configured;
    }
}
public static class PickupRecovery {
    /// <summary>
    /// Returns true for the first call in a frame and false for any later call in that frame.
    /// </summary>
    public static bool Tick(){ if(lastFrame==Time.frameCount) return false; lastFrame=Time.frameCount; return true; }
    /// <summary>
    /// A page is unclaimed when it carries the named label component, has no rank on its record and
    /// has no positive scrap value.
    /// </summary>
    private static bool Unclaimed(GrabbableObject item){ if(!item || !item.IsSpawned || !item.GetComponent("PageValueLabel")) return false; PageRecord r=item.GetComponent<PageRecord>(); return (!r || r.rank==0) && item.scrapValue<=0; }
    /// <summary>
    /// Removal from fresh is tried first, so an item in the list is claimed without the unclaimed
    /// check.
    /// </summary>
    public static bool Claim(List<GrabbableObject> fresh,GrabbableObject item){ return fresh.Remove(item) || Unclaimed(item); }
    /// <summary>
    /// Works on the server only. While fewer than eight pages are counted, an unclaimed page held
    /// by any live, controlled player wins first. Next comes the first spawned entry in fresh that
    /// a controlled player holds server-side, or whose live holder has it in hand or in an
    /// inventory slot.
    /// </summary>
    public static GrabbableObject Held(List<GrabbableObject> fresh){
        NetworkManager network=NetworkManager.Singleton; if(!network || !network.IsServer || fresh==null) return null;
        if(StartOfRound.Instance && PageEvents.CanCollect)
            foreach(PlayerControllerB player in StartOfRound.Instance.allPlayerScripts){ if(!player || !player.isPlayerControlled || player.isPlayerDead) continue; GrabbableObject held=player.currentlyHeldObjectServer; if(Unclaimed(held)) return held; }
        foreach(GrabbableObject candidate in fresh){ if(!candidate || !candidate.IsSpawned) continue;
            if(StartOfRound.Instance) foreach(PlayerControllerB player in StartOfRound.Instance.allPlayerScripts) if(player && player.isPlayerControlled && player.currentlyHeldObjectServer==candidate) return candidate;
            if(!candidate.playerHeldBy) continue; PlayerControllerB holder=candidate.playerHeldBy;
            // Normal server pickup has a confirmed slot even when currentlyHeldObjectServer is still settling.
            if(holder.isPlayerControlled && !holder.isPlayerDead && (holder.currentlyHeldObjectServer==candidate || (holder.ItemSlots!=null && System.Array.IndexOf(holder.ItemSlots,candidate)>=0))) return candidate;
        }
        return null;
    }
    /// <summary>
    /// Logs the page's network id and wraps its NetworkObject in a reference.
    /// </summary>
    public static NetworkObjectReference Reference(GrabbableObject item){ Debug.Log("[SlenderPages 0.2.6] Recovering confirmed inventory page "+item.NetworkObjectId.ToString()); return new NetworkObjectReference(item.NetworkObject); }
    public static void Report(int count){ Debug.Log("[SlenderPages 0.2.6] Shared count "+count+"/8"); }
    private static int lastFrame=-1;
}
public sealed class RoundFeed {
    /// <summary>
    /// Round is -1 until the first accepted message. Alerts holds page slot numbers to announce,
    /// and 0 stands for a repeat grab.
    /// </summary>
    public int Round=-1,Count,Repeats; public readonly Queue<int> Alerts=new Queue<int>();
    /// <summary>
    /// Rejects older rounds, counts outside 0 to 8, negative repeats, and counts or repeat totals
    /// below what the current round already holds, so late or duplicated messages change nothing.
    /// </summary>
    public bool Accept(int round,int count,int repeats){
        if(round<Round || count<0 || count>8 || repeats<0) return false;
        // On the very first message only the latest page is announced and past repeats are
        // skipped. For example, round 3 with count 5 sets Count to 4, so only slot 5 is queued,
        // while a later round 4 with count 2 starts from 0 and queues slots 1 and 2.
        bool fresh=Round<0; if(round!=Round){ Alerts.Clear(); Round=round; Count=fresh && count>0?count-1:0; Repeats=fresh?repeats:0; }
        if(count<Count || repeats<Repeats) return false;
        while(Count<count){ int s=++Count; Alerts.Enqueue(s); }
        // At most 16 repeat alerts are queued per message, but Repeats still moves to the full
        // total.
        for(int i=0;i<Math.Min(16,repeats-Repeats);i++) Alerts.Enqueue(0); Repeats=repeats;
        return true;
    }
}
public static class PageEvents {
    private const string Name="SlenderCompany.RoundFeed.026";
    private static RoundFeed feed=new RoundFeed();
    /// <summary>
    /// Pages can still be collected while the shared count is below eight.
    /// </summary>
    public static bool CanCollect{get{ return feed.Count<8; }}
    private static CustomMessagingManager bus; private static int round,repeats; private static float resend,display;
    private static object plugin; private static FieldInfo countField; private static Func<int,bool> show; private static Func<string,AudioClip> load; private static AudioClip clip;
    /// <summary>
    /// Runs on the server only. A new hunt number makes each feed clear its alert queue, and resend
    /// 0 forces an immediate broadcast.
    /// </summary>
    public static void Begin(){ if(NetworkManager.Singleton && NetworkManager.Singleton.IsServer){ round++; repeats=0; grabs.Clear(); resend=0; Debug.Log("[SlenderPages 0.2.6] Starting hunt "+round); } }
    private static readonly Dictionary<ulong,float> grabs=new Dictionary<ulong,float>();
    /// <summary>
    /// Fresh grabs only refresh the timestamp. A repeat grab of the same object within 0.4 s is
    /// ignored, and any other repeat grab adds to repeats and forces a resend.
    /// </summary>
    public static void Grab(GrabbableObject item,bool fresh){ ulong id=item.NetworkObjectId; float last; if(!fresh && grabs.TryGetValue(id,out last) && Time.unscaledTime-last<.4f) return; grabs[id]=Time.unscaledTime; if(!fresh) repeats++; resend=0; }
    public static void Tick(object pages){
        NetworkManager net=NetworkManager.Singleton; if(!net || !net.IsListening || net.CustomMessagingManager==null){ bus=null; return; }
        // The reflection targets are bound again whenever a different object is passed: its count
        // field, its Show method, and LoadPcm on another type in the same assembly.
        if(plugin!=pages){ plugin=pages; Type t=pages.GetType(); BindingFlags flags=BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic; countField=t.GetField("count",flags); show=(Func<int,bool>)Delegate.CreateDelegate(typeof(Func<int,bool>),t.GetMethod("Show",flags)); load=(Func<string,AudioClip>)Delegate.CreateDelegate(typeof(Func<string,AudioClip>),t.Assembly.GetType("SlenderCompany.CameraStatic").GetMethod("LoadPcm",flags)); }
        // A new messaging manager means a new session, so the feed starts fresh and the handler is
        // registered on it.
        if(bus!=net.CustomMessagingManager){ bus=net.CustomMessagingManager; feed=new RoundFeed(); resend=display=0; bus.RegisterNamedMessageHandler(Name,Receive); }
        // Repeat the complete authoritative order until every peer receives and accepts it.
        if(net.IsServer){ int value=(int)countField.GetValue(plugin); if((value!=feed.Count || round!=feed.Round) || Time.unscaledTime>=resend){ resend=Time.unscaledTime+1f; feed.Accept(round,value,repeats);
            // The 12 bytes hold round, count and repeats as 4-byte ints, in the order Receive
            // reads them. The host's own feed accepted the same values just before, so the host
            // queues alerts too.
            using(FastBufferWriter packet=new FastBufferWriter(12,Allocator.Temp)){ packet.WriteValueSafe(round); packet.WriteValueSafe(value); packet.WriteValueSafe(repeats);
                foreach(ulong client in net.ConnectedClientsIds) if(client!=net.LocalClientId) bus.SendNamedMessage(Name,client,packet,NetworkDelivery.ReliableSequenced);
            }
        } }
        // Alerts are spaced at least 0.55 s apart and wait while the HUD is hidden.
        if(feed.Alerts.Count==0 || Time.unscaledTime<display) return;
        HUDManager hud=HUDManager.Instance; if(!hud || !hud.HUDContainer || !hud.HUDContainer.activeInHierarchy) return;
        int slot=feed.Alerts.Peek(); if(!clip) clip=load("pagegrab");
        // A slot that Show refuses stays at the head of the queue and is retried on the next tick.
        // Repeat alerts, slot 0, skip Show and only play the sound.
        if(slot>0 && !show(slot)) return;
        feed.Alerts.Dequeue(); display=Time.unscaledTime+.55f;
        // The source is 2D, and its object is destroyed a quarter second after the clip ends.
        if(clip){ AudioSource source=new GameObject("Slender page pickup").AddComponent<AudioSource>(); source.spatialBlend=0; source.PlayOneShot(clip); Object.Destroy(source.gameObject,clip.length+.25f); }
        Debug.Log("[SlenderPages 0.2.6] Hunt "+feed.Round+" pickup "+slot+" audio="+(clip!=null));
    }
    /// <summary>
    /// Only a client accepts, and only messages from the server. The accepted count is written into
    /// the bound object's count field, so the local count follows the server.
    /// </summary>
    private static void Receive(ulong sender,FastBufferReader data){ NetworkManager net=NetworkManager.Singleton; if(!net || net.IsServer || sender!=NetworkManager.ServerClientId || !data.TryBeginRead(12)) return; data.ReadValueSafe(out int sentRound); data.ReadValueSafe(out int sentCount); data.ReadValueSafe(out int sentRepeats); if(feed.Accept(sentRound,sentCount,sentRepeats)) countField.SetValue(plugin,sentCount); }
}
/// <summary>Cleans up any missed pages or the mask once the crew has been wiped.</summary>
[HarmonyPatch(typeof(RoundManager),"DespawnPropsAtEndOfRound")] public static class ScrapCleanup{ public static void Install(){ new Harmony("slendercompany.pages.cleanup").PatchAll(typeof(ScrapCleanup).Assembly); } public static bool Remove(bool server,bool wipe,bool page,bool mask){ return server && wipe && (page || mask); } [HarmonyPostfix] private static void Postfix(){ NetworkManager net=NetworkManager.Singleton; StartOfRound round=StartOfRound.Instance; if(!net || !net.IsServer || !round || !round.allPlayersDead) return; List<NetworkObject> objects=new List<NetworkObject>(net.SpawnManager.SpawnedObjects.Values); int removed=0; foreach(NetworkObject value in objects){ if(!value || !value.IsSpawned || !value.GetComponent<GrabbableObject>()) continue; Component page=value.GetComponent("PageValueLabel"); Component mask=value.GetComponent("WearableMask"); Type maskType=mask?mask.GetType():null; if(!Remove(net.IsServer,round.allPlayersDead,page && page.GetType().FullName=="SlenderCompany.PageValueLabel",maskType!=null && maskType.FullName=="SlenderCompany.WearableMask")) continue; value.Despawn(); removed++; } Debug.Log("[SlenderPages 0.2.6] Cleanup removed "+removed+" remaining hunt items after crew wipe."); } }
