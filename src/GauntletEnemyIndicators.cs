/*
 * During the gauntlet, this adds an indicator component to each enabled wave controller, except in
 * batch mode, and suppresses native per-master indicator requests. Every quarter second of
 * unscaled time during fortress combat, the component reads the wave's combat squad. It then
 * requests the default indicator for each living member not yet marked.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace BazaarGauntlet {
// Marks live squad members with the wave's default indicator during combat; per-master native requests are suppressed.
internal sealed class GauntletEnemyIndicators : MonoBehaviour {
    private InfiniteTowerWaveController wave; private CombatSquad squad; private readonly HashSet<CharacterBody> marked = new(); private float nextRefresh;
    internal static void Install() {
        On.RoR2.InfiniteTowerWaveController.OnEnable += Enabled;
        On.RoR2.InfiniteTowerWaveController.RequestIndicatorForMaster += NativeRequest;
    }

    private static void Enabled(On.RoR2.InfiniteTowerWaveController.orig_OnEnable original, InfiniteTowerWaveController wave) {
        original(wave);
        if (GauntletController.Current && !Application.isBatchMode && !wave.GetComponent<GauntletEnemyIndicators>()) wave.gameObject.AddComponent<GauntletEnemyIndicators>();
    }

    private static void NativeRequest(On.RoR2.InfiniteTowerWaveController.orig_RequestIndicatorForMaster original, InfiniteTowerWaveController wave, CharacterMaster master) {
        if (!GauntletController.Current) original(wave, master);
    }

    private void Update() {
        // Unscaled time keeps this throttle running even when the time scale is slowed or zero.
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + .25f;
        var current = GauntletController.Current;
        if (!current || !current.Fortress.IsCombat) { return; }
        if (!wave) wave = GetComponent<InfiniteTowerWaveController>();
        if (!wave || !wave.defaultEnemyIndicatorPrefab || !GauntletPlan.ShouldMarkEnemies(wave.GetSquadCount(), wave.HasFullProgress())) { return; }
        // The squad is fetched once and reused until Unity reports it destroyed.
        if (!squad) squad = NativeAccess.Get<CombatSquad>(wave, "combatSquad");
        if (!squad) return;
        foreach (var member in squad.readOnlyMembersList) {
            var body = member ? member.GetBody() : null;
            // A false result from marked.Add skips bodies already requested, so each body is
            // requested at most once per component.
            if (body && body.healthComponent && body.healthComponent.alive && body.teamComponent && marked.Add(body))
                body.teamComponent.RequestDefaultIndicator(wave.defaultEnemyIndicatorPrefab);
        }
    }
}
}
