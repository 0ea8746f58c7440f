/*
 * Registers the holiday food with Jotunn's ItemManager: two ingredients, a gingerbread recipe,
 * cauldron dishes, oven-baked pies, two fermented drinks, then pickables and plantables. Register
 * runs each group through Step, so an exception in one group is logged and the next group still
 * runs; within a group, a throw skips the items after it. Each item is cloned from a vanilla item,
 * configured from a translation key and an optional RecipeSpec, given a model through ResourceBody
 * and an icon, and added. Conversions and buffs come after the items they name, because Bake looks
 * its items up by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Yuletide.Util;

namespace Yuletide.Items.Food;

// Food and drink: ingredients, dishes from the cauldron, the cooking stations,
// the prep table and the oven, and drinks from the fermenter. An item whose
// model is missing keeps the look of the vanilla item it is cloned from.
internal static class YuleFood
{
    // Named table so a missing item fails the same at every site.
    public const string Chestnut       = "YuleChestnut";
    public const string RoastChestnuts = "YuleRoastChestnuts";
    public const string Cookies        = "YuleGingerbreadCookies";
    public const string LogCake        = "YuleLogCake";
    public const string Fruitcake      = "YuleFruitcake";
    public const string FiggyPudding   = "YuleFiggyPudding";
    public const string CandiedTurnip  = "YuleCandiedTurnip";
    public const string SpicedMeadBase = "YuleMeadBaseSpiced";
    public const string SpicedMead     = "YuleMeadSpiced";
    public const string Eggnog         = "YuleEggnog";
    public const string GoatMilk       = "YuleGoatMilk";
    /// <summary>
    /// The Uncooked and Base entries are intermediates that the oven and fermenter turn into the
    /// item listed just below each.
    /// </summary>
    public const string RoastBoarUncooked = "YuleRoastBoarUncooked";
    public const string RoastBoar      = "YuleRoastBoar";
    public const string MulledWineBase = "YuleMulledWineBase";
    public const string MulledWine     = "YuleMulledWine";
    public const string TartUncooked   = "YuleSugarplumTartUncooked";
    public const string Tart           = "YuleSugarplumTart";
    public const string EmberPudding   = "YuleEmberPlumPudding";

    /// <summary>
    /// Vanilla piece prefab names, used as crafting stations and conversion stations.
    /// </summary>
    private const string Cauldron  = "piece_cauldron";
    private const string MeadKetill = "piece_MeadCauldron";
    private const string PrepTable = "piece_preptable";
    private const string Oven      = "piece_oven";
    private const float OvenTime   = 50f;   // baking takes longer than the cooking station below

    // Every step is isolated: a failure in one must not abort the remaining
    // registrations.
    public static void Register()
    {
        // Translations run outside Step, so an exception there propagates out of Register and no
        // group runs.
        FoodTranslations.Register();
        Step("ingredients", AddIngredients);
        Step("gingerbread recipe", AddGingerbreadRecipe);
        Step("dishes", AddDishes);
        Step("drinks", AddDrinks);
        Step("pickables", FoodPickables.Register);
        Step("plantables", Plantables.Register);
    }

    private static void Step(string what, Action step)
    {
        // Only the exception is logged. Items the step added before the throw stay registered.
        try { step(); }
        catch (Exception ex)
        {
            Jotunn.Logger.LogError(
                $"Yuletide food: {what} failed: {ex}");
        }
    }

    // Every requirement is recovered when the item is taken apart.
    internal static RequirementConfig R(string item, int amount)
        => new RequirementConfig(item, amount, 0, true);

    private static void AddIngredients()
    {
        // The chestnut is a Material cloned from Raspberry, stacking to 50 at weight 0.1. It gets
        // a cook visual because the cooking-station conversion in AddDishes uses it as input.
        var chestnut = Item(Chestnut, "Raspberry", "chestnut", 0.16f,
            ItemDrop.ItemData.ItemType.Material, 50, 0.1f);
        FoodBody.SetCookVisual(chestnut.ItemPrefab, "food_chestnut_cook", 0.1f);
        // Goat milk is a requirement of the eggnog recipe.
        Item(GoatMilk, "Honey", "goatmilk", 0.24f,
            ItemDrop.ItemData.ItemType.Material, 20, 0.5f);
    }

    private static void AddGingerbreadRecipe()
    {
        var mgr = ItemManager.Instance;
        // This only adds a recipe: the level-1 cauldron makes two YuleGingerbread from two ginger
        // roots, one honey and two raspberries. No item is created in this method.
        var r = new RecipeConfig();
        r.Name = "Recipe_YuleGingerbread";
        r.Item = "YuleGingerbread";
        r.Amount = 2;
        r.CraftingStation = Cauldron;
        r.MinStationLevel = 1;
        r.Requirements = new[] { R("YuleGingerRoot", 2),
                                 R("Honey", 1), R("Raspberry", 2) };
        mgr.AddRecipe(new CustomRecipe(r));
    }

    private static void AddDishes()
    {
        // Dish arguments are hp 15, stamina 10, eitr 0, 15 minutes (900 s burn time), regen 1 and
        // stack 20. The recipe is null because the chestnuts come only from roasting.
        var roast = Dish(RoastChestnuts, "CookedMeat", "roastchestnuts", 0.2f,
            15f, 10f, 0f, 15f, 1f, 20, null);
        FoodBody.SetCookVisual(roast.ItemPrefab, "food_roastchestnut_cook", 0.1f);

        // Chestnuts roast on either cooking station.
        foreach (var station in new[] { "piece_cookingstation", "piece_cookingstation_iron" })
        {
            var mgr = ItemManager.Instance;
            var cfg = new CookingConversionConfig();
            cfg.Station = station;
            cfg.FromItem = Chestnut;
            cfg.ToItem = RoastChestnuts;
            // Both stations take the same 25 seconds; the iron one is not faster.
            cfg.CookTime = 25f;
            mgr.AddItemConversion(new CustomItemConversion(cfg));
        }

        // Fruitcake uses a level-1 cauldron and gives two slices per craft.
        Dish(Fruitcake, "QueensJam", "fruitcakeslice", 0.3f, 28f, 28f, 0f, 20f, 2f, 10,
            Recipe(Cauldron, 1, 2, R("Raspberry", 8), R("Honey", 1), R("Mushroom", 2)));
        var cookies = Dish(Cookies, "QueensJam", "cookies", 0.16f,
            20f, 40f, 0f, 20f, 2f, 20,
            Recipe(Cauldron, 1, 2, R("YuleGingerbread", 2), R("YuleIcing", 1)));
        // Buff length is in seconds: 20 × 60 = 1200, the same 20 minutes as the cookies' food
        // time.
        var cookiesFx = FoodBuffs.Create("SE_YuleCookies", "$se_yule_cookies",
                                          "$se_yule_cookies_tooltip", 20f * 60f, Icon(cookies));
        cookiesFx.m_speedModifier = 0.05f;

        FoodBuffs.AddFoodBuff(Cookies, cookiesFx);

        var logCake = Dish(LogCake, "QueensJam", "logcake", 0.32f,
            30f, 30f, 0f, 25f, 2f, 10,
            Recipe(Cauldron, 1, 1, R("Honey", 2), R("Blueberries", 6), R("YuleGingerbread", 2)));
        var logCakeFx = FoodBuffs.Create("SE_YuleLogCake", "$se_yule_logcake",
                                          "$se_yule_logcake_tooltip", 25f * 60f, Icon(logCake));
        // The log cake buff lasts 25 minutes, the same as its food time.
        logCakeFx.m_yuleComfort = 1;

        FoodBuffs.AddFoodBuff(LogCake, logCakeFx);
        Dish(FiggyPudding, "TurnipStew", "figgypudding", 0.22f,
            40f, 40f, 0f, 30f, 3f, 10,
            Recipe(Cauldron, 2, 1,
                R("Turnip", 2), R("YuleSugar", 2), R("Blueberries", 4), R("Bloodbag", 1)));
        Dish(CandiedTurnip, "TurnipStew", "candiedturnip", 0.2f,
            25f, 55f, 0f, 25f, 3f, 10,
            Recipe(Cauldron, 2, 1, R("Turnip", 3), R("YuleSugar", 2)));
        // Eggnog needs a level-3 cauldron and one goat milk. Its buff gives ×1.1 stamina regen for
        // 30 minutes.
        var eggnog = Dish(Eggnog, "Eyescream", "eggnog", 0.22f,
            45f, 60f, 0f, 30f, 3f, 10,
            Recipe(Cauldron, 3, 1, R("ChickenEgg", 2), R("YuleSugar", 2), R(GoatMilk, 1)));
        var eggnogFx = FoodBuffs.Create("SE_YuleEggnog", "$se_yule_eggnog",
                                         "$se_yule_eggnog_tooltip", 30f * 60f, Icon(eggnog));
        eggnogFx.m_staminaRegenMultiplier = 1.1f;

        FoodBuffs.AddFoodBuff(Eggnog, eggnogFx);

        // Only the oven's 50 seconds turn the raw pies into food.
        Uncooked(RoastBoarUncooked, "LoxPieUncooked", "roastboar_raw", 0.4f,
            Recipe(PrepTable, 1, 1,
                R("RawMeat", 6), R("BarleyFlour", 2), R("Cloudberry", 4)));
        Dish(RoastBoar, "LoxPie", "roastboar", 0.4f, 75f, 25f, 0f, 35f, 4f, 10, null);
        // Bake must follow both Uncooked and Dish, because it fetches both items by name from
        // ItemManager.
        Bake(RoastBoarUncooked, RoastBoar, "food_roastboar_raw", "food_roastboar", 0.32f);
        // Uncooked items are Materials cloned from the raw lox pie, stacking to 10 at weight 1.
        Uncooked(TartUncooked, "LoxPieUncooked", "tart_raw", 0.26f,
            Recipe(PrepTable, 1, 1,
                R("MushroomJotunPuffs", 3), R("YuleSugar", 3), R("BarleyFlour", 2),
                R("RoyalJelly", 2)));
        // The tart is the only pie with eitr: 60.
        Dish(Tart, "LoxPie", "tart", 0.26f, 60f, OvenTime, 60f, 40f, 4f, 10, null);
        Bake(TartUncooked, Tart, "food_tart_raw", "food_tart", 0.22f);

        // The trailing 0.9f is the glow passed to ResourceBody.Apply; the other dishes use the
        // default 0.
        var emberPudding = Dish(EmberPudding, "TurnipStew", "emberpudding", 0.22f,
            95f, 40f, 20f, 45f, 5f, 10,
            Recipe(Cauldron, 5, 1,
                R("Vineberry", 4), R("YuleSugar", 4), R("YuleEmberGingerbread", 2)), 0.9f);
        // Fire resistance while the pudding lasts.
        var ember = FoodBuffs.Create("SE_YuleEmberPudding", "$se_yule_emberpudding",
                                      "$se_yule_emberpudding_tooltip", 45f * 60f, Icon(emberPudding));
        // m_mods is replaced wholesale with a single fire entry.
        ember.m_mods = new List<HitData.DamageModPair>
        {
            new HitData.DamageModPair
            {
                m_type = HitData.DamageType.Fire,
                m_modifier = HitData.DamageModifier.Resistant
            }
        };
        FoodBuffs.AddFoodBuff(EmberPudding, ember);
    }

    // Both drinks give frost resistance; the mead also resists the cold, the mulled wine adds melee damage.
    private static void AddDrinks()
    {
        // Each base recipe makes one base at the level-1 mead ketill.
        Base(SpicedMeadBase, "spicedmeadbase",
             Recipe(MeadKetill, 1, 1,
                 R("Honey", 10), R("YuleGingerRoot", 5), R("Raspberry", 10)));
        var mead = Drink(SpicedMead, "spicedmead");
        var meadFx = FoodBuffs.Create("SE_YuleSpicedMead", "$se_yule_spicedmead",
                                       "$se_yule_spicedmead_tooltip", 10f * 60f, Icon(mead));
        meadFx.m_mods = new List<HitData.DamageModPair>
        {
            new HitData.DamageModPair
            {
                m_type = HitData.DamageType.Frost,
                m_modifier = HitData.DamageModifier.Resistant
            }
        };
        // The cold-resistance attribute comes on top of the frost damage modifier.
        meadFx.m_attributes = StatusEffect.StatusAttribute.ColdResistance;

        // Drinks register the effect directly and set it as the consume effect, so drinking
        // applies it. Dishes instead go through AddFoodBuff.
        FoodBuffs.AddStatusEffect(meadFx);
        mead.ItemDrop.m_itemData.m_shared.m_consumeStatusEffect = meadFx;

        Ferment(SpicedMeadBase, SpicedMead);
        Base(MulledWineBase, "mulledwinebase",
             Recipe(MeadKetill, 1, 1,
                 R("Cloudberry", 10), R("YuleSugar", 4),
                 R("YuleGingerRoot", 4)));
        var wine = Drink(MulledWine, "mulledwine");
        var wineFx = FoodBuffs.Create("SE_YuleMulledWine", "$se_yule_mulledwine",
                                       "$se_yule_mulledwine_tooltip", 15f * 60f, Icon(wine));
        wineFx.m_mods = new List<HitData.DamageModPair>
        {
            new HitData.DamageModPair
            {
                m_type = HitData.DamageType.Frost,
                m_modifier = HitData.DamageModifier.Resistant
            }
        };
        // The wine multiplies melee damage by 1.1 and lasts 15 minutes, against the mead's 10.
        wineFx.m_yuleMeleeDamage = 1.1f;

        FoodBuffs.AddStatusEffect(wineFx);
        wine.ItemDrop.m_itemData.m_shared.m_consumeStatusEffect = wineFx;

        Ferment(MulledWineBase, MulledWine);
    }

    /// <summary>
    /// A plain holder whose fields Config copies into the ItemConfig.
    /// </summary>
    internal class RecipeSpec
    {
        public string Station;
        public int Level;
        public int Amount;
        public RequirementConfig[] Requirements;
    }

    /// <summary>
    /// params lets each call list its requirements inline.
    /// </summary>
    private static RecipeSpec Recipe(string station, int level, int amount,
                                      params RequirementConfig[] reqs)
        => new RecipeSpec { Station = station, Level = level, Amount = amount,
                            Requirements = reqs };

    // Name and description come from the item's translation key; items without
    // a recipe are made by cooking, baking or fermenting.
    private static ItemConfig Config(string key, RecipeSpec recipe)
    {
        var cfg = new ItemConfig();
        // For example, key "eggnog" gives "$item_yule_eggnog" and "$item_yule_eggnog_desc".
        cfg.Name = "$item_yule_" + key;
        cfg.Description = "$item_yule_" + key + "_desc";
        // Without a recipe, no station or requirements are set, so the item cannot be crafted
        // directly.
        if (recipe != null)
        {
            cfg.CraftingStation = recipe.Station;
            cfg.MinStationLevel = recipe.Level;
            cfg.Amount = recipe.Amount;
            cfg.Requirements = recipe.Requirements;
        }
        return cfg;
    }

    // An ingredient or a raw dish, cloned from a vanilla item.
    internal static CustomItem Item(string name, string cloneFrom, string key, float size,
                                    ItemDrop.ItemData.ItemType type, int stack, float weight,
                                    RecipeSpec recipe = null, float glow = 0f)
    {
        // Values set after construction overwrite the clone's: value 0 and no consume effect.
        var item = new CustomItem(name, cloneFrom, Config(key, recipe));
        var s = item.ItemDrop.m_itemData.m_shared;
        s.m_itemType = type;
        s.m_maxStackSize = stack;
        s.m_weight = weight;
        s.m_value = 0;
        s.m_consumeStatusEffect = null;
        // discard the type's food copy: a non-food Item shouldn't report food stats.
        if (type != ItemDrop.ItemData.ItemType.Consumable)
        {
            // Any non-consumable type clears these fields. For example, Uncooked passes Material,
            // so raw pies cloned from LoxPieUncooked report no food stats.
            s.m_food = 0f; s.m_foodStamina = 0f; s.m_foodEitr = 0f;
            s.m_foodBurnTime = 0f; s.m_foodRegen = 0f;
        }
        // The model name is food_<key>, such as food_chestnut. When Apply fails, only a warning is
        // logged and the item is still added with the cloned look.
        var geometry = $"food_{key}";
        if (!ResourceBody.Apply(item.ItemPrefab, geometry, size, glow))
        {
            Jotunn.Logger.LogWarning($"Yuletide food: {name} keeps the {cloneFrom} look");
        }
        // The icon is rendered after the model swap so it shows the new model.
        RenderIcon(item);
        ItemManager.Instance.AddItem(item);
        return item;
    }

    // A food: health, stamina and eitr, how many minutes it lasts and its regen per tick.
    private static CustomItem Dish(string name, string cloneFrom, string key, float size,
                                   float hp, float stamina, float eitr,
                                   float minutes, float regen, int stack,
                                   RecipeSpec recipe, float glow = 0f)
    {
        // Same steps as Item, but always Consumable at weight 1. Minutes become seconds, so 15
        // becomes 900.
        var item = new CustomItem(name, cloneFrom, Config(key, recipe));
        var s = item.ItemDrop.m_itemData.m_shared;
        s.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        s.m_food = hp;
        s.m_foodStamina = stamina;
        s.m_foodEitr = eitr;
        s.m_foodBurnTime = minutes * 60f;
        s.m_foodRegen = regen;
        s.m_maxStackSize = stack;
        s.m_weight = 1f;
        s.m_value = 0;
        s.m_consumeStatusEffect = null;
        var geometry = $"food_{key}";
        if (!ResourceBody.Apply(item.ItemPrefab, geometry, size, glow))
        {
            Jotunn.Logger.LogWarning($"Yuletide food: {name} keeps the {cloneFrom} look");
        }
        RenderIcon(item);
        ItemManager.Instance.AddItem(item);
        return item;
    }

    /// <summary>
    /// Always a Material stacking to 10 at weight 1, with no glow.
    /// </summary>
    private static CustomItem Uncooked(string name, string cloneFrom, string key, float size,
                                       RecipeSpec recipe)
        => Item(name, cloneFrom, key, size, ItemDrop.ItemData.ItemType.Material, 10, 1f, recipe);

    // Each half of the pair gets its own look inside the oven.
    private static void Bake(string from, string to, string fromModel, string toModel, float size)
    {
        // ItemPrefab is read from GetItem's result, so an item not yet added throws here, and Step
        // then logs the whole dishes group.
        FoodBody.SetCookVisual(ItemManager.Instance.GetItem(from).ItemPrefab, fromModel, size);
        FoodBody.SetCookVisual(ItemManager.Instance.GetItem(to).ItemPrefab, toModel, size);
        var mgr = ItemManager.Instance;
        var cfg = new CookingConversionConfig();
        cfg.Station = Oven;
        cfg.FromItem = from;
        cfg.ToItem = to;
        // Every oven conversion takes the same OvenTime of 50 seconds.
        cfg.CookTime = OvenTime;
        mgr.AddItemConversion(new CustomItemConversion(cfg));
    }

    // A drink base for the fermenter.
    private static CustomItem Base(string name, string key, RecipeSpec recipe)
    {
        // Bases keep the stats of MeadBaseFrostResist; only name, description, recipe, model and
        // icon change. Size is 0.22 with no glow.
        CustomItem item = new(name, "MeadBaseFrostResist", Config(key, recipe));
        var geometry = $"food_{key}";
        if (!ResourceBody.Apply(item.ItemPrefab, geometry, 0.22f, 0f))
        {
            Jotunn.Logger.LogWarning($"Yuletide food: {name} keeps the mead base look");
        }
        RenderIcon(item);
        ItemManager.Instance.AddItem(item);
        return item;
    }

    // A finished drink; it comes only from the fermenter, so it has no recipe.
    private static CustomItem Drink(string name, string key)
    {
        // The clone keeps MeadFrostResist's consume effect until AddDrinks replaces it with its
        // own.
        CustomItem item = new(name, "MeadFrostResist", Config(key, null));
        var geometry = $"food_{key}";
        if (!ResourceBody.Apply(item.ItemPrefab, geometry, 0.2f, 0f))
        {
            Jotunn.Logger.LogWarning($"Yuletide food: {name} keeps the mead look");
        }
        RenderIcon(item);
        ItemManager.Instance.AddItem(item);
        return item;
    }

    // The vanilla count: one base in, six drinks out.
    private static void Ferment(string from, string to)
    {
        var mgr = ItemManager.Instance;
        var cfg = new FermenterConversionConfig();
        cfg.FromItem = from;
        cfg.ToItem = to;
        cfg.ProducedItems = 6;
        mgr.AddItemConversion(new CustomItemConversion(cfg));
    }

    // The item's first icon, or null when it has none.
    private static Sprite Icon(CustomItem item)
    {
        // Called after Dish has run RenderIcon, so this is the rendered sprite when rendering
        // worked, else the clone's first icon.
        var icons = item.ItemDrop.m_itemData.m_shared.m_icons;
        return icons is { Length: > 0 } ? icons[0] : null;
    }

    // Renders the icon right away; a failure keeps the cloned item's icon.
    internal static void RenderIcon(CustomItem item)
    {
        try
        {
            // A non-null render replaces the whole icon array with that one sprite; a null result
            // leaves the clone's icons.
            var icon = RenderManager.Instance.Render(item.ItemPrefab, RenderManager.IsometricRotation);
            if (icon != null)
            {
                item.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, not its stack trace.
            Jotunn.Logger.LogWarning($"Yuletide food: no icon for {item.ItemPrefab.name}: {ex.Message}");
        }
    }
}
