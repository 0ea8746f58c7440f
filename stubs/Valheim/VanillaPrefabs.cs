// Stand-in for the game's own prefab assets: every vanilla prefab the plugin clones or looks up, built by name from one table into MainScene.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SoftReferenceableAssets;
using UnityEngine;
using Object = UnityEngine.Object;

public static class VanillaPrefabs
{
    private enum Kind
    {
        Sfx,
        Vfx,
        Projectile,
        Aoe,
        Status,
        Item,
        Table,
        Piece,
        Pickable,
        Tree,
        Mob,
        Player,
        Trader,
        Spawner,
        Location,
        Env,
        Biome,
        Event
    }

    // One row per vanilla name. The spec's first word is the row's shape (item type, faction, piece shape,
    // status class, biome...), then key=value settings (lists comma separated, amounts as name:number) and flags.
    private static readonly (string Name, Kind Kind, string Spec)[] Table =
    {
        // ---- sounds and visual effects
        ("sfx_arrow_hit", Kind.Sfx, ""), ("sfx_rock_hit", Kind.Sfx, ""), ("sfx_rock_destroyed", Kind.Sfx, ""), ("sfx_wood_blocked", Kind.Sfx, ""),
        ("sfx_wood_hit", Kind.Sfx, ""), ("sfx_ice_destroyed", Kind.Sfx, ""), ("sfx_greydwarf_alerted", Kind.Sfx, "pitch=0.9,1.1"),
        ("sfx_bow_draw", Kind.Sfx, ""), ("sfx_bow_fire", Kind.Sfx, ""), ("sfx_coins_placed", Kind.Sfx, ""), ("sfx_consume", Kind.Sfx, ""),
        ("sfx_eat", Kind.Sfx, ""), ("sfx_gui_craftitem", Kind.Sfx, ""), ("sfx_icestaff_start", Kind.Sfx, ""), ("sfx_pickable_pick", Kind.Sfx, ""),
        ("sfx_snow_hit_transient", Kind.Sfx, ""), ("sfx_stafffrostorbs_cast", Kind.Sfx, ""), ("sfx_creature_hit", Kind.Sfx, "pitch=0.9,1.1"),
        ("sfx_footstep", Kind.Sfx, "pitch=0.9,1.1 vol=0.5,0.7"), ("sfx_fire_loop", Kind.Sfx, "loop"),
        ("vfx_arrowhit", Kind.Vfx, "sub=2 light"), ("vfx_HitSparks", Kind.Vfx, "sub=1"), ("vfx_blocked", Kind.Vfx, "sub=1 light"),
        ("vfx_RockDestroyed", Kind.Vfx, "sub=2 color=0.5,0.5,0.5"), ("vfx_Steam", Kind.Vfx, "color=0.9,0.9,0.9"),
        ("vfx_FireAddFuel", Kind.Vfx, "light color=1,0.6,0.2"), ("vfx_ice_destroyed", Kind.Vfx, "sub=1 color=0.7,0.85,1"),
        ("vfx_Potion_health_medium", Kind.Vfx, "light color=1,0.2,0.2"), ("vfx_Potion_stamina_medium", Kind.Vfx, "light color=1,0.9,0.2"),
        ("vfx_HealthUpgrade", Kind.Vfx, "sub=1 light color=1,0.3,0.3"), ("vfx_BombBlob_explode_frost", Kind.Vfx, "sub=2 light color=0.6,0.8,1"),
        ("vfx_ColdBall_Hit", Kind.Vfx, "sub=1 color=0.6,0.8,1"), ("vfx_ColdBall_launch", Kind.Vfx, "color=0.6,0.8,1"),
        ("vfx_Harpooned", Kind.Vfx, "ttl=4"), ("vfx_blob_frost_death", Kind.Vfx, "sub=1 color=0.6,0.8,1"),
        ("vfx_blob_frost_hit", Kind.Vfx, "color=0.6,0.8,1"), ("vfx_bow_fire", Kind.Vfx, ""),
        ("vfx_dragon_ice_hit", Kind.Vfx, "sub=2 color=0.6,0.8,1"), ("vfx_firetreecut_snow", Kind.Vfx, "sub=1 color=1,1,1"),
        ("vfx_footstep_dust", Kind.Vfx, "ttl=1 color=0.6,0.5,0.4"), ("vfx_creature_death", Kind.Vfx, "sub=1 color=0.4,0.1,0.1"),
        ("vfx_Place_wood", Kind.Vfx, "sub=1 color=0.6,0.45,0.3"), ("fx_fireskeleton_nova", Kind.Vfx, "sub=3 light color=1,0.5,0.1"),

        // ---- projectiles and area attacks
        ("bow_projectile", Kind.Projectile, "dmg=pierce:22 grav=2 hit=vfx_arrowhit,sfx_arrow_hit stay"),
        ("bow_projectile_frost", Kind.Projectile, "dmg=pierce:20,frost:12 grav=2 hit=vfx_arrowhit,vfx_blob_frost_hit,sfx_arrow_hit stay"),
        ("Imp_fireball_projectile", Kind.Projectile, "dmg=fire:25,blunt:5 aoe=1 ttl=5 light hit=fx_fireskeleton_nova,sfx_rock_hit"),
        ("DvergerStaffIce_projectile", Kind.Projectile, "dmg=frost:30,pierce:10 ttl=3 hit=vfx_ColdBall_Hit,sfx_ice_destroyed"),
        ("staff_iceshard_projectile", Kind.Projectile, "dmg=frost:25,pierce:10 ttl=2 hit=vfx_ColdBall_Hit,sfx_ice_destroyed"),
        ("troll_throw_projectile", Kind.Projectile, "dmg=blunt:50 aoe=2 grav=10 size=0.8 hit=vfx_RockDestroyed,sfx_rock_destroyed"),
        ("Greydwarf_throw_projectile", Kind.Projectile, "dmg=blunt:10 grav=10 size=0.2 hit=sfx_rock_hit"),
        ("GoblinSpear_projectile", Kind.Projectile, "dmg=pierce:40 grav=6 size=0.1,0.1,1.8 hit=vfx_arrowhit,sfx_arrow_hit stay"),
        ("SpearFlint_projectile", Kind.Projectile, "dmg=pierce:20 grav=6 size=0.1,0.1,1.8 hit=vfx_arrowhit,sfx_arrow_hit stay respawn"),
        ("SpearWolfFang_projectile", Kind.Projectile, "dmg=pierce:35 grav=6 size=0.1,0.1,1.8 hit=vfx_arrowhit,sfx_arrow_hit stay respawn"),
        ("SpearChitin_projectile", Kind.Projectile, "dmg=pierce:45 grav=4 size=0.1,0.1,1.8 hit=vfx_Harpooned,sfx_arrow_hit respawn"),
        ("DvergerStaffFire_fire_aoe", Kind.Aoe, "dmg=fire:12 radius=3 ttl=4 interval=1 hit=vfx_HitSparks"),
        ("Fenring_attack_flames_aoe", Kind.Aoe, "dmg=fire:15 radius=2 box=2,2,5 ttl=2 interval=0.5 hit=vfx_HitSparks"),

        // ---- status effects (ObjectDB.m_StatusEffects)
        ("Rested", Kind.Status, "SE_Rested ttl=300 regen=1.5"), ("Burning", Kind.Status, "SE_Stats ttl=5"),
        ("Frost", Kind.Status, "SE_Stats ttl=5 speed=-0.3"), ("Wet", Kind.Status, "SE_Stats ttl=60 regen=0.85"),
        ("Cold", Kind.Status, "SE_Stats ttl=0 regen=0.75"), ("Freezing", Kind.Status, "SE_Stats ttl=0 regen=0.5"),
        ("Poison", Kind.Status, "SE_Stats ttl=10"), ("Tared", Kind.Status, "SE_Stats ttl=10 speed=-0.5"),
        ("SE_BeltStrength", Kind.Status, "SE_Stats carry=150"), ("SE_MeadFrostResist", Kind.Status, "SE_Stats ttl=600 mods=frost:Resistant"),

        // ---- the build tools' piece tables (filled by the pieces below)
        ("_HammerPieceTable", Kind.Table, "cats=Misc,Crafting,BuildingWorkbench,BuildingStonecutter,Furniture"),
        ("_CultivatorPieceTable", Kind.Table, "nocats"),

        // ---- materials, food, treasure and trophies
        ("Wood", Kind.Item, "Material weight=2"), ("Resin", Kind.Item, "Material weight=0.3"),
        ("Stone", Kind.Item, "Material weight=2"), ("Coins", Kind.Item, "Material stack=999 weight=0 value=1"),
        ("Coal", Kind.Item, "Material weight=2"), ("Chain", Kind.Item, "Material weight=2 value=10"), ("Sap", Kind.Item, "Material weight=0.5"),
        ("Crystal", Kind.Item, "Material weight=1"), ("Eitr", Kind.Item, "Material weight=0.5"), ("Dandelion", Kind.Item, "Material weight=0.1"),
        ("FirCone", Kind.Item, "Material weight=0.2"), ("CarrotSeeds", Kind.Item, "Material weight=0.1 stack=100"),
        ("TurnipSeeds", Kind.Item, "Material weight=0.1 stack=100"), ("RawMeat", Kind.Item, "Material weight=1 stack=20 cook"),
        ("DeerMeat", Kind.Item, "Material weight=1 stack=20 cook"), ("DeerHide", Kind.Item, "Material weight=1"),
        ("HardAntler", Kind.Item, "Material weight=1"), ("WolfPelt", Kind.Item, "Material weight=1"),
        ("LeatherScraps", Kind.Item, "Material weight=0.5"), ("MooseHide", Kind.Item, "Material weight=1"),
        ("AskHide", Kind.Item, "Material weight=1"), ("ScaleHide", Kind.Item, "Material weight=1"), ("LinenThread", Kind.Item, "Material weight=0.2"),
        ("BarleyFlour", Kind.Item, "Material weight=0.5"), ("ChickenEgg", Kind.Item, "Material weight=0.5 stack=20"),
        ("Iron", Kind.Item, "Material weight=12 stack=30"), ("IronNails", Kind.Item, "Material weight=0.2 stack=100"),
        ("Bronze", Kind.Item, "Material weight=10 stack=30"), ("BronzeNails", Kind.Item, "Material weight=0.2 stack=100"),
        ("Silver", Kind.Item, "Material weight=12 stack=30"), ("SilverOre", Kind.Item, "Material weight=10 stack=30"),
        ("BlackMetal", Kind.Item, "Material weight=12 stack=30"), ("Gold", Kind.Item, "Material weight=12 stack=30"),
        ("FlametalNew", Kind.Item, "Material weight=12 stack=30"), ("Grausten", Kind.Item, "Material weight=2"),
        ("FineWood", Kind.Item, "Material weight=2"), ("RoundLog", Kind.Item, "Material weight=2"), ("ElderBark", Kind.Item, "Material weight=2"),
        ("YggdrasilWood", Kind.Item, "Material weight=2"), ("Blackwood", Kind.Item, "Material weight=2"),
        ("Frostwood", Kind.Item, "Material weight=2"), ("Carapace", Kind.Item, "Material weight=1"),
        ("BlackCore", Kind.Item, "Material weight=2 stack=10"), ("FreezeGland", Kind.Item, "Material weight=0.3"),
        ("FrostCore", Kind.Item, "Material weight=2 stack=10"), ("Needle", Kind.Item, "Material weight=0.1 stack=100"),
        ("Bloodbag", Kind.Item, "Material weight=0.5"), ("CharredBone", Kind.Item, "Material weight=0.5"),
        ("WitheredBone", Kind.Item, "Material weight=0.5"), ("BellFragment", Kind.Item, "Material weight=1"),
        ("DvergrKeyFragment", Kind.Item, "Material weight=0.5"), ("AncientSeed", Kind.Item, "Material weight=1 stack=10"),
        ("DragonEgg", Kind.Item, "Material weight=200 stack=1"), ("DragonTear", Kind.Item, "Material weight=1 stack=30"),
        ("QueenDrop", Kind.Item, "Material weight=1 stack=1"), ("YagluthDrop", Kind.Item, "Material weight=1 stack=1"),
        ("FaderDrop", Kind.Item, "Material weight=1 stack=1"), ("GoblinTotem", Kind.Item, "Material weight=1 stack=10"),
        ("Amber", Kind.Item, "Misc weight=0.1 value=5"), ("AmberPearl", Kind.Item, "Misc weight=0.1 value=10"),
        ("Ruby", Kind.Item, "Misc weight=0.1 value=20"), ("SilverNecklace", Kind.Item, "Misc weight=0.1 value=30"),
        ("CryptKey", Kind.Item, "Misc weight=1 stack=1"), ("HildirKey_forestcrypt", Kind.Item, "Misc weight=1 stack=1"),
        ("HildirKey_mountaincave", Kind.Item, "Misc weight=1 stack=1"), ("HildirKey_plainsfortress", Kind.Item, "Misc weight=1 stack=1"),
        ("Raspberry", Kind.Item, "Consumable food=7,20,600"), ("Blueberries", Kind.Item, "Consumable food=8,25,600"),
        ("Cloudberry", Kind.Item, "Consumable food=13,40,900"), ("Honey", Kind.Item, "Consumable food=8,35,900"),
        ("Carrot", Kind.Item, "Consumable food=10,32,900"), ("Turnip", Kind.Item, "Consumable food=18,55,1200"),
        ("Mushroom", Kind.Item, "Consumable food=15,15,900"), ("MushroomJotunPuffs", Kind.Item, "Consumable food=25,25,1200"),
        ("Vineberry", Kind.Item, "Consumable food=30,30,1200"), ("RoyalJelly", Kind.Item, "Consumable food=45,45,1500"),
        ("CookedMeat", Kind.Item, "Consumable food=30,10,1200 cook"), ("CookedDeerMeat", Kind.Item, "Consumable food=35,12,1200 cook"),
        ("Bread", Kind.Item, "Consumable food=23,70,1800"), ("TurnipStew", Kind.Item, "Consumable food=30,10,1600"),
        ("QueensJam", Kind.Item, "Consumable food=14,44,1200"), ("Eyescream", Kind.Item, "Consumable food=21,65,1500"),
        ("LoxPie", Kind.Item, "Consumable food=80,26,3000"), ("LoxPieUncooked", Kind.Item, "Material weight=4 stack=10"),
        ("MeadBaseFrostResist", Kind.Item, "Material weight=4 stack=10"),
        ("MeadFrostResist", Kind.Item, "Consumable stack=10 consume=SE_MeadFrostResist"), ("TrophyDeer", Kind.Item, "Trophy weight=2 value=5"),
        ("TrophyGreydwarf", Kind.Item, "Trophy weight=1 value=5"), ("TrophyGreydwarfBrute", Kind.Item, "Trophy weight=2 value=10"),
        ("TrophyGreydwarfShaman", Kind.Item, "Trophy weight=2 value=10"), ("TrophyFrostTroll", Kind.Item, "Trophy weight=2 value=20"),
        ("TrophyWolf", Kind.Item, "Trophy weight=1 value=10"), ("TrophyGoblin", Kind.Item, "Trophy weight=1 value=20"),
        ("TrophyGoblinShaman", Kind.Item, "Trophy weight=1 value=30"), ("TrophyCultist", Kind.Item, "Trophy weight=1 value=30"),
        ("Hair3", Kind.Item, "Customization weight=0"), ("Hair18", Kind.Item, "Customization weight=0"),

        // ---- tools, weapons, ammo and armour
        ("Hammer", Kind.Item, "Tool table=_HammerPieceTable dmg=blunt:2 anim=swing_hammer"),
        ("Cultivator", Kind.Item, "Tool table=_CultivatorPieceTable dmg=blunt:2 anim=swing_hammer craft=piece_workbench:Bronze:5,Wood:5"),
        ("Club", Kind.Item, "OneHandedWeapon dmg=blunt:12 skill=Clubs anim=swing_axe craft=piece_workbench:Wood:6"),
        ("KnifeCopper", Kind.Item, "OneHandedWeapon dmg=slash:16,pierce:8 skill=Knives anim=knife_stab"),
        ("MaceBronze", Kind.Item, "OneHandedWeapon dmg=blunt:35 skill=Clubs anim=swing_axe"),
        ("AxeBlackMetal", Kind.Item, "OneHandedWeapon dmg=slash:60,chop:40 skill=Axes anim=swing_axe"),
        ("SpearFlint", Kind.Item, "OneHandedWeapon dmg=pierce:20 skill=Spears anim=spear_poke alt=spear_throw altproj=SpearFlint_projectile consume"),
        ("SpearWolfFang", Kind.Item, "OneHandedWeapon dmg=pierce:35 skill=Spears anim=spear_poke alt=spear_throw altproj=SpearWolfFang_projectile consume"),
        ("SpearChitin", Kind.Item, "OneHandedWeapon dmg=pierce:45 skill=Spears anim=spear_poke alt=spear_throw altproj=SpearChitin_projectile"),
        ("Battleaxe", Kind.Item, "TwoHandedWeapon dmg=slash:60,chop:40 skill=Axes anim=battleaxe_attack"),
        ("BattleaxeCrystal", Kind.Item, "TwoHandedWeapon dmg=slash:80,chop:40,spirit:20 skill=Axes anim=battleaxe_attack"),
        ("SledgeIron", Kind.Item, "TwoHandedWeapon dmg=blunt:60 skill=Clubs anim=swing_sledge atk=Area"),
        ("THSwordKrom", Kind.Item, "TwoHandedWeapon dmg=slash:120 skill=Swords anim=greatsword"),
        ("FistFenrirClaw", Kind.Item, "TwoHandedWeapon dmg=slash:55 skill=Unarmed anim=fist_punch skin"),
        ("BowHuntsman", Kind.Item, "Bow dmg=pierce:30 skill=Bows anim=bow_fire atk=Projectile ammo=$ammo_arrows model=SilentHunt"),
        ("StaffIceShards", Kind.Item, "TwoHandedWeapon dmg=frost:30,pierce:10 skill=ElementalMagic anim=staff_rapidfire proj=staff_iceshard_projectile eitr=5"),
        ("ArrowFrost", Kind.Item, "Ammo dmg=pierce:26,frost:52 proj=bow_projectile_frost ammo=$ammo_arrows stack=100 weight=0.1"),
        ("HelmetLeather", Kind.Item, "Helmet armor=2 weight=1"), ("HelmetBronze", Kind.Item, "Helmet armor=8 weight=2"),
        ("HelmetIron", Kind.Item, "Helmet armor=14 weight=3"), ("ArmorIronChest", Kind.Item, "Chest armor=20 weight=15 speed=-0.05"),
        ("ArmorIronLegs", Kind.Item, "Legs armor=20 weight=15 speed=-0.05"), ("ArmorPaddedCuirass", Kind.Item, "Chest armor=26 weight=10"),
        ("ArmorPaddedGreaves", Kind.Item, "Legs armor=26 weight=10"), ("CapeDeerHide", Kind.Item, "Shoulder armor=1 weight=4"),
        ("CapeTrollHide", Kind.Item, "Shoulder armor=1 weight=4"), ("CapeWolf", Kind.Item, "Shoulder armor=1 weight=4 mods=frost:Resistant"),
        ("CapeLox", Kind.Item, "Shoulder armor=1 weight=4 mods=frost:Resistant"), ("CapeLinen", Kind.Item, "Shoulder armor=1 weight=4 speed=0.05"),
        ("CapeFeather", Kind.Item, "Shoulder armor=1 weight=4 mods=frost:Resistant"),
        ("BeltStrength", Kind.Item, "Utility weight=2 equip=SE_BeltStrength"), ("Wishbone", Kind.Item, "Utility weight=0.5"),
        ("Demister", Kind.Item, "Utility weight=0.5"),

        // ---- creature attacks (held by the mobs below)
        ("Greydwarf_attack", Kind.Item, "OneHandedWeapon dmg=slash:8 anim=attack ai=2,0,2 mob"),
        ("Greydwarf_throw", Kind.Item, "OneHandedWeapon dmg=blunt:10 anim=throw proj=Greydwarf_throw_projectile ai=20,4,6 mob"),
        ("Greydwarf_elite_attack", Kind.Item, "OneHandedWeapon dmg=blunt:20,slash:10 anim=attack ai=2.5,0,3 mob"),
        ("troll_punch", Kind.Item, "OneHandedWeapon dmg=blunt:50 anim=attack ai=3,0,2 mob"),
        ("troll_groundslam", Kind.Item, "OneHandedWeapon dmg=blunt:60 anim=attack_slam atk=Area ai=4,0,8 mob"),
        ("troll_throw", Kind.Item, "OneHandedWeapon dmg=blunt:50 anim=throw proj=troll_throw_projectile ai=30,8,10 mob"),
        ("troll_log_swing", Kind.Item, "TwoHandedWeapon dmg=blunt:70 anim=log_swing ai=4,0,4 mob"),
        ("GoblinClub", Kind.Item, "OneHandedWeapon dmg=blunt:35 skill=Clubs anim=swing_club ai=2.5,0,2 mob"),
        ("GoblinSpear", Kind.Item, "OneHandedWeapon dmg=pierce:40 skill=Spears anim=spear_throw proj=GoblinSpear_projectile ai=20,5,5 mob"),
        ("GoblinArcher_bow", Kind.Item, "Bow dmg=pierce:30 skill=Bows anim=bow_fire proj=bow_projectile ai=30,8,4 mob"),
        ("GoblinShaman_fireball", Kind.Item, "TwoHandedWeapon dmg=fire:40 anim=staff_fireball proj=Imp_fireball_projectile ai=20,5,6 mob"),
        ("Wolf_Attack1", Kind.Item, "OneHandedWeapon dmg=slash:20 anim=attack_bite ai=2,0,1.5 mob"),
        ("Wolf_Attack2", Kind.Item, "OneHandedWeapon dmg=slash:20 anim=attack_bite ai=2,0,2 mob"),
        ("Wolf_Attack3", Kind.Item, "OneHandedWeapon dmg=slash:25 anim=attack_claws ai=3,0,4 mob"),
        ("Fenring_attack_claw", Kind.Item, "OneHandedWeapon dmg=slash:40 anim=attack_claw ai=2.5,0,2 mob"),
        ("Fenring_attack_fireclaw", Kind.Item, "OneHandedWeapon dmg=slash:30,fire:20 anim=attack_claw ai=2.5,0,3 mob"),
        ("Fenring_attack_fireclaw_double", Kind.Item, "OneHandedWeapon dmg=slash:30,fire:20 anim=attack_double ai=2.5,0,5 mob"),
        ("Fenring_attack_flames", Kind.Item, "OneHandedWeapon dmg=fire:30 anim=attack_flames proj=Fenring_attack_flames_aoe ai=6,0,8 mob"),
        ("Fenring_taunt", Kind.Item, "OneHandedWeapon anim=taunt atk=None ai=20,0,15 mob"),
        ("PlayerUnarmed", Kind.Item, "OneHandedWeapon dmg=blunt:6 skill=Unarmed anim=punch ai=1.5,0,1"),
        ("Deer_kick", Kind.Item, "OneHandedWeapon dmg=blunt:5 anim=attack ai=1.5,0,3 mob"),

        // ---- pickables and trees, then the pieces (the hammer's unless table= says otherwise)
        ("Pickable_Carrot", Kind.Pickable, "item=Carrot amount=1"), ("Pickable_Turnip", Kind.Pickable, "item=Turnip amount=1"),
        ("Pickable_Mushroom", Kind.Pickable, "item=Mushroom amount=1 respawn=240 veg=Meadows,BlackForest:2"),
        ("Beech1", Kind.Tree, "hp=60 drops=Wood:2:4 veg=Meadows:6"),
        ("piece_workbench", Kind.Piece, "station cat=Crafting size=2,1,1 req=Wood:10 area=20"),
        ("forge", Kind.Piece, "station cat=Crafting size=2,1.5,1.5 mat=Stone req=Stone:4,Coal:4,Wood:10,Bronze:5 station=piece_workbench"),
        ("piece_stonecutter", Kind.Piece, "station cat=Crafting size=1.5,1,1 mat=Stone req=Wood:10,Iron:2,Stone:4 station=piece_workbench"),
        ("piece_cauldron", Kind.Piece, "station cat=Crafting size=1,1,1 mat=Iron req=Bronze:10 station=piece_workbench"),
        ("piece_MeadCauldron", Kind.Piece, "station cat=Crafting size=1,1,1 mat=Iron req=Bronze:6,Wood:4 station=piece_workbench"),
        ("piece_preptable", Kind.Piece, "station cat=Crafting size=2,1,1 req=FineWood:8,Bronze:2 station=piece_workbench"),
        ("blackforge", Kind.Piece, "station cat=Crafting size=2,2,2 mat=Iron req=Bronze:10,BlackMetal:10,YggdrasilWood:5 station=piece_workbench"),
        ("piece_magetable", Kind.Piece, "station cat=Crafting size=2,1,1 req=YggdrasilWood:15,Sap:10,BlackCore:2 station=piece_workbench"),
        ("piece_cookingstation", Kind.Piece, "cook cat=Crafting slots=2 req=Wood:2 cooks=RawMeat:CookedMeat,DeerMeat:CookedDeerMeat"),
        ("piece_cookingstation_iron", Kind.Piece, "cook cat=Crafting mat=Iron slots=4 req=Iron:2 station=forge cooks=RawMeat:CookedMeat,DeerMeat:CookedDeerMeat"),
        ("piece_oven", Kind.Piece, "cook cat=Crafting mat=Stone slots=4 nofire req=Stone:15,Iron:4 station=piece_workbench cooks=LoxPieUncooked:LoxPie"),
        ("fermenter", Kind.Piece, "fermenter cat=Crafting size=1,1.3,1 req=FineWood:30,Bronze:5,Resin:10 station=forge ferments=MeadBaseFrostResist:MeadFrostResist"),
        ("fire_pit", Kind.Piece, "fire cat=Misc size=1.5,0.3,1.5 mat=Stone req=Stone:5,Wood:2 fuel=Wood comfort=1:Fire"),
        ("hearth", Kind.Piece, "fire cat=Furniture size=3,1,2 mat=Stone req=Stone:15,Iron:4 station=piece_stonecutter fuel=Wood comfort=2:Fire"),
        ("piece_walltorch", Kind.Piece, "torch cat=Furniture size=0.2,0.6,0.3 req=Wood:1,Resin:2 fuel=Resin"),
        ("piece_groundtorch_wood", Kind.Piece, "torch cat=Furniture size=0.2,1.8,0.2 req=Wood:2,Resin:2 fuel=Resin"),
        ("piece_brazierceiling01", Kind.Piece, "torch cat=Furniture size=0.6,0.8,0.6 mat=Iron req=Bronze:5,Coal:2 station=forge fuel=Coal"),
        ("piece_chest_wood", Kind.Piece, "chest cat=Furniture size=1.2,0.8,0.7 req=Wood:10 grid=5,2"),
        ("piece_chest", Kind.Piece, "chest cat=Furniture size=1.6,1,0.9 mat=Iron req=FineWood:10,Iron:2 station=forge grid=6,4"),
        ("piece_chair", Kind.Piece, "chair cat=Furniture size=0.5,1,0.5 req=Wood:2 comfort=1:Chair"),
        ("piece_chair02", Kind.Piece, "chair cat=Furniture size=0.7,1.3,0.7 req=FineWood:4,DeerHide:2 comfort=2:Chair"),
        ("piece_bench01", Kind.Piece, "chair cat=Furniture size=2,0.6,0.5 req=Wood:8 comfort=1:Chair"),
        ("piece_logbench01", Kind.Piece, "chair cat=Furniture size=2,0.5,0.6 req=RoundLog:6 comfort=1:Chair"),
        ("piece_gift1", Kind.Piece, "deco cat=Misc size=0.5,0.4,0.5 req=Wood:2 comfort=1:None"),
        ("piece_gift2", Kind.Piece, "deco cat=Misc size=0.6,0.5,0.6 req=Wood:2 comfort=1:None"),
        ("piece_gift3", Kind.Piece, "deco cat=Misc size=0.8,0.6,0.8 req=Wood:2 comfort=1:None"),
        ("piece_xmastree", Kind.Piece, "deco cat=Misc size=2,4,2 req=FineWood:10,Resin:5 comfort=2:None"),
        ("piece_xmasgarland", Kind.Piece, "deco cat=Misc size=3,0.4,0.2 req=FirCone:5,Resin:2 comfort=1:None"),
        ("piece_mistletoe", Kind.Piece, "deco cat=Misc size=0.4,0.6,0.4 req=Wood:1 comfort=1:None"),
        ("woodwall", Kind.Piece, "block size=2,2,0.2 req=Wood:2 snap"), ("wood_wall_half", Kind.Piece, "block size=2,1,0.2 req=Wood:1 snap"),
        ("wood_wall_quarter", Kind.Piece, "block size=1,1,0.2 req=Wood:1 snap"),
        ("wood_wall_log", Kind.Piece, "block size=2,0.5,0.3 req=RoundLog:2 snap"),
        ("wood_wall_log_4x0.5", Kind.Piece, "block size=4,0.5,0.3 req=RoundLog:4 snap"),
        ("wood_wall_roof", Kind.Piece, "block size=2,1,0.2 req=Wood:2 snap"),
        ("wood_wall_roof_upsidedown", Kind.Piece, "block size=2,1,0.2 req=Wood:2 snap"),
        ("wood_wall_roof_top", Kind.Piece, "block size=2,0.5,0.2 req=Wood:2 snap"),
        ("wood_wall_roof_45", Kind.Piece, "block size=2,2,0.2 req=Wood:2 snap"),
        ("wood_wall_roof_45_upsidedown", Kind.Piece, "block size=2,2,0.2 req=Wood:2 snap"),
        ("wood_wall_roof_top_45", Kind.Piece, "block size=2,1,0.2 req=Wood:2 snap"),
        ("wood_wall_roof_67_a", Kind.Piece, "block size=2,3,0.2 req=Wood:2 snap"),
        ("wood_wall_roof_67_upsidedown", Kind.Piece, "block size=2,3,0.2 req=Wood:2 snap"),
        ("wood_wall_roof_top_67", Kind.Piece, "block size=2,1.5,0.2 req=Wood:2 snap"),
        ("wood_floor", Kind.Piece, "block size=2,0.2,2 req=Wood:2 snap"), ("wood_floor_1x1", Kind.Piece, "block size=1,0.2,1 req=Wood:1 snap"),
        ("wood_stair", Kind.Piece, "block size=2,2,2 req=Wood:2 snap"), ("wood_stepladder", Kind.Piece, "block size=1,2,1 req=Wood:3 snap"),
        ("wood_beam", Kind.Piece, "block size=2,0.2,0.2 req=Wood:1 snap"), ("wood_beam_1", Kind.Piece, "block size=1,0.2,0.2 req=Wood:1 snap"),
        ("wood_beam_26", Kind.Piece, "block size=2,1,0.2 req=Wood:1 snap"), ("wood_beam_45", Kind.Piece, "block size=2,2,0.2 req=Wood:1 snap"),
        ("wood_beam_67", Kind.Piece, "block size=1,2,0.2 req=Wood:1 snap"), ("wood_pole", Kind.Piece, "block size=0.2,1,0.2 req=Wood:1 snap"),
        ("wood_pole2", Kind.Piece, "block size=0.2,2,0.2 req=Wood:1 snap"), ("wood_pole_log", Kind.Piece, "block size=0.3,2,0.3 req=RoundLog:1 snap"),
        ("wood_pole_log_4", Kind.Piece, "block size=0.3,4,0.3 req=RoundLog:2 snap"),
        ("wood_log_26", Kind.Piece, "block size=2,1,0.3 req=RoundLog:2 snap"), ("wood_log_45", Kind.Piece, "block size=2,2,0.3 req=RoundLog:2 snap"),
        ("wood_log_67", Kind.Piece, "block size=1,2,0.3 req=RoundLog:2 snap"),
        ("wood_roof", Kind.Piece, "block size=2,1,2 req=Wood:2 snap noroofwear"),
        ("wood_roof_45", Kind.Piece, "block size=2,2,2 req=Wood:2 snap noroofwear"),
        ("wood_roof_67", Kind.Piece, "block size=2,3,1 req=Wood:2 snap noroofwear"),
        ("wood_roof_top", Kind.Piece, "block size=2,0.5,2 req=Wood:2 snap noroofwear"),
        ("wood_roof_top_45", Kind.Piece, "block size=2,1,2 req=Wood:2 snap noroofwear"),
        ("wood_roof_top_67", Kind.Piece, "block size=2,1.5,1 req=Wood:2 snap noroofwear"),
        ("wood_roof_icorner", Kind.Piece, "block size=2,1,2 req=Wood:2 snap noroofwear"),
        ("wood_roof_icorner_45", Kind.Piece, "block size=2,2,2 req=Wood:2 snap noroofwear"),
        ("wood_roof_icorner_67", Kind.Piece, "block size=2,3,2 req=Wood:2 snap noroofwear"),
        ("wood_roof_ocorner", Kind.Piece, "block size=2,1,2 req=Wood:2 snap noroofwear"),
        ("wood_roof_ocorner_45", Kind.Piece, "block size=2,2,2 req=Wood:2 snap noroofwear"),
        ("wood_roof_ocorner_67", Kind.Piece, "block size=2,3,2 req=Wood:2 snap noroofwear"),
        ("woodiron_beam", Kind.Piece, "block size=2,0.2,0.2 mat=Iron req=Wood:2,Iron:1 station=forge snap"),
        ("woodiron_beam_26", Kind.Piece, "block size=2,1,0.2 mat=Iron req=Wood:2,Iron:1 station=forge snap"),
        ("woodiron_beam_45", Kind.Piece, "block size=2,2,0.2 mat=Iron req=Wood:2,Iron:1 station=forge snap"),
        ("woodiron_beam_67", Kind.Piece, "block size=1,2,0.2 mat=Iron req=Wood:2,Iron:1 station=forge snap"),
        ("woodiron_pole", Kind.Piece, "block size=0.2,2,0.2 mat=Iron req=Wood:2,Iron:1 station=forge snap"),
        ("stone_wall_1x1", Kind.Piece, "block cat=BuildingStonecutter size=1,1,1 mat=Stone req=Stone:3 station=piece_stonecutter snap"),
        ("stone_wall_2x1", Kind.Piece, "block cat=BuildingStonecutter size=2,1,1 mat=Stone req=Stone:6 station=piece_stonecutter snap"),
        ("stone_wall_4x2", Kind.Piece, "block cat=BuildingStonecutter size=4,2,1 mat=Stone req=Stone:12 station=piece_stonecutter snap"),
        ("stone_floor", Kind.Piece, "block cat=BuildingStonecutter size=4,1,4 mat=Stone req=Stone:12 station=piece_stonecutter snap"),
        ("stone_floor_2x2", Kind.Piece, "block cat=BuildingStonecutter size=2,0.5,2 mat=Stone req=Stone:6 station=piece_stonecutter snap"),
        ("stone_pillar", Kind.Piece, "block cat=BuildingStonecutter size=1,2,1 mat=Stone req=Stone:5 station=piece_stonecutter snap"),
        ("stone_stair", Kind.Piece, "block cat=BuildingStonecutter size=2,1,2 mat=Stone req=Stone:8 station=piece_stonecutter snap"),
        ("stone_arch", Kind.Piece, "block cat=BuildingStonecutter size=2,1,1 mat=Stone req=Stone:4 station=piece_stonecutter snap"),
        ("wood_door", Kind.Piece, "door size=1.2,2,0.2 req=Wood:4"), ("wood_gate", Kind.Piece, "door size=3,3,0.2 req=Wood:8"),
        ("wood_fence_gate", Kind.Piece, "door size=2,1.2,0.2 req=Wood:4"), ("wood_window", Kind.Piece, "door size=1,1,0.2 req=Wood:2"),
        ("wood_fence", Kind.Piece, "fence size=2,1.2,0.2 req=Wood:2 snap"),
        ("Cart", Kind.Piece, "cart cat=Misc size=1.6,1,2.4 req=Wood:20,BronzeNails:10 hp=400"),
        ("TreasureChest_blackforest", Kind.Piece, "chest treasure size=1,0.8,0.7 grid=5,2 loot=Coins:10:30,Amber:1:2,Ruby:1:1,Resin:2:5"),
        ("TreasureChest_mountaincave", Kind.Piece, "chest treasure size=1,0.8,0.7 grid=5,2 loot=Coins:20:50,SilverNecklace:1:1,Amber:1:3"),
        ("cultivate", Kind.Piece, "cultivate table=_CultivatorPieceTable nocost"),
        ("sapling_carrot", Kind.Piece, "sapling table=_CultivatorPieceTable req=CarrotSeeds:1 grows=Pickable_Carrot"),
        ("sapling_turnip", Kind.Piece, "sapling table=_CultivatorPieceTable req=TurnipSeeds:1 grows=Pickable_Turnip"),
        ("Beech_Sapling", Kind.Piece, "sapling table=_CultivatorPieceTable req=FirCone:1 grows=Beech1 wild"),

        // ---- creatures
        ("Greydwarf", Kind.Mob, "ForestMonsters hp=40 h=1.3 rig=greydwarf items=Greydwarf_attack,Greydwarf_throw drops=Resin:1:2,Wood:1:1,Stone:1:1,TrophyGreydwarf:1:1:5 alert=sfx_greydwarf_alerted ragdoll spawn=BlackForest"),
        ("Greydwarf_Elite", Kind.Mob, "ForestMonsters hp=150 h=1.8 rig=greydwarf items=Greydwarf_elite_attack drops=Resin:1:3,TrophyGreydwarfBrute:1:1:5 alert=sfx_greydwarf_alerted ragdoll"),
        ("Troll", Kind.Mob, "ForestMonsters hp=600 h=4 rig=troll items=troll_punch,troll_groundslam,troll_throw random=troll_log_swing drops=Coins:20:50,TrophyFrostTroll:1:1:5 ragdoll"),
        ("Goblin", Kind.Mob, "PlainsMonsters hp=175 h=1.5 rig=goblin random=GoblinClub,GoblinSpear drops=Coins:5:15,TrophyGoblin:1:1:10 ragdoll"),
        ("GoblinArcher", Kind.Mob, "PlainsMonsters hp=150 h=1.5 rig=goblin items=GoblinArcher_bow,GoblinClub drops=Coins:5:15,TrophyGoblin:1:1:10 ragdoll"),
        ("GoblinShaman", Kind.Mob, "PlainsMonsters hp=100 h=1.4 rig=goblin items=GoblinShaman_fireball drops=Coins:5:15,TrophyGoblinShaman:1:1:10 ragdoll"),
        ("Wolf", Kind.Mob, "MountainMonsters hp=80 h=1.1 rig=wolf items=Wolf_Attack1,Wolf_Attack2,Wolf_Attack3 drops=WolfPelt:1:2,TrophyWolf:1:1:10 tame=RawMeat,DeerMeat ragdoll"),
        ("Deer", Kind.Mob, "AnimalsVeg hp=10 h=1.4 rig=deer items=Deer_kick drops=DeerMeat:1:2,DeerHide:1:2,TrophyDeer:1:1:50 flee ragdoll spawn=Meadows"),
        ("Fenring_Cultist", Kind.Mob, "MountainMonsters hp=400 h=2 rig=cultist items=Fenring_attack_claw,Fenring_attack_fireclaw,Fenring_attack_fireclaw_double,Fenring_attack_flames,Fenring_taunt drops=TrophyCultist:1:1:10,Coins:10:30 ragdoll"),
        ("Haldor", Kind.Trader, "sells=HelmetBronze:1:200,BeltStrength:1:950,Wishbone:1:2000"),
        ("Player", Kind.Player, ""),

        // ---- the Grinch lair's base: a troll cave with its spawner and hoard chest
        ("Spawner_Troll", Kind.Spawner, "mob=Troll level=1,3 respawn=60"),
        ("TrollCave02", Kind.Location, "BlackForest quantity=20 radius=12 delta=3 spawner=Spawner_Troll chest=TreasureChest_mountaincave"),

        // ---- weather, per-biome weather and raids
        ("Clear", Kind.Env, "default wind=0.1,0.6"), ("Misty", Kind.Env, "wind=0.1,0.3"), ("Rain", Kind.Env, "wet wind=0.3,0.8"),
        ("ThunderStorm", Kind.Env, "wet wind=0.6,1"), ("DeepForest Mist", Kind.Env, "wind=0.05,0.2"), ("Snow", Kind.Env, "freezing wind=0.3,0.7"),
        ("SnowStorm", Kind.Env, "freezing wind=0.8,1"), ("Twilight_Snow", Kind.Env, "freezing dark wind=0.3,0.6"),
        ("Ashrain", Kind.Env, "wind=0.3,0.8"),
        ("Meadows", Kind.Biome, "Clear:5,Rain:1,Misty:1,ThunderStorm:0.5"),
        ("BlackForest", Kind.Biome, "DeepForest Mist:4,Rain:1,Misty:1,ThunderStorm:0.5"), ("Swamp", Kind.Biome, "Rain:4,Misty:2,ThunderStorm:1"),
        ("Mountain", Kind.Biome, "Snow:4,SnowStorm:1,Clear:1"), ("Plains", Kind.Biome, "Clear:5,Misty:1,Rain:0.5"),
        ("Mistlands", Kind.Biome, "Misty:5,Rain:1"), ("AshLands", Kind.Biome, "Ashrain:3,Clear:1"),
        ("DeepNorth", Kind.Biome, "Twilight_Snow:3,SnowStorm:1"), ("Ocean", Kind.Biome, "Clear:3,Rain:1,ThunderStorm:1"),
        ("army_eikthyr", Kind.Event, "Meadows,BlackForest keys=defeated_eikthyr mobs=Deer:2:4 duration=90"),
        ("army_theelder", Kind.Event, "Meadows,BlackForest keys=defeated_gdking mobs=Greydwarf:3:5,Greydwarf_Elite:1:2 duration=120"),
        ("foresttrolls", Kind.Event, "Meadows,BlackForest keys=defeated_gdking mobs=Troll:1:1 duration=90"),
        ("wolves", Kind.Event, "Meadows,BlackForest,Mountain keys=defeated_dragon mobs=Wolf:3:5 duration=90 night"),
        ("army_goblin", Kind.Event, "Meadows,BlackForest,Plains keys=defeated_goblinking mobs=Goblin:2:4,GoblinArcher:1:3,GoblinShaman:1:1 duration=120"),
    };

