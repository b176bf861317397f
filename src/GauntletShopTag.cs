/*
 * Tags a gauntlet shop object with its offered pickup; its slot is computed from its current
 * position each time Slot is read.
 */
using RoR2;
using UnityEngine;

namespace BazaarGauntlet;

internal sealed class GauntletShopTag : MonoBehaviour
{
    internal UniquePickup Offer;
    internal int Slot => GauntletShop.SlotAt(transform.position);

    private void Start()
    {
        if (Slot == GauntletShop.Ready)
        {
            // This slot keeps its interaction but renders nothing.
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                renderer.forceRenderingOff = true;
        }
    }
}
