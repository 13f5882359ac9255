// The start: does the host's part (BepInEx's chain loader, Valheim and AdventureBackpacks) and
// prints what the host holds once the plug-in has started. Pass -nographics to start headless,
// as a dedicated server does.
using System;
using System.Linq;
using AdventureBackpacks;
using AdventureBackpacks.API;
using AdventureBackpacks.Assets.Factories;
using AdventureBackpacks.Configuration;
using Jotunn.Managers;
using UnityEngine;

// Added first: its Awake clears the registered backpacks and sets the effect list and
// ConfigRegistry.Waiter, so registrations made before it would be lost and the waiter call below
// needs it.
var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<AdventureBackpacksPlugin>();
manager.AddComponent<GalriLin.Plugin>();
// Raises StatusChanged, as the host does once configuration is done; handlers attached during the
// Awake calls above run here, before anything is printed.
ConfigRegistry.Waiter.ConfigurationComplete();

// ("Wood", 10) and ("Resin", 4) give "Wood x10, Resin x4"; an empty list gives an empty string.
static string Ingredients(System.Collections.Generic.IEnumerable<ABAPI.RecipeIngredient> list) =>
    string.Join(", ", list.Select(ingredient => $"{ingredient.ItemPrefabName} x{ingredient.Quantity}"));

foreach (var backpack in ABAPI.RegisteredBackpacks)
{
    var shared = backpack.BackpackPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
    Console.WriteLine();
    Console.WriteLine($"{backpack.BackpackPrefab.name}: {LocalizationManager.Instance.TryTranslate(backpack.ItemName)} [{backpack.ConfigSection}]");
    Console.WriteLine($"  {LocalizationManager.Instance.TryTranslate(shared.m_description)}");
    Console.WriteLine($"  Station {backpack.CraftingTable} level {backpack.StationLevel} to {backpack.MaxRequiredStationLevel}, biome {backpack.BackpackBiome}");
    Console.WriteLine($"  Carry +{backpack.CarryBonus}, weight x{backpack.WeightMultiplier}, armour {backpack.ArmorPerLevel} per level, speed {backpack.SpeedMod}{(backpack.ScaleSpeedModByQuality ? " scaled by quality" : "")}");
    Console.WriteLine($"  Sizes: {string.Join(", ", backpack.BackpackSizeByQuality.Select(size => $"quality {size.Key} {size.Value.x}x{size.Value.y}"))}");
    Console.WriteLine($"  Recipe: {Ingredients(backpack.RecipeIngredients)}");
    Console.WriteLine($"  Upgrade: {Ingredients(backpack.UpgradeIngredients)}; upgrader: {Ingredients(backpack.UpgraderIngredients)}");
    // P1 scales the chance by 100 with one decimal: 0.25 shows as 25.0 with the culture's percent
    // sign.
    Console.WriteLine($"  Drops from: {string.Join(", ", backpack.DropsFrom.Select(drop => $"{drop.Creature} {drop.Chance:P1}"))}");
    Console.WriteLine($"  Damage modifiers: {string.Join(", ", shared.m_damageModifiers.Select(pair => $"{pair.m_type} {pair.m_modifier}"))}");
}

Console.WriteLine();
// Shows only biomes registered through RegisterEffectBiomeQuality, with the value bound in the
// config file, which may be the user's rather than the default.
foreach (var effect in EffectsFactory.EffectList.Values)
    Console.WriteLine($"{effect.EffectName}: {string.Join(", ", effect.BiomeQualityLevels.Select(level => $"{level.Key} from quality {level.Value.Value}"))}");
