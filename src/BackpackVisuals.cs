/*
 * Replaces the worn and dropped visuals of a cloned backpack prefab with meshes from an embedded
 * asset bundle, for the Ashlands and DeepNorth variants. Apply runs the whole process: it checks
 * the clone's existing renderers, places the bundled prefabs under the matching children and
 * remaps the new skinned meshes onto the existing skeleton. It then builds materials from a cached
 * texture bundle and a Plains reference material, and passes the results to BackpackRenderer,
 * BackpackSway and, for DeepNorth, BackpackCapeCloth components. Finally, LOD groups are pointed
 * at the kept source renderers and the other old renderers are removed. The bundles and material
 * templates load lazily and stay cached across calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace GalriLin
{
    internal sealed class BackpackVisuals
    {
        /// <summary>
        /// Manifest resource name of the embedded bundle that holds the worn and dropped prefabs.
        /// LoadVisual reads it once.
        /// </summary>
        internal const string BundleResource = "GalriLin.Assets.galrilin";
        private readonly ManualLogSource _logger;
        /// <summary>
        /// Visual bundle, loaded on the first LoadVisual call and reused after that.
        /// </summary>
        private AssetBundle _bundle;
        /// <summary>
        /// Material templates from the texture bundle, keyed by exact (ordinal) material name. A
        /// null value means LoadTextures has not yet succeeded, so the next call loads the bundle
        /// again.
        /// </summary>
        private Dictionary<string, Material> _materialTemplates;
        /// <summary>
        /// Standard shader taken from the first Standard template. It is set together with
        /// _materialTemplates.
        /// </summary>
        private Shader _textureShader;
        /// <summary>
        /// Plains backpack bundle. It is either found among the loaded bundles or loaded from the
        /// other assembly's resources, and it supplies the reference material for opaque parts.
        /// </summary>
        private AssetBundle _plainsBundle;

        /// <summary>
        /// The logger is also handed to the static loggers of the renderer and cape cloth
        /// components, so they log through the same source.
        /// </summary>
        internal BackpackVisuals(ManualLogSource logger)
        {
            _logger = logger;
            BackpackRenderer.SetLogger(logger);
            BackpackCapeCloth.SetLogger(logger);
        }

        /// <summary>
        /// Returns true when the clone was rebuilt. Any exception from validation, loading or
        /// remapping is caught, logged with the biome name, and turned into false.
        /// </summary>
        internal bool Apply(GameObject clone, string biome)
        {
            try
            {
                // Only these two biomes have prefabs and expected renderer counts below; any other
                // value throws at once.
                if (biome != "Ashlands" && biome != "DeepNorth") throw new InvalidOperationException("Unsupported backpack biome: " + biome);
                var worn = RequireChild(clone, "attach_skin");
                var log = RequireChild(clone, "log");

                var importedWorn = LoadVisual("Gartatix" + biome + "Worn", "attach_skin");
                var importedLog = LoadVisual("Gartatix" + biome + "Log", "log");

                var oldWornRenderers = worn.GetComponentsInChildren<Renderer>(true);
                var oldLogRenderers = log.GetComponentsInChildren<Renderer>(true);
                // The first skinned worn renderer supplies the skeleton. Every new skin is
                // remapped onto its bone array.
                var sourceSkin = oldWornRenderers.OfType<SkinnedMeshRenderer>().FirstOrDefault();
                if (sourceSkin == null || sourceSkin.bones.Length == 0) throw new InvalidOperationException("Mistlands has no skinned renderer with bones.");
                // All old skinned renderers must list their bones in the same name order, because
                // RemapBones uses only sourceSkin's order.
                if (oldWornRenderers.OfType<SkinnedMeshRenderer>().Any(renderer => !renderer.bones.Select(bone => bone.name).SequenceEqual(sourceSkin.bones.Select(bone => bone.name))))
                    throw new InvalidOperationException("Mistlands renderers use different bone orders.");
                // The first enabled MeshRenderer under log is kept as the dropped renderer. The
                // others are removed at the end.
                var sourceLog = oldLogRenderers.OfType<MeshRenderer>().FirstOrDefault(renderer => renderer.enabled);
                if (sourceLog == null) throw new InvalidOperationException("Mistlands has no dropped mesh renderer.");
                var sourceWornMaterial = RequireMaterial(oldWornRenderers);
                var sourceLogMaterial = RequireMaterial(oldLogRenderers);

                // Passing false for worldPositionStays keeps the prefab's local placement under
                // the target child. RemapBones relies on this when it measures the new renderer's
                // transform against the source bones.
                var wornPrefab = Object.Instantiate(importedWorn.gameObject, worn, false);
                var logPrefab = Object.Instantiate(importedLog.gameObject, log, false);
                wornPrefab.name = "Gartatix" + biome + "Worn";
                logPrefab.name = "Gartatix" + biome + "Log";

                var importedWornRenderers = wornPrefab.GetComponentsInChildren<Renderer>(true);
                var importedLogRenderers = logPrefab.GetComponentsInChildren<Renderer>(true);
                var newWornSkins = importedWornRenderers.OfType<SkinnedMeshRenderer>().ToArray();
                var expectedWornRenderers = biome == "DeepNorth" ? 2 : 1;
                // DeepNorth must import exactly two skinned renderers (backpack and cape) and
                // Ashlands exactly one. Requiring the total to equal the skinned count also rules
                // out any extra non-skinned renderer. The log side must be exactly one
                // MeshRenderer.
                if (newWornSkins.Length != expectedWornRenderers || importedWornRenderers.Length != expectedWornRenderers || importedLogRenderers.Length != 1 || importedLogRenderers[0] as MeshRenderer == null)
                    throw new InvalidOperationException("Bundle has unexpected visual renderers.");
                // The expected name is the lowercased biome plus a suffix; for example, Ashlands
                // gives "ashlands_backpack". Single throws if the name is missing or appears
                // twice.
                var newSkin = newWornSkins.Single(renderer => renderer.name == biome.ToLowerInvariant() + "_backpack");
                var newCape = biome == "DeepNorth" ? newWornSkins.Single(renderer => renderer.name == "deepnorth_cape") : null;
                // The worn child's world matrix is captured here, before any BackpackRenderer is
                // added or ScaleAttachment runs, and is passed to both worn renderers.
                var skinBindPose = worn.localToWorldMatrix;

                // Only the backpack skin gets the extra sway bones appended; the cape is remapped
                // to the 53 shared bones.
                RemapBones(newSkin, sourceSkin, biome, true);
                if (newCape != null) RemapBones(newCape, sourceSkin, biome, false);

                LoadTextures();
                var shader = _textureShader;
                // _textureShader is read straight after LoadTextures, which fills it or throws.
                // This check only confirms the name and support on the current platform.
                if (shader.name != "Standard" || !shader.isSupported) throw new InvalidOperationException("No supported Mistlands Standard shader is available.");
                var newSkinMaterials = ReplaceMaterials(new Renderer[] { newSkin }, sourceWornMaterial, shader, "attach_skin", biome);
                var newLogMaterials = ReplaceMaterials(importedLogRenderers, sourceLogMaterial, shader, "log", biome);

                var wornRenderer = worn.gameObject.AddComponent<BackpackRenderer>();
                wornRenderer.Initialize(sourceSkin, newSkin, biome, newSkinMaterials, shader, null, skinBindPose);
                worn.gameObject.AddComponent<BackpackSway>().Initialize(sourceSkin, biome);
                wornRenderer.SetMotionPadding(0.15f);
                // Collects the renderers that LOD groups should show for the worn state. The
                // cape's source renderer is added below for DeepNorth.
                var skinRenderers = new List<Renderer>();
                skinRenderers.Add(sourceSkin);
                if (newCape != null)
                {
                    var capeMaterials = ReplaceMaterials(new Renderer[] { newCape }, sourceWornMaterial, shader, "cape", biome);
                    // An empty skinned renderer is created beside sourceSkin and shares its root
                    // bone. It acts as the cape's source renderer for both the cape
                    // BackpackRenderer and the cloth component.
                    var sourceCape = new GameObject("deepnorth_cape");
                    sourceCape.transform.SetParent(sourceSkin.transform.parent, false);
                    var sourceCapeRenderer = sourceCape.AddComponent<SkinnedMeshRenderer>();
                    sourceCapeRenderer.rootBone = sourceSkin.rootBone;
                    var capeRenderer = worn.gameObject.AddComponent<BackpackRenderer>();
                    capeRenderer.Initialize(sourceCapeRenderer, newCape, biome, capeMaterials, shader, sourceSkin, skinBindPose);
                    // The cape gets a wider motion padding than the pack body (0.4 against 0.15).
                    capeRenderer.SetMotionPadding(0.4f);
                    var cloth = worn.gameObject.AddComponent<BackpackCapeCloth>();
                    cloth.Initialize(sourceCapeRenderer, sourceSkin);
                    capeRenderer.SetCapeCloth(cloth);
                    skinRenderers.Add(sourceCapeRenderer);
                }
                var logRenderer = log.gameObject.AddComponent<BackpackRenderer>();
                logRenderer.Initialize(sourceLog, importedLogRenderers[0], biome, newLogMaterials, shader, null, null);
                // This runs after every BackpackRenderer under the clone is initialized, so the
                // worn, cape and log renderers are all scaled.
                foreach (var scaled in clone.GetComponentsInChildren<BackpackRenderer>(true)) scaled.ScaleAttachment();

                // LOD groups must be rewritten before the old renderers are destroyed. Otherwise
                // they would still hold the entries that are about to be removed.
                ReplaceLodReferences(clone, oldWornRenderers, oldLogRenderers, skinRenderers.ToArray(), new Renderer[] { sourceLog });

                // sourceSkin and sourceLog are kept because the new BackpackRenderers were
                // initialized with them as their source renderers.
                RemoveVisualComponents(oldWornRenderers.Where(renderer => renderer != sourceSkin).ToArray());
                RemoveVisualComponents(oldLogRenderers.Where(renderer => renderer != sourceLog).ToArray());
                // The instantiated prefabs are destroyed only after every component has been set
                // up from their renderers.
                Object.DestroyImmediate(wornPrefab);
                Object.DestroyImmediate(logPrefab);

                // Only renderers and mesh filters were removed, so the logged collider count
                // reflects the clone's original colliders.
                _logger.LogInfo($"Replaced {biome} worn and dropped visuals; kept {clone.GetComponentsInChildren<Collider>(true).Length} colliders.");
                return true;
            }
            catch (Exception exception)
            {
                _logger.LogError($"{biome} visual replacement failed: {exception}");
                return false;
            }
        }

        /// <summary>
        /// Loads the visual bundle on first use by copying the embedded resource into memory for
        /// LoadFromMemory. It then returns the named child of the named prefab; a missing prefab or
        /// child makes RequireChild throw.
        /// </summary>
        private Transform LoadVisual(string prefabName, string childName)
        {
            if (_bundle == null)
            {
                using (var stream = typeof(BackpackVisuals).Assembly.GetManifestResourceStream(BundleResource))
                {
                    if (stream == null) throw new InvalidOperationException("Missing embedded bundle: " + BundleResource);
                    using (var memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        _bundle = AssetBundle.LoadFromMemory(memory.ToArray());
                    }
                }
                if (_bundle == null) throw new InvalidOperationException("Could not load embedded backpack bundle.");
                _logger.LogInfo("Loaded embedded asset bundle galrilin.");
            }

            var prefab = _bundle.LoadAsset<GameObject>(prefabName);
            return RequireChild(prefab, childName);
        }

        /// <summary>
        /// Returns at once when templates are already cached. Otherwise it loads the texture
        /// bundle, checks every template, and caches the templates and the Standard shader.
        /// </summary>
        private void LoadTextures()
        {
            if (_materialTemplates != null) return;
            const string resource = "GalriLin.Assets.gartatix_textures";
            AssetBundle bundle;
            using (var stream = typeof(BackpackVisuals).Assembly.GetManifestResourceStream(resource))
            using (var memory = new MemoryStream())
            {
                if (stream == null) throw new InvalidOperationException("Missing embedded texture bundle: " + resource);
                stream.CopyTo(memory);
                bundle = AssetBundle.LoadFromMemory(memory.ToArray());
            }
            if (bundle == null) throw new InvalidOperationException("Could not load reworked texture bundle.");
            try
            {
                // Assets named with the VariantControl prefix are excluded from the checks and the
                // cache.
                var templates = bundle.LoadAllAssets<Material>()
                    .Where(material => !material.name.StartsWith("VariantControl"))
                    .ToArray();
                // && binds tighter than ||, so a template fails when its shader is missing, is
                // neither Standard nor Gartatix/FurCutout, is unsupported, or has no main texture.
                if (templates.Length == 0 || templates.Any(template => template.shader == null || template.shader.name != "Standard" && template.shader.name != "Gartatix/FurCutout" || !template.shader.isSupported || !template.HasProperty("_MainTex") || template.GetTexture("_MainTex") == null))
                    throw new InvalidOperationException("Reworked material templates are incomplete.");
                // Duplicate template names make ToDictionary throw, which takes the failure path
                // below.
                _materialTemplates = templates.ToDictionary(template => template.name, template => template, StringComparer.Ordinal);
                // Templates may also use Gartatix/FurCutout. If none use Standard, First throws and
                // the texture bundle is unloaded with its assets.
                _textureShader = templates.First(template => template.shader.name == "Standard").shader;
                // Unload(false) keeps the loaded materials, textures and shaders alive for the
                // cache. The failure path clears the cache and unloads everything.
                bundle.Unload(false);
            }
            catch
            {
                _materialTemplates = null;
                bundle.Unload(true);
                throw;
            }
        }

        /// <summary>
        /// Looks up a direct or path child by name. A null root, such as a failed LoadAsset, gives
        /// the same "missing" exception as an absent child.
        /// </summary>
        private static Transform RequireChild(GameObject root, string name)
        {
            var child = root == null ? null : root.transform.Find(name);
            if (child == null) throw new InvalidOperationException("Prefab is missing " + name + ".");
            return child;
        }

        /// <summary>
        /// Scans shared materials in renderer order, skipping particle renderers. It returns the
        /// first material that has a shader and a _Color property, or throws if there is none.
        /// </summary>
        private static Material RequireMaterial(IEnumerable<Renderer> renderers)
        {
            var material = renderers.Where(renderer => !(renderer is ParticleSystemRenderer)).SelectMany(renderer => renderer.sharedMaterials).FirstOrDefault(candidate => candidate != null && candidate.shader != null && candidate.HasProperty("_Color"));
            if (material == null) throw new InvalidOperationException("Mistlands has no color-capable material.");
            return material;
        }
        /// <summary>
        /// Rebuilds a copy of the renderer's mesh so that its bone indices and bind poses refer to
        /// the source skeleton. When sway is true, the named sway bones are appended after the 53
        /// canonical bones.
        /// </summary>
        private void RemapBones(SkinnedMeshRenderer renderer, SkinnedMeshRenderer source, string biome, bool sway)
        {
            var inputBones = renderer.bones;
            var canonical = source.bones;
            if (canonical.Length != 53) throw new InvalidOperationException("Expected 53 canonical player bones.");
            var extraNames = sway ? BackpackSway.BoneNames(biome) : new string[0];
            // Sway bones are taken from the imported skeleton by name. Single throws if a sway
            // bone is absent or duplicated.
            var bones = canonical.Concat(extraNames.Select(name => inputBones.Single(bone => bone != null && bone.name == name))).ToArray();
            // The mesh is instantiated so that the bone weights and bind poses below change only
            // this copy.
            var mesh = Object.Instantiate(renderer.sharedMesh); mesh.name = "Gartatix" + biome + "PlayerSkin";
            if (inputBones.Length == 0 || mesh.bindposes.Length != inputBones.Length) throw new InvalidOperationException(biome + " bones and bindposes do not match.");

            var targets = new Dictionary<string, int>();
            // Duplicate canonical bone names make Add throw. Extra sway bones are numbered from 53
            // on, so the first sway name maps to slot 53.
            for (var index = 0; index < canonical.Length; index++) targets.Add(canonical[index].name, index);
            var remap = new int[inputBones.Length];
            for (var index = 0; index < extraNames.Length; index++) targets.Add(extraNames[index], canonical.Length + index);
            var pose = new Matrix4x4[bones.Length];
            // Each bind pose maps the renderer's current local space into that bone's local space.
            // This is measured in the pose the prefab has right after instantiation.
            for (var index = 0; index < pose.Length; index++) pose[index] = bones[index].worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            for (var inputIndex = 0; inputIndex < inputBones.Length; inputIndex++)
            {
                if (inputBones[inputIndex] == null) throw new InvalidOperationException("Imported skin has a null bone.");
                // On success, TryGetValue writes the target index straight into remap. For
                // example, an input bone at index 7 named Spine2 gets Spine2's canonical index.
                if (!targets.TryGetValue(inputBones[inputIndex].name, out remap[inputIndex]))
                {
                    var slot = inputIndex;
                    // An unmatched bone is allowed only on the cape pass, only if no vertex
                    // weights it above zero, and only if it is one of the biome's sway bones. Any
                    // other case throws.
                    if (sway || mesh.boneWeights.Any(weight => weight.weight0 > 0f && weight.boneIndex0 == slot || weight.weight1 > 0f && weight.boneIndex1 == slot || weight.weight2 > 0f && weight.boneIndex2 == slot || weight.weight3 > 0f && weight.boneIndex3 == slot)
                        || !BackpackSway.BoneNames(biome).Contains(inputBones[inputIndex].name)) throw new InvalidOperationException(biome + " bone is absent from the target skin: " + inputBones[inputIndex].name);
                    // An allowed but unweighted bone is parked on Spine2, so each remap entry
                    // still points inside the new bone array.
                    remap[inputIndex] = targets["Spine2"];
                }
            }
            var weights = mesh.boneWeights;
            // Every vertex needs a weight entry, so that each vertex's indices are translated by
            // the loop below.
            if (weights.Length != mesh.vertexCount) throw new InvalidOperationException(biome + " has missing skin weights.");
            for (var index = 0; index < weights.Length; index++)
            {
                var weight = weights[index];
                // All four indices are remapped even when their weight is zero. Remap covers every
                // input slot, so any in-range index stays valid.
                weight.boneIndex0 = remap[weight.boneIndex0]; weight.boneIndex1 = remap[weight.boneIndex1];
                weight.boneIndex2 = remap[weight.boneIndex2]; weight.boneIndex3 = remap[weight.boneIndex3];
                weights[index] = weight;
            }
            mesh.bindposes = pose; mesh.boneWeights = weights; renderer.sharedMesh = mesh; renderer.bones = bones;
        }

        /// <summary>
        /// Builds materials for a single renderer, one per material slot. Each slot is matched to a
        /// cached template by the source material's name. The renderer receives one set of new
        /// materials, and a separate copy of each is returned to the caller.
        /// </summary>
        private Material[] ReplaceMaterials(IEnumerable<Renderer> renderers, Material source, Shader standardShader, string childName, string biome)
        {
            LoadTextures();
            // Custom/Piece is used for opaque materials when a supported instance is loaded;
            // otherwise the Standard shader is used.
            var pieceShader = Resources.FindObjectsOfTypeAll<Shader>()
                .FirstOrDefault(shader => shader.name == "Custom/Piece" && shader.isSupported);
            if (_plainsBundle == null)
            {
                // An already loaded bundle with this name is reused, because Unity will not load a
                // second bundle with the same name.
                _plainsBundle = AssetBundle.GetAllLoadedAssetBundles().FirstOrDefault(bundle => bundle.name == "backpack_plains");
                if (_plainsBundle == null)
                {
                    using (var stream = typeof(AdventureBackpacks.API.ABAPI).Assembly.GetManifestResourceStream("AdventureBackpacks.Assets.Bundles.backpack_plains"))
                    using (var memory = new MemoryStream())
                    {
                        if (stream == null) throw new InvalidOperationException("Vanilla Plains bundle resource is missing.");
                        stream.CopyTo(memory);
                        _plainsBundle = AssetBundle.LoadFromMemory(memory.ToArray());
                    }
                }
                if (_plainsBundle == null) throw new InvalidOperationException("Vanilla Plains bundle did not load.");
            }
            // The log piece takes its reference material from the Plains log; worn pieces,
            // including the cape, take it from attach_skin.
            var reference = RequireChild(_plainsBundle.LoadAsset<GameObject>("BackpackPlains"), childName == "log" ? "log" : "attach_skin");
            var plainsMaterial = RequireMaterial(reference.GetComponentsInChildren<Renderer>(true));
            Material[] materials = null;
            foreach (var renderer in renderers)
            {
                var sourceMaterials = renderer.sharedMaterials;
                // The check runs at the start of the second renderer, so a second renderer always
                // throws, even one with no materials.
                if (materials != null) throw new InvalidOperationException(biome + " " + childName + " has multiple material renderers.");
                materials = new Material[sourceMaterials.Length];
                var updated = new Material[sourceMaterials.Length];
                for (var index = 0; index < sourceMaterials.Length; index++)
                {
                    var sourceMaterial = sourceMaterials[index];
                    if (sourceMaterial == null || !_materialTemplates.TryGetValue(sourceMaterial.name, out var template))
                        throw new InvalidOperationException("Missing reworked material: " + (sourceMaterial == null ? "null" : sourceMaterial.name));
                    // Templates with alpha testing are copied whole. Opaque slots start from the
                    // Plains material and only receive the template's textures, colors and
                    // settings.
                    var cutout = template.IsKeywordEnabled("_ALPHATEST_ON");
                    var material = cutout ? new Material(template) : new Material(plainsMaterial) { shader = pieceShader != null ? pieceShader : standardShader };
                    material.name = sourceMaterial.name + "_Gartatix";
                    // Opaque materials take the vanilla metallic value, or stay non-reflective without one.
                    if (!cutout && material.HasProperty("_Metallic"))
                        material.SetFloat("_Metallic", plainsMaterial.HasProperty("_Metallic") ? plainsMaterial.GetFloat("_Metallic") : 0f);
                    foreach (var property in new[] { "_MainTex", "_BumpMap", "_EmissionMap" })
                        if (material.HasProperty(property) && template.HasProperty(property))
                        {
                            material.SetTexture(property, template.GetTexture(property));
                            material.SetTextureScale(property, template.GetTextureScale(property));
                            material.SetTextureOffset(property, template.GetTextureOffset(property));
                        }
                    if (material.HasProperty("_Color") && template.HasProperty("_Color")) material.SetColor("_Color", template.GetColor("_Color"));
                    if (material.HasProperty("_EmissionColor") && template.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", template.GetColor("_EmissionColor"));
                    material.globalIlluminationFlags = template.globalIlluminationFlags;
                    // Emission stays on only when the template actually has an emission map.
                    if (!template.HasProperty("_EmissionMap") || template.GetTexture("_EmissionMap") == null) material.DisableKeyword("_EMISSION");
                    if (material.HasProperty("_BumpScale") && template.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", template.GetFloat("_BumpScale"));
                    // Cutout uses a 0.45 alpha threshold; opaque materials use 0, so nothing is
                    // clipped.
                    if (material.HasProperty("_Cutoff")) material.SetFloat("_Cutoff", cutout ? 0.45f : 0f);
                    if (!cutout)
                    {
                        // Opaque parts cull back faces and drop two-sided normals wherever the
                        // shader exposes those properties.
                        if (material.HasProperty("_Cull")) material.SetFloat("_Cull", (float)CullMode.Back);
                        if (material.HasProperty("_TwoSidedNormals")) material.SetFloat("_TwoSidedNormals", 0f);
                    }
                    // The alpha-test or geometry queue matches the RenderType tag.
                    material.renderQueue = (int)(cutout ? RenderQueue.AlphaTest : RenderQueue.Geometry);
                    material.SetOverrideTag("RenderType", cutout ? "TransparentCutout" : "Opaque");
                    _logger.LogDebug("Backpack lighting " + sourceMaterial.name + " shader=" + material.shader.name + " metallic=" + (material.HasProperty("_Metallic") ? material.GetFloat("_Metallic").ToString() : "absent") + " smoothness=" + (material.HasProperty("_Glossiness") ? material.GetFloat("_Glossiness").ToString() : "absent"));
                    updated[index] = material;
                    // The returned copy keeps the material's name but is a separate instance from
                    // the one assigned to the renderer.
                    materials[index] = new Material(material) { name = material.name };
                }
                renderer.sharedMaterials = updated;
            }
            // An empty renderer list leaves materials null and ends in this exception.
            if (materials == null) throw new InvalidOperationException(biome + " " + childName + " has no material renderer.");
            return materials;
        }

        /// <summary>
        /// Rewrites every LOD level under the clone. Null entries are dropped, any old worn
        /// renderer becomes the whole worn set, and any old log renderer becomes the dropped set.
        /// For example, [wornA, wornB, logA] becomes [sourceSkin, cape source, sourceLog]. Distinct
        /// removes the repeats created when several old renderers map to the same set.
        /// </summary>
        private static void ReplaceLodReferences(GameObject clone, Renderer[] originalWorn, Renderer[] originalLog, Renderer[] worn, Renderer[] dropped)
        {
            foreach (var lodGroup in clone.GetComponentsInChildren<LODGroup>(true))
            {
                var lods = lodGroup.GetLODs();
                for (var index = 0; index < lods.Length; index++)
                    lods[index].renderers = lods[index].renderers.Where(renderer => renderer != null).SelectMany(renderer => originalWorn.Contains(renderer) ? worn : originalLog.Contains(renderer) ? dropped : new Renderer[] { renderer }).Distinct().ToArray();
                lodGroup.SetLODs(lods);
                lodGroup.RecalculateBounds();
            }
        }

        /// <summary>
        /// The MeshFilter is destroyed along with each renderer, so no mesh-only component remains
        /// on these objects.
        /// </summary>
        private static void RemoveVisualComponents(Renderer[] renderers)
        {
            foreach (var renderer in renderers)
            {
                var mesh = renderer.GetComponent<MeshFilter>(); if (mesh != null) Object.DestroyImmediate(mesh);
                Object.DestroyImmediate(renderer);
            }
        }
    }
}
