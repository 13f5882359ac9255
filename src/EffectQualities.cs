/*
 * Gives both Galrilin biomes frost resistance, cold immunity and feather fall at quality 1 once
 * AdventureBackpacks signals a config status change. Hook stores the logger and subscribes
 * OnConfigurationComplete to the registry waiter. The handler registers each shared effect for
 * both biomes, then reads the stored level back through WarnIfDisabled. The logger is shared
 * state, so Hook must run before the handler can fire.
 */
using System;
using AdventureBackpacks.API;
using AdventureBackpacks.Assets.Effects;
using AdventureBackpacks.Assets.Factories;
using AdventureBackpacks.Configuration;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace GalriLin;

/// <summary>
/// Raises the two Galrilin biomes to frost resistance, cold immunity and feather fall from the
/// first quality, once the AdventureBackpacks config is ready.
/// </summary>
internal static class EffectQualities
{
    /// One-based. Level 1 is the first quality that is active; 0 turns the effect off.
    private const int FromFirstLevel = 1;

    /// <summary>
    /// Every entry is applied to both Galrilin biomes.
    /// </summary>
    private static readonly BackpackEffect[] SharedEffects =
    [
        BackpackEffect.FrostResistance,
        BackpackEffect.ColdImmunity,
        BackpackEffect.FeatherFall
    ];

    private static ManualLogSource? _logger;
    /// <summary>
    /// Set on the first handler call, so later StatusChanged notifications return at once and
    /// nothing is registered twice.
    /// </summary>
    private static bool _registered;

    internal static void Hook(ManualLogSource logger)
    {
        _logger = logger;
        // Without the waiter nothing is subscribed, and the three effects are never added for
        // either biome.
        if (ConfigRegistry.Waiter is null)
        {
            _logger.LogError("AdventureBackpacks config registry is not ready; feather fall, frost resistance and cold immunity will be off.");
            return;
        }

        ConfigRegistry.Waiter.StatusChanged += OnConfigurationComplete;
    }

    private static void OnConfigurationComplete(object? sender, EventArgs args)
    {
        if (_registered)
        {
            return;
        }

        _registered = true;

        foreach (var effect in SharedEffects)
        {
            // An effect that is missing, or that has no biome level table, is logged and skipped;
            // the remaining effects still run.
            if (!EffectsFactory.EffectList.TryGetValue(effect, out var effectBase)
                || effectBase.BiomeQualityLevels is null)
            {
                _logger!.LogError($"AdventureBackpacks effect {effect} is not registered; the Galrilin will not get it.");
                continue;
            }

            foreach (var biome in (BackpackBiomes[])[Backpacks.Ashlands.Biome, Backpacks.DeepNorth.Biome])
            {
                effectBase.RegisterEffectBiomeQuality(biome, FromFirstLevel);
                WarnIfDisabled(effectBase, biome);
            }
        }
    }

    private static void WarnIfDisabled(EffectsBase effectBase, BackpackBiomes biome)
    {
        if (!effectBase.BiomeQualityLevels!.TryGetValue(biome, out var quality) || quality is null)
        {
            _logger!.LogError($"{effectBase.EffectName} has no quality setting for {biome} after registration.");
            return;
        }

        // For example, a stored value of 0 or 3 only logs a warning naming the config line to
        // change. The value itself is left as it is.
        if (quality.Value != FromFirstLevel)
        {
            _logger!.LogWarning(
                $"{effectBase.EffectName} for {biome} is set to quality {quality.Value} in the AdventureBackpacks config, not {FromFirstLevel}. " +
                $"Set [Effect: {effectBase.EffectName}] Effective Quality Level: {biome} = {FromFirstLevel} to give it from the first level (0 turns it off).");
        }
    }
}
