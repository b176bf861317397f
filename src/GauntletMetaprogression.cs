/*
 * Tracks each player's arena career on the server for one run. It copies the lobby career into a
 * per-player record and counts kills, purchases and deaths through global event hooks. When a
 * round clears it banks Glory and feats, and it pushes a status snapshot to each client.
 * Initialize must run first: it fixes the Ascension, creates a new receipt id and captures the
 * careers already in the lobby. FixedUpdate then waits for late careers through Ready, grants each
 * opening company once and sends status at most once per second. Free, Claim and Refund limit free
 * merchant purchases to one per round and cycle, and Loadout turns saved item names into starting
 * pickups within the armory budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace BazaarGauntlet {
internal sealed class GauntletMetaprogression : MonoBehaviour {
 internal int Ascension;
 internal string ReceiptId;
 private GauntletController owner;
 private float nextStatus;
 /// <summary>
 /// Holds one record per user id, and the first capture wins. waiting keeps the value that
 /// GauntletNetworkPolicy.CareerOverdue updates through its ref argument; it starts as NaN for a
 /// user not yet seen.
 /// </summary>
 private readonly Dictionary<NetworkUserId,Participant> players = new Dictionary<NetworkUserId,Participant>();
 private readonly Dictionary<NetworkUserId,float> waiting = new Dictionary<NetworkUserId,float>();
 /// <summary>
 /// Holds the last status sent for each player, keyed by the master's netId, which is the same
 /// value as GauntletMetaStatus.Player.
 /// </summary>
 internal readonly Dictionary<uint,GauntletMetaStatus> Remote = new Dictionary<uint,GauntletMetaStatus>();
 internal string Skin = ""; internal string[] Decor = Array.Empty<string>();
 /// <summary>
 /// Records the round and cycle already paid out, so RoundCleared pays once per pair; -1 means
 /// nothing has been paid yet.
 /// </summary>
 private int completedRound = -1, completedCycle = -1;
 /// <summary>
 /// PatronageRound and PatronageCycle are -1 while the free purchase is unused. Clear stays -1
 /// until round 10 is cleared and then holds the Ascension. Labors holds the feats earned in this
 /// run, apart from those in the saved career.
 /// </summary>
 internal sealed class Participant { internal GauntletCareer Career; internal bool OpeningCompany, Recovered, EquipmentGiven; internal int Glory, PatronageRound = -1, PatronageCycle = -1, Clear = -1; internal bool Fell; internal int Kills, Purchases, CleanRounds; internal readonly HashSet<string> Labors = new HashSet<string>(); }
 private void Awake() => owner = GetComponent<GauntletController>();
 /// <summary>
 /// Install must run only once, because a second subscription would count every kill and death
 /// twice.
 /// </summary>
 internal static void Install(){ GauntletWaveBudget.QuotaDefeated += Defeated; GlobalEventManager.onCharacterDeathGlobal += Died; }
 /// <summary>
 /// Credit goes to the player that GauntletCompanies.PlayerOf maps the attacker to. Giantslayer
 /// needs the killing blow from the player's own master, not from anything mapped to that player.
 /// Myriad is tried again on every kill after the 400th, but Earn drops the repeats.
 /// </summary>
 private static void Defeated(GauntletController arena, CharacterMaster victim, DamageReport report, bool boss){ if(!NetworkServer.active||!arena||!arena.Meta) return; var attacker=GauntletCompanies.PlayerOf(report?.attackerMaster); var p=arena.Meta.For(attacker); if(p==null) return; if(++p.Kills>=GauntletMetaPolicy.MyriadKills) arena.Meta.Earn(attacker,p,"myriad"); if(boss&&report.attackerMaster==attacker) arena.Meta.Earn(attacker,p,"giantslayer"); }
 /// <summary>
 /// Any death of a player's master marks Fell for the round. Masters that belong to no participant
 /// give null and are ignored.
 /// </summary>
 private static void Died(DamageReport report){ var arena=GauntletController.Current; if(NetworkServer.active&&arena&&arena.Meta&&report!=null) { var p=arena.Meta.For(report.victimMaster); if(p!=null)p.Fell=true; } }
 internal void Bought(CharacterMaster master){ var p=For(master); if(p==null)return; if(++p.Purchases>=GauntletMetaPolicy.AgoraPurchases)Earn(master,p,"agora"); }
 /// <summary>
 /// Labors.Add both records the feat and rejects repeats. First throws if the id is not in
 /// GauntletMetaPolicy.Labors. The announcement is skipped when the saved career already has the
 /// feat, but the feat is still recorded and sent for this run.
 /// </summary>
 private void Earn(CharacterMaster master,Participant p,string id){ if(!master||!p.Labors.Add(id))return; var l=GauntletMetaPolicy.Labors.First(v=>v.id==id); if(!p.Career.Labors.Contains(id))GauntletPortals.Announce($"{Util.GetBestMasterName(master)} accomplished the Feat <color=#e8c06b>{l.name}</color>! +{l.reward} Glory"); var user=master.playerCharacterMasterController?.networkUser; if(user)Send(user,p); }
 /// <summary>
 /// Decor is replaced only when its contents differ, so an equal array keeps the existing
 /// reference.
 /// </summary>
 internal void Show(string skin,string[] decor){ Skin=skin; if(!new ReadOnlySpan<string>(decor).SequenceEqual(Decor))Decor=decor; }
 /// <summary>
 /// Skin and decor come from the first local user's stored career. Users missing from the lobby map
 /// are picked up later through Ready.
 /// </summary>
 internal void Initialize(){ Ascension=GauntletMetaNetwork.LobbyAscension; ReceiptId=Guid.NewGuid().ToString("N"); var c=GauntletMetaStore.For(LocalUserManager.GetFirstLocalUser()); if(c!=null)Show(c.Skin,c.Decor.ToArray()); foreach(var user in NetworkUser.readOnlyInstancesList) if(user&&user.isParticipating&&GauntletMetaNetwork.Lobby.TryGetValue(user.id,out var career))Capture(user,career); }
 internal Participant For(NetworkUser user)=>user&&players.TryGetValue(user.id,out var p)?p:null;
 internal Participant For(CharacterMaster master)=>master?For(master.playerCharacterMasterController?.networkUser):null;
 /// <summary>
 /// The JSON round trip makes a separate copy, so later changes to the lobby career do not reach
 /// this run. A user already captured returns true and keeps the first copy.
 /// </summary>
 internal bool Capture(NetworkUser user,GauntletCareer career){ if(!NetworkServer.active||!user||!user.isParticipating||!GauntletMetaPolicy.Valid(career))return false; if(players.ContainsKey(user.id))return true; players[user.id]=new Participant{ Career=JsonUtility.FromJson<GauntletCareer>(JsonUtility.ToJson(career))}; return true; }
 /// <summary>
 /// A user whose connection is not yet ready counts as pending. Once CareerOverdue reports that the
 /// wait has expired, the user gets a blank career and plays with no perks.
 /// </summary>
 internal bool Ready(NetworkUser user){ if(For(user)!=null)return true; if(!user)return false; float since=waiting.TryGetValue(user.id,out var stored)?stored:float.NaN; bool pending=user.connectionToClient!=null&&!user.connectionToClient.isReady; bool expired=GauntletNetworkPolicy.CareerOverdue(ref since,pending,Time.unscaledTime); waiting[user.id]=since; if(!expired)return false; Capture(user,new GauntletCareer()); return true; }
 internal int Capacity(CharacterMaster master)=>GauntletMetaPolicy.Capacity(owner.Run.participatingPlayerCount,owner.Companies.ConfiguredCapacity,For(master)?.Career.Barracks??0);
 /// <summary>
 /// Patronage 0 gives no free tier, 1 gives tier 0, and 2 or more gives tiers 0 and 1. For example,
 /// Patronage 1 with tier 1 gives false. One claim per round and cycle covers every tier.
 /// </summary>
 internal bool Free(CharacterMaster master,int tier){ var p=For(master); int limit=p==null?0:p.Career.Patronage>=2?2:p.Career.Patronage>=1?1:0; return p!=null&&tier>=0&&tier<limit&&(p.PatronageRound!=owner.Flow.Round||p.PatronageCycle!=owner.Flow.Cycle); }
 internal bool Claim(CharacterMaster master,int tier){ if(!NetworkServer.active||!Free(master,tier))return false; var p=For(master); p.PatronageRound=owner.Flow.Round; p.PatronageCycle=owner.Flow.Cycle; return true; }
 /// <summary>
 /// Resetting both stamps to -1 makes Free true again within the same round.
 /// </summary>
 internal void Refund(CharacterMaster master){ var p=For(master); if(p!=null){p.PatronageRound=-1;p.PatronageCycle=-1;} }
 /// <summary>
 /// Glory is capped at 100000. Earn returns early when m is null. CleanRounds is only ever
 /// incremented here, so ironwill counts clean rounds in total, not in a row. Fell is cleared after
 /// every round so each round is judged alone.
 /// </summary>
 internal void RoundCleared(){ if(!NetworkServer.active||(completedRound==owner.Flow.Round&&completedCycle==owner.Flow.Cycle))return; completedRound=owner.Flow.Round; completedCycle=owner.Flow.Cycle; foreach(var user in NetworkUser.readOnlyInstancesList){ var p=For(user); if(p==null||!user.isParticipating)continue; p.Glory=Math.Min(100000,p.Glory+GauntletMetaPolicy.RoundGlory(owner.Flow.Round,Ascension)); if(owner.Flow.Round==GauntletPlan.RoundsPerCycle)p.Clear=Ascension; var m=user.master; Earn(m,p,"initiate"); if(GauntletPlan.BossAt(owner.Flow.Round)==GauntletBossKind.Great)Earn(m,p,"halfway"); if(owner.Flow.Round==GauntletPlan.RoundsPerCycle){ Earn(m,p,"victor"); if(Ascension>=GauntletMetaPolicy.FavoredAscension)Earn(m,p,"favored"); } if(!p.Fell){ if(owner.Flow.Round>=GauntletMetaPolicy.UnbrokenRound)Earn(m,p,"unbroken"); if(++p.CleanRounds>=GauntletMetaPolicy.IronWillRounds)Earn(m,p,"ironwill"); } p.Fell=false; if(m&&m.inventory&&GauntletStartingItems.Count(m.inventory)>=GauntletMetaPolicy.SpoilsItems)Earn(m,p,"spoils"); Send(user,p); } GauntletPortals.Announce($"+{GauntletMetaPolicy.RoundGlory(owner.Flow.Round,Ascension)} Glory banked for your arena career!"); }
 /// <summary>
 /// Ready is called for every connected player on each tick, which also drives the overdue wait.
 /// The opening company is granted once per run, and only after the arena is ready. The status loop
 /// is throttled by unscaled time, so it keeps running while the game is paused or slowed.
 /// </summary>
 private void FixedUpdate(){ if(!NetworkServer.active||!owner||owner.ShuttingDown||owner.Flow.Phase==GauntletPhase.Idle)return; foreach(var c in PlayerCharacterMasterController.instances)if(c&&c.isConnected&&c.networkUser&&c.master&&Ready(c.networkUser)){ var p=For(c.networkUser); if(p.Career.Barracks>=1&&!p.OpeningCompany&&owner.ArenaReady&&GauntletCompanies.Available(p.Career.Company,owner.Run)){p.OpeningCompany=true;owner.Companies.Council.Grant(c.master.netId.Value,p.Career.Company,Capacity(c.master));} } if(Time.unscaledTime<nextStatus)return; nextStatus=Time.unscaledTime+1f; foreach(var user in NetworkUser.readOnlyInstancesList){ var p=For(user); if(p==null)continue; if(user.master){ int active=owner.Companies.Council.Accounts.Where(a=>a.Key==user.master.netId.Value).Select(a=>a.Value.Active).DefaultIfEmpty(0).First(); if(active>=1)Earn(user.master,p,"strategos"); if(active>=2)Earn(user.master,p,"warhost"); } Send(user,p);} }
 /// <summary>
 /// Patronage is reported only while tier 0 is still free this round, and as 0 otherwise. Remote is
 /// updated before the send.
 /// </summary>
 private void Send(NetworkUser user,Participant p){ if(!user||!user.master)return; var s=new GauntletMetaStatus{Player=user.master.netId.Value,User=user.netId.Value,Ascension=Ascension,Capacity=Capacity(user.master),Patronage=Free(user.master,0)?p.Career.Patronage:0,Glory=p.Glory,Clear=p.Clear,Receipt=ReceiptId,Skin=Skin,Decor=Decor,Labors=p.Labors.ToArray()};Remote[s.Player]=s;GauntletMetaNetwork.Status(user,s,owner.Run.netId,owner.RunKey);}
 /// <summary>
 /// Recovered is set before the council call and put back if the call fails, so a failed attempt
 /// does not use up the single recovery.
 /// </summary>
 internal bool Recover(CharacterMaster master,int commander){ var p=For(master); if(p==null||p.Career.Barracks<3||p.Recovered)return false; p.Recovered=true; if(owner.Companies.Council.Recover(master.netId.Value,commander)){GauntletPortals.Announce("Barracks reserves restored a fallen commander. Recovery used for this run.");return true;} p.Recovered=false; return false; }
 /// <summary>
 /// Returns 0 to 3 for Tier1, Tier2, Tier3 and Lunar items, 4 for equipment and 5 for lunar
 /// equipment. Hidden, unstealable or world-unique items, other tiers, and equipment that is
 /// undroppable, boss or passive-buff all give -1.
 /// </summary>
 internal static int Category(PickupIndex pickup){ var d=PickupCatalog.GetPickupDef(pickup); if(d==null)return -1; var i=ItemCatalog.GetItemDef(d.itemIndex); if(i){ if(i.hidden||i.ContainsTag(ItemTag.CannotSteal)||i.ContainsTag(ItemTag.WorldUnique))return -1; return i.tier==ItemTier.Tier1?0:i.tier==ItemTier.Tier2?1:i.tier==ItemTier.Tier3?2:i.tier==ItemTier.Lunar?3:-1; } var e=EquipmentCatalog.GetEquipmentDef(d.equipmentIndex); return !e||!e.canDrop||e.isBoss||e.passiveBuffDef?-1:e.isLunar?5:4; }
 internal static string Name(PickupIndex pickup){ var d=PickupCatalog.GetPickupDef(pickup); var i=d==null?null:ItemCatalog.GetItemDef(d.itemIndex); return i?i.name:d==null?"":EquipmentCatalog.GetEquipmentDef(d.equipmentIndex)?.name ?? ""; }
 internal static PickupIndex Resolve(string name,bool equipment=false)=>string.IsNullOrEmpty(name)?PickupIndex.none:equipment?PickupCatalog.FindPickupIndex(EquipmentCatalog.FindEquipmentIndex(name)):PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex(name));
 /// <summary>
 /// Any category outside 0 to 4 falls through to the lunar equipment list; this includes 5, and
 /// also -1.
 /// </summary>
 internal static IEnumerable<PickupIndex> Pool(Run run,int category){ if(!run)return Array.Empty<PickupIndex>(); return category==4?run.availableEquipmentDropList:category==3?run.availableLunarItemDropList:category==2?run.availableTier3DropList:category==1?run.availableTier2DropList:category==0?run.availableTier1DropList:run.availableLunarEquipmentDropList; }
 /// <summary>
 /// Gives one entry per armory slot plus a final equipment entry; entries that fail become
 /// PickupIndex.none so positions still line up. Items are charged in slot order, and the equipment
 /// only fits in the budget they leave. At most two Tier3 items are accepted.
 /// </summary>
 internal PickupIndex[] Loadout(NetworkUser user){ var c=For(user)?.Career; if(c==null)return Array.Empty<PickupIndex>(); var result=new List<PickupIndex>(); int cost=0,legendary=0; for(int i=0;i<GauntletMetaPolicy.Slots(c.Armory);i++){ var pickup=Resolve(c.Items[i]); int category=Category(pickup),price=category<0?0:GauntletMetaPolicy.Cost(category); bool ok=category>=0&&category<=3&&GauntletMetaPolicy.Allowed(c.Armory,category)&&cost+price<=GauntletMetaPolicy.Budget(c.Armory)&&(category!=2||legendary<2)&&Pool(owner.Run,category).Contains(pickup); result.Add(ok?pickup:PickupIndex.none); if(ok){cost+=price;if(category==2)legendary++;} } var eq=Resolve(c.Equipment,true); int ec=Category(eq); bool okEq=ec>=4&&GauntletMetaPolicy.Allowed(c.Armory,ec)&&cost+GauntletMetaPolicy.Cost(ec)<=GauntletMetaPolicy.Budget(c.Armory)&&Pool(owner.Run,ec).Contains(eq); result.Add(okEq?eq:PickupIndex.none); return result.ToArray(); }
}
/// <summary>
/// Snapshot sent to clients. The defaults give an empty skin, empty arrays and Clear -1 when
/// nothing else is set.
/// </summary>
[Serializable] internal sealed class GauntletMetaStatus { public uint Player,User; public int Ascension,Capacity,Patronage,Glory,Clear=-1; public string Receipt,Skin=""; public string[] Decor=Array.Empty<string>(),Labors=Array.Empty<string>(); }
}
