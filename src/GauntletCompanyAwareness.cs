/*
 * Keeps allied company units hunting. On Awake every AI brain on the object gets full vision. On
 * the server, every 0.6 seconds, each brain keeps a live, non-player target within 70 m; otherwise
 * it is pointed at the nearest candidate from GauntletCompanies.Foes within 250 m.
 */
using RoR2; using RoR2.CharacterAI; using System.Linq; using UnityEngine;
namespace BazaarGauntlet { internal sealed class GauntletCompanyUnit : MonoBehaviour {
    internal int Commander = -1; private BaseAI[] brains; private float next;
    private void Awake(){brains=GetComponents<BaseAI>();foreach(var brain in brains)if(brain)brain.fullVision=true;}
    /// <summary>
    /// 4900 is 70 squared. A retarget also refreshes the target record and resets attention to its
    /// full duration, so the brain commits to the new foe.
    /// </summary>
    private void FixedUpdate(){if(!UnityEngine.Networking.NetworkServer.active||Time.fixedTime<next)return;next=Time.fixedTime+.6f;foreach(var brain in brains){if(!brain||!brain.body||brain.currentEnemy==null)continue;var target=brain.currentEnemy.gameObject?brain.currentEnemy.gameObject.GetComponent<CharacterBody>():null;if(target&&target.healthComponent&&target.healthComponent.alive&&target.teamComponent&&target.teamComponent.teamIndex!=TeamIndex.Player&&(target.corePosition-brain.body.corePosition).sqrMagnitude<4900f)continue;var foe=GauntletCompanies.Foes(brain.body.corePosition,250f).Where(f=>f.GetVisibilityLevel(brain.body)==VisibilityLevel.Visible).OrderBy(f=>(f.corePosition-brain.body.corePosition).sqrMagnitude).FirstOrDefault();if(foe){brain.currentEnemy.gameObject=foe.gameObject;brain.currentEnemy.bestHurtBox=foe.mainHurtBox;brain.currentEnemy.Update();brain.enemyAttention=brain.enemyAttentionDuration;}}}
}}
