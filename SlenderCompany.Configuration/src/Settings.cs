/*
 * Binds the host's options to the plugin config file with range limits, then copies them into
 * per-round fields that the rest of the add-on reads through small accessors. Init must run first:
 * it binds every entry and fills the caller's reward array, and Register then hooks the named
 * message handler. At each landing BeginLanding rereads the config, rolls the encounter, sends
 * gaze speed, page rewards and mask prices to remote clients when hosting, and updates mask scrap
 * values. Clients apply the same three groups on receipt.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using Unity.Netcode;
using Unity.Collections;
namespace SlenderCompany.Configuration {
public static class Settings {
 const string Channel="SlenderCompany.Settings.v1";
 static readonly ConfigEntry<int>[] pageSettings=new ConfigEntry<int>[8],maskSettings=new ConfigEntry<int>[3];
 static readonly ConfigEntry<float>[] distances=new ConfigEntry<float>[8];
 static readonly string[] masks={"Masky's Mask","Skully's Mask","The Chaser's Mask"},maskAssets={"ProxyMaskPorcelain","ProxyMaskGrimace","ProxyMaskFracture"};
 static readonly int[] prices={125,125,125};
 static ConfigEntry<int> chance,frontPage;
 static ConfigEntry<bool> front;
 static ConfigEntry<float> gaze,aggression,delay;
 static int[] rewards;
 static readonly System.Random rolls=new System.Random();
 /// <summary>
 /// Defaults that hold until ReadHost copies the bound config values.
 /// </summary>
 static float roundGaze=1,roundAggression=1,roundDelay=120;
 static int roundFront=5;
 static readonly float[] roundDistance=new float[8];
 public static bool Active {get;private set;}
 public static float Delay()=>roundDelay;
 public static int FrontStage()=>roundFront;
 /// <summary>
 /// With the default 42 m at zero pages this gives 42 × 0.7619048 ≈ 32 m.
 /// </summary>
 public static float PassiveClearance()=>roundDistance[0]*0.7619048f;
 public static float Distance(int stage)=>roundDistance[stage];
 /// <summary>
 /// An aggression of 2 turns a 60 s wait into 30 s.
 /// </summary>
 public static float Wait(float seconds)=>seconds/roundAggression;
 /// <summary>
 /// Only positive rates are scaled, so zero or negative (draining) rates pass through unchanged.
 /// </summary>
 public static double Exposure(double rate)=>rate>0?rate*roundGaze:rate;
 public static int MaskPrice(int index)=>prices[index];
 public static string MaskLabel(int index)=>"Value: $"+prices[index];
 public static void Init(BaseUnityPlugin plugin,int[] pageRewards){
  rewards=pageRewards;var c=plugin.Config;
  chance=Ranged(c,"Encounter","Encounter chance (%)",20,0,100,"Host rolls once per landing for Slender Man, all eight pages and the three masks together.");
  delay=Ranged(c,"Stalking","Initial delay (seconds)",120f,0f,900f,"Time before stalking at zero pages. Picking up the first page skips the wait.");
  aggression=Ranged(c,"Stalking","Aggression multiplier",1f,0.1f,10f,"Scales how soon he returns after disappearing. 2 means half the usual wait.");
  front=c.Bind("Stalking","Allow front spawns",true,"Allow appearances in front of his target once the required page count is reached.");
  frontPage=Ranged(c,"Stalking","First page for front spawns",5,0,7,"0 allows front spawns before the first pickup. Requires Allow front spawns.");
  gaze=Ranged(c,"Gaze","Lethal static speed",1f,0.1f,10f,"2 fills lethal static twice as fast. Looking away drains it at the usual rate.");
  for(int i=0;i<8;i++){
   // The caller's array supplies the defaults and is later overwritten in place, so it needs at
   // least eight entries.
   pageSettings[i]=Ranged(c,"Page values","Page "+(i+1),rewards[i],1,100000,"Scrap value for this pickup in the crew's collection order.");
   // Defaults are 42 m at zero pages, then 12.5 − 1.05·i, for example 11.45 m at one page and 5.15
   // m at seven.
   distances[i]=Ranged(c,"Spawn distances","At "+i+" pages (meters)",i==0?42f:12.5f-1.05f*i,1f,100f,"Preferred distance from the target. Actual placement depends on terrain and safe spawn checks.");
  }
  for(int i=0;i<masks.Length;i++)maskSettings[i]=Ranged(c,"Mask values",masks[i].Replace("'",""),125,0,100000,"Scrap value of this mask.");
  ReadHost();
 }
 static ConfigEntry<T> Ranged<T>(ConfigFile file,string group,string name,T value,T min,T max,string description)where T:IComparable=>file.Bind(group,name,value,new ConfigDescription(description,new AcceptableValueRange<T>(min,max)));
 /// <summary>
 /// When front spawns are off, 8 is used, which is above the 0–7 range the page setting allows.
 /// </summary>
 static void ReadHost(){for(int i=0;i<8;i++){rewards[i]=pageSettings[i].Value;roundDistance[i]=distances[i].Value;}for(int i=0;i<3;i++)prices[i]=maskSettings[i].Value;roundGaze=gaze.Value;roundDelay=delay.Value;roundAggression=aggression.Value;roundFront=front.Value?frontPage.Value:8;}
 /// <summary>
 /// The roll is 0–99, so 20 succeeds on 20 of 100 values, 0 never succeeds and 100 always does.
 /// </summary>
 static bool RollSucceeds(int percent,int roll)=>roll<percent;
 public static bool BeginLanding(){ReadHost();Active=RollSucceeds(chance.Value,rolls.Next(100));var net=NetworkManager.Singleton;foreach(var id in net.ConnectedClientsIds)if(id!=net.LocalClientId)Send(id);RefreshMasks();return Active;}
 public static void Register(){var net=NetworkManager.Singleton;net.CustomMessagingManager.RegisterNamedMessageHandler(Channel,Receive);if(net.IsServer)ReadHost();}
 /// <summary>
 /// The buffer holds 48 bytes: one float, eight page ints and three mask ints.
 /// </summary>
 public static void Send(ulong client){var net=NetworkManager.Singleton;if(!net.IsServer||client==net.LocalClientId)return;using var writer=new FastBufferWriter(48,Allocator.Temp);writer.WriteValueSafe(roundGaze);foreach(var value in rewards)writer.WriteValueSafe(value);foreach(var value in prices)writer.WriteValueSafe(value);net.CustomMessagingManager.SendNamedMessage(Channel,client,writer);}
 /// <summary>
 /// Messages are ignored when they come from anyone but the server, arrive on the server, or are
 /// shorter than 48 bytes. Reads must follow Send's order.
 /// </summary>
 static void Receive(ulong sender,FastBufferReader reader){if(sender!=NetworkManager.ServerClientId||NetworkManager.Singleton.IsServer||!reader.TryBeginRead(48))return;reader.ReadValueSafe(out roundGaze);for(int i=0;i<8;i++)reader.ReadValueSafe(out rewards[i]);for(int i=0;i<3;i++)reader.ReadValueSafe(out prices[i]);RefreshMasks();}
 /// <summary>
 /// A mask is matched by both its display name and its asset name at the same index.
 /// </summary>
 static void RefreshMasks(){foreach(var grab in UnityEngine.Object.FindObjectsOfType<GrabbableObject>()){if(grab.itemProperties==null)continue;int index=Array.IndexOf(masks,grab.itemProperties.itemName);if(index>=0&&grab.itemProperties.name==maskAssets[index])grab.SetScrapValue(prices[index]);}}
}
}
