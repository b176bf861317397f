/*
 * Prices the shop's small chest as 25 times difficulty to the power 1.25, at least 1.
 */
using System;
using RoR2;
using UnityEngine;

namespace BazaarGauntlet;

internal static class GauntletMerchantPrices
{
    internal static int SmallChest(Run run)
    {
        var difficulty = run.difficultyCoefficient;
        // On the first stage the coefficient is rebuilt from player count and whole elapsed
        // minutes; one player at minute zero gives 1.0 and a price of 25.
        if (run.stageClearCount is 0)
        {
            float players = run.participatingPlayerCount;
            var minutes = Mathf.Floor(run.GetRunStopwatch() * (1f / 60f));
            difficulty = 0.7f + players * 0.3f +
                         0.046f * DifficultyCatalog.GetDifficultyDef(run.selectedDifficulty).scalingValue *
                         Mathf.Pow(players, 0.2f) * minutes;
        }
        return (int)Math.Min(int.MaxValue, Math.Max(1d, 25d * Mathf.Pow(difficulty, 1.25f)));
    }
}
