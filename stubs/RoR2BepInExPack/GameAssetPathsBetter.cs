// Stand-in for RoR2BepInExPack's GameAssetPathsBetter: string constants holding the game's asset keys, one class per
// asset folder, each field named after the asset file (the callers and the content bootstrap look them up by name).
namespace RoR2BepInExPack.GameAssetPathsBetter
{
    public static partial class RoR2_Base_Engi { public const string EngiTurretBody_prefab = "RoR2/Base/Engi/EngiTurretBody.prefab", EngiTurretMaster_prefab = "RoR2/Base/Engi/EngiTurretMaster.prefab"; }
    public static partial class RoR2_DLC1_GameModes_InfiniteTowerRun { public const string InfiniteTowerRun_prefab = "RoR2/DLC1/GameModes/InfiniteTowerRun/InfiniteTowerRun.prefab"; }
    public static partial class RoR2_Base_ClassicRun { public const string ClassicRun_prefab = "RoR2/Base/ClassicRun/ClassicRun.prefab"; }
    public static partial class RoR2_Base_Chest1 { public const string Chest1_prefab = "RoR2/Base/Chest1/Chest1.prefab", iscChest1_asset = "RoR2/Base/Chest1/iscChest1.asset"; }
    public static partial class RoR2_DLC1_OptionPickup { public const string OptionPickup_prefab = "RoR2/DLC1/OptionPickup/OptionPickup.prefab"; }
    public static partial class RoR2_Base_UI { public const string ClassicRunInfoHudPanel_prefab = "RoR2/Base/UI/ClassicRunInfoHudPanel.prefab"; }
    public static partial class RoR2_Base_Common_VFX { public const string OmniExplosionVFX_prefab = "RoR2/Base/Common/VFX/OmniExplosionVFX.prefab"; }
    public static partial class RoR2_Base_Lightning { public const string LightningStrikeImpact_prefab = "RoR2/Base/Lightning/LightningStrikeImpact.prefab"; }
    public static partial class RoR2_Base_LunarShopTerminal { public const string LunarShopTerminal_prefab = "RoR2/Base/LunarShopTerminal/LunarShopTerminal.prefab"; }
    public static partial class RoR2_Base_PortalShop { public const string PortalShop_prefab = "RoR2/Base/PortalShop/PortalShop.prefab"; }
    public static partial class RoR2_Base_Scrapper { public const string iscScrapper_asset = "RoR2/Base/Scrapper/iscScrapper.asset"; }
    public static partial class RoR2_Base_Shaders { public const string HGStandard_shader = "RoR2/Base/Shaders/HGStandard.shader"; }
    public static partial class RoR2_Base_Common_TerrainTextures { public const string texGPGrassTerrain_png = "RoR2/Base/Common/TerrainTextures/texGPGrassTerrain.png", texGPGrassTerrainNormal_png = "RoR2/Base/Common/TerrainTextures/texGPGrassTerrainNormal.png"; }
    public static partial class RoR2_Base_Drones { public const string Drone1Broken_prefab = "RoR2/Base/Drones/Drone1Broken.prefab", Drone2Broken_prefab = "RoR2/Base/Drones/Drone2Broken.prefab", MissileDroneBroken_prefab = "RoR2/Base/Drones/MissileDroneBroken.prefab"; }
    public static partial class RoR2_DLC3_MealPrep { public const string MealPrep_prefab = "RoR2/DLC3/MealPrep/MealPrep.prefab"; }
    public static partial class RoR2_Base_LunarCauldrons { public const string LunarCauldron__WhiteToGreen_prefab = "RoR2/Base/LunarCauldrons/LunarCauldron, WhiteToGreen.prefab", LunarCauldron__GreenToRed_Variant_prefab = "RoR2/Base/LunarCauldrons/LunarCauldron, GreenToRed Variant.prefab", LunarCauldron__RedToWhite_Variant_prefab = "RoR2/Base/LunarCauldrons/LunarCauldron, RedToWhite Variant.prefab"; }
    public static partial class RoR2_Base_Duplicator { public const string iscDuplicator_asset = "RoR2/Base/Duplicator/iscDuplicator.asset"; }
    public static partial class RoR2_Base_DuplicatorLarge { public const string iscDuplicatorLarge_asset = "RoR2/Base/DuplicatorLarge/iscDuplicatorLarge.asset"; }
    public static partial class RoR2_Base_DuplicatorMilitary { public const string iscDuplicatorMilitary_asset = "RoR2/Base/DuplicatorMilitary/iscDuplicatorMilitary.asset"; }
    public static partial class RoR2_Base_ShrineCleanse { public const string iscShrineCleanse_asset = "RoR2/Base/ShrineCleanse/iscShrineCleanse.asset"; }
    public static partial class RoR2_DLC2_ShrineRestack { public const string iscShrineRestack_asset = "RoR2/DLC2/ShrineRestack/iscShrineRestack.asset"; }
    public static partial class RoR2_DLC3_TripleDroneShop { public const string iscTripleDroneShop_asset = "RoR2/DLC3/TripleDroneShop/iscTripleDroneShop.asset"; }
    public static partial class RoR2_DLC3_DroneAssemblyStation { public const string iscDroneAssemblyStation_asset = "RoR2/DLC3/DroneAssemblyStation/iscDroneAssemblyStation.asset"; }
    public static partial class RoR2_DLC3_DroneCombinerStation { public const string iscDroneCombinerStation_asset = "RoR2/DLC3/DroneCombinerStation/iscDroneCombinerStation.asset"; }
    public static partial class RoR2_DLC3_DroneScrapper { public const string iscDroneScrapper_asset = "RoR2/DLC3/DroneScrapper/iscDroneScrapper.asset"; }
    public static partial class RoR2_Base_GoldChest { public const string iscGoldChest_asset = "RoR2/Base/GoldChest/iscGoldChest.asset"; }
    public static partial class RoR2_Base_EquipmentBarrel { public const string iscEquipmentBarrel_asset = "RoR2/Base/EquipmentBarrel/iscEquipmentBarrel.asset"; }
    public static partial class RoR2_Base_Beetle { public const string cscBeetle_asset = "RoR2/Base/Beetle/cscBeetle.asset", cscBeetleGuardAlly_asset = "RoR2/Base/Beetle/cscBeetleGuardAlly.asset", cscBeetleQueen_asset = "RoR2/Base/Beetle/cscBeetleQueen.asset"; }
    public static partial class RoR2_Base_Lemurian { public const string cscLemurian_asset = "RoR2/Base/Lemurian/cscLemurian.asset"; }
    public static partial class RoR2_Base_LemurianBruiser { public const string cscLemurianBruiser_asset = "RoR2/Base/LemurianBruiser/cscLemurianBruiser.asset"; }
    public static partial class RoR2_Base_Wisp { public const string cscLesserWisp_asset = "RoR2/Base/Wisp/cscLesserWisp.asset"; }
    public static partial class RoR2_Base_GreaterWisp { public const string cscGreaterWisp_asset = "RoR2/Base/GreaterWisp/cscGreaterWisp.asset"; }
    public static partial class RoR2_Base_Golem { public const string cscGolem_asset = "RoR2/Base/Golem/cscGolem.asset"; }
    public static partial class RoR2_Base_Bell { public const string cscBell_asset = "RoR2/Base/Bell/cscBell.asset"; }
    public static partial class RoR2_Base_ClayBruiser { public const string cscClayBruiser_asset = "RoR2/Base/ClayBruiser/cscClayBruiser.asset"; }
    public static partial class RoR2_DLC1_ClayGrenadier { public const string cscClayGrenadier_asset = "RoR2/DLC1/ClayGrenadier/cscClayGrenadier.asset"; }
    public static partial class RoR2_Base_LunarGolem { public const string cscLunarGolem_asset = "RoR2/Base/LunarGolem/cscLunarGolem.asset"; }
    public static partial class RoR2_Base_LunarExploder { public const string cscLunarExploder_asset = "RoR2/Base/LunarExploder/cscLunarExploder.asset"; }
    public static partial class RoR2_Base_RoboBallBoss { public const string cscRoboBallBoss_asset = "RoR2/Base/RoboBallBoss/cscRoboBallBoss.asset", cscRoboBallMini_asset = "RoR2/Base/RoboBallBoss/cscRoboBallMini.asset"; }
    public static partial class RoR2_Base_Titan { public const string cscTitanGolemPlains_asset = "RoR2/Base/Titan/cscTitanGolemPlains.asset"; }
    public static partial class RoR2_Base_Vagrant { public const string cscVagrant_asset = "RoR2/Base/Vagrant/cscVagrant.asset"; }
    public static partial class RoR2_Base_Brother { public const string cscBrother_asset = "RoR2/Base/Brother/cscBrother.asset"; }
    public static partial class RoR2_Base_ScavLunar { public const string cscScavLunar1_asset = "RoR2/Base/ScavLunar/cscScavLunar1.asset"; }
    public static partial class RoR2_DLC1_VoidJailer { public const string cscVoidJailerAlly_asset = "RoR2/DLC1/VoidJailer/cscVoidJailerAlly.asset"; }
    public static partial class RoR2_Base_Nullifier { public const string cscNullifierAlly_asset = "RoR2/Base/Nullifier/cscNullifierAlly.asset"; }
    public static partial class RoR2_DLC1_VoidMegaCrab { public const string cscVoidMegaCrabAlly_asset = "RoR2/DLC1/VoidMegaCrab/cscVoidMegaCrabAlly.asset"; }
}
