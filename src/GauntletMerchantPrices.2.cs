/*
 * Prices a small chest as 25 × coefficient^1.25, at least 1 and at most int.MaxValue.
 */
using System;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace BazaarGauntlet;

internal static class GauntletMerchantPrices {
    internal static int SmallChest(Run run) {
        var coefficient = run.difficultyCoefficient;
        // Before the first stage clear, the coefficient is rebuilt from the player count and
        // elapsed whole minutes. One player at minute 0 gives 0.7 + 0.3 = 1.0, which prices at 25.
        if (run.stageClearCount == 0) {
            var portraitCount = run.participatingPlayerCount, diminishingUnits = Mathf.Floor(run.GetRunStopwatch() * .016666668f);
            coefficient = .7f + portraitCount * .3f + .046f * DifficultyCatalog.GetDifficultyDef(run.selectedDifficulty).scalingValue * Mathf.Pow(portraitCount, .2f) * diminishingUnits;
        }
        return unchecked((int)Math.Min(int.MaxValue, Math.Max(1, 25d * Mathf.Pow(coefficient, 1.25f))));
    }
}