    // Animator clip names per rig, so override controllers find the slots the game's controllers have.
    private static readonly Dictionary<string, string[]> Clips = new Dictionary<string, string[]>
    {
        ["humanoid"] = new[] { "Idle", "Walk", "Run", "Jump", "Attack", "Block", "Death" },
        ["greydwarf"] = new[] { "Idle", "Walk", "Run", "Zombie Attack", "Throw", "Standing Melee Attack Downward", "Death" },
        ["troll"] = new[] { "Idle", "Walk", "Run", "Punch", "Ground Slam", "Throw", "Log Swing", "Death" },
        ["goblin"] = new[] { "Idle", "Walk", "Run", "Sword And Shield Slash", "SpearThrow", "Bow Shoot", "Cast", "Death" },
        ["cultist"] = new[] { "Idle", "Walk", "RunCultist", "TauntCultist", "DoubleClawAttackCultist", "Claw Attack", "Flame Spell Attack", "Death" },
        ["wolf"] = new[] { "C_Idle01", "C_Idle02", "C_Idle03", "C_Idle04", "C_Walk", "C_Walk Left", "C_Walk Right", "C_Run", "C_Run_Left",
            "C_Run_Right", "Jump", "C_Swim_Idle", "C_Swim", "C_Stun", "C_Eat", "C_Hawl", "DIdle Scratch", "C_Attack_Bite_Left",
            "C_Attack_Bite_Right", "C_Attack_Claws", "C_Death" },
        ["deer"] = new[] { "C_Idle01", "C_Idle02", "C_Idle03", "C_Walk", "C_Run", "Jump", "C_Swim", "C_Eat", "C_Death" },
        ["trader"] = new[] { "Idle", "Talk", "Greet" },
    };

