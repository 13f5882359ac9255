/*
 * Plugin entry point. In Awake it reads the motion settings, adds the English texts and clones the
 * AdventureBackpacks Mistlands prefab once per Galrilin. It then registers both backpacks through
 * ABAPI and hooks their biome effects.
 */
using AdventureBackpacks.API;
using BepInEx;
using Jotunn.Utils;
using UnityEngine;

namespace GalriLin;

/// <summary>
/// Both dependencies are hard ones, so BepInEx loads AdventureBackpacks and Jotunn before this
/// plugin's Awake runs.
/// </summary>
[BepInPlugin(PluginId, DisplayName, Version)]
[BepInDependency(AdventureBackpacksId)]
[BepInDependency(Jotunn.Main.ModGuid)]
// Every client and the server must have this mod on a matching minor version.
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginId = "gartatix.mods.galrilin";
    public const string DisplayName = "GalriLin";
    public const string Version = "1.1.0";

    private const string AdventureBackpacksId = "vapok.mods.adventurebackpacks";

    private void Awake()
    {
        BackpackSway.Configure(Config);
        BackpackCapeCloth.Configure(Config);
        Logger.LogInfo($"Backpack motion EnableSway={BackpackSway.EnableSway} CapeCloth={BackpackCapeCloth.EnableCapeCloth}");

        Translations.Register();

        // Clones of AdventureBackpacks' Mistlands backpack prefab, one per new backpack.
        var clones = new BackpackClones(Logger);
        var ashlandsPrefab = clones.Create(Backpacks.Ashlands);
        var deepNorthPrefab = clones.Create(Backpacks.DeepNorth);

        // Both clones are required. If either one fails, neither backpack is registered and the
        // effect hook is not set.
        if (ashlandsPrefab == null || deepNorthPrefab == null)
        {
            Logger.LogError("Could not clone the AdventureBackpacks Mistlands prefab; no Galrilin were registered.");
            return;
        }

        ABAPI.RegisterBackpack(Backpacks.BuildDefinition(Backpacks.Ashlands, ashlandsPrefab));
        ABAPI.RegisterBackpack(Backpacks.BuildDefinition(Backpacks.DeepNorth, deepNorthPrefab));

        // Reached only when both backpacks were registered, because the early return above skips
        // it.
        EffectQualities.Hook(Logger);

        Logger.LogInfo($"Registered {Backpacks.Ashlands.PrefabName} and {Backpacks.DeepNorth.PrefabName} with AdventureBackpacks.");
    }
}
