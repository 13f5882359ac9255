/*
 * Replaces a backpack renderer's mesh with an imported one and keeps it drawing correctly after
 * spawn. Initialize bakes the imported mesh into the original renderer's local space, hands over
 * bones and materials, and reapplies a snapshot of render settings. OnEnable marks an apply as
 * pending, and LateUpdate runs it once Initialize has set the renderer. ApplyInstance then
 * reinstalls the stored mesh and per-instance single-sided materials built by PieceMaterial. After
 * that, LateUpdate reapplies when the cape cloth needs a rebind, or only refits bounds and probe
 * anchor when the anchor has drifted from Spine2.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace GalriLin
{
    public sealed class BackpackRenderer : MonoBehaviour
    {
        internal const float AttachmentScale = 0.85f;
        /// <summary>
        /// Initialize sets this to 1, and ScaleAttachment applies it to this transform; with 1 the
        /// skinned bind-pose adjustment in Initialize is an identity.
        /// </summary>
        [SerializeField] private float _attachmentScale;
        [SerializeField] private Renderer _renderer;
        [SerializeField] private string _rootBoneName;
        [SerializeField] private Mesh _shippedMesh;
        [SerializeField] private Material[] _legacyMaterials;
        /// <summary>
        /// Fixed-slot snapshot from CaptureSettings; RestoreSettings reads the same slot numbers,
        /// so both must change together.
        /// </summary>
        [SerializeField] private int[] _settings;
        [SerializeField] private GameObject _proxyVolume;
        [SerializeField] private float _motionPadding;
        [SerializeField] private BackpackCapeCloth _capeCloth;
        /// <summary>
        /// Materials created and owned by this component; ApplyInstance replaces them and
        /// ReleaseInstanceMaterials destroys them.
        /// </summary>
        private Material[] _instanceMaterials;
        /// <summary>
        /// Set by OnEnable, and by ApplyInstance when the cloth refuses a mesh change; LateUpdate
        /// then retries on a later frame.
        /// </summary>
        private bool _pending;
        private int _stateWrites;
        private static ManualLogSource _logger;

        internal Renderer Target { get { return _renderer; } }

        internal static void SetLogger(ManualLogSource logger) { _logger = logger; }

        internal void Initialize(Renderer original, Renderer imported, string biome, Material[] legacyMaterials,
            Shader standardShader, Renderer settingsSource = null, Matrix4x4? visualRootMatrix = null)
        {
            _renderer = original;
            // The prefab owns placement and item interpolation. BackpackSway owns local
            // back-relative body detail, so keep this renderer at identity local transform.
            _attachmentScale = 1f;
            _legacyMaterials = legacyMaterials;
            // When no settings source is given, the original renderer supplies the settings, proxy
            // volume, root bone name and property blocks.
            var sourceSettings = settingsSource ?? original;
            _settings = CaptureSettings(sourceSettings);
            _proxyVolume = sourceSettings.lightProbeProxyVolumeOverride;
            // Maps the imported renderer's local space into this transform's local space, and is
            // read before the scale resets below.
            var importedToOriginalLocal = transform.worldToLocalMatrix * imported.transform.localToWorldMatrix;
            var expectedVisualRoot = visualRootMatrix ?? transform.localToWorldMatrix;
            var scaledAncestor = original.transform;
            // Walks from the original renderer up to, but not including, this transform and sets
            // every local scale on that path to one.
            while (scaledAncestor != null && scaledAncestor != transform)
            {
                scaledAncestor.localScale = Vector3.one;
                scaledAncestor = scaledAncestor.parent;
            }

            // A null exit means the original is not under this transform; the scales already reset
            // stay reset when this throws.
            if (scaledAncestor != transform)
            {
                throw new InvalidOperationException("Backpack renderer is outside its visual root.");
            }

            transform.localScale = Vector3.one;
            var importedSkinned = imported as SkinnedMeshRenderer;
            var sourceMesh = importedSkinned != null ? importedSkinned.sharedMesh : imported.GetComponent<MeshFilter>().sharedMesh;
            // Chains imported local to this local, then the expected root's world matrix, then the
            // original's local space. With no visualRootMatrix this reduces to
            // original.worldToLocal times imported.localToWorld.
            var shippedTransform = original.transform.worldToLocalMatrix * expectedVisualRoot * importedToOriginalLocal;
            _shippedMesh = BackpackMeshConversion.Convert(sourceMesh, shippedTransform, "Gartatix" + biome + "Original");

            var originalSkinned = original as SkinnedMeshRenderer;
            if (originalSkinned != null && importedSkinned != null)
            {
                // Scales about this transform in world space; at the scale of 1 set above, the
                // product is identity.
                var skinnedTransform = transform.localToWorldMatrix
                    * Matrix4x4.Scale(Vector3.one * _attachmentScale)
                    * transform.worldToLocalMatrix;
                var bindposes = _shippedMesh.bindposes;
                // Requires at least 53 bones on the imported skin and 53 bind poses on the
                // converted mesh.
                for (var index = 0; index < 53; index++)
                {
                    var bone = importedSkinned.bones[index];
                    // Conjugates the world-space scale into the bone's space and prepends it to
                    // the bind pose.
                    bindposes[index] = bone.worldToLocalMatrix * skinnedTransform * bone.localToWorldMatrix * bindposes[index];
                }

                _shippedMesh.bindposes = bindposes;
                var source = settingsSource as SkinnedMeshRenderer ?? originalSkinned;
                // Stored by name because Refresh looks the root bone up again among the swapped-in
                // bones.
                _rootBoneName = source.rootBone != null ? source.rootBone.name : null;
                originalSkinned.sharedMesh = _shippedMesh;
                // The original now skins with the imported bones, which Refresh checks against the
                // shipped bind poses.
                originalSkinned.bones = importedSkinned.bones;
            }
            else
            {
                original.GetComponent<MeshFilter>().sharedMesh = _shippedMesh;
            }

            // Imported materials stay in use until ApplyInstance replaces them with single-sided
            // copies of the legacy materials.
            original.sharedMaterials = imported.sharedMaterials;
            RestoreSettings();
            if (settingsSource != null)
            {
                var block = new MaterialPropertyBlock();
                settingsSource.GetPropertyBlock(block);
                original.SetPropertyBlock(block);
                // Each material slot takes the source's block at the same index, clamped to the
                // source's last slot. With 3 slots on the original and 2 on the source, the
                // indices used are 0, 1 and 1.
                for (var index = 0; index < original.sharedMaterials.Length; index++)
                {
                    settingsSource.GetPropertyBlock(block, Mathf.Min(index, settingsSource.sharedMaterials.Length - 1));
                    original.SetPropertyBlock(block, index);
                }
            }

            original.enabled = true;
            // Fits bounds and probe anchor to the new mesh right away instead of waiting for
            // LateUpdate.
            Refresh();
        }

        internal void SetCapeCloth(BackpackCapeCloth cloth) { _capeCloth = cloth; }

        internal void SetMotionPadding(float padding)
        {
            // Padding widens the skinned bounds in Refresh, so they are recomputed immediately.
            _motionPadding = padding;
            Refresh();
        }

        internal void ScaleAttachment()
        {
            transform.localScale = Vector3.one * _attachmentScale;
            Refresh();
        }

        private void OnEnable()
        {
            // Defers ApplyInstance to the next LateUpdate so it runs after spawn has finished.
            _pending = true;
        }

        private void LateUpdate()
        {
            if (_renderer == null)
            {
                return; // not attached/initialized yet
            }

            if (_pending)
            {
                // Cleared before the call so that a thrown exception is logged once rather than
                // retried every frame; ApplyInstance can set it again when the cloth defers.
                _pending = false;
                try
                {
                    ApplyInstance();
                }
                catch (Exception exception)
                {
                    if (_logger != null)
                    {
                        _logger.LogError("Post-spawn backpack material apply failed: " + exception);
                    }
                }
            }
            else
            {
                // Also refresh the probe anchor after a deferred rebind: a late first-person
                // body rebind can repoint the skin to a different Spine2, and a stale anchor
                // (and its light/reflection probe) would track the old bone this frame.
                var skinned = _renderer as SkinnedMeshRenderer;
                // Matches Refresh: skinned renderers anchor on the bone named Spine2, or null if
                // none exists, while others anchor on this transform.
                var expectedAnchor = skinned != null ? skinned.bones.FirstOrDefault(bone => bone != null && bone.name == "Spine2") : transform;
                if (_capeCloth != null && (_capeCloth.NeedsRebind() || _renderer.probeAnchor != expectedAnchor))
                {
                    // Set first, so that if ApplyInstance throws before clearing it, the next
                    // frame retries inside the logged try block.
                    _pending = true;
                    ApplyInstance();
                }
                else if (_renderer.probeAnchor != expectedAnchor)
                {
                    // Without a cape cloth, a drifted anchor needs only a bounds and anchor refit,
                    // not a full reapply.
                    Refresh();
                }
            }
        }

        private void OnDestroy()
        {
            ReleaseInstanceMaterials();
        }

        /// <summary>
        /// Step order is cloth consent, sway binding, settings, mesh, materials, bounds, then cloth
        /// rebuild; the bones must be bound before Refresh validates them.
        /// </summary>
        internal void ApplyInstance()
        {
            if (_renderer == null)
            {
                throw new InvalidOperationException("Backpack renderer has not been initialized.");
            }

            // The cloth may refuse the change this frame, and the pending flag makes LateUpdate
            // try again.
            if (_capeCloth != null && !_capeCloth.PrepareMeshChange())
            {
                _pending = true;
                return;
            }

            var sway = GetComponent<BackpackSway>();
            sway?.EnsureBinding();
            _pending = false;
            RestoreSettings();
            var mesh = _shippedMesh;
            var skinned = _renderer as SkinnedMeshRenderer;
            if (skinned != null)
            {
                skinned.sharedMesh = mesh;
            }
            else
            {
                _renderer.GetComponent<MeshFilter>().sharedMesh = mesh;
            }

            // New materials are attempted before the old instances are destroyed; the snapshotted
            // asset materials are reapplied on every Apply, so a failed attempt leaves nothing leaked.
            Material[] single = null;
            try
            {
                single = new Material[_legacyMaterials.Length];
                for (var index = 0; index < single.Length; index++)
                {
                    single[index] = SingleSided(_legacyMaterials[index]);
                }

                _renderer.sharedMaterials = single;
                // Old instances are destroyed only after the renderer holds the new array, and
                // nulling single keeps the finally block from destroying the copies now in use.
                ReleaseInstanceMaterials();
                _instanceMaterials = single;
                single = null;
            }
            finally
            {
                // Reached only when building or assigning failed; partial copies are destroyed and
                // the previous instances stay in place.
                if (single != null)
                {
                    foreach (var material in single)
                    {
                        if (material != null) UnityEngine.Object.Destroy(material);
                    }
                }
            }

            _renderer.enabled = true;
            // The bounds and probe anchor are fitted to the current pose before the cloth rebuilds.
            Refresh();
            _capeCloth?.RequestBuild();
        }

        private Material SingleSided(Material material)
        {
            return PieceMaterial(material);
        }

        /// <summary>
        /// FurCutout materials are copied with only the name and instancing changed. Every other
        /// material is rebuilt on the Custom/Piece shader by copying the properties both materials
        /// share, then forced opaque and single-sided with displacement inputs zeroed. The caller
        /// owns the returned material.
        /// </summary>
        internal static Material PieceMaterial(Material material)
        {
            if (material.shader.name == "Gartatix/FurCutout")
            {
                var result = new Material(material);
                result.name = material.name + "_SingleSided";
                result.enableInstancing = false;
                return result;
            }

            // FindObjectsOfTypeAll also sees loaded shaders that no scene object references; the
            // first supported match is used.
            var shader = Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(candidate => candidate.name == "Custom/Piece" && candidate.isSupported);
            if (shader == null)
            {
                throw new InvalidOperationException("Vanilla backpack Custom/Piece shader is unavailable after spawn.");
            }

            var destination = new Material(shader);
            destination.name = material.name + "_SingleSided";
            destination.enableInstancing = false;
            for (var index = 0; index < shader.GetPropertyCount(); index++)
            {
                var property = shader.GetPropertyName(index);
                // Copies only properties both materials declare; Int-typed properties are not in
                // the switch and keep the shader default.
                if (!material.HasProperty(property) || !destination.HasProperty(property)) continue;
                switch (shader.GetPropertyType(index))
                {
                    case ShaderPropertyType.Color: destination.SetColor(property, material.GetColor(property)); break;
                    case ShaderPropertyType.Vector: destination.SetVector(property, material.GetVector(property)); break;
                    case ShaderPropertyType.Texture:
                        destination.SetTexture(property, material.GetTexture(property));
                        destination.SetTextureScale(property, material.GetTextureScale(property));
                        destination.SetTextureOffset(property, material.GetTextureOffset(property));
                        break;
                    case ShaderPropertyType.Float:
                    case ShaderPropertyType.Range: destination.SetFloat(property, material.GetFloat(property)); break;
                }
            }

            destination.globalIlluminationFlags = material.globalIlluminationFlags;
            // The Geometry queue, together with the Opaque tag and back-face culling, draws the
            // material as solid and single-sided.
            destination.renderQueue = (int)RenderQueue.Geometry;
            destination.SetOverrideTag("RenderType", "Opaque");
            if (destination.HasProperty("_Cull")) destination.SetFloat("_Cull", (float)CullMode.Back);
            if (destination.HasProperty("_TwoSidedNormals")) destination.SetFloat("_TwoSidedNormals", 0f);
            // A cutoff of 0 discards no pixels in shaders that alpha-test against it.
            if (destination.HasProperty("_Cutoff")) destination.SetFloat("_Cutoff", 0f);
            // Iterates a copy so disabling keywords does not alter the sequence being enumerated.
            foreach (var keyword in destination.shaderKeywords.ToArray())
            {
                if (DisplacementFeature(keyword)) destination.DisableKeyword(keyword);
            }

            // Neutralize displacement and snow inputs so stale assets cannot perturb vertices
            // or enable snow/moss.
            for (var index = 0; index < shader.GetPropertyCount(); index++)
            {
                var property = shader.GetPropertyName(index);
                if (!DisplacementFeature(property) || !destination.HasProperty(property)) continue;
                var type = shader.GetPropertyType(index);
                if (type == ShaderPropertyType.Float || type == ShaderPropertyType.Range || type == ShaderPropertyType.Int)
                {
                    destination.SetFloat(property, 0f);
                }
                else if (type == ShaderPropertyType.Vector || type == ShaderPropertyType.Color)
                {
                    destination.SetVector(property, Vector4.zero);
                }
                else if (type == ShaderPropertyType.Texture)
                {
                    destination.SetTexture(property, null);
                }
            }

            return destination;
        }

        private static bool DisplacementFeature(string property)
        {
            // Case-insensitive substring match against both keyword and property names; for
            // example, "_MossTex" matches "moss" and "_VertexOffset" matches "vertex".
            return new[] { "wind", "vertex", "snow", "moss", "triplanar", "ripple", "valuenoise", "addrain" }.Any(part => property.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private void ReleaseInstanceMaterials()
        {
            // Safe to call twice, because the field is nulled after release.
            if (_instanceMaterials == null) return;
            foreach (var material in _instanceMaterials) UnityEngine.Object.Destroy(material);
            _instanceMaterials = null;
        }

        /// <summary>
        /// Slot order: 0 light probes, 1 reflection probes, 2 shadow casting, 3 receive shadows, 4
        /// motion vectors, 5 skinned motion vectors, 6 occlusion, 7 rendering layer mask, 8 sorting
        /// layer, 9 sorting order, 10 priority, 11 layer, 12 skin quality, 13 update offscreen. The
        /// uint mask is stored unchecked and cast back in RestoreSettings, and non-skinned sources
        /// store 0 in slots 5, 12 and 13.
        /// </summary>
        private static int[] CaptureSettings(Renderer renderer)
        {
            var skinned = renderer as SkinnedMeshRenderer;
            return new[] {
                (int)renderer.lightProbeUsage, (int)renderer.reflectionProbeUsage, (int)renderer.shadowCastingMode,
                renderer.receiveShadows ? 1 : 0, (int)renderer.motionVectorGenerationMode,
                skinned != null && skinned.skinnedMotionVectors ? 1 : 0,
                renderer.allowOcclusionWhenDynamic ? 1 : 0,
                unchecked((int)renderer.renderingLayerMask),
                renderer.sortingLayerID, renderer.sortingOrder, renderer.rendererPriority,
                renderer.gameObject.layer,
                skinned != null ? (int)skinned.quality : 0,
                skinned != null && skinned.updateWhenOffscreen ? 1 : 0
            };
        }

        private void RestoreSettings()
        {
            _renderer.lightProbeUsage = (LightProbeUsage)_settings[0];
            _renderer.reflectionProbeUsage = (ReflectionProbeUsage)_settings[1];
            _renderer.shadowCastingMode = (ShadowCastingMode)_settings[2];
            _renderer.receiveShadows = _settings[3] != 0;
            _renderer.motionVectorGenerationMode = (MotionVectorGenerationMode)_settings[4];
            _renderer.allowOcclusionWhenDynamic = _settings[6] != 0;
            _renderer.renderingLayerMask = unchecked((uint)_settings[7]);
            _renderer.sortingLayerID = _settings[8];
            _renderer.sortingOrder = _settings[9];
            _renderer.rendererPriority = _settings[10];
            _renderer.gameObject.layer = _settings[11];
            _renderer.lightProbeProxyVolumeOverride = _proxyVolume;
            // Slots 5, 12 and 13 apply only to skinned renderers.
            var skinned = _renderer as SkinnedMeshRenderer;
            if (skinned != null)
            {
                skinned.skinnedMotionVectors = _settings[5] != 0;
                skinned.quality = (SkinQuality)_settings[12];
                skinned.updateWhenOffscreen = _settings[13] != 0;
            }
        }

        /// <summary>
        /// Non-skinned renderers anchor on this transform and take the mesh's own bounds. Skinned
        /// renderers are validated, get their root bone and Spine2 anchor, and have bounds fitted
        /// to a bake of the current pose.
        /// </summary>
        private void Refresh()
        {
            _stateWrites++;
            var skinned = _renderer as SkinnedMeshRenderer;
            if (skinned == null)
            {
                _renderer.probeAnchor = transform;
                _renderer.localBounds = _renderer.GetComponent<MeshFilter>().sharedMesh.bounds;
                return;
            }

            var sway = GetComponent<BackpackSway>();
            sway?.EnsureBinding();
            // Fails when the bone count differs from the bind poses or any bone has been
            // destroyed.
            if (skinned.bones.Length != skinned.sharedMesh.bindposes.Length || skinned.bones.Any(bone => bone == null))
            {
                throw new InvalidOperationException("Backpack skin is missing its canonical bones.");
            }

            if (!string.IsNullOrEmpty(_rootBoneName))
            {
                // First throws if the stored root bone name is not among the current bones.
                skinned.rootBone = skinned.bones.First(bone => bone.name == _rootBoneName);
            }

            // Spine2 must exist among the bones, or First throws.
            skinned.probeAnchor = skinned.bones.First(bone => bone.name == "Spine2");
            // With offscreen updates off, Unity culls with the localBounds set below, so they must
            // cover the pose.
            skinned.updateWhenOffscreen = false;
            var baked = new Mesh();
            try
            {
                skinned.BakeMesh(baked, useScale: true);
                // Skinned bounds are expressed relative to the root bone when one is set, so the
                // baked vertices are taken through world space into that bone's local space.
                var bakedSpace = skinned.rootBone != null ? skinned.rootBone.worldToLocalMatrix : skinned.transform.worldToLocalMatrix;
                var bounds = BackpackMeshConversion.BoundsInSpace(baked.vertices, bakedSpace * skinned.transform.localToWorldMatrix);
                // Expand grows the total size, so 5% total is 2.5% per side; a size of 1 becomes
                // 1.05.
                bounds.Expand(bounds.size * 0.05f);
                if (_motionPadding > 0f)
                {
                    var lossyScale = skinned.rootBone != null
                        ? skinned.rootBone.lossyScale
                        : skinned.transform.lossyScale;
                    // Padding is per side in world units, divided by the lossy scale to give local
                    // units. Padding 0.1 at scale 0.5 expands by 0.4 in total, which is 0.2 local
                    // or 0.1 world per side.
                    bounds.Expand(new Vector3(
                        2f * _motionPadding / Mathf.Abs(lossyScale.x),
                        2f * _motionPadding / Mathf.Abs(lossyScale.y),
                        2f * _motionPadding / Mathf.Abs(lossyScale.z)));
                }

                skinned.localBounds = bounds;
            }
            finally
            {
                // The temporary bake is destroyed at once, even when bounds calculation throws.
                UnityEngine.Object.DestroyImmediate(baked);
            }
        }
    }
}
