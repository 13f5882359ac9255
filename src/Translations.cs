/*
 * Adds English names and descriptions for both Galrilin to Jotunn's localization, keyed by the
 * tokens each backpack definition carries. Register runs once from Plugin.Awake, before the
 * prefabs are cloned.
 */
using System.Collections.Generic;
using Jotunn.Managers;

namespace GalriLin;

internal static class Translations
{
    internal static void Register()
    {
        var localization = LocalizationManager.Instance.GetLocalization();

        var english = new Dictionary<string, string>
        {
            [Backpacks.Ashlands.NameToken] = "Ashlands Backpack",
            [Backpacks.Ashlands.DescriptionToken] = "Stitched from Asksvin hide over a flametal frame. Shrugs off fire and frost alike.",
            [Backpacks.DeepNorth.NameToken] = "Deep North Backpack",
            [Backpacks.DeepNorth.DescriptionToken] = "Thick hide and fur against the endless winter. Turns aside the bite of frost."
        };

        localization.AddTranslation("English", english);
    }
}
