/*
 * Counts a round's spawns and defeats against a target of at least 1. Live enemies are held in a
 * set, so a duplicate spawn or a removal of an unknown enemy returns false. Complete requires
 * Spawned to reach Target and Defeated to equal it.
 */
using System;
using System.Collections.Generic;

namespace BazaarGauntlet {
    // Counts a round's enemies against a fixed target.
    internal sealed class GauntletQuotaLedger<T> {
        internal int Target { get; }
        internal int Spawned { get; private set; }
        internal int Defeated { get; private set; }
        internal bool Full { get { return Spawned>=Target; } }
        internal bool Complete { get { return Full && Defeated==Target; } }
        private readonly HashSet<T> active=new HashSet<T>();
        internal GauntletQuotaLedger(int target) { Target=Math.Max(1,target); }
        internal bool Spawn(T enemy) {
            if (Full || !active.Add(enemy)) return false;
            Spawned++; return true;
        }
        /// <summary>
        /// A defeat keeps its spawn counted, so its slot stays used. Example: with a target of 3,
        /// spawning A, B and C and despawning B drops Spawned to 2, which frees one slot.
        /// </summary>
        internal bool Defeat(T enemy) { if (!active.Remove(enemy)) return false; Defeated++; return true; }
        // Returning an unvanquished candidate to the pool restores its capacity.
        internal bool Despawn(T enemy) { if (!active.Remove(enemy)) return false; Spawned--; return true; }
    }

}