    // The attack clips of a creature's controller (else of its rig's): "trigger=clip:seconds", the trigger that plays
    // the clip and the clip's length.
    private static readonly Dictionary<string, string> AttackClips = new Dictionary<string, string>
    {
        ["greydwarf"] = "attack=Zombie Attack:1.3,throw=Throw:1.5",
        ["Greydwarf_Elite"] = "attack=Standing Melee Attack Downward:1.6",
        ["troll"] = "attack=Punch:1.6,attack_slam=Ground Slam:2.2,throw=Throw:2,log_swing=Log Swing:2.2",
        ["goblin"] = "swing_club=Sword And Shield Slash:1.6,spear_throw=SpearThrow:1.5,bow_fire=Bow Shoot:1.3,staff_fireball=Cast:1.6",
        ["cultist"] = "attack_claw=Claw Attack:1.3,attack_double=DoubleClawAttackCultist:1.8,attack_flames=Flame Spell Attack:2.4,taunt=TauntCultist:2.6",
        ["wolf"] = "attack_bite=C_Attack_Bite_Left:1,attack_claws=C_Attack_Claws:1.3",
    };

    // The game's skeleton (the player's and most humanoids'): bone, parent, local position for a 1.8 m body.
    // "Left" bones are mirrored into "Right" ones.
    private static readonly (string Bone, string Parent, float X, float Y, float Z)[] Skeleton =
    {
        ("Hips", "", 0f, 0.95f, 0f), ("Spine", "Hips", 0f, 0.1f, 0f), ("Spine1", "Spine", 0f, 0.12f, 0f),
        ("Spine2", "Spine1", 0f, 0.12f, 0f), ("Neck", "Spine2", 0f, 0.16f, 0f), ("Head", "Neck", 0f, 0.1f, 0f),
        ("Jaw", "Head", 0f, 0.02f, 0.06f),
        ("LeftShoulder", "Spine2", 0.05f, 0.12f, 0f), ("LeftArm", "LeftShoulder", 0.12f, 0f, 0f),
        ("LeftForeArm", "LeftArm", 0.27f, 0f, 0f), ("LeftHand", "LeftForeArm", 0.25f, 0f, 0f),
        ("LeftHandThumb1", "LeftHand", 0.03f, -0.01f, 0.03f), ("LeftHandThumb2", "LeftHandThumb1", 0.03f, 0f, 0.01f),
        ("LeftHandThumb3", "LeftHandThumb2", 0.025f, 0f, 0f),
        ("LeftHandIndex1", "LeftHand", 0.09f, 0f, 0.025f), ("LeftHandIndex2", "LeftHandIndex1", 0.035f, 0f, 0f),
        ("LeftHandIndex3", "LeftHandIndex2", 0.025f, 0f, 0f),
        ("LeftHandMiddle1", "LeftHand", 0.09f, 0f, 0.005f), ("LeftHandMiddle2", "LeftHandMiddle1", 0.04f, 0f, 0f),
        ("LeftHandMiddle3", "LeftHandMiddle2", 0.025f, 0f, 0f),
        ("LeftHandRing1", "LeftHand", 0.085f, 0f, -0.015f), ("LeftHandRing2", "LeftHandRing1", 0.035f, 0f, 0f),
        ("LeftHandRing3", "LeftHandRing2", 0.025f, 0f, 0f),
        ("LeftHandPinky1", "LeftHand", 0.075f, 0f, -0.035f), ("LeftHandPinky2", "LeftHandPinky1", 0.03f, 0f, 0f),
        ("LeftHandPinky3", "LeftHandPinky2", 0.02f, 0f, 0f),
        ("LeftUpLeg", "Hips", 0.1f, -0.05f, 0f), ("LeftLeg", "LeftUpLeg", 0f, -0.42f, 0f),
        ("LeftFoot", "LeftLeg", 0f, -0.4f, 0f), ("LeftToeBase", "LeftFoot", 0f, -0.06f, 0.13f),
    };

