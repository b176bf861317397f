/*
 * Serializable data shapes for a catalogue of skin and decor cosmetics, each listing named
 * surfaces with a colour and a smoothness.
 */
using System;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
namespace BazaarGauntlet {
	[Serializable] internal sealed class GauntletCosmeticCatalog { public GauntletCosmetic[] Skins=Array.Empty<GauntletCosmetic>(); public GauntletCosmetic[] Decor=Array.Empty<GauntletCosmetic>(); }
	[Serializable] internal sealed class GauntletCosmetic { public string Id,Name; public GauntletCosmeticSurface[] Surfaces=Array.Empty<GauntletCosmeticSurface>(); }
	/// <summary>
	/// Colour channels default to 1 and smoothness to 0.
	/// </summary>
	[Serializable] internal sealed class GauntletCosmeticSurface { public string Name=""; public float R=1,G=1,B=1,Smoothness; }
}
