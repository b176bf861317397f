/*
 * Binds settings to a file at an old internal revision and checks that the value migrations run
 * exactly once. The finally block rebinds the plug-in's own file, so later tests in the shared
 * collection read its settings.
 */
using System.IO;
using BepInEx.Configuration;
using Xunit;

namespace BazaarGauntlet.Tests;

[Collection("game")]
public class ConfigTests
{
    [Fact]
    public void MigrationsRunOnceOnAnOldFileAndAreReadBack()
    {
        var path = Path.Combine(Game.Data, "old.cfg");
        File.WriteAllText(path, "[Internal]\nReviewBalanceRevision = 1\n\n[Enemy scaling]\nStartingLevelAdvantage = 5\nFinalLevelAdvantage = 9\n\n[Combat]\nSimultaneousEnemyLimit = 40\nArenaRadius = 75\n\n[Progression]\nAllowEndlessContinuation = true\n");
        try
        {
            GauntletConfig.Bind(new ConfigFile(path, true));
            // The level advantages are kept, while the enemy limit, the arena radius and the
            // endless flag are rewritten.
            Assert.Equal((5, 9, 80, 140f, false), (GauntletConfig.StartingLevelAdvantage.Value, GauntletConfig.FinalLevelAdvantage.Value, GauntletConfig.EnemyLimit.Value, GauntletConfig.ArenaRadius.Value, GauntletConfig.AllowEndlessContinuation.Value));
            GauntletConfig.AllowEndlessContinuation.Value = true;
            GauntletConfig.Bind(new ConfigFile(path, true));
            Assert.True(GauntletConfig.AllowEndlessContinuation.Value); // revision 6 is stored, so no step runs again
        }
        finally { GauntletConfig.Bind(new ConfigFile(Path.Combine(BepInEx.Paths.ConfigPath, GauntletPlugin.Guid + ".cfg"), true)); }
    }
}