    // The cultist's bent legs: a middle and a low leg bone in place of the one lower leg.
    private static readonly (string Bone, string Parent, float X, float Y, float Z)[] BentLegs =
    {
        ("LeftUpLeg", "Hips", 0.1f, -0.05f, 0f), ("Leftmidleg", "LeftUpLeg", 0f, -0.3f, 0.1f),
        ("LeftLowLeg", "Leftmidleg", 0f, -0.3f, -0.15f), ("LeftFoot", "LeftLowLeg", 0f, -0.22f, 0.05f),
        ("LeftToeBase", "LeftFoot", 0f, -0.06f, 0.13f),
    };

    // The Fuling's own bone names (the goblin rig), each beside the bone it stands for.
    private static readonly (string Bone, string Of)[] FulingBones =
    {
        ("spine2", "Spine1"), ("Spine3", "Spine2"), ("spine3", "Spine2"), ("neck", "Neck"), ("head", "Head"),
        ("L.Uarm", "LeftArm"), ("l_upperarm", "LeftArm"), ("L.Larm", "LeftForeArm"), ("l_lowerarm", "LeftForeArm"),
        ("L_Hand", "LeftHand"), ("l_hand", "LeftHand"), ("l_middle1", "LeftHandMiddle1"),
        ("R.Uarm", "RightArm"), ("r_upperarm", "RightArm"), ("R.Larm", "RightForeArm"), ("r_lowerarm", "RightForeArm"),
        ("R_Hand", "RightHand"), ("r_hand", "RightHand"), ("R.Middle1", "RightHandMiddle1"), ("r_middle1", "RightHandMiddle1"),
    };

    private static readonly string[] BoneOrder =
    {
        "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head", "Jaw",
        "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand", "LeftHandThumb1", "LeftHandThumb2", "LeftHandThumb3",
        "LeftHandIndex1", "LeftHandIndex2", "LeftHandIndex3", "LeftHandMiddle1", "LeftHandMiddle2", "LeftHandMiddle3",
        "LeftHandRing1", "LeftHandRing2", "LeftHandRing3", "LeftHandPinky1", "LeftHandPinky2", "LeftHandPinky3",
        "RightShoulder", "RightArm", "RightForeArm", "RightHand", "RightHandThumb1", "RightHandThumb2", "RightHandThumb3",
        "RightHandIndex1", "RightHandIndex2", "RightHandIndex3", "RightHandMiddle1", "RightHandMiddle2", "RightHandMiddle3",
        "RightHandRing1", "RightHandRing2", "RightHandRing3", "RightHandPinky1", "RightHandPinky2", "RightHandPinky3",
        "LeftUpLeg", "LeftLeg", "LeftFoot", "LeftToeBase", "RightUpLeg", "RightLeg", "RightFoot", "RightToeBase"
    };

    private static readonly ItemDrop.ItemData.ItemType[] Held =
    {
        ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon, ItemDrop.ItemData.ItemType.Bow,
        ItemDrop.ItemData.ItemType.Tool
    };

    private static readonly ItemDrop.ItemData.ItemType[] Worn =
    {
        ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs,
        ItemDrop.ItemData.ItemType.Shoulder, ItemDrop.ItemData.ItemType.Utility
    };

    private static readonly ItemDrop.ItemData.ItemType[] Stacked =
    {
        ItemDrop.ItemData.ItemType.Material, ItemDrop.ItemData.ItemType.Consumable, ItemDrop.ItemData.ItemType.Ammo,
        ItemDrop.ItemData.ItemType.Misc
    };

    private static GameObject s_root;
    private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();
    private static readonly Dictionary<string, StatusEffect> s_effects = new Dictionary<string, StatusEffect>();
    private static readonly Dictionary<string, Material> s_materials = new Dictionary<string, Material>();
    private static readonly List<(ItemDrop Item, string Text)> s_recipes = new List<(ItemDrop, string)>();
    private static Texture2D s_blank;
    private static Sprite s_icon;
    private static AudioClip s_clip;

    // Builds the table into MainScene's lists, once (and again after everything was destroyed).
    public static void Load()
    {
        // The game loads these prefabs as authored assets; here all of them are built in code.
        // s_root doubles as the built-once flag, and once it is destroyed Unity's == reads it as
        // null, so the next call clears every list and rebuilds.
        if (s_root != null)
        {
            return;
        }
        MainScene.Prefabs.Clear();
        MainScene.NonNetViewPrefabs.Clear();
        MainScene.Items.Clear();
        MainScene.Recipes.Clear();
        MainScene.StatusEffects.Clear();
        MainScene.Events.Clear();
        MainScene.Locations.Clear();
        MainScene.Vegetation.Clear();
        MainScene.Environments.Clear();
        MainScene.Biomes.Clear();
        MainScene.Spawners.Clear();
        s_prefabs.Clear();
        s_effects.Clear();
        s_materials.Clear();
        s_recipes.Clear();

        // Asleep and kept across scene loads: copies wake, the prefabs never do.
        s_root = new GameObject("_VanillaPrefabs");
        s_root.SetActive(false);
        Object.DontDestroyOnLoad(s_root);
        // This is the only texture any material here gets: 4×4 plain white, so each look is just
        // its shader's colour, where the game's assets carry their own textures.
        s_blank = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "blank" };
        s_blank.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
        s_blank.Apply();
        s_icon = Sprite.Create(s_blank, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        s_icon.name = "icon";
        // Every sound uses this one mono clip of 4410 samples at 44100 Hz, which is 0.1 s long. No
        // sample data is ever written to it, so where the game plays its recordings, this plays
        // that silence.
        s_clip = AudioClip.Create("blank", 4410, 1, 44100, false);

        foreach ((string name, Kind kind, string text) in Table)
        {
            Build(name, kind, new Spec(text));
        }
        // Recipes name their stations, which come after the items.
        foreach ((ItemDrop item, string text) in s_recipes)
        {
            Recipe(item, text);
        }
    }

    private static void Build(string name, Kind kind, Spec s)
    {
        switch (kind)
        {
            case Kind.Sfx: Register(Sfx(name, s), false); break;
            case Kind.Vfx: Register(Vfx(name, s), false); break;
            case Kind.Projectile: Register(Projectile(name, s), true); break;
            case Kind.Aoe: Register(AreaAttack(name, s), true); break;
            case Kind.Status: StatusEffect(name, s); break;
            case Kind.Item: Item(name, s); break;
            case Kind.Table: Register(PieceTable(name, s), false); break;
            case Kind.Piece: Register(Piece(name, s), true); break;
            case Kind.Pickable: Register(Pickable(name, s), true); break;
            case Kind.Tree: Register(Tree(name, s), true); break;
            case Kind.Mob: Register(Mob(name, s), true); break;
            case Kind.Player: Register(Player(name), true); break;
            case Kind.Trader: Register(Trader(name, s), true); break;
            case Kind.Spawner: Register(Spawner(name, s), true); break;
            case Kind.Location: Location(name, s); break;
            case Kind.Env: Environment(name, s); break;
            case Kind.Biome: Biome(name, s); break;
            case Kind.Event: Event(name, s); break;
        }
    }

    // ---------------- effects

    private static GameObject Sfx(string name, Spec s)
    {
        GameObject go = New(name, "effect");
        AudioSource source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = s.Has("loop");
        source.spatialBlend = 1f;
        ZSFX sfx = go.AddComponent<ZSFX>();
        // Missing ranges default to 1,1. So sfx_footstep gets pitch 0.9 to 1.1 and volume 0.5 to
        // 0.7, while sfx_arrow_hit gets a fixed pitch and volume of 1.
        float[] pitch = s.Nums("pitch", 1f, 1f), vol = s.Nums("vol", 1f, 1f);
        sfx.m_audioClips = new[] { s_clip };
        sfx.m_minPitch = pitch[0]; sfx.m_maxPitch = pitch[1];
        sfx.m_minVol = vol[0]; sfx.m_maxVol = vol[1];
        if (!source.loop)
        {
            // One-shot sounds remove themselves after 2 s; looping ones such as sfx_fire_loop have
            // no timer.
            Timeout(go, 2f);
        }
        return go;
    }

    private static GameObject Vfx(string name, Spec s)
    {
        GameObject go = New(name, "effect");
        Color color = s.Color("color", Color.white);
        Emitter(go, color, 12);
        // The game's effects are authored particle setups. Here there is one emitter of 12, plus
        // one extra emitter of 40 at 0.8 of the colour for each count in sub, so vfx_RockDestroyed
        // (sub=2) gets three emitters in all.
        for (int i = 0; i < (int)s.Num("sub"); i++)
        {
            Emitter(Child(go, "sparks" + i, Vector3.zero), color * 0.8f, 40);
        }
        if (s.Has("light"))
        {
            // The light lasts half the effect's life: vfx_arrowhit has no ttl, so it lives 2 s and
            // its light lives 1 s.
            Lamp(go, color, 4f).AddComponent<LightFlicker>().m_ttl = s.Num("ttl", 2f) * 0.5f;
        }
        Timeout(go, s.Num("ttl", 2f));
        return go;
    }

    private static void Timeout(GameObject go, float seconds)
    {
        TimedDestruction timer = go.AddComponent<TimedDestruction>();
        timer.m_timeout = seconds;
        timer.m_triggerOnAwake = true;
    }

