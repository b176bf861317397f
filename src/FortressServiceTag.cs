using UnityEngine;

namespace BazaarGauntlet
{
    /// <summary>Network-less service/module identity placed on Golem Plains fortress pickups.</summary>
    internal sealed class FortressServiceTag : MonoBehaviour
    {
        internal FortressController Fortress;
        internal int Module;
        internal int Tier;
        internal bool Market;
        internal int Stock = 1;
    }
}
