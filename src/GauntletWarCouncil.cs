/*
 * Tracks each player's renown and the companies they command, keyed by a numeric player id. Renown
 * comes in through Award, is spent by Hire, and comes back only when EnforceCapacity trims living
 * companies. Companies can be marked fallen and later recovered or rehired. A fallen company stays
 * listed but no longer counts toward capacity. Every state change bumps Revision, so an unchanged
 * Revision means nothing changed since it was last read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BazaarGauntlet
{
    internal sealed class GauntletWarCouncil
    {
        /// <summary>
        /// This is the minimum gap between a player's accepted Hire or Dismiss calls, measured in
        /// the same units as their now argument.
        /// </summary>
        internal const double RequestInterval = 0.15;
        private readonly Dictionary<ulong, Account> accounts = new Dictionary<ulong, Account>();
        internal ulong Revision { get; private set; }
        /// <summary>
        /// This is a live view of the dictionary. Calling Get for a new player adds an entry, so it
        /// must not be called while this is being enumerated.
        /// </summary>
        internal IEnumerable<KeyValuePair<ulong, Account>> Accounts => accounts;
        internal Account Get(ulong player)
        {
            // Accounts are created lazily on first use, and creating one counts as a change. Fall
            // is the only path here that avoids creating one.
            if (!accounts.TryGetValue(player, out Account account)) { accounts[player] = account = new Account(); Revision++; }
            return account;
        }
        internal bool Award(ulong player, long amount)
        {
            // Non-positive amounts are rejected before any account is created.
            if (amount <= 0) return false;
            Account account = Get(player);
            // Both totals saturate at long.MaxValue instead of wrapping. Earned is only ever
            // raised here, so it tracks lifetime income while Renown is the spendable balance.
            account.Renown = account.Renown > long.MaxValue - amount ? long.MaxValue : account.Renown + amount;
            account.Earned = account.Earned > long.MaxValue - amount ? long.MaxValue : account.Earned + amount;
            Revision++;
            return true;
        }
        private static bool Throttle(Account account, double now)
        {
            // The time is recorded only when a request passes, so repeated rejected calls do not
            // push the window forward. With the last accepted call at 10.0, a call at 10.1 is
            // throttled and a call at 10.2 passes. The initial negative infinity lets the first
            // call through.
            if (now - account.LastRequest < RequestInterval) return true;
            account.LastRequest = now;
            return false;
        }
        internal CommandResult Hire(ulong player, int commander, int round, int cycle, int capacity, bool available, double now)
        {
            if (commander < 0 || commander >= GauntletCommandRoster.Commanders.Length) return CommandResult.Unknown;
            Account account = Get(player);
            // The throttle runs before the availability, lock and cost checks, so a request that
            // later fails still uses up the interval.
            if (Throttle(account, now)) return CommandResult.Throttled;
            CommanderDef def = GauntletCommandRoster.Commanders[commander];
            if (!available) return CommandResult.Unavailable;
            if (!GauntletCommandRoster.Unlocked(def.Tier, round, cycle)) return CommandResult.Locked;
            Company existing = account.Find(commander);
            if (existing != null && !existing.Fallen) return CommandResult.AlreadyCommanding;
            // A capacity below 1 is treated as 1. Fallen companies do not count, so a fallen one
            // can be rehired even when the player is at capacity.
            if (account.Active >= Math.Max(1, capacity)) return CommandResult.NoCapacity;
            if (account.Renown < def.Cost) return CommandResult.Unaffordable;
            account.Renown -= def.Cost;
            // Reusing the fallen entry keeps at most one entry per commander. Rehiring charges the
            // full cost again.
            if (existing != null) existing.Fallen = false;
            else account.Companies.Add(new Company { Commander = commander });
            Revision++;
            return CommandResult.Hired;
        }
        internal CommandResult Dismiss(ulong player, int commander, double now)
        {
            if (commander < 0 || commander >= GauntletCommandRoster.Commanders.Length) return CommandResult.Unknown;
            Account account = Get(player);
            if (Throttle(account, now)) return CommandResult.Throttled;
            Company company = account.Find(commander);
            // Fallen companies can be dismissed too, and nothing is refunded here.
            if (company == null) return CommandResult.NotCommanding;
            account.Companies.Remove(company);
            Revision++;
            return CommandResult.Dismissed;
        }
        internal bool Fall(ulong player, int commander)
        {
            if (!accounts.TryGetValue(player, out Account account)) return false;
            Company company = account.Find(commander);
            // Returning false for an already fallen company keeps duplicate death reports from
            // bumping Revision.
            if (company == null || company.Fallen) return false;
            company.Fallen = true;
            Revision++;
            return true;
        }
        internal bool Grant(ulong player, int commander, int capacity)
        {
            Account account = Get(player);
            // Grants are free and bypass throttling and unlock rounds. Capacity here is used as
            // given, not raised to 1, so a capacity of 0 grants nothing.
            if (commander < 0 || commander > 1 || account.Active >= capacity || account.Find(commander) != null) return false;
            account.Companies.Add(new Company { Commander = commander });
            Revision++;
            return true;
        }
        internal bool Recover(ulong player, int commander)
        {
            Company company = Get(player).Find(commander);
            // Unlike Hire, this revives a fallen company at no cost.
            if (company == null || !company.Fallen) return false;
            company.Fallen = false;
            Revision++;
            return true;
        }
        internal List<(ulong Player, int Commander)> EnforceCapacity(int capacity)
        {
            return EnforceCapacity(_ => capacity);
        }
        internal List<(ulong Player, int Commander)> EnforceCapacity(Func<ulong, int> capacity)
        {
            var removed = new List<(ulong, int)>();
            foreach (KeyValuePair<ulong, Account> pair in accounts)
                // Fallen Companies are preserved. Only living entries count against capacity.
                for (int index = pair.Value.Companies.Count - 1; pair.Value.Active > Math.Max(1, capacity(pair.Key)) && index >= 0; index--)
                {
                    // The loop walks backward so the newest companies go first, and RemoveAt never
                    // shifts an index still to be visited. For example, with capacity 1 and
                    // companies [A living, B fallen, C living], C is removed and the loop stops
                    // once Active is 1.
                    Company company = pair.Value.Companies[index];
                    if (company.Fallen) continue;
                    // The refund is the roster Cost, the same amount Hire charges.
                    long refund = GauntletCommandRoster.Commanders[company.Commander].Cost;
                    // Saturate the refund instead of failing the whole pass.
                    pair.Value.Renown = Math.Min(long.MaxValue - refund, pair.Value.Renown) + refund;
                    pair.Value.Companies.RemoveAt(index);
                    Revision++;
                    removed.Add((pair.Key, company.Commander));
                }
            return removed;
        }
        /// <summary>
        /// This drops every account, including balances and companies.
        /// </summary>
        internal void Reset() { accounts.Clear(); Revision++; }

        /// <summary>
        /// Commander is an index into GauntletCommandRoster.Commanders.
        /// </summary>
        internal sealed class Company { internal int Commander; internal bool Fallen; }
        internal sealed class Account
        {
            internal long Renown, Earned;
            // Per-player throttle rather than one global cooldown, so players
            // cannot suppress one another.
            internal double LastRequest = double.NegativeInfinity;
            /// <summary>
            /// Hire and Grant check Find first, so each commander index appears at most once in
            /// this list.
            /// </summary>
            internal readonly List<Company> Companies = new List<Company>();
            /// <summary>
            /// This is recounted on every access, so it always reflects the current Fallen flags.
            /// </summary>
            internal int Active => Companies.Count(company => !company.Fallen);
            internal Company Find(int commander) => Companies.FirstOrDefault(company => company.Commander == commander);
        }
    }
}
