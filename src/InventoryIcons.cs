/*
 * Loads every sprite from the plugin's embedded icon bundle on the first icon request and keeps
 * them in a cache keyed by name for later calls. Ashlands and DeepNorth look up fixed asset names
 * through Get, which throws when a name is absent.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace GalriLin;

/// Inventory icons for the Galrilin, loaded from a Unity bundle the plugin ships.
internal static class InventoryIcons
{
    private static Dictionary<string, Sprite>? _sprites;

    internal static Sprite Ashlands() => Get("GartatixAshlandsInventoryIcon");
    internal static Sprite DeepNorth() => Get("GartatixDeepNorthInventoryIcon");

    private static Sprite Get(string name)
    {
        // If LoadAll throws, the cache stays null and the next call tries the whole load again.
        _sprites ??= LoadAll();
        if (!_sprites.TryGetValue(name, out var sprite))
        {
            throw new System.InvalidOperationException($"Inventory icon {name} is missing from the icon bundle.");
        }

        return sprite;
    }

    private static Dictionary<string, Sprite> LoadAll()
    {
        AssetBundle? bundle;
        using (var stream = typeof(InventoryIcons).Assembly.GetManifestResourceStream(
                   "GalriLin.Assets.gartatix_icons"))
        using (var memory = new MemoryStream())
        {
            if (stream is null)
            {
                throw new System.InvalidOperationException("Inventory icon bundle is missing.");
            }

            // The resource stream is copied into a byte array because LoadFromMemory takes bytes,
            // not a stream.
            stream.CopyTo(memory);
            bundle = AssetBundle.LoadFromMemory(memory.ToArray());
        }

        if (bundle == null)
        {
            throw new System.InvalidOperationException("Inventory icon bundle did not load.");
        }

        try
        {
            // Sprites are keyed by asset name; two sprites with the same name make ToDictionary
            // throw.
            var sprites = bundle.LoadAllAssets<Sprite>().ToDictionary(sprite => sprite.name);
            foreach (var sprite in sprites.Values)
            {
                if (sprite.texture == null)
                {
                    throw new System.InvalidOperationException($"Inventory icon texture is missing for {sprite.name}.");
                }
            }

            return sprites;
        }
        finally
        {
            // Passing false frees the bundle but keeps the sprites already loaded, so the cached
            // sprites stay usable.
            bundle.Unload(unloadAllLoadedObjects: false);
        }
    }
}
