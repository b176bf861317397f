/*
 * Scales allied company damage with a marker item. Its permanent stack count encodes a damage
 * profile and the party's natural slot count. Stat recalculation decodes that count into a damage
 * multiplier for player-team bodies while the mode is active. Everything returns early while
 * marker is null.
 */
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace BazaarGauntlet { internal static class GauntletCompanyDamage { private static ItemDef marker;
    /// <summary>
    /// Registers the hidden marker item, then hooks deployables and stat recalculation.
    /// </summary>
    internal static void Register(){marker=ScriptableObject.CreateInstance<ItemDef>();marker.name="BazaarGauntletCompanyDamage";marker.deprecatedTier=ItemTier.NoTier;marker.hidden=true;marker.canRemove=false;ContentAddition.AddItemDef(marker);On.RoR2.CharacterMaster.AddDeployable+=Deploy;RecalculateStatsAPI.GetStatCoefficients+=Recalculate;}
    /// <summary>
    /// Commanders 4 to 9 map to profiles; any other commander gets 0 and keeps its normal damage.
    /// For commander 8's leader, special-skill drivers limited to below full health become usable
    /// at any health.
    /// </summary>
    internal static void Apply(CharacterMaster master,int commander,bool leader){if(!NetworkServer.active||!master)return;int profile=GauntletCompanyDamagePolicy.ProfileFor(commander,leader);if(profile==0)return;Stamp(master,profile,NaturalSlots());if(commander==8&&leader)foreach(var driver in master.GetComponents<RoR2.CharacterAI.AISkillDriver>())if(driver&&driver.skillSlot==SkillSlot.Special&&driver.maxUserHealthFraction<1f)driver.maxUserHealthFraction=float.PositiveInfinity;}
    private static int NaturalSlots()=>GauntletNetworkPolicy.CompanyCapacity(Run.instance?Run.instance.participatingPlayerCount:1,3);
    /// <summary>
    /// Adds or removes markers until the count equals the code. An out-of-range profile or slot
    /// count encodes to 0, which strips the marker.
    /// </summary>
    private static void Stamp(CharacterMaster master,int profile,int slots){if(!NetworkServer.active||!marker||!master||!master.inventory)return;int wanted=GauntletCompanyDamagePolicy.Encode(profile,slots),have=master.inventory.GetItemCountPermanent(marker);if(wanted>have)master.inventory.GiveItemPermanent(marker,wanted-have);else if(wanted<have)master.inventory.RemoveItemPermanent(marker,have-wanted);}
    /// <summary>
    /// Keeps each profile but changes its slot count: code 18 (profile 5, 2 slots) becomes 5+13×2 =
    /// 31 for 3 slots.
    /// </summary>
    internal static void RefreshAll(int slots){if(!NetworkServer.active||!marker)return;foreach(var candidate in CharacterMaster.readOnlyInstancesList)if(candidate&&candidate.inventory){int code=candidate.inventory.GetItemCountPermanent(marker);int profile=GauntletCompanyDamagePolicy.Profile(code);if(profile>0)Stamp(candidate,profile,slots);}}
    /// <summary>
    /// Runs the original first, then stamps Solus probes deployed by a commander-6 unit with
    /// profile 13.
    /// </summary>
    private static void Deploy(On.RoR2.CharacterMaster.orig_AddDeployable original,CharacterMaster owner,Deployable deployable,DeployableSlot slot){original(owner,deployable,slot);if(!NetworkServer.active||slot!=DeployableSlot.RoboBallMini||!owner||!deployable)return;var unit=owner.GetComponent<GauntletCompanyUnit>();if(unit&&unit.Commander==6)Stamp(deployable.GetComponent<CharacterMaster>(),GauntletCompanyDamagePolicy.SolusProbe,NaturalSlots());}
    private static void Recalculate(CharacterBody body,R2API.RecalculateStatsAPI.StatHookEventArgs stats){if(!marker||!body||!body.inventory||!body.teamComponent||body.teamComponent.teamIndex!=TeamIndex.Player||!GauntletMode.IsActive(Run.instance))return;stats.damageTotalMult*=GauntletCompanyDamagePolicy.Multiplier(body.inventory.GetItemCountPermanent(marker));}
}
internal static class GauntletCompanyDamagePolicy { internal const int Profiles=13, SolusProbe=13;
    private static readonly float[] factors={.4f,.4f,.5f,.5f,.6f,.6f,.65f,1f,.75f,.75f,.7f,.6f,.6f};
    /// <summary>
    /// Leaders take odd profiles and followers even ones: commander 4 gives 1 and 2, and commander
    /// 9 gives 11 and 12.
    /// </summary>
    internal static int ProfileFor(int commander,bool leader)=>commander<4||commander>9?0:1+2*(commander-4)+(leader?0:1);
    internal static int Encode(int profile,int slots)=>profile<1||profile>Profiles||slots<1||slots>3?0:profile+Profiles*(slots-1);
    /// <summary>
    /// Codes 1 to 39 cover 13 profiles times 3 slots. For example, code 18 gives profile 1+17%13 =
    /// 5 and slots 1+17/13 = 2.
    /// </summary>
    internal static int Profile(int code)=>code<1||code>39?0:1+(code-1)%Profiles;
    internal static int Slots(int code)=>Profile(code)<=0?0:1+(code-1)/Profiles;
    /// <summary>
    /// Fewer slots give a bigger bonus: code 18 yields 0.6×1.35 = 0.81, and profile 8 at 1 slot
    /// reaches 1×2.25.
    /// </summary>
    internal static float Multiplier(int code){int profile=Profile(code),slots=Slots(code);if(profile==0)return 1f;return factors[profile-1]*(slots==1?2.25f:slots==2?1.35f:1f);}
}}
