/*
 * Holds the two biome backpacks as static data and turns one of them, together with its prefab,
 * into an Adventure Backpacks API definition. BackpackSpec carries the per-backpack values, and
 * Ashlands and DeepNorth fill them in. BuildDefinition copies a spec into ABAPI.BackpackDefinition
 * together with the weight, armor and speed constants both backpacks share.
 */
using System.Collections.Generic;
using UnityEngine;
using AdventureBackpacks.API;
using DropTarget = AdventureBackpacks.API.ABAPI.DropTarget;
using RecipeIngredient = AdventureBackpacks.API.ABAPI.RecipeIngredient;

namespace GalriLin
{
    internal sealed class BackpackSpec
    {
        internal string PrefabName;
        internal string NameToken;
        internal string DescriptionToken;
        internal string ConfigSection;
        internal BackpackBiomes Biome;
        internal int CarryBonus;
        /// <summary>
        /// Entry i becomes the size for quality i + 1 in BuildDefinition, so four entries cover
        /// qualities 1 to 4.
        /// </summary>
        internal Vector2[] SizeByQuality;
        internal HitData.DamageModPair[] DamageModifiers;
        internal Color Tint;
        internal string Station;
        internal int StationLevel;
        internal int MaxStationLevel;
        internal RecipeIngredient[] Recipe;
        internal RecipeIngredient[] Upgrade;
        internal RecipeIngredient[] Upgrader;
        internal DropTarget[] Drops;
    }

    internal static class Backpacks
    {
        /// <summary>
        /// Crafted at the BlackForge from level 3, with a required-level cap of 4. Three Charred
        /// enemies use the mob chance, and Fader uses the boss chance.
        /// </summary>
        internal static readonly BackpackSpec Ashlands = new BackpackSpec
        {
            PrefabName = "BackpackAshlands",
            NameToken = "item_gartatix_backpack_ashlands",
            DescriptionToken = "item_gartatix_backpack_ashlands_description",
            ConfigSection = "Backpack: Ashlands Backpack",
            Biome = BackpackBiomes.Ashlands,
            CarryBonus = 40,
            SizeByQuality = new[] { new Vector2(6, 4), new Vector2(7, 4), new Vector2(8, 4), new Vector2(8, 5) },
            DamageModifiers = new[] { new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant } },
            Tint = new Color(1f, 0.55f, 0.45f),
            Station = GamePrefabs.BlackForge,
            StationLevel = 3,
            MaxStationLevel = 4,
            Recipe = new[] { new RecipeIngredient(GamePrefabs.CapeAsh, 1), new RecipeIngredient(GamePrefabs.AskHide, 5), new RecipeIngredient(GamePrefabs.FlametalNew, 10) },
            Upgrade = new[] { new RecipeIngredient(GamePrefabs.AskHide, 4), new RecipeIngredient(GamePrefabs.FlametalNew, 2), new RecipeIngredient(GamePrefabs.CharredBone, 5) },
            Upgrader = new[] { new RecipeIngredient(GamePrefabs.Upgrader6Armor, 1) },
            Drops = new DropTarget[]
            {
                new DropTarget(GamePrefabs.CharredMelee, MobDropChance),
                new DropTarget(GamePrefabs.CharredArcher, MobDropChance),
                new DropTarget(GamePrefabs.CharredMage, MobDropChance),
                new DropTarget(GamePrefabs.Fader, BossDropChance)
            }
        };

        /// <summary>
        /// Sits one step above Ashlands: forge level 4 with a cap of 5, a carry bonus of 50 instead
        /// of 40, and the larger sizes 7x4 up to 8x6.
        /// </summary>
        internal static readonly BackpackSpec DeepNorth = new BackpackSpec
        {
            PrefabName = "BackpackDeepNorth",
            NameToken = "item_gartatix_backpack_deepnorth",
            DescriptionToken = "item_gartatix_backpack_deepnorth_description",
            ConfigSection = "Backpack: Deep North Backpack",
            Biome = BackpackBiomes.DeepNorth,
            CarryBonus = 50,
            SizeByQuality = new[] { new Vector2(7, 4), new Vector2(8, 4), new Vector2(8, 5), new Vector2(8, 6) },
            DamageModifiers = new[] { new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.VeryResistant } },
            Tint = new Color(0.6f, 0.8f, 1f),
            Station = GamePrefabs.BlackForge,
            StationLevel = 4,
            MaxStationLevel = 5,
            Recipe = new[] { new RecipeIngredient(GamePrefabs.CapeDeepNorth, 1), new RecipeIngredient(GamePrefabs.MooseHide, 5), new RecipeIngredient(GamePrefabs.Gold, 10) },
            Upgrade = new[] { new RecipeIngredient(GamePrefabs.MooseHide, 4), new RecipeIngredient(GamePrefabs.Gold, 2), new RecipeIngredient(GamePrefabs.SealHide, 5) },
            Upgrader = new[] { new RecipeIngredient(GamePrefabs.Upgrader7Armor, 1) },
            Drops = new DropTarget[]
            {
                new DropTarget(GamePrefabs.JotunWarrior, MobDropChance),
                new DropTarget(GamePrefabs.JotunWarriorDualWield, MobDropChance),
                new DropTarget(GamePrefabs.JotunWitch, MobDropChance),
                new DropTarget(GamePrefabs.FrozenKingFinalPhase, BossDropChance)
            }
        };

        /// <summary>
        /// Shared by every mob drop and boss drop above. As compile-time constants, they can be
        /// used by the initializers declared earlier in the class.
        /// </summary>
        const float MobDropChance = 0.002f;
        const float BossDropChance = 0.08f;

        /// <summary>
        /// Shared by both backpacks; no spec overrides them.
        /// </summary>
        const float WeightMultiplier = 0.5f;
        const int ArmorPerLevel = 1;
        const float SpeedMod = -0.15f;

        /// <summary>
        /// Builds a fresh definition on each call; the spec's arrays are appended into the
        /// definition's lists, not referenced.
        /// </summary>
        internal static ABAPI.BackpackDefinition BuildDefinition(BackpackSpec spec, GameObject prefab)
        {
            var definition = new ABAPI.BackpackDefinition(prefab)
            {
                ItemName = "$" + spec.NameToken,
                ConfigSection = spec.ConfigSection,
                CraftingTable = spec.Station,
                StationLevel = spec.StationLevel,
                MaxRequiredStationLevel = spec.MaxStationLevel,
                BackpackBiome = spec.Biome,
                CarryBonus = spec.CarryBonus,
                WeightMultiplier = WeightMultiplier,
                ArmorPerLevel = ArmorPerLevel,
                SpeedMod = SpeedMod,
                ScaleSpeedModByQuality = true,
                BackpackSizeByQuality = new Dictionary<int, Vector2>()
            };
            // Quality keys start at 1, so Ashlands maps 1 to (6,4) and 4 to (8,5); each index is
            // distinct, so Add never meets a duplicate key.
            for (var index = 0; index < spec.SizeByQuality.Length; index++)
            {
                definition.BackpackSizeByQuality.Add(index + 1, spec.SizeByQuality[index]);
            }

            // Recipe, upgrade, upgrader and drop arrays must be non-null, because AddRange copies
            // each of them into the definition.
            definition.RecipeIngredients.AddRange(spec.Recipe);
            definition.UpgradeIngredients.AddRange(spec.Upgrade);
            definition.UpgraderIngredients.AddRange(spec.Upgrader);
            definition.DropsFrom.AddRange(spec.Drops);
            return definition;
        }
    }
}
