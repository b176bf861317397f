/*
 * Tracks a capped count of spawned and defeated enemies for one objective; a duplicate spawn, a
 * spawn beyond the target, or an unknown defeat or despawn is rejected with false.
 */
using System;
using System.Collections.Generic;

namespace BazaarGauntlet;

// Arena clears should be driven by tracked objective state, not a native wave/miniboss sentinel.
internal sealed class GauntletQuotaLedger<T>
{
    internal int Target { get; }
    internal int Spawned { get; private set; }
    internal int Defeated { get; private set; }
    internal bool Full => Spawned >= Target;
    /// <summary>
    /// Every target enemy must have spawned and been defeated.
    /// </summary>
    internal bool Complete => Full && Defeated == Target;

    private readonly HashSet<T> active = new();
    /// <summary>
    /// A target below 1 becomes 1, so an empty quota can never count as complete.
    /// </summary>
    internal GauntletQuotaLedger(int target) => Target = Math.Max(1, target);

    internal bool Spawn(T enemy)
    {
        if (Full || !active.Add(enemy)) return false;
        Spawned++;
        return true;
    }

    internal bool Defeat(T enemy)
    {
        if (!active.Remove(enemy)) return false;
        Defeated++;
        return true;
    }

    internal bool Despawn(T enemy)
    {
        if (!active.Remove(enemy)) return false;
        // A despawn frees a slot so a replacement can spawn without being counted as defeated.
        Spawned--;
        return true;
    }
}