    private static void Emitter(GameObject go, Color color, int count)
    {
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = ps.main;
        main.loop = false;
        main.duration = 1f; main.startLifetime = 1f; main.startSize = 0.2f; main.startColor = color;
        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTime = count;
        go.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat("Particles/Standard Unlit", "particle");
    }

    private static GameObject Lamp(GameObject parent, Color color, float range)
    {
        GameObject go = Child(parent, "Point light", new Vector3(0f, 0.3f, 0f));
        Light light = go.AddComponent<Light>();
        light.color = color;
        light.range = range;
        return go;
    }

    private static GameObject Ragdoll(string name, float height)
    {
        GameObject go = New(name, "character");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>().mass = 20f;
        go.AddComponent<Ragdoll>().m_ttl = 8f;
        // The ragdoll is a single box on one rigidbody, where the game's ragdolls are jointed
        // limbs. It is registered as its own networked prefab so that the death effect can name
        // it.
        Box(go, "body", new Vector3(0.4f, height * 0.3f, height * 0.6f), new Vector3(0f, 0.2f, 0f), Mat("Custom/Creature", "creature"), true);
        Register(go, true);
        return go;
    }

    // ---------------- projectiles and area attacks

    private static GameObject Projectile(string name, Spec s)
    {
        GameObject go = New(name, "Default");
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncTransform>();
        Projectile p = go.AddComponent<Projectile>();
        p.m_damage = s.Damage("dmg");
        p.m_aoe = s.Num("aoe");
        p.m_attackForce = 20f;
        p.m_ttl = s.Num("ttl", 4f);
        p.m_gravity = s.Num("grav");
        p.m_rayRadius = 0.1f;
        p.m_stayAfterHitStatic = s.Has("stay");
        p.m_stayTTL = 2f;
        p.m_respawnItemOnHit = s.Has("respawn");
        p.m_hitEffects = Effects(s.List("hit"));
        // This box is hidden on hit. Its size defaults to a 0.25 m cube, and the spears'
        // 0.1,0.1,1.8 makes a long thin shaft along z.
        p.m_hideOnHit = Box(go, "visual", s.Vec("size", Vector3.one * 0.25f), Vector3.zero, Mat("Standard", "projectile"), false);
        if (s.Has("light"))
        {
            Lamp(go, new Color(1f, 0.5f, 0.1f), 3f);
        }
        return go;
    }

    private static GameObject AreaAttack(string name, Spec s)
    {
        GameObject go = New(name, "Default");
        go.AddComponent<ZNetView>();
        Aoe aoe = go.AddComponent<Aoe>();
        aoe.m_damage = s.Damage("dmg");
        aoe.m_radius = s.Num("radius", 3f);
        aoe.m_ttl = s.Num("ttl", 4f);
        aoe.m_hitInterval = s.Num("interval", 1f);
        aoe.m_hitOwner = false;
        aoe.m_hitFriendly = false;
        aoe.m_hitEffects = Effects(s.List("hit"));
        // A box reaching ahead of the area, where it has one ("box=width,height,length").
        if (s.Has("box"))
        {
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = s.Vec("box", Vector3.one);
            // Centring at half the length puts the box's back face on the origin, so box=2,2,5
            // reaches from z 0 to z 5 ahead.
            box.center = new Vector3(0f, 0f, box.size.z / 2f);
        }
        Emitter(Child(go, "flames", Vector3.zero), new Color(1f, 0.5f, 0.1f), 60);
        Lamp(go, new Color(1f, 0.5f, 0.1f), 6f);
        Loop(go);
        return go;
    }

    // A looping sound child, as fires and burning areas have.
    private static void Loop(GameObject parent)
    {
        AudioSource audio = Child(parent, "sfx", Vector3.zero).AddComponent<AudioSource>();
        audio.clip = s_clip;
        audio.loop = true;
    }

    // ---------------- status effects

    private static void StatusEffect(string name, Spec s)
    {
        // Only the shape SE_Rested gets its own class. Burning, Poison and the rest become plain
        // SE_Stats with no damage over time set, where the game has its own status effect classes
        // for burning and poison.
        SE_Stats se = s.Shape == "SE_Rested" ? ScriptableObject.CreateInstance<SE_Rested>() : ScriptableObject.CreateInstance<SE_Stats>();
        se.name = name;
        se.m_name = "$se_" + name.ToLowerInvariant() + "_name";
        se.m_tooltip = "$se_" + name.ToLowerInvariant() + "_tooltip";
        se.m_icon = s_icon;
        se.m_ttl = s.Num("ttl");
        se.m_staminaRegenMultiplier = s.Num("regen", 1f);
        se.m_speedModifier = s.Num("speed");
        se.m_addMaxCarryWeight = s.Num("carry");
        se.m_mods = s.Mods("mods");
        if (se is SE_Rested rested)
        {
            rested.m_baseTTL = se.m_ttl;
        }
        s_effects[name] = se;
        MainScene.StatusEffects.Add(se);
    }

    // ---------------- items

