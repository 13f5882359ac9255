/*
 * Builds backpack item prefabs by cloning a source prefab from an asset bundle and rewriting the
 * clone's shared item data from a BackpackSpec. LoadSource either reuses a bundle that is already
 * loaded or reads one from a resource embedded in the AdventureBackpacks assembly, and caches the
 * prefab in _source so later Create calls reuse it. Each clone is parented under one inactive,
 * persistent container. Icons, BackpackVisuals and tinting are skipped in headless processes, and
 * failures in them are logged without stopping Create from returning the clone.
 */
using System;
using System.IO;
using System.Linq;
using AdventureBackpacks.API;
using BepInEx.Logging;
using UnityEngine;

namespace GalriLin
{
    internal sealed class BackpackClones
    {
        private readonly ManualLogSource _logger;
        private readonly BackpackVisuals _visuals;
        /// <summary>
        /// Fixed at construction; when true, _visuals stays null and Create never reaches it.
        /// </summary>
        private readonly bool _headless;
        private GameObject _container;
        private GameObject _source;

        internal BackpackClones(ManualLogSource logger)
        {
            _logger = logger;
            // A process counts as headless when Unity reports a null graphics device or the
            // command line contains -nographics in any letter case.
            _headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
                        || Environment.GetCommandLineArgs().Any(argument => string.Equals(argument, "-nographics", StringComparison.OrdinalIgnoreCase));
            if (_headless) _logger.LogInfo("Headless process: skipping backpack visuals and inventory icons.");
            else _visuals = new BackpackVisuals(logger);
        }

        internal GameObject Create(BackpackSpec spec)
        {
            var source = LoadSource();
            if (source == null) return null;

            // Passing false for worldPositionStays places the clone under the inactive container,
            // so it is inactive in the hierarchy.
            var clone = UnityEngine.Object.Instantiate(source, GetContainer().transform, false);
            clone.name = spec.PrefabName;
            var drop = clone.GetComponent<ItemDrop>();
            if (drop == null)
            {
                _logger.LogError("BackpackMistlands has no ItemDrop; cannot build " + spec.PrefabName + ".");
                // The clone is destroyed before returning null, so no half-built copy stays under
                // the container.
                UnityEngine.Object.Destroy(clone);
                return null;
            }

            var shared = drop.m_itemData.m_shared;
            // Name and description are stored as $-prefixed tokens rather than literal text.
            shared.m_name = "$" + spec.NameToken;
            shared.m_description = "$" + spec.DescriptionToken;
            // A new list is built from the spec's modifiers, so the item and the spec do not hold
            // the same list object.
            shared.m_damageModifiers = new System.Collections.Generic.List<HitData.DamageModPair>(spec.DamageModifiers);
            if (!_headless)
            {
                try
                {
                    // Only Ashlands and DeepNorth get generated icons and BackpackVisuals. Every
                    // other spec keeps the source icons and is only tinted with spec.Tint.
                    if (spec == Backpacks.Ashlands) shared.m_icons = new[] { InventoryIcons.Ashlands() };
                    else if (spec == Backpacks.DeepNorth) shared.m_icons = new[] { InventoryIcons.DeepNorth() };
                    if (spec == Backpacks.Ashlands || spec == Backpacks.DeepNorth)
                    {
                        if (!_visuals.Apply(clone, spec == Backpacks.Ashlands ? "Ashlands" : "DeepNorth"))
                            _logger.LogWarning(spec.PrefabName + " visuals failed; item registration will continue.");
                    }
                    else Tint(clone, spec.Tint);
                }
                catch (Exception error)
                {
                    // Exceptions from icon or visual work end up here. They are logged as
                    // warnings, and the clone is still returned.
                    _logger.LogWarning($"{spec.PrefabName} visual assets failed; item registration will continue: {error}");
                }
            }

            return clone;
        }

        private GameObject LoadSource()
        {
            // Only a successful load is cached, so after a failure the next call tries again.
            if (_source != null) return _source;
            // An already loaded bundle is looked up first because Unity will not load the same
            // bundle a second time.
            var loaded = Resources.FindObjectsOfTypeAll<AssetBundle>().FirstOrDefault(bundle => bundle.name == GamePrefabs.SourceBundle);
            if (loaded == null)
            {
                using (var stream = typeof(ABAPI).Assembly.GetManifestResourceStream(GamePrefabs.SourceBundleResource))
                {
                    if (stream == null)
                    {
                        _logger.LogError("AdventureBackpacks has no embedded resource AdventureBackpacks.Assets.Bundles.backpack_mistlands.");
                        return null;
                    }

                    using (var memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        // The embedded stream is copied into a byte array because LoadFromMemory
                        // takes bytes, not a stream.
                        loaded = AssetBundle.LoadFromMemory(memory.ToArray());
                    }
                }
            }
            if (loaded == null)
            {
                _logger.LogError("Could not load the backpack_mistlands asset bundle.");
                return null;
            }

            _source = loaded.LoadAsset<GameObject>(GamePrefabs.SourcePrefab);
            if (_source == null) _logger.LogError("Asset bundle backpack_mistlands has no prefab BackpackMistlands.");
            return _source;
        }

        private GameObject GetContainer()
        {
            if (_container == null)
            {
                // Created lazily once. DontDestroyOnLoad keeps it across scene loads, and
                // deactivating it keeps the clones under it inactive.
                _container = new GameObject("GalriLinPrefabs");
                UnityEngine.Object.DontDestroyOnLoad(_container);
                _container.SetActive(false);
            }
            return _container;
        }

        /// <summary>
        /// Multiplies each material's colour by the tint, per channel, on new Material copies, so
        /// the source prefab's materials stay unchanged. For example, colour (1, 0.5, 0.5, 1) times
        /// tint (0.5, 1, 1, 1) gives (0.5, 0.5, 0.5, 1). Particle renderers, null slots and
        /// materials without _Color are left as they are.
        /// </summary>
        private static void Tint(GameObject clone, Color tint)
        {
            foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) continue;
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                {
                    var original = materials[i];
                    if (original == null || !original.HasProperty("_Color")) continue;
                    var instance = new Material(original);
                    instance.name = original.name + "_" + clone.name;
                    instance.color = original.color * tint;
                    materials[i] = instance;
                }
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back.
                renderer.sharedMaterials = materials;
            }
        }
    }
}
