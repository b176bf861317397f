/*
 * Holds the saved condition of one module: whether it is built or destroyed, its current and
 * maximum health, and its ground offset.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HG;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace BazaarGauntlet;

[Serializable]
internal sealed class FortressModuleState
{
    public bool Built;
    public bool Destroyed;
    public float Health;
    public float Maximum;
    public float GroundOffset;
}
