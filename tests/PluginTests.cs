/*
 * Checks what the plug-in registers at start-up: backpack definitions built from their specs, the
 * Motion config section, English translations, and the quality levels it gives AdventureBackpacks
 * effects once that mod's configuration completes. The remaining tests force failure paths (a
 * missing effect, an absent config waiter, a headless process and blank asset bundles) and check
 * the messages that are logged.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AdventureBackpacks.API;
using AdventureBackpacks.Assets.Effects;
using AdventureBackpacks.Assets.Factories;
using AdventureBackpacks.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace GalriLin.Tests;

public sealed class PluginTests : Host
{
    /// <summary>
    /// The two biomes the packs cover, used to read each effect's per-biome quality.
    /// </summary>
    private static readonly BackpackBiomes[] Biomes = [BackpackBiomes.Ashlands, BackpackBiomes.DeepNorth];

    [Fact]
    public void DefinitionKeysSizesFromQualityOneAndCarriesTheSpec()
    {
        var spec = Backpacks.DeepNorth;
        var definition = Backpacks.BuildDefinition(spec, new GameObject(spec.PrefabName));

        // Sizes are keyed by quality starting at one, and quality 4 gives an 8 by 6 grid.
        Assert.Equal([1, 2, 3, 4], definition.BackpackSizeByQuality.Keys);
        Assert.Equal(new Vector2(8, 6), definition.BackpackSizeByQuality[4]);
        Assert.Equal(("$item_gartatix_backpack_deepnorth", "Backpack: Deep North Backpack", "blackforge", 4, 5),
            (definition.ItemName, definition.ConfigSection, definition.CraftingTable, definition.StationLevel, definition.MaxRequiredStationLevel));
        Assert.Equal((0.5f, 1, -0.15f, true), (definition.WeightMultiplier, definition.ArmorPerLevel, definition.SpeedMod, definition.ScaleSpeedModByQuality));
        Assert.Equal(spec.Recipe, definition.RecipeIngredients);
        Assert.Equal(spec.Upgrade, definition.UpgradeIngredients);
        Assert.Equal(spec.Upgrader, definition.UpgraderIngredients);
        Assert.Equal(spec.Drops, definition.DropsFrom);
    }

    [Fact]
    public void MotionSettingsAreWrittenAsDefaultsThenReadFromTheFile()
    {
        // The first start writes the defaults into the config file under the test folder.
        Start();
        Assert.True(BackpackSway.EnableSway && BackpackCapeCloth.EnableCapeCloth);
        var path = ConfigPath(Plugin.PluginId);
        var written = File.ReadAllText(path);
        Assert.Contains("[Motion]", written);
        Assert.Contains("EnableSway = true", written);
        Assert.Contains("CapeCloth = true", written);

        // Overwriting the file and starting again shows that the values are read back and logged.
        File.WriteAllText(path, "[Motion]\nEnableSway = false\nCapeCloth = false\n");
        Start();
        Assert.False(BackpackSway.EnableSway || BackpackCapeCloth.EnableCapeCloth);
        Assert.Contains("Backpack motion EnableSway=False CapeCloth=False", Log);
    }

    [Fact]
    public void TranslationsGiveTheEnglishNames()
    {
        Start();
        var localization = LocalizationManager.Instance;
        Assert.Equal("Ashlands Backpack", localization.TryTranslate("$item_gartatix_backpack_ashlands"));
        Assert.StartsWith("Stitched from Asksvin hide", localization.TryTranslate("$item_gartatix_backpack_ashlands_description"));
        Assert.Equal("Deep North Backpack", localization.TryTranslate("$item_gartatix_backpack_deepnorth"));
        Assert.StartsWith("Thick hide and fur", localization.TryTranslate("$item_gartatix_backpack_deepnorth_description"));
    }

    [Fact]
    public void EffectsStartAtQualityOneOnceAndAUserValueWinsWithAWarning()
    {
        // A user value written before start: Feather Fall for DeepNorth at quality 0.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath("vapok.mods.adventurebackpacks")));
        File.WriteAllText(ConfigPath("vapok.mods.adventurebackpacks"), "[Effect: Feather Fall]\nEffective Quality Level: DeepNorth = 0\n");
        Start();
        // Nothing is set until the configuration waiter fires.
        Assert.All(EffectsFactory.EffectList.Values, effect => Assert.Empty(effect.BiomeQualityLevels));

        // Firing twice checks that the levels are applied only once, so only one warning appears
        // below.
        ConfigRegistry.Waiter.ConfigurationComplete();
        ConfigRegistry.Waiter.ConfigurationComplete();

        // Every effect gets quality 1 in both biomes, except the user's 0, which is kept.
        foreach (var (kind, effect) in EffectsFactory.EffectList)
            foreach (var biome in Biomes)
                Assert.Equal(kind == BackpackEffect.FeatherFall && biome == BackpackBiomes.DeepNorth ? 0 : 1, effect.BiomeQualityLevels[biome].Value);
        Assert.Contains("Feather Fall for DeepNorth is set to quality 0", Log);
        Assert.Single(Regex.Matches(Log, "is set to quality"));
    }

    [Fact]
    public void AMissingEffectIsAnErrorAndTheOthersAreStillSet()
    {
        Start();
        // Removing one effect before the waiter fires makes its lookup fail, and the rest must
        // still be set to 1.
        EffectsFactory.EffectList.Remove(BackpackEffect.ColdImmunity);
        ConfigRegistry.Waiter.ConfigurationComplete();

        Assert.Contains("AdventureBackpacks effect ColdImmunity is not registered", Log);
        Assert.All(EffectsFactory.EffectList.Values, effect => Assert.Equal([1, 1], Biomes.Select(biome => effect.BiomeQualityLevels[biome].Value)));
    }

    [Fact]
    public void WithoutTheConfigWaiterTheEffectsAreAnErrorAndBothPacksStillRegister()
    {
        // The waiter is cleared after AdventureBackpacks loads but before the plug-in does.
        Start(() => ConfigRegistry.Waiter = null);
        Assert.Contains("AdventureBackpacks config registry is not ready", Log);
        Assert.Equal(2, ABAPI.RegisteredBackpacks.Count);
    }

    [Fact]
    public void AHeadlessStartRegistersWithoutIconsOrVisuals()
    {
        // Overrides the Vulkan device that Host set, so start-up takes the headless path.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        Start();
        Assert.Contains("Headless process: skipping backpack visuals and inventory icons.", Log);
        Assert.DoesNotContain("Warning", Log);
        Assert.Equal(2, ABAPI.RegisteredBackpacks.Count);
    }

    [Fact]
    public void BlankBundlesFailAsTheirChecksSayAndApplyRefusesAnUnknownBiome()
    {
        // With blank bundles, the icon load throws its own message.
        Assert.Equal("Inventory icon bundle did not load.", Assert.Throws<System.InvalidOperationException>(() => InventoryIcons.DeepNorth()).Message);

        // A minimal clone with two named children. Apply reports failure and logs the exception
        // instead of throwing.
        var clone = new GameObject("BackpackAshlands");
        new GameObject("attach_skin").transform.SetParent(clone.transform, false);
        new GameObject("log").transform.SetParent(clone.transform, false);
        var visuals = new BackpackVisuals(new BepInEx.Logging.ManualLogSource("GalriLin"));
        Assert.False(visuals.Apply(clone, "Ashlands"));
        Assert.Contains("Ashlands visual replacement failed: System.InvalidOperationException: Could not load embedded backpack bundle.", Log);
        // An unsupported biome is refused with its own message.
        Assert.False(visuals.Apply(clone, "Mistlands"));
        Assert.Contains("Unsupported backpack biome: Mistlands", Log);
    }
}
