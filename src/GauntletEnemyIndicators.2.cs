/*
 * Takes over enemy highlighting for infinite-tower waves while a gauntlet runs. The hooks add this
 * component to each wave as it is enabled and suppress the game's own per-master indicator
 * requests. The component then marks living squad members itself once the check in GauntletPlan
 * allows it. Nothing is added in batch mode.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet
{
    internal sealed class GauntletEnemyIndicators : MonoBehaviour
    {
        private InfiniteTowerWaveController wave;
        private CombatSquad squad;
        private readonly HashSet<CharacterBody> marked = new HashSet<CharacterBody>();
        private float nextRefresh;

        internal static void Install()
        {
            On.RoR2.InfiniteTowerWaveController.OnEnable += Enabled;
            On.RoR2.InfiniteTowerWaveController.RequestIndicatorForMaster += NativeRequest;
        }

        private static void Enabled(On.RoR2.InfiniteTowerWaveController.orig_OnEnable original, InfiniteTowerWaveController wave)
        {
            original(wave);
            if (GauntletController.Current && !Application.isBatchMode && !wave.GetComponent<GauntletEnemyIndicators>()) {
                wave.gameObject.AddComponent<GauntletEnemyIndicators>();
            }
        }

        private static void NativeRequest(On.RoR2.InfiniteTowerWaveController.orig_RequestIndicatorForMaster original, InfiniteTowerWaveController wave, CharacterMaster master)
        {
            // With no current controller, the native indicator request runs unchanged.
            if (!GauntletController.Current) original(wave, master);
        }

        private void Update()
        {
            // Refreshes at most every 0.25 s of unscaled time, so the time scale does not change
            // the polling rate.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.25f;
            GauntletController controller = GauntletController.Current;
            if (!controller || !controller.Fortress.IsCombat) return;
            if (!wave) wave = GetComponent<InfiniteTowerWaveController>();
            // Wave and squad are cached after the first successful lookup; the squad is read
            // through NativeAccess under the name combatSquad.
            if (!wave || !wave.defaultEnemyIndicatorPrefab || !GauntletPlan.ShouldMarkEnemies(wave.GetSquadCount(), wave.HasFullProgress())) return;
            if (!squad) squad = NativeAccess.Get<CombatSquad>(wave, "combatSquad");
            if (!squad) return;

            foreach (CharacterMaster member in squad.readOnlyMembersList) {
                CharacterBody body = member ? member.GetBody() : null;
                // marked.Add runs last, so only living bodies with a team component are recorded,
                // and each one is given an indicator once.
                if (body && body.healthComponent && body.healthComponent.alive && body.teamComponent && marked.Add(body)) {
                    body.teamComponent.RequestDefaultIndicator(wave.defaultEnemyIndicatorPrefab);
                }
            }
        }
    }
}
