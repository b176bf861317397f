/*
 * While the gauntlet is active on the server, this forces the native keep-gold rule on. It also
 * turns extraction on the committed exit into a plain teleport. SetRules applies the choice to a
 * copy, so the incoming rulebook is left untouched. Ensure re-submits the run's own book through
 * that hook when the rule is found off.
 */
using RoR2;
using UnityEngine.Networking;

namespace BazaarGauntlet {
internal static class GauntletCurrency {
    internal const string KeepGoldChoice = "Misc.KeepMoneyBetweenStages.On";

    internal static void Install() {
        On.RoR2.Run.SetRuleBook += SetRules;
        On.RoR2.SceneExitController.SetState += ExitState;
    }

    private static void SetRules(On.RoR2.Run.orig_SetRuleBook original, Run run, RuleBook incoming) {
        if (NetworkServer.active && GauntletMode.IsActive(run) && incoming != null) {
            var protectedRules = new RuleBook();
            protectedRules.Copy(incoming);
            // A missing rule throws here rather than letting the run continue without kept gold.
            var keepMoney = RuleCatalog.FindChoiceDef(KeepGoldChoice) ?? throw new System.InvalidOperationException("Native keep-gold rule is unavailable.");
            protectedRules.ApplyChoice(keepMoney);
            original(run, protectedRules);
        } else original(run, incoming);
    }

    internal static void Ensure(Run run) {
        // Passing the run's current book back into SetRuleBook sends it through SetRules, which
        // adds the keep-gold choice.
        if (NetworkServer.active && GauntletMode.IsActive(run) && run.ruleBook != null && !run.ruleBook.keepMoneyBetweenStages)
            run.SetRuleBook(run.ruleBook);
    }

    private static void ExitState(On.RoR2.SceneExitController.orig_SetState original, SceneExitController exit, SceneExitController.ExitState next) {
        var active = GauntletController.Current;
        // Only the exit the controller committed is rewritten. Other exits and other states pass
        // through unchanged.
        if (GauntletCurrencyPolicy.BlockExtraction(active != null, NetworkServer.active, active && active.CommittedExit == exit, next == SceneExitController.ExitState.ExtractExp))
            next = SceneExitController.ExitState.TeleportOut;
        original(exit, next);
    }
}

internal static class GauntletCurrencyPolicy {
    internal static bool BlockTransferDebit(bool mode, bool server, bool transferring, bool player, uint value) => mode && server && transferring && player && value == 0;
    internal static bool BlockExtraction(bool mode, bool server, bool accepted, bool extracting) => mode && server && accepted && extracting;
}
}