    private static void Item(string name, Spec s)
    {
        // The shape word must be an ItemType name exactly, or Enum.Parse throws and Load stops.
        var type = (ItemDrop.ItemData.ItemType)Enum.Parse(typeof(ItemDrop.ItemData.ItemType), s.Shape);
        bool held = Held.Contains(type), worn = Worn.Contains(type);
        GameObject go = New(name, "item");
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<Rigidbody>().mass = 1f;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        float[] food = s.Nums("food", 0f, 0f, 0f), ai = s.Nums("ai", 2f, 0f, 2f);
        // Food regen is derived here from the health value instead of being set per item as in the
        // game. CookedMeat's food=30,10,1200 gives 30 health, 10 stamina, 1200 s and regen 1 +
        // 30/20 = 2.5; items without food get 0. m_damagesPerLevel starts as a separate copy of
        // dmg and is scaled just below, so the Club's blunt 12 gains 3 per level and a mob attack
        // gains 0.
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$item_" + name.ToLowerInvariant(), m_description = "$item_" + name.ToLowerInvariant() + "_description",
            m_itemType = type, m_icons = new[] { s_icon }, m_maxStackSize = (int)s.Num("stack", Stacked.Contains(type) ? 50 : 1),
            m_maxQuality = held || worn ? 4 : 1, m_weight = s.Num("weight", held ? 2f : 1f), m_value = (int)s.Num("value"),
            m_useDurability = held || worn, m_blockable = held, m_dodgeable = held,
            m_armor = s.Num("armor"), m_armorPerLevel = s.Has("armor") ? 2f : 0f, m_movementModifier = s.Num("speed"),
            m_damageModifiers = s.Mods("mods"), m_damages = s.Damage("dmg"), m_damagesPerLevel = s.Damage("dmg"), m_ammoType = s.Str("ammo"),
            m_food = food[0], m_foodStamina = food[1], m_foodBurnTime = food[2], m_foodRegen = food[0] > 0f ? 1f + food[0] / 20f : 0f,
            m_equipStatusEffect = s.Has("equip") ? s_effects[s.Str("equip")] : null,
            m_consumeStatusEffect = s.Str("consume").Length > 0 ? s_effects[s.Str("consume")] : null,
            m_buildPieces = s.Has("table") ? Get(s.Str("table")).GetComponent<PieceTable>() : null,
            m_aiAttackRange = ai[0], m_aiAttackRangeMin = ai[1], m_aiAttackInterval = ai[2], m_aiAttackMaxAngle = 15f,
            m_hitEffect = Effects(held ? new[] { "vfx_HitSparks", "sfx_arrow_hit" } : new string[0]),
        };
        // Creatures' attacks keep their damage at every level.
        shared.m_damagesPerLevel.Modify(s.Has("mob") ? 0f : 0.25f);
        if (s.Has("skill"))
        {
            shared.m_skillType = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), s.Str("skill"));
        }
        Attack(shared.m_attack, s, s.Str("anim"), s.Str("proj"), held || s.Has("proj"));
        Attack(shared.m_secondaryAttack, s, s.Str("alt"), s.Str("altproj"), s.Has("alt"));
        shared.m_secondaryAttack.m_consumeItem = s.Has("alt") && s.Has("consume");
        if (type == ItemDrop.ItemData.ItemType.Consumable)
        {
            shared.m_attack.m_startEffect = Effects("sfx_eat");
        }

        // The model the hand holds (and the drop shows), with the drop's collider below it.
        Vector3 size = held ? new Vector3(0.08f, 0.08f, 1f) : Vector3.one * 0.25f, grip = new Vector3(0f, 0f, held ? 0.4f : 0f);
        // A model= row keeps the attach empty and puts a box named after the model under it, so
        // BowHuntsman gets attach/SilentHunt where the game has a real mesh.
        GameObject attach = s.Has("model") ? Child(go, "attach", Vector3.zero) : Box(go, "attach", size, grip, Mat("Standard", "item"), false);
        if (s.Has("model"))
        {
            Box(attach, s.Str("model"), size, grip, Mat("Standard", "item"), false);
        }
        Child(attach, "collider", Vector3.zero).AddComponent<BoxCollider>().size = size;
        if (s.Has("cook"))
        {
            Box(go, "attach_cook", new Vector3(0.2f, 0.1f, 0.2f), Vector3.zero, Mat("Standard", "item"), false);
        }
        if (s.Has("skin") || (worn && type != ItemDrop.ItemData.ItemType.Helmet))
        {
            // Worn gear: a skinned mesh on a copy of the body's bones, switched on (and moved onto the wearer's bones) when worn.
            GameObject skin = Child(go, "attach_skin", Vector3.zero);
            Transform[] bones = Bones(skin.transform, 1.8f);
            Skinned(skin, name.ToLowerInvariant(), bones, new Vector3(0.55f, 1.1f, 0.35f), Mat("Custom/Player", "armor")).rootBone = bones[0];
            skin.SetActive(false);
            if (s.Has("skin"))
            {
                // A skinned weapon is worn: its attach_skin comes before the held attach.
                skin.transform.SetAsFirstSibling();
            }
        }
        if (s.Has("craft"))
        {
            s_recipes.Add((drop, s.Str("craft")));
        }
        MainScene.Items.Add(go);
        Register(go, true);
    }

    /// <summary>
    /// The attack type works out as follows. An unused attack gets None. A projectile name gives
    /// Projectile, as for ArrowFrost. Otherwise atk= names the type, as with SledgeIron's Area or
    /// BowHuntsman's Projectile. Anything else gets Horizontal, as for the Club. Every used attack
    /// gets the same speeds, hit sparks and start sound, where the game's weapons carry their own.
    /// </summary>
    private static void Attack(Attack attack, Spec s, string animation, string projectile, bool used)
    {
        attack.m_attackAnimation = animation;
        attack.m_attackType = !used ? global::Attack.AttackType.None : projectile.Length > 0 ? global::Attack.AttackType.Projectile
            : s.Has("atk") ? (global::Attack.AttackType)Enum.Parse(typeof(global::Attack.AttackType), s.Str("atk")) : global::Attack.AttackType.Horizontal;
        if (!used)
        {
            return;
        }
        attack.m_attackProjectile = projectile.Length > 0 ? Get(projectile) : null;
        attack.m_projectileVel = 25f;
        attack.m_projectileVelMin = 10f;
        attack.m_spawnOnTrigger = s.Has("spawn") ? Get(s.Str("spawn")) : null;
        attack.m_attackEitr = s.Num("eitr");
        // ai=20,4,6 gives a 20 m range, rows without ai get 2, and no range goes below 1.5.
        attack.m_attackRange = Mathf.Max(1.5f, s.Nums("ai", 2f)[0]);
        attack.m_startEffect = Effects("sfx_arrow_hit");
        attack.m_hitEffect = Effects("vfx_HitSparks");
        attack.m_triggerEffect = projectile.Length > 0 ? Effects("vfx_bow_fire", "sfx_bow_fire") : new EffectList();
    }

    // "station:Item:n,Item:n" into a recipe for the item.
    private static void Recipe(ItemDrop item, string text)
    {
        // The text is split at the first colon only, so piece_workbench:Bronze:5,Wood:5 gives the
        // station and Bronze:5,Wood:5. Only Cultivator and Club carry craft=, so they hold the
        // only recipes here, where the game has one for nearly every craftable item.
        string[] parts = text.Split(new[] { ':' }, 2);
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item.name;
        recipe.m_item = item;
        recipe.m_craftingStation = recipe.m_repairStation = Get(parts[0]).GetComponent<CraftingStation>();
        recipe.m_resources = Requirements(parts[1]);
        MainScene.Recipes.Add(recipe);
    }

    // "Item:n,Item:n".
    private static Piece.Requirement[] Requirements(string text)
    {
        return Spec.Entries(text)
            .Select(e => new Piece.Requirement { m_resItem = Get(e[0]).GetComponent<ItemDrop>(), m_amount = Spec.Int(e, 1, 1), m_amountPerLevel = 1 })
            .ToArray();
    }

    // ---------------- pieces

    private static GameObject PieceTable(string name, Spec s)
    {
        GameObject go = New(name, "Default");
        PieceTable table = go.AddComponent<PieceTable>();
        table.m_useCategories = !s.Has("nocats");
        foreach (string category in s.List("cats"))
        {
            table.m_categories.Add((Piece.PieceCategory)Enum.Parse(typeof(Piece.PieceCategory), category));
            table.m_categoryLabels.Add("$piece_category_" + category.ToLowerInvariant());
        }
        return go;
    }

    private static GameObject Piece(string name, Spec s)
    {
        string shape = s.Shape, material = s.Str("mat", "Wood");
        Vector3 size = s.Vec("size", Vector3.one), top = new Vector3(0f, size.y, 0f);
        GameObject go = New(name, "piece");
        go.AddComponent<ZNetView>().m_persistent = true;
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$piece_" + name.ToLowerInvariant();
        piece.m_description = piece.m_name + "_description";
        piece.m_icon = s_icon;
        piece.m_category = (Piece.PieceCategory)Enum.Parse(typeof(Piece.PieceCategory), s.Str("cat", "BuildingWorkbench"));
        piece.m_resources = Requirements(s.Str("req"));
        // Stations, saplings and nocost or treasure rows need no station unless they name one; all
        // other rows default to the workbench. So piece_workbench gets none, forge (station shape,
        // station=piece_workbench) gets the workbench, and woodwall gets the workbench.
        bool free = shape == "station" || shape == "sapling" || s.Has("nocost") || s.Has("treasure");
        piece.m_craftingStation = free && s.Str("station").Length == 0 ? null : Get(s.Str("station", "piece_workbench")).GetComponent<CraftingStation>();
        piece.m_placeEffect = Effects("vfx_Place_wood", "sfx_wood_hit");
        if (s.Has("comfort"))
        {
            string[] comfort = s.Str("comfort").Split(':');
            piece.m_comfort = int.Parse(comfort[0], CultureInfo.InvariantCulture);
            piece.m_comfortGroup = (Piece.ComfortGroup)Enum.Parse(typeof(Piece.ComfortGroup), comfort[1]);
        }
        if (shape != "sapling" && shape != "cultivate")
        {
            bool stone = material == "Stone";
            WearNTear wear = go.AddComponent<WearNTear>();
            wear.m_materialType = (WearNTear.MaterialType)Enum.Parse(typeof(WearNTear.MaterialType), material);
            // Health defaults by material unless hp= is given: 1500 for stone, 2000 for iron and
            // 400 otherwise, as with Cart's hp=400.
            wear.m_health = s.Num("hp", stone ? 1500f : material == "Iron" ? 2000f : 400f);
            wear.m_noRoofWear = !s.Has("noroofwear");
            wear.m_burnable = material == "Wood";
            wear.m_hitEffect = Effects("vfx_HitSparks", stone ? "sfx_rock_hit" : "sfx_wood_hit");
            wear.m_destroyedEffect = Effects(stone ? "vfx_RockDestroyed" : "vfx_Place_wood", stone ? "sfx_rock_destroyed" : "sfx_wood_hit");
            // The looks at each state of wear: new, worn and broken (a fence's colliders are its own).
            Material look = Mat("Custom/Piece", material.ToLowerInvariant());
            wear.m_new = Box(go, "new", size, top / 2f, look, shape != "fence");
            wear.m_worn = Box(go, "worn", size, top / 2f, look, false);
            wear.m_broken = Box(go, "broken", size, top / 2f, look, false);
            wear.m_worn.SetActive(false);
            wear.m_broken.SetActive(false);
        }
        if (s.Has("snap"))
        {
            // Snap points sit on the box's eight corners, where the game's pieces carry
            // hand-placed ones. Bit 0 picks x ±0.5, bit 1 picks y 0 or 1 and bit 2 picks z ±0.5,
            // all scaled by size, so corner 5 of woodwall (2,2,0.2) lands at (1, 0, 0.1).
            for (int corner = 0; corner < 8; corner++)
            {
                var at = new Vector3((corner & 1) == 0 ? -0.5f : 0.5f, (corner & 2) == 0 ? 0f : 1f, (corner & 4) == 0 ? -0.5f : 0.5f);
                Child(go, "_snappoint", Vector3.Scale(at, size)).tag = "snappoint";
            }
        }
        switch (shape)
        {
            case "station":
                CraftingStation station = go.AddComponent<CraftingStation>();
                station.m_name = piece.m_name;
                station.m_icon = s_icon;
                station.m_rangeBuild = s.Num("area", 10f);
                Area(go, "PlayerBase", EffectArea.Type.PlayerBase, station.m_rangeBuild);
                break;
            case "cook":
                CookingStation cooker = go.AddComponent<CookingStation>();
                cooker.m_name = piece.m_name;
                cooker.m_requireFire = !s.Has("nofire");
                // Slots sit 0.3 m apart on the top, starting 0.5 m left of centre, so four slots
                // stand at x −0.5, −0.2, 0.1 and 0.4.
                cooker.m_slots = Enumerable.Range(0, (int)s.Num("slots", 2)).Select(i => Child(go, "slot" + i, top + Vector3.right * (i * 0.3f - 0.5f)).transform).ToArray();
                cooker.m_overCookedItem = Get("Coal").GetComponent<ItemDrop>();
                cooker.m_conversion = Spec.Entries(s.Str("cooks")).Select(e => new CookingStation.ItemConversion
                    { m_from = Get(e[0]).GetComponent<ItemDrop>(), m_to = Get(e[1]).GetComponent<ItemDrop>(), m_cookTime = 25f }).ToList();
                cooker.m_addEffect = Effects("sfx_pickable_pick");
                cooker.m_doneEffect = Effects("vfx_Steam", "sfx_pickable_pick");
                cooker.m_burntEffect = Effects("vfx_Steam");
                break;
            case "fermenter":
                Fermenter fermenter = go.AddComponent<Fermenter>();
                fermenter.m_name = piece.m_name;
                fermenter.m_outputPoint = Child(go, "output", new Vector3(0f, 0.5f, 0.8f)).transform;
                fermenter.m_conversion = Spec.Entries(s.Str("ferments")).Select(e => new Fermenter.ItemConversion
                    { m_from = Get(e[0]).GetComponent<ItemDrop>(), m_to = Get(e[1]).GetComponent<ItemDrop>(), m_producedItems = 6 }).ToList();
                fermenter.m_addedEffects = fermenter.m_tapEffects = Effects("sfx_pickable_pick");
                break;
            case "fire":
            case "torch":
                Fire(go, piece, s, top);
                break;
            case "chest":
                Container chest = go.AddComponent<Container>();
                float[] grid = s.Nums("grid", 5f, 2f);
                chest.m_name = piece.m_name;
                chest.m_bkg = s_icon;
                chest.m_width = (int)grid[0];
                chest.m_height = (int)grid[1];
                chest.m_open = Box(go, "open", new Vector3(size.x, 0.05f, size.z), top - Vector3.forward * size.z / 2f, Mat("Custom/Piece", "wood"), false);
                chest.m_closed = Box(go, "closed", new Vector3(size.x, 0.05f, size.z), top, Mat("Custom/Piece", "wood"), false);
                chest.m_open.SetActive(false);
                chest.m_openEffects = chest.m_closeEffects = Effects("sfx_wood_hit");
                // Treasure is drawn two or three times from the loot list, with each item drawn at
                // most once.
                chest.m_defaultItems = Drops(s.Str("loot"));
                chest.m_defaultItems.m_dropMin = 2;
                chest.m_defaultItems.m_dropMax = 3;
                chest.m_defaultItems.m_oneOfEach = true;
                break;
            case "chair":
                Chair chair = go.AddComponent<Chair>();
                chair.m_name = piece.m_name;
                // The seat top is about 0.5 m up; a chair seats the sitter's root about 0.47 m below it.
                chair.m_attachPoint = Child(go, "attachpoint", new Vector3(0f, 0.5f - 0.47f, 0f)).transform;
                break;
            case "door":
                // The leaf swings on its own hinge child.
                Box(Child(go, "door", Vector3.left * size.x / 2f), "leaf", size, new Vector3(size.x / 2f, size.y / 2f, 0f), Mat("Custom/Piece", "wood"), true);
                break;
            case "fence":
                foreach ((Vector3 at, Vector3 box) in new[] { (top * 0.5f, new Vector3(size.x, 0.2f, 0.1f)),
                    (top * 0.5f + Vector3.left * size.x / 2f, new Vector3(0.15f, size.y, 0.15f)), (top * 0.5f + Vector3.right * size.x / 2f, new Vector3(0.15f, size.y, 0.15f)) })
                {
                    Child(go, "collider", at).AddComponent<BoxCollider>().size = box;
                }
                break;
            case "cart":
                Cart(go, piece, size);
                break;
            case "cultivate":
                TerrainModifier cultivate = go.AddComponent<TerrainModifier>();
                cultivate.m_paintType = TerrainModifier.PaintType.Cultivate;
                cultivate.m_paintCleared = true;
                cultivate.m_paintRadius = 2f;
                cultivate.m_playerModifiction = true;
                piece.m_groundPiece = piece.m_groundOnly = true;
                piece.m_canBeRemoved = piece.m_repairPiece = false;
                break;
            case "sapling":
                Plant plant = go.AddComponent<Plant>();
                plant.m_name = piece.m_name;
                plant.m_grownPrefabs = new[] { Get(s.Str("grows")) };
                plant.m_growTime = 3000f;
                plant.m_growTimeMax = 5000f;
                plant.m_needCultivatedGround = piece.m_cultivatedGroundOnly = !s.Has("wild");
                plant.m_destroyIfCantGrow = piece.m_groundOnly = true;
                plant.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;
                plant.m_growEffect = Effects("vfx_Place_wood");
                // Its looks while growing, healthy or not; only the first shows at the start.
                GameObject[] stages = new[] { "healthy", "unhealthy", "healthy_grown", "unhealthy_grown" }.Select((stage, i) =>
                    Box(go, stage, new Vector3(0.2f, 0.3f, 0.2f) * (1f + i / 2), Vector3.zero, Mat("Custom/Creature", "plant"), true)).ToArray();
                // i / 2 is integer division, so the first two stages are 0.2×0.3×0.2 boxes and the
                // grown ones are twice that.
                plant.m_healthy = stages[0];
                plant.m_unhealthy = stages[1];
                plant.m_healthyGrown = stages[2];
                plant.m_unhealthyGrown = stages[3];
                foreach (GameObject stage in stages.Skip(1))
                {
                    stage.SetActive(false);
                }
                break;
        }
        // Rows go to the hammer's table unless table= names another one; treasure chests go to no
        // table, so they cannot be built.
        string table = s.Str("table", s.Has("treasure") ? "" : "_HammerPieceTable");
        if (table.Length > 0)
        {
            Get(table).GetComponent<PieceTable>().m_pieces.Add(go);
        }
        return go;
    }

    // A fireplace: its fuel, and what burns while it is lit (light, flames, smoke, crackle, and for open fires the heat).
    private static void Fire(GameObject go, Piece piece, Spec s, Vector3 top)
    {
        bool torch = s.Shape == "torch";
        Fireplace fire = go.AddComponent<Fireplace>();
        fire.m_name = piece.m_name;
        fire.m_fuelItem = Get(s.Str("fuel")).GetComponent<ItemDrop>();
        fire.m_startFuel = torch ? 2f : 1f;
        fire.m_maxFuel = torch ? 4f : 10f;
        fire.m_secPerFuel = torch ? 10000f : 5000f;
        fire.m_fuelAddedEffects = Effects("vfx_FireAddFuel", "sfx_wood_hit");
        GameObject burning = fire.m_enabledObject = Child(go, "_enabled", top);
        Lamp(burning, new Color(1f, 0.62f, 0.3f), torch ? 8f : 12f).AddComponent<LightFlicker>();
        Emitter(Child(burning, "flames", Vector3.zero), new Color(1f, 0.55f, 0.15f), 30);
        Emitter(Child(burning, "Smoke", new Vector3(0f, 0.5f, 0f)), new Color(0.3f, 0.3f, 0.3f, 0.5f), 10);
        Loop(burning);
        if (!torch)
        {
            Area(burning, "FireArea", EffectArea.Type.Burning | EffectArea.Type.Heat | EffectArea.Type.Fire, 0.8f);
            Area(burning, "HeatArea", EffectArea.Type.Heat | EffectArea.Type.WarmCozyArea, 3f);
        }
        Child(go, "_disabled", top).SetActive(false);
    }

    private static void Cart(GameObject go, Piece piece, Vector3 size)
    {
        go.AddComponent<Rigidbody>().mass = 100f;
        go.AddComponent<LineRenderer>().enabled = false;
        Vagon vagon = go.AddComponent<Vagon>();
        vagon.m_name = piece.m_name;
        vagon.m_attachPoint = Child(go, "AttachPoint", new Vector3(0f, 0.8f, size.z / 2f + 0.6f)).transform;
        vagon.m_attachEffect = vagon.m_detachEffect = Effects("sfx_wood_hit");
        GameObject frame = Child(go, "Vagon", Vector3.zero);
        frame.layer = LayerMask.NameToLayer("vehicle");
        frame.AddComponent<BoxCollider>().size = size;
        GameObject load = Child(go, "Container", new Vector3(0f, size.y * 0.6f, 0f));
        load.AddComponent<BoxCollider>().isTrigger = true;
        Container container = vagon.m_container = load.AddComponent<Container>();
        container.m_name = "$piece_cart";
        container.m_width = 6;
        container.m_height = 3;
        container.m_rootObjectOverride = go.GetComponent<ZNetView>();
        container.m_wagon = vagon;
        foreach (float side in new[] { -1f, 1f })
        {
            GameObject wheel = Box(go, side < 0f ? "Wheel_left" : "Wheel_right", new Vector3(0.1f, 0.8f, 0.8f),
                new Vector3(side * size.x / 2f, 0.4f, 0f), Mat("Custom/Piece", "wood"), false);
            wheel.AddComponent<Rigidbody>().mass = 5f;
            wheel.AddComponent<SphereCollider>().radius = 0.5f;
        }
        ImpactEffect impact = go.AddComponent<ImpactEffect>();
        impact.m_hitEffect = Effects("sfx_wood_hit");
        impact.m_damageToSelf = true;
        impact.m_damages = new HitData.DamageTypes { m_blunt = 20f };
    }

    private static void Area(GameObject parent, string name, EffectArea.Type type, float radius)
    {
        GameObject go = Child(parent, name, Vector3.zero);
        go.layer = LayerMask.NameToLayer("character_trigger");
        SphereCollider sphere = go.AddComponent<SphereCollider>();
        sphere.radius = radius;
        sphere.isTrigger = true;
        go.AddComponent<EffectArea>().m_type = type;
    }

    // ---------------- world objects

    private static GameObject Pickable(string name, Spec s)
    {
        GameObject go = New(name, "piece_nonsolid");
        go.AddComponent<ZNetView>();
        go.AddComponent<SphereCollider>().radius = 0.3f;
        Pickable pick = go.AddComponent<Pickable>();
        pick.m_itemPrefab = Get(s.Str("item"));
        pick.m_amount = (int)s.Num("amount", 1f);
        pick.m_respawnTimeMinutes = s.Num("respawn");
        pick.m_pickEffector = Effects("sfx_pickable_pick");
        pick.m_hideWhenPicked = Box(go, "visual", Vector3.one * 0.3f, new Vector3(0f, 0.15f, 0f), Mat("Custom/Creature", "plant"), false);
        Vegetation(go, s);
        return go;
    }

    private static GameObject Tree(string name, Spec s)
    {
        GameObject go = New(name, "static_solid");
        go.AddComponent<ZNetView>();
        TreeBase tree = go.AddComponent<TreeBase>();
        tree.m_health = s.Num("hp", 60f);
        // The trunk stands on the tree's base: its child sits at the root, its mesh rises from there.
        tree.m_trunk = Child(go, "trunk", Vector3.zero);
        tree.m_trunk.AddComponent<MeshFilter>().sharedMesh = CubeMesh("trunk_mesh", new Vector3(0.5f, 8f, 0.5f), new Vector3(0f, 4f, 0f));
        tree.m_trunk.AddComponent<MeshRenderer>().sharedMaterial = Mat("Custom/Creature", "bark");
        tree.m_trunk.AddComponent<MeshCollider>().sharedMesh = tree.m_trunk.GetComponent<MeshFilter>().sharedMesh;
        Box(go, "leaves", Vector3.one * 4f, new Vector3(0f, 9f, 0f), Mat("Custom/Creature", "leaves"), false);
        tree.m_logSpawnPoint = Child(go, "log_spawnp", new Vector3(0f, 4f, 0f)).transform;
        tree.m_hitEffect = Effects("vfx_HitSparks", "sfx_wood_hit");
        tree.m_destroyedEffect = Effects("vfx_Place_wood", "sfx_wood_hit");
        tree.m_dropWhenDestroyed = Drops(s.Str("drops"));
        Vegetation(go, s);
        return go;
    }

    // "Item:min:max,..." into a drop table of one draw.
    private static DropTable Drops(string text)
    {
        return new DropTable
        {
            m_dropMin = 1, m_dropMax = 1,
            m_drops = Spec.Entries(text).Select(e => new DropTable.DropData
                { m_item = Get(e[0]), m_stackMin = Spec.Int(e, 1, 1), m_stackMax = Spec.Int(e, 2, 1), m_weight = 1f }).ToList()
        };
    }

    private static void Vegetation(GameObject prefab, Spec s)
    {
        MainScene.Vegetation.AddRange(Spec.Entries(s.Str("veg")).Select(e => new ZoneSystem.ZoneVegetation
        {
            m_name = prefab.name, m_prefab = prefab, m_biome = Biome(e[0]), m_min = 0f, m_max = Spec.Int(e, 1, 1),
            m_groupSizeMin = 1, m_groupSizeMax = 2, m_minAltitude = 1f
        }));
    }

    private static GameObject Spawner(string name, Spec s)
    {
        GameObject go = New(name, "Default");
        go.AddComponent<ZNetView>();
        CreatureSpawner spawner = go.AddComponent<CreatureSpawner>();
        float[] level = s.Nums("level", 1f, 1f);
        spawner.m_creaturePrefab = Get(s.Str("mob"));
        spawner.m_minLevel = (int)level[0];
        spawner.m_maxLevel = (int)level[1];
        spawner.m_respawnTimeMinuts = s.Num("respawn", 20f);
        return go;
    }

    private static void Location(string name, Spec s)
    {
        GameObject go = New(name, "Default");
        Location location = go.AddComponent<Location>();
        // The game's troll cave is an authored interior; here it is a box of the given radius,
        // with the spawner 0.3 radius ahead and the chest placed diagonally. TrollCave02 (radius
        // 12) puts them at (0,0,3.6) and (3.6,0,3.6).
        float radius = location.m_exteriorRadius = location.m_interiorRadius = s.Num("radius", 20f);
        Box(go, "cave", new Vector3(radius, radius * 0.5f, radius), new Vector3(0f, radius * 0.25f, 0f), Mat("Custom/Piece", "stone"), true);
        Place(go, s.Str("spawner"), new Vector3(0f, 0f, radius * 0.3f));
        Place(go, s.Str("chest"), new Vector3(radius * 0.3f, 0f, radius * 0.3f));
        MainScene.Locations.Add(new ZoneSystem.ZoneLocation
        {
            m_prefabName = name, m_prefab = new SoftReference<GameObject>(go), m_biome = Biome(s.Shape),
            m_quantity = (int)s.Num("quantity", 10f), m_maxTerrainDelta = s.Num("delta", 2f), m_minAltitude = 1f,
            m_interiorRadius = radius, m_exteriorRadius = radius, m_minDistanceFromSimilar = 200f
        });
    }

    // A copy of a prefab placed in a location, named as the game names placed copies.
    private static void Place(GameObject location, string prefab, Vector3 at)
    {
        GameObject copy = Object.Instantiate(Get(prefab), location.transform, false);
        copy.name = prefab;
        copy.transform.localPosition = at;
    }

    // ---------------- characters

    private static GameObject Mob(string name, Spec s)
    {
        // Speeds scale with the square root of height over 1.8 m, where the game sets each
        // creature's own. Troll (h=4) gets a pace of about 1.49 and runs at about 10.4 m/s; Deer
        // (h=1.4) gets a pace of about 0.88.
        float height = s.Num("h", 1.8f), pace = Mathf.Sqrt(height / 1.8f);
        GameObject go = Character(name, s.Str("rig", "humanoid"), height, Mat("Custom/Creature", "creature"), true, out SkinnedMeshRenderer body);
        Humanoid h = go.AddComponent<Humanoid>();
        h.m_name = "$enemy_" + name.ToLowerInvariant();
        h.m_group = s.Str("rig");
        h.m_faction = (Character.Faction)Enum.Parse(typeof(Character.Faction), s.Shape);
        h.m_health = s.Num("hp", 10f);
        h.m_eye = go.transform.Find("EyePos");
        h.m_walkSpeed = 1.6f * pace;
        h.m_speed = 4f * pace;
        h.m_runSpeed = 7f * pace;
        h.m_defaultItems = s.List("items").Select(Get).ToArray();
        h.m_randomWeapon = s.List("random").Select(Get).ToArray();
        h.m_hitEffects = Effects("vfx_HitSparks", "sfx_creature_hit");
        h.m_deathEffects = Effects("vfx_creature_death", s.Has("ragdoll") ? Ragdoll(name + "_ragdoll", height).name : "");
        // Each attack's animation is a trigger of the creature's animator.
        RuntimeAnimatorController controller = go.GetComponentInChildren<Animator>(true).runtimeAnimatorController;
        foreach (GameObject item in h.m_defaultItems.Concat(h.m_randomWeapon))
        {
            // Each default and random weapon's attack animation name is added as a trigger
            // parameter, so the AI can fire it by that name.
            controller.AddParameter(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackAnimation, AnimatorControllerParameterType.Trigger);
        }

        MonsterAI ai = go.AddComponent<MonsterAI>();
        ai.m_viewRange = 30f;
        ai.m_alertedEffects = Effects(s.List("alert"));
        ai.m_idleSound = Effects(s.List("alert"));
        ai.m_fleeIfNotAlerted = s.Has("flee");
        ai.m_enableHuntPlayer = !s.Has("flee");
        ai.m_consumeItems = s.List("tame").Select(n => Get(n).GetComponent<ItemDrop>()).ToList();
        if (s.Has("tame"))
        {
            Tameable tame = go.AddComponent<Tameable>();
            tame.m_tamedEffect = Effects("vfx_HealthUpgrade");
            tame.m_petEffect = Effects("sfx_creature_hit");
            Procreation breed = go.AddComponent<Procreation>();
            breed.m_offspring = go;
            breed.m_loveEffects = breed.m_birthEffects = Effects("vfx_HealthUpgrade");
        }
        // "Item:min:max:chance%" drops.
        go.AddComponent<CharacterDrop>().m_drops = Spec.Entries(s.Str("drops")).Select(e => new CharacterDrop.Drop
        {
            m_prefab = Get(e[0]), m_amountMin = Spec.Int(e, 1, 1), m_amountMax = Spec.Int(e, 2, 1), m_chance = Spec.Int(e, 3, 100) / 100f
        }).ToList();
        GameObject visual = go.transform.Find("Visual").gameObject;
        LevelEffects levels = visual.AddComponent<LevelEffects>();
        levels.m_mainRender = body;
        // Stars two and three get scale 1.1 and 1.2 and a hue shift of 0.05 and 0.1, and each
        // shows a 0.1 m marker box at head height.
        for (int level = 2; level <= 3; level++)
        {
            GameObject mark = Box(visual, "level" + level, Vector3.one * 0.1f, new Vector3(0f, height, 0f), Mat("Custom/Creature", "creature"), false);
            mark.SetActive(false);
            levels.m_levelSetups.Add(new LevelEffects.LevelSetup
            {
                m_scale = 1f + 0.1f * (level - 1), m_hue = 0.05f * (level - 1), m_saturation = 0.1f, m_value = 0.1f, m_enableObject = mark
            });
        }
        if (s.Has("spawn"))
        {
            MainScene.Spawners.Add(new SpawnSystem.SpawnData
            {
                m_name = name, m_prefab = go, m_biome = Biome(s.Str("spawn")), m_maxSpawned = 2, m_spawnInterval = 120f,
                m_spawnChance = 30f, m_groupSizeMin = 1, m_groupSizeMax = 2, m_minAltitude = 1f
            });
        }
        return go;
    }

    // The body every character shares: net view, physics, the animated "Visual" with its skeleton and skinned body.
    private static GameObject Character(string name, string rig, float height, Material look, bool walks, out SkinnedMeshRenderer body)
    {
        GameObject go = New(name, "character");
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<Rigidbody>().mass = 50f * height;
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.height = height;
        capsule.radius = Mathf.Max(0.25f, height * 0.2f);
        capsule.center = new Vector3(0f, height / 2f, 0f);
        Child(go, "EyePos", new Vector3(0f, height * 0.9f, 0.1f));

        GameObject visual = Child(go, "Visual", Vector3.zero);
        // Clips are created with a name and no curves, so the controller has its slots but nothing
        // moves, unlike the game's animations.
        var controller = new RuntimeAnimatorController { name = rig + "_controller" };
        foreach (string clip in Clips.TryGetValue(rig, out string[] clips) ? clips : Clips["humanoid"])
        {
            controller.AddMotion(new AnimationClip { name = clip });
        }
        foreach (string[] e in Spec.Entries(AttackClips.TryGetValue(name, out string own) ? own : AttackClips.GetValueOrDefault(rig, "")))
        {
            string[] trigger = e[0].Split('=');
            // Both keys hold localPosition.y at 0, so the clip moves nothing and only gains its
            // length: the troll's attack=Punch:1.6 makes Punch 1.6 s long, played by trigger
            // attack. A creature's own entry replaces its rig's, so Greydwarf_Elite gets only the
            // downward attack.
            controller.animationClips.First(c => c.name == trigger[1]).SetCurve("", typeof(Transform), "localPosition.y",
                new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(float.Parse(e[1], CultureInfo.InvariantCulture), 0f)));
            controller.AddTrigger(trigger[0], trigger[1]);
        }
        foreach ((string names, AnimatorControllerParameterType type) in Parameters)
        {
            foreach (string parameter in names.Split(' '))
            {
                controller.AddParameter(parameter, type);
            }
        }
        visual.AddComponent<Animator>().runtimeAnimatorController = controller;
        visual.AddComponent<CharacterAnimEvent>();
        Transform[] bones = Bones(visual.transform, height, rig == "cultist");
        if (rig == "goblin")
        {
            Child(Find(visual.transform, "LeftHand").gameObject, "LeftHand_Attach", Vector3.zero);
            Link(visual.transform, FulingBones);
        }
        body = Skinned(visual, "body", bones, new Vector3(height * 0.3f, height * 0.95f, height * 0.2f), look);
        body.rootBone = bones[0];
        if (walks)
        {
            FootStep steps = go.AddComponent<FootStep>();
            foreach (string gait in new[] { "Walk", "Run" })
            {
                steps.m_effects.Add(new FootStep.StepEffect { m_name = gait, m_effectPrefabs = new[] { Get("vfx_footstep_dust"), Get("sfx_footstep") } });
            }
        }
        return go;
    }

    private static readonly (string Names, AnimatorControllerParameterType Type)[] Parameters =
    {
        ("forward_speed sideway_speed turn_speed", AnimatorControllerParameterType.Float),
        ("onGround crouching inWater blocking", AnimatorControllerParameterType.Bool),
        ("stagger eat emote_stop attack throw taunt", AnimatorControllerParameterType.Trigger),
    };

    private static GameObject Player(string name)
    {
        GameObject go = Character(name, "humanoid", 1.8f, Mat("Custom/Player", "player"), true, out SkinnedMeshRenderer body);
        go.AddComponent<PlayerController>();
        Player player = go.AddComponent<Player>();
        player.m_name = "Human";
        player.m_eye = go.transform.Find("EyePos");
        player.m_unarmedWeapon = Get("PlayerUnarmed").GetComponent<ItemDrop>();
        player.m_hitEffects = Effects("vfx_HitSparks", "sfx_creature_hit");
        player.m_deathEffects = Effects("vfx_creature_death");
        VisEquipment vis = go.AddComponent<VisEquipment>();
        Transform visual = go.transform.Find("Visual");
        vis.m_isPlayer = true;
        vis.m_bodyModel = body;
        vis.m_models = new[] { "player_male", "player_female" }
            .Select(look => new VisEquipment.PlayerModel { m_mesh = body.sharedMesh, m_baseMaterial = Mat("Custom/Player", look) }).ToArray();
        vis.m_leftHand = Child(Find(visual, "LeftHand").gameObject, "LeftHand_Attach", Vector3.zero).transform;
        vis.m_rightHand = Child(Find(visual, "RightHand").gameObject, "RightHand_Attach", Vector3.zero).transform;
        vis.m_helmet = Child(Find(visual, "Head").gameObject, "Helmet_attach", new Vector3(0f, 0.1f, 0f)).transform;
        return go;
    }

    private static GameObject Trader(string name, Spec s)
    {
        GameObject go = Character(name, "trader", 2f, Mat("Custom/Creature", "trader"), false, out SkinnedMeshRenderer _);
        go.GetComponent<Rigidbody>().isKinematic = true;
        Box(Find(go.transform, "Head").gameObject, name + "_hat", new Vector3(0.3f, 0.2f, 0.3f), new Vector3(0f, 0.2f, 0f), Mat("Custom/Creature", "trader"), false);
        Trader trader = go.AddComponent<Trader>();
        trader.m_name = "$npc_" + name.ToLowerInvariant();
        trader.m_items = Spec.Entries(s.Str("sells")).Select(e => new Trader.TradeItem
            { m_prefab = Get(e[0]).GetComponent<ItemDrop>(), m_stack = Spec.Int(e, 1, 1), m_price = Spec.Int(e, 2, 100) }).ToList();
        // His lines ("$npc_haldor_randomtalk1"...) and his voice, or the coins when he buys and sells.
        foreach (System.Reflection.FieldInfo field in typeof(Trader).GetFields())
        {
            // Each public Trader field is keyed by its name minus m_ and FX, lower-cased.
            // m_randomTalk gets $npc_haldor_randomtalk1 and $npc_haldor_randomtalk2, and
            // m_randomBuyFX gives randombuy and so the coin sound. m_name and m_items match
            // neither field type and are left alone.
            string what = field.Name.Substring(2).Replace("FX", "").ToLowerInvariant();
            if (field.FieldType == typeof(List<string>))
            {
                field.SetValue(trader, new List<string> { trader.m_name + "_" + what + "1", trader.m_name + "_" + what + "2" });
            }
            else if (field.FieldType == typeof(EffectList))
            {
                field.SetValue(trader, Effects(what.EndsWith("buy") || what.EndsWith("sell") ? "sfx_coins_placed" : "sfx_greydwarf_alerted"));
            }
        }
        return go;
    }

    // The game's skeleton under a parent, scaled to the given height; the bones in BoneOrder order.
    private static Transform[] Bones(Transform parent, float height, bool bentLegs = false)
    {
        var made = new Dictionary<string, Transform>();
        Transform armature = Child(parent.gameObject, "Armature", Vector3.zero).transform;
        // With bent legs, every leg, foot and toe row is dropped and the BentLegs rows take their
        // place, UpLeg included.
        var rows = bentLegs ? Skeleton.Where(r => !r.Bone.Contains("Leg") && !r.Bone.Contains("Foot") && !r.Bone.Contains("Toe")).Concat(BentLegs) : Skeleton;
        foreach ((string bone, string from, float x, float y, float z) in rows)
        {
            foreach (int side in bone.StartsWith("Left") ? new[] { 1, -1 } : new[] { 1 })
            {
                // Left bones are built twice: once as given, and once mirrored with x negated and
                // Left swapped for Right in both bone and parent. So LeftArm (0.12,0,0) under
                // LeftShoulder also gives RightArm (−0.12,0,0) under RightShoulder. Parents must
                // come first in the rows. Offsets scale by height/1.8, so a 4 m troll's Hips sit
                // about 2.11 m up.
                string boneName = side < 0 ? "Right" + bone.Substring(4) : bone;
                string parentName = side < 0 && from.StartsWith("Left") ? "Right" + from.Substring(4) : from;
                Transform at = parentName.Length == 0 ? armature : made[parentName];
                made[boneName] = Child(at.gameObject, boneName, new Vector3(x * side, y, z) * (height / 1.8f)).transform;
            }
        }
        // With bent legs, LeftLeg and RightLeg each become a midleg and LowLeg pair (LeftLeg
        // becomes Leftmidleg and LeftLowLeg), so the list grows by two.
        IEnumerable<string> order = bentLegs ? BoneOrder.SelectMany(b => b.EndsWith("Leg") && !b.EndsWith("UpLeg")
            ? new[] { b.Replace("Leg", "midleg"), b.Replace("Leg", "LowLeg") } : new[] { b }) : BoneOrder;
        return order.Select(b => made[b]).ToArray();
    }

    // Links a bone of each name into the chain at the bone it stands for, with no length of its own:
    // what hung below that bone hangs below the link, so turning the link turns them.
    private static void Link(Transform root, (string Bone, string Of)[] links)
    {
        foreach ((string bone, string of) in links)
        {
            Transform at = Find(root, of);
            Transform link = Child(at.gameObject, bone, Vector3.zero).transform;
            // The child list is copied first because reparenting changes it mid-loop. Spine3 at
            // Spine2 takes Neck and both shoulders, then spine3, also at Spine2, takes Spine3, so
            // the chain runs Spine2, spine3, Spine3, Neck.
            foreach (Transform below in at.Cast<Transform>().Where(t => t != link).ToList())
            {
                below.SetParent(link, false);
            }
        }
    }

    // A box skinned to the first bone, with the bind poses of all bones, under a child of the given name.
    private static SkinnedMeshRenderer Skinned(GameObject parent, string name, Transform[] bones, Vector3 size, Material look)
    {
        Mesh mesh = CubeMesh(name + "_mesh", size, new Vector3(0f, size.y * 0.55f, 0f));
        // Every vertex is weighted wholly to bone 0, the Hips, so the box only follows the hips,
        // where the game's meshes bend with the whole skeleton.
        mesh.boneWeights = Enumerable.Repeat(new BoneWeight { boneIndex0 = 0, weight0 = 1f }, mesh.vertexCount).ToArray();
        mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * parent.transform.localToWorldMatrix).ToArray();
        SkinnedMeshRenderer smr = Child(parent, name, Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = mesh;
        smr.bones = bones;
        smr.sharedMaterial = look;
        smr.localBounds = mesh.bounds;
        return smr;
    }

    private static Transform Find(Transform root, string name)
    {
        // First throws when no transform has the name, so a misspelt bone stops Load.
        return root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
    }

    // ---------------- weather and raids

    private static void Environment(string name, Spec s)
    {
        float[] wind = s.Nums("wind", 0f, 1f);
        // freezing sets cold, freezing and freezing at night together, and every weather here is
        // cold at night regardless.
        MainScene.Environments.Add(new EnvSetup
        {
            m_name = name, m_default = s.Has("default"), m_isWet = s.Has("wet"), m_isFreezing = s.Has("freezing"),
            m_isFreezingAtNight = s.Has("freezing"), m_isCold = s.Has("freezing"), m_isColdAtNight = true,
            m_alwaysDark = s.Has("dark"), m_windMin = wind[0], m_windMax = wind[1]
        });
    }

    // "Env:weight,..." (the raw text: weather names may hold spaces).
    private static void Biome(string name, Spec s)
    {
        MainScene.Biomes.Add(new BiomeEnvSetup
        {
            m_name = name, m_biome = Biome(name),
            m_environments = Spec.Entries(s.Raw).Select(e => new EnvEntry { m_environment = e[0], m_weight = float.Parse(e[1], CultureInfo.InvariantCulture) }).ToList()
        });
    }

    private static void Event(string name, Spec s)
    {
        // The biomes in the shape word are OR'd into one mask, so Meadows,BlackForest,Plains
        // covers all three.
        Heightmap.Biome biomes = s.Shape.Split(',').Select(Biome).Aggregate((a, b) => a | b);
        // m_maxSpawned is the group maximum plus one: Greydwarf:3:5 spawns groups of 3 to 5 with
        // at most 6 at a time.
        MainScene.Events.Add(new RandomEvent
        {
            m_name = name, m_enabled = true, m_random = true, m_duration = s.Num("duration", 120f), m_nearBaseOnly = true,
            m_eventRange = 96f, m_standaloneInterval = 0f, m_spawnerDelay = 5f, m_biome = biomes,
            m_requiredGlobalKeys = s.List("keys").ToList(), m_startMessage = "$event_" + name + "_start", m_endMessage = "$event_" + name + "_end",
            m_forceMusic = "CombatEventL1", m_forceEnvironment = s.Has("night") ? "Misty" : "",
            m_cameraShakeCurve = AnimationCurve.Linear(0f, 0f, 1f, 0f),
            // "Mob:min:max" spawn groups, hunting the player.
            m_spawn = Spec.Entries(s.Str("mobs")).Select(e => new SpawnSystem.SpawnData
            {
                m_name = name + "_" + e[0], m_prefab = Get(e[0]), m_biome = biomes, m_maxSpawned = Spec.Int(e, 2, 1) + 1,
                m_spawnInterval = 30f, m_spawnChance = 100f, m_spawnDistance = 30f, m_groupSizeMin = Spec.Int(e, 1, 1),
                m_groupSizeMax = Spec.Int(e, 2, 1), m_huntPlayer = true, m_spawnAtDay = !s.Has("night"), m_maxLevel = 2
            }).ToList()
        });
    }

    private static Heightmap.Biome Biome(string name)
    {
        return (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), name);
    }

    // ---------------- plain building blocks

    private static GameObject New(string name, string layer)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(s_root.transform, false);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 at)
    {
        var go = new GameObject(name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = at;
        return go;
    }

    // A child showing a box of the given size; with a collider when asked.
    private static GameObject Box(GameObject parent, string name, Vector3 size, Vector3 at, Material look, bool collider)
    {
        GameObject go = Child(parent, name, at);
        go.AddComponent<MeshFilter>().sharedMesh = CubeMesh(name + "_mesh", size, Vector3.zero);
        go.AddComponent<MeshRenderer>().sharedMaterial = look;
        if (collider)
        {
            go.AddComponent<BoxCollider>().size = size;
        }
        return go;
    }

    private static Mesh CubeMesh(string name, Vector3 size, Vector3 center)
    {
        var vertices = new List<Vector3>();
        var uvs = new List<Vector2>();
        var triangles = new List<int>();
        foreach (Vector3 normal in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
        {
            // These boxes stand in for the game's models. Each face gets its own four corners so
            // its normals stay flat, and u and v span the face. For the up face u is right and v
            // is up × right, which points back, so corner (1,1) of a 2,1,2 box sits at (1, 0.5,
            // −1).
            Vector3 u = normal.y != 0f ? Vector3.right : Vector3.up, v = Vector3.Cross(normal, u);
            int first = vertices.Count;
            foreach ((float a, float b) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
            {
                vertices.Add(center + Vector3.Scale(normal + u * a + v * b, size * 0.5f));
                uvs.Add(new Vector2((a + 1f) / 2f, (b + 1f) / 2f));
            }
            triangles.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
        }
        var mesh = new Mesh { name = name, vertices = vertices.ToArray(), uv = uvs.ToArray(), triangles = triangles.ToArray() };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static Material Mat(string shader, string name)
    {
        if (!s_materials.TryGetValue(shader + "/" + name, out Material material))
        {
            // Materials are cached by shader and name, so every prefab asking for the same pair
            // shares one Material, and changing it changes them all.
            material = s_materials[shader + "/" + name] = new Material(Shader.Find(shader)) { name = name, mainTexture = s_blank };
        }
        return material;
    }

    private static EffectList Effects(params string[] names)
    {
        return new EffectList
        {
            m_effectPrefabs = names.Where(n => n.Length > 0).Select(n => new EffectList.EffectData { m_prefab = Get(n), m_enabled = true }).ToArray()
        };
    }

    private static GameObject Get(string name)
    {
        // Only names built by an earlier row are found, so Table order matters: an effect, item or
        // station must come before the row that uses it.
        return s_prefabs.TryGetValue(name, out GameObject prefab) ? prefab
            : throw new InvalidOperationException("Vanilla table: '" + name + "' is used before its row");
    }

    // Networked prefabs go to ZNetScene's m_prefabs, the rest (effects, piece tables) to m_nonNetViewPrefabs.
    private static void Register(GameObject go, bool networked)
    {
        s_prefabs[go.name] = go;
        (networked ? MainScene.Prefabs : MainScene.NonNetViewPrefabs).Add(go);
    }

    // A row's settings: the shape word, "key=value" pairs and bare flags.
    private sealed class Spec
    {
        public readonly string Shape = "";
        public readonly string Raw;
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

        public Spec(string text)
        {
            Raw = text;
            string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i++)
            {
                int eq = words[i].IndexOf('=');
                // A word with = is a setting wherever it stands; the first bare word is the shape
                // and later bare words are flags. So pitch=0.9,1.1 has no shape, and because Has
                // also matches the shape, a station-shaped piece counts as having station.
                if (eq > 0)
                {
                    m_values[words[i].Substring(0, eq)] = words[i].Substring(eq + 1);
                }
                else if (i == 0)
                {
                    Shape = words[i];
                }
                else
                {
                    m_values[words[i]] = "";
                }
            }
        }

        public bool Has(string key) => m_values.ContainsKey(key) || Shape == key;

        public string Str(string key, string fallback = "") => m_values.TryGetValue(key, out string v) ? v : fallback;

        public float Num(string key, float fallback = 0f) => m_values.TryGetValue(key, out string v) ? Parse(v) : fallback;

        public string[] List(string key) => Str(key).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        // Numbers "a,b,c", missing ones taken from the fallbacks.
        public float[] Nums(string key, params float[] fallback)
        {
            string[] parts = List(key);
            // wind=0.1,0.6 gives [0.1, 0.6]; a shorter list keeps the fallbacks for the missing
            // places, and extra numbers are ignored.
            return fallback.Select((f, i) => i < parts.Length ? Parse(parts[i]) : f).ToArray();
        }

        public Vector3 Vec(string key, Vector3 fallback)
        {
            float[] v = Nums(key, fallback.x, fallback.y, fallback.z);
            // One number fills all three axes, so size=0.2 is a 0.2 m cube; two numbers keep the
            // third axis from the fallback.
            return List(key).Length == 1 ? Vector3.one * v[0] : new Vector3(v[0], v[1], v[2]);
        }

        public Color Color(string key, Color fallback)
        {
            float[] c = Nums(key, fallback.r, fallback.g, fallback.b);
            return new Color(c[0], c[1], c[2]);
        }

        // "blunt:12,fire:4" into damage types (each name is a DamageTypes field without its "m_").
        public HitData.DamageTypes Damage(string key)
        {
            // The value is boxed in an object because DamageTypes is a struct, and
            // FieldInfo.SetValue on an unboxed value would change only a copy.
            // dmg=pierce:26,frost:52 sets m_pierce and m_frost.
            object damage = new HitData.DamageTypes();
            foreach (string[] e in Entries(Str(key)))
            {
                typeof(HitData.DamageTypes).GetField("m_" + e[0]).SetValue(damage, Parse(e[1]));
            }
            return (HitData.DamageTypes)damage;
        }

        // "frost:Resistant,fire:Weak" into damage modifier pairs.
        public List<HitData.DamageModPair> Mods(string key)
        {
            // The damage type ignores case, so frost finds Frost, but the modifier name must match
            // exactly.
            return Entries(Str(key)).Select(e => new HitData.DamageModPair
            {
                m_type = (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), e[0], true),
                m_modifier = (HitData.DamageModifier)Enum.Parse(typeof(HitData.DamageModifier), e[1])
            }).ToList();
        }

        // "a:1:2,b:3" into its colon-separated entries.
        public static IEnumerable<string[]> Entries(string text)
        {
            return text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Split(':'));
        }

        public static int Int(string[] entry, int index, int fallback)
        {
            // Coins:10:30 gives 30 at index 2, while Wood:10 has no index 2 and gets the fallback.
            return entry.Length > index ? (int)Parse(entry[index]) : fallback;
        }

        private static float Parse(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
