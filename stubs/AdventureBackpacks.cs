// Stand-in for the AdventureBackpacks mod: its plug-in start (the two bundles it loads, its
// effects and its config waiter), the backpack API that keeps registered definitions, and the
// effects' per-biome quality settings in its own config file.
using System;
using System.Collections.Generic;
using AdventureBackpacks.API;
using AdventureBackpacks.Assets.Effects;
using AdventureBackpacks.Assets.Factories;
using AdventureBackpacks.Configuration;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace AdventureBackpacks
{
    [BepInPlugin("vapok.mods.adventurebackpacks", "AdventureBackpacks", "1.0.0")]
    public sealed class AdventureBackpacksPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            ABAPI.RegisteredBackpacks.Clear();
            foreach (var loaded in AssetBundle.GetAllLoadedAssetBundles()) if (loaded.name.StartsWith("backpack_")) loaded.Unload(true);
            _ = new AssetBundle("backpack_mistlands", Prefab("BackpackMistlands", "$item_backpack_mistlands", HitData.DamageType.Frost));
            _ = new AssetBundle("backpack_plains", Prefab("BackpackPlains", "$item_backpack_plains", HitData.DamageType.Fire));
            EffectsFactory.EffectList = new Dictionary<BackpackEffect, EffectsBase>
            {
                [BackpackEffect.FrostResistance] = new EffectsBase("Frost Resistance", Config),
                [BackpackEffect.ColdImmunity] = new EffectsBase("Cold Immunity", Config),
                [BackpackEffect.FeatherFall] = new EffectsBase("Feather Fall", Config)
            };
            ConfigRegistry.Waiter = new ConfigRegistry.ConfigWaiter();
        }

        // A plain prefab: the item and its worn and dropped children.
        private static GameObject Prefab(string name, string token, HitData.DamageType resisted)
        {
            var prefab = new GameObject(name);
            var drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = token;
            drop.m_itemData.m_shared.m_description = token + "_description";
            drop.m_itemData.m_shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = resisted, m_modifier = HitData.DamageModifier.Resistant });
            new GameObject("attach_skin").transform.SetParent(prefab.transform, false);
            new GameObject("log").transform.SetParent(prefab.transform, false);
            return prefab;
        }
    }
}

namespace AdventureBackpacks.API
{
    public enum BackpackBiomes { Ashlands = 1, DeepNorth }

    public static class ABAPI
    {
        // Stand-in only: what RegisterBackpack was given, in order.
        public static readonly List<BackpackDefinition> RegisteredBackpacks = new List<BackpackDefinition>();

        public static void RegisterBackpack(BackpackDefinition definition) => RegisteredBackpacks.Add(definition);

        public sealed class BackpackDefinition
        {
            public BackpackDefinition(GameObject backpackPrefab) { BackpackPrefab = backpackPrefab; }
            public GameObject BackpackPrefab { get; }
            public string ItemName { get; set; }
            public string ConfigSection { get; set; }
            public string CraftingTable { get; set; }
            public int StationLevel { get; set; }
            public int MaxRequiredStationLevel { get; set; }
            public BackpackBiomes BackpackBiome { get; set; }
            public int CarryBonus { get; set; }
            public float WeightMultiplier { get; set; }
            public int ArmorPerLevel { get; set; }
            public float SpeedMod { get; set; }
            public bool ScaleSpeedModByQuality { get; set; }
            public Dictionary<int, Vector2> BackpackSizeByQuality { get; set; } = new Dictionary<int, Vector2>();
            public List<RecipeIngredient> RecipeIngredients { get; } = new List<RecipeIngredient>();
            public List<RecipeIngredient> UpgradeIngredients { get; } = new List<RecipeIngredient>();
            public List<RecipeIngredient> UpgraderIngredients { get; } = new List<RecipeIngredient>();
            public List<DropTarget> DropsFrom { get; } = new List<DropTarget>();
        }

        public sealed class RecipeIngredient
        {
            public RecipeIngredient(string itemPrefabName, int quantity) { ItemPrefabName = itemPrefabName; Quantity = quantity; }
            public string ItemPrefabName { get; }
            public int Quantity { get; }
        }

        public sealed class DropTarget
        {
            public DropTarget(string creature, float chance) { Creature = creature; Chance = chance; }
            public string Creature { get; }
            public float Chance { get; }
        }
    }
}

namespace AdventureBackpacks.Assets.Effects
{
    public enum BackpackEffect { FrostResistance, ColdImmunity, FeatherFall }

    public sealed class EffectsBase
    {
        private readonly ConfigFile _config;

        public EffectsBase(string effectName, ConfigFile config)
        {
            EffectName = effectName;
            _config = config;
        }

        public string EffectName { get; }
        public Dictionary<BackpackBiomes, ConfigEntry<int>> BiomeQualityLevels { get; } = new Dictionary<BackpackBiomes, ConfigEntry<int>>();

        // The level is only the default: a value the user wrote in the config file wins.
        public void RegisterEffectBiomeQuality(BackpackBiomes biome, int qualityLevel) =>
            BiomeQualityLevels[biome] = _config.Bind($"Effect: {EffectName}", $"Effective Quality Level: {biome}", qualityLevel,
                $"Quality level from which {biome} backpacks give {EffectName}; 0 turns it off.");
    }
}

namespace AdventureBackpacks.Assets.Factories
{
    public static class EffectsFactory
    {
        public static Dictionary<BackpackEffect, EffectsBase> EffectList { get; set; } = new Dictionary<BackpackEffect, EffectsBase>();
    }
}

namespace AdventureBackpacks.Configuration
{
    public static class ConfigRegistry
    {
        public static ConfigWaiter Waiter { get; set; }

        public sealed class ConfigWaiter
        {
            public event EventHandler StatusChanged;

            // Stand-in only: the host's configuration has completed.
            public void ConfigurationComplete() => StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
