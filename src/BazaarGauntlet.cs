/*
 * Holds the fixed table of hireable commanders and a per-player ledger that spends renown to hire
 * them. A commander's index in the table is its id everywhere in the ledger. Static helpers turn a
 * tier into an unlock round and stat stacks, and turn kills and boss rounds into renown. Award
 * adds renown, and Hire runs a fixed chain of checks before deducting cost. Fall marks a company
 * dead without a refund, Dismiss removes it, and EnforceCapacity refunds and removes the newest
 * active companies when the cap shrinks. Each change to accounts, balances or companies bumps
 * Revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BazaarGauntlet {
  internal static class GauntletCommandRoster {
    /// <summary>
    /// Array order fixes each commander's id, so reordering or inserting entries changes which
    /// commander existing ledger ids point to. Tier drives unlock timing and stat stacks, and Cost
    /// is charged by Hire and refunded by EnforceCapacity.
    /// </summary>
    internal static readonly CommanderDef[] Commanders = new CommanderDef[] {
      new CommanderDef { Name = "Cinder Warband", LeaderName = "Elder Lemurian", SquadName = "Lemurian", LeaderCard = "cscLemurianBruiser_asset", SquadCard = "cscLemurian_asset",
        SquadSize = 3, Tier = 1, Cost = 20, Ability = CommandAbility.Kindle, AbilityName = "Kindle", AbilityText = "Sets nearby foes ablaze",
        Radius = 18f, Period = 6f, Power = 1f, R = 1f, G = 0.45f, B = 0.16f },
      new CommanderDef { Name = "Chitin Phalanx", LeaderName = "Beetle Guard", SquadName = "Beetle", LeaderCard = "cscBeetleGuardAlly_asset", SquadCard = "cscBeetle_asset",
        SquadSize = 4, Tier = 1, Cost = 20, Ability = CommandAbility.Carapace, AbilityName = "Carapace", AbilityText = "Barrier for nearby allies",
        Radius = 20f, Period = 10f, Power = 0.12f, R = 0.62f, G = 0.82f, B = 0.24f },
      new CommanderDef { Name = "Wisp Choir", LeaderName = "Greater Wisp", SquadName = "Lesser Wisp", LeaderCard = "cscGreaterWisp_asset", SquadCard = "cscLesserWisp_asset",
        SquadSize = 4, Tier = 2, Cost = 40, Ability = CommandAbility.Hymn, AbilityName = "Mending Hymn", AbilityText = "Heals nearby allies",
        Radius = 24f, Period = 7f, Power = 0.10f, R = 0.98f, G = 0.78f, B = 0.42f },
      new CommanderDef { Name = "Bellward Garrison", LeaderName = "Brass Contraption", SquadName = "Stone Golem", LeaderCard = "cscBell_asset", SquadCard = "cscGolem_asset",
        SquadSize = 2, Tier = 2, Cost = 40, Ability = CommandAbility.Toll, AbilityName = "Tolling Ward", AbilityText = "Slows nearby foes",
        Radius = 22f, Period = 8f, Power = 3f, R = 0.85f, G = 0.66f, B = 0.30f },
      new CommanderDef { Name = "Clay Templars", LeaderName = "Clay Templar", SquadName = "Clay Apothecary", LeaderCard = "cscClayBruiser_asset", SquadCard = "cscClayGrenadier_asset",
        SquadSize = 2, Tier = 3, Cost = 80, Ability = CommandAbility.Hex, AbilityName = "Tar Hex", AbilityText = "Weakens nearby foes",
        Radius = 25f, Period = 9f, Power = 4f, R = 0.55f, G = 0.36f, B = 0.22f },
      new CommanderDef { Name = "Lunar Vanguard", LeaderName = "Lunar Chimera Golem", SquadName = "Lunar Chimera Exploder", LeaderCard = "cscLunarGolem_asset", SquadCard = "cscLunarExploder_asset",
        SquadSize = 3, Tier = 3, Cost = 80, Ability = CommandAbility.Shatter, AbilityName = "Shatterlight", AbilityText = "Strips nearby foes' armor",
        Radius = 25f, Period = 8f, Power = 4f, R = 0.40f, G = 0.62f, B = 1.0f },
      new CommanderDef { Name = "Solus Directive", LeaderName = "Solus Control Unit", SquadName = "Solus Probe", LeaderCard = "cscRoboBallBoss_asset", SquadCard = "cscRoboBallMini_asset",
        SquadSize = 4, Tier = 4, Cost = 140, Ability = CommandAbility.Galvanic, AbilityName = "Galvanic Arc", AbilityText = "Chain lightning strikes foes",
        Radius = 30f, Period = 5f, Power = 2.5f, R = 0.30f, G = 0.90f, B = 1.0f },
      new CommanderDef { Name = "Void Covenant", LeaderName = "Void Jailer", SquadName = "Void Reaver", LeaderCard = "cscVoidJailerAlly_asset", SquadCard = "cscNullifierAlly_asset",
        SquadSize = 2, Tier = 4, Cost = 140, Ability = CommandAbility.Collapse, AbilityName = "Collapse Field", AbilityText = "Roots nearby ordinary foes",
        Radius = 20f, Period = 10f, Power = 2.5f, R = 0.74f, G = 0.32f, B = 1.0f },
      new CommanderDef { Name = "Titan Legion", LeaderName = "Stone Titan", SquadName = "Stone Golem", LeaderCard = "cscTitanGolemPlains_asset", SquadCard = "cscGolem_asset",
        SquadSize = 3, Tier = 5, Cost = 220, Ability = CommandAbility.Warcry, AbilityName = "Warcry", AbilityText = "Rallies nearby allies' speed",
        Radius = 30f, Period = 8f, Power = 6f, R = 0.92f, G = 0.86f, B = 0.72f },
      new CommanderDef { Name = "Abyssal Siege", LeaderName = "Void Devastator", SquadName = "Void Jailer", LeaderCard = "cscVoidMegaCrabAlly_asset", SquadCard = "cscVoidJailerAlly_asset",
        SquadSize = 2, Tier = 5, Cost = 220, Ability = CommandAbility.Riftstorm, AbilityName = "Riftstorm", AbilityText = "Blasts nearby foes",
        Radius = 26f, Period = 6f, Power = 4f, R = 0.95f, G = 0.20f, B = 0.58f }
    };

    /// <summary>
    /// Maps tier to a plan round before delegating: tier 1 or lower gives 1, 2 gives 3, 3 gives 6,
    /// 4 gives 10, and anything above 4 gives 14.
    /// </summary>
    internal static int UnlockRound(int tier) => GauntletPlan.UnlockRound(tier <= 1 ? 1 : tier == 2 ? 3 : tier == 3 ? 6 : tier == 4 ? 10 : 14);
    /// <summary>
    /// From the second cycle on, every tier is unlocked regardless of round.
    /// </summary>
    internal static bool Unlocked(int tier, int round, int cycle) => cycle > 1 || round >= UnlockRound(tier);
    /// <summary>
    /// Tier is clamped to 1..5 before indexing, so out-of-range tiers never throw. Leaders get
    /// double plus 5: a tier 3 leader gets 6*2+5=17 stacks, while a tier 1 squad member gets 0.
    /// </summary>
    internal static int HealthStacks(int tier, bool leader) {
      int[] tierValues = { 0, 3, 6, 10, 15 };
      return tierValues[Math.Max(1, Math.Min(5, tier)) - 1] * (leader ? 2 : 1) + (leader ? 5 : 0);
    }
    /// <summary>
    /// Same clamping as HealthStacks but without the leader bonus: a tier 5 leader gets 10*2=20
    /// stacks.
    /// </summary>
    internal static int DamageStacks(int tier, bool leader) {
      int[] tierValues = { 0, 2, 4, 6, 10 };
      return tierValues[Math.Max(1, Math.Min(5, tier)) - 1] * (leader ? 2 : 1);
    }
    /// <summary>
    /// Health is clamped to 0..1000000, divided by 400 and truncated, then 1 is added and elites
    /// are doubled. For example, 480 health gives 1+1=2, an elite gives 4, and a multiplier of 1.5
    /// yields 6.
    /// </summary>
    internal static long Renown(float baseHealth, bool elite, float multiplier) =>
      Scale((1 + (long)(Math.Max(0f, Math.Min(1000000f, baseHealth)) / 400f)) * (elite ? 2 : 1), multiplier);
    /// <summary>
    /// Base is 10 plus twice the original round plus 10 per cycle past the first, then tripled for
    /// Final and doubled for Great. For example, original round 5 in cycle 2 for a Great boss gives
    /// (10+10+10)*2=60.
    /// </summary>
    internal static long BossRenown(int round, int cycle, GauntletBossKind kind, float multiplier) =>
      Scale((long)Math.Round((10d + 2d * GauntletPlan.OriginalRound(round) + 10L * Math.Max(0, cycle - 1)) * (kind == GauntletBossKind.Final ? 3 : kind == GauntletBossKind.Great ? 2 : 1)), multiplier);
    /// <summary>
    /// A NaN or non-positive multiplier yields zero renown, and the multiplier is capped at 10
    /// before rounding.
    /// </summary>
    static long Scale(long value, float multiplier) {
      return float.IsNaN(multiplier) || multiplier <= 0f ? 0L : (long)Math.Round(value * Math.Min(10f, multiplier));
    }
  }

  internal sealed class GauntletWarCouncil {
    internal const double RequestInterval = 0.15;
    internal sealed class Company { internal int Commander; internal bool Fallen; }
    internal sealed class Account {
      /// <summary>
      /// Renown is the spendable balance; Earned only ever grows and saturates at long.MaxValue.
      /// </summary>
      internal long Renown, Earned;
      /// <summary>
      /// Starting at negative infinity lets the first request pass the throttle.
      /// </summary>
      internal double LastRequest = double.NegativeInfinity;
      internal readonly List<Company> Companies = new List<Company>();
      internal int Active => Companies.Count(company => !company.Fallen);
      internal Company Find(int commander) => Companies.FirstOrDefault(company => company.Commander == commander);
    }
    readonly Dictionary<ulong, Account> accounts = new Dictionary<ulong, Account>();
    internal ulong Revision { get; private set; }
    internal IEnumerable<KeyValuePair<ulong, Account>> Accounts => accounts;
    /// <summary>
    /// Creates an account lazily on first lookup, which counts as a change for Revision.
    /// </summary>
    internal Account Get(ulong player) {
      if (!accounts.TryGetValue(player, out var account)) { accounts[player] = account = new Account(); Revision++; }
      return account;
    }
    /// <summary>
    /// Non-positive amounts are rejected without creating an account. Both totals saturate instead
    /// of overflowing.
    /// </summary>
    internal bool Award(ulong player, long amount) {
      if (amount <= 0) return false;
      var account = Get(player);
      account.Renown = account.Renown > long.MaxValue - amount ? long.MaxValue : account.Renown + amount;
      account.Earned = account.Earned > long.MaxValue - amount ? long.MaxValue : account.Earned + amount;
      Revision++;
      return true;
    }
    /// <summary>
    /// Returns true to reject. Only accepted requests move the timestamp, so spamming does not
    /// extend the wait.
    /// </summary>
    static bool Throttle(Account account, double now) {
      if (now - account.LastRequest < RequestInterval) return true;
      account.LastRequest = now;
      return false;
    }
    /// <summary>
    /// The id is checked before Get, so an unknown commander creates no account. The throttle runs
    /// next, so a hire that later fails on availability or cost still uses up the 0.15 second
    /// window.
    /// </summary>
    internal CommandResult Hire(ulong player, int commander, int round, int cycle, int capacity, bool available, double now) {
      if (commander < 0 || commander >= GauntletCommandRoster.Commanders.Length) return CommandResult.Unknown;
      var account = Get(player);
      if (Throttle(account, now)) return CommandResult.Throttled;
      var def = GauntletCommandRoster.Commanders[commander];
      if (!available) return CommandResult.Unavailable;
      if (!GauntletCommandRoster.Unlocked(def.Tier, round, cycle)) return CommandResult.Locked;
      var existing = account.Find(commander);
      if (existing != null && !existing.Fallen) return CommandResult.AlreadyCommanding;
      // Only non-fallen companies count toward the cap, and a cap below 1 is treated as 1.
      if (account.Active >= Math.Max(1, capacity)) return CommandResult.NoCapacity;
      if (account.Renown < def.Cost) return CommandResult.Unaffordable;
      account.Renown -= def.Cost;
      // A fallen company is revived in place rather than added again, so each commander appears at
      // most once per account.
      if (existing != null) existing.Fallen = false;
      else account.Companies.Add(new Company { Commander = commander });
      Revision++;
      return CommandResult.Hired;
    }
    /// <summary>
    /// Removes the company whether it is fallen or active, and refunds nothing.
    /// </summary>
    internal CommandResult Dismiss(ulong player, int commander, double now) {
      if (commander < 0 || commander >= GauntletCommandRoster.Commanders.Length) return CommandResult.Unknown;
      var account = Get(player);
      if (Throttle(account, now)) return CommandResult.Throttled;
      var company = account.Find(commander); if (company == null) return CommandResult.NotCommanding;
      account.Companies.Remove(company); Revision++;
      return CommandResult.Dismissed;
    }
    /// <summary>
    /// Does not create an account, and returns false when the company is missing or already fallen,
    /// so repeated deaths report only once.
    /// </summary>
    internal bool Fall(ulong player, int commander) {
      if (!accounts.TryGetValue(player, out var account)) return false;
      var company = account.Find(commander); if (company == null || company.Fallen) return false;
      company.Fallen = true; Revision++;
      return true;
    }
    /// <summary>
    /// Removed companies have their cost refunded. The returned list tells the caller which player
    /// and commander pairs were removed.
    /// </summary>
    internal List<(ulong Player, int Commander)> EnforceCapacity(int capacity) {
      var displaced = new List<(ulong, int)>();
      // Walks backwards so RemoveAt does not shift indices still to be visited, and stops as soon
      // as the active count fits. For example, with a cap of 2 and active [A, B, C], only C is
      // refunded and removed.
      foreach (var pair in accounts) for (var i = pair.Value.Companies.Count - 1; pair.Value.Active > Math.Max(1, capacity) && i >= 0; i--) {
        var company = pair.Value.Companies[i]; if (company.Fallen) continue;
        long cost = GauntletCommandRoster.Commanders[company.Commander].Cost;
        // Clamping before adding keeps the refund from overflowing past long.MaxValue.
        pair.Value.Renown = Math.Min(long.MaxValue - cost, pair.Value.Renown) + cost;
        pair.Value.Companies.RemoveAt(i); Revision++; displaced.Add((pair.Key, company.Commander));
      }
      return displaced;
    }
    /// <summary>
    /// Revision keeps increasing across resets, so a cleared ledger still reads as changed.
    /// </summary>
    internal void Reset() { accounts.Clear(); Revision++; }
  }
}
