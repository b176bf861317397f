using System;
namespace BazaarGauntlet;

internal static class GauntletNetworkPolicy {
    internal const int MaxPacketBytes = 32 * 1024, MaxRequestBytes = 64;
    internal static int CompanyCapacity(int players, int configured) => Math.Max(1, Math.Min(configured, players <= 1 ? 3 : players <= 3 ? 2 : 1));
    internal static bool MatchesRun(uint current, ulong seed, uint requested, ulong requestedSeed) => current != 0 && current == requested && seed == requestedSeed;
    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
internal sealed class GauntletRequestBudget {
    private double tokens = 4, last = double.NaN;
    internal bool Take(double now) {
        // NaN or infinite time must not refill the token bucket
        // or make every later host clock "go backwards".
        if (double.IsNaN(now) || double.IsInfinity(now)) return false;
        // The first packet fixes the server's monotonic origin. Never bank the separate process
        // clocks used by different peers as a long initial refill; steady traffic remains bounded
        // at eight packets per second by the clamps below.
        if (!double.IsNaN(last)) tokens = Math.Min(4, tokens + Math.Max(0, now - last) * 8);
        last = now;
        if (tokens < 1) return false;
        tokens--;
        return true;
    }
}
