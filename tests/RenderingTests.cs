/*
 * Tests that a mirroring mesh conversion, the single-sided piece-material copy and the renderer
 * setup each give the expected numbers and state. `Near` compares vectors within 1e-4. `Skinned`
 * bakes a renderer's current pose into world space so that two renderers under different parents
 * can be compared point by point. `Piece` builds the Custom/Piece shader that the material tests
 * and the post-spawn frame step rely on.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace GalriLin.Tests;

public sealed class RenderingTests : Host
{
    /// <summary>
    /// This checks the length of the difference vector rather than each component. Vector4
    /// arguments such as tangents and matrix columns pass through Unity's implicit conversion,
    /// which drops w.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-4f, $"{expected} != {actual}");

    [Fact]
    public void AMirroringConversionFlipsWindingAndTangentSignAndNormalsUseTheInverseTranspose()
    {
        var source = new Mesh
        {
            vertices = [Vector3.zero, Vector3.right, Vector3.up],
            normals = [new Vector3(1f, 1f, 0f).normalized, Vector3.forward, Vector3.forward],
            tangents = [new Vector4(0f, 0f, 1f, 1f), new Vector4(1f, 0f, 0f, 1f), new Vector4(1f, 0f, 0f, -1f)],
            bindposes = [Matrix4x4.identity],
            subMeshCount = 1
        };
        source.SetTriangles([0, 1, 2], 0);
        // The transform scales x by -2 and then moves z by 3. Its negative determinant makes it a
        // mirror. For example, vertex (1,0,0) maps to (-2,0,3).
        var conversion = Matrix4x4.TRS(new Vector3(0f, 0f, 3f), Quaternion.identity, new Vector3(-2f, 1f, 1f));

        var mesh = BackpackMeshConversion.Convert(source, conversion, "Converted");

        // A mirror turns the faces inside out, so each triangle's last two indices are expected to
        // swap.
        Assert.Equal([0, 2, 1], mesh.GetTriangles(0));
        Near(new Vector3(-2f, 0f, 3f), mesh.vertices[1]);
        // The inverse transpose of Scale(-2,1,1) is Scale(-0.5,1,1), so (1,1,0) becomes (-0.5,1,0)
        // before it is renormalised.
        Near(new Vector3(-0.5f, 1f, 0f).normalized, mesh.normals[0]);
        // Every tangent's w is negated because of the mirror: 1,1,-1 becomes -1,-1,1.
        Assert.Equal([-1f, -1f, 1f], mesh.tangents.Select(tangent => tangent.w));
        Near(new Vector3(-1f, 0f, 0f), mesh.tangents[1]);
        // The expected bindpose is identity times the inverse conversion,
        // Scale(-0.5,1,1)·T(0,0,-3), whose translation column is (0,0,-3).
        Near(new Vector3(0f, 0f, -3f), mesh.bindposes[0].GetColumn(3));
        // The converted vertices are (0,0,3), (-2,0,3) and (0,1,3), so the box is centred at
        // (-1,0.5,3).
        Near(new Vector3(-1f, 0.5f, 3f), mesh.bounds.center);
        // The source mesh's triangles must come back unchanged after conversion.
        Assert.Equal([0, 1, 2], source.GetTriangles(0));

        // A zero x scale makes the matrix singular, and conversion is expected to refuse it. An
        // empty point set likewise has no bounds.
        Assert.Throws<InvalidOperationException>(() => BackpackMeshConversion.Convert(source, Matrix4x4.Scale(new Vector3(1f, 0f, 1f)), "Flat"));
        Assert.Throws<InvalidOperationException>(() => BackpackMeshConversion.BoundsInSpace([], Matrix4x4.identity));
    }

    private static Vector3[] Skinned(SkinnedMeshRenderer renderer)
    {
        var baked = new Mesh();
        renderer.BakeMesh(baked, false);
        return baked.vertices.Select(renderer.transform.localToWorldMatrix.MultiplyPoint3x4).ToArray();
    }

    private static Shader Piece() => new("Custom/Piece", true, ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
        ("_Glossiness", ShaderPropertyType.Float), ("_Cull", ShaderPropertyType.Float), ("_Cutoff", ShaderPropertyType.Range),
        ("_TwoSidedNormals", ShaderPropertyType.Float), ("_WindStrength", ShaderPropertyType.Float), ("_MossTex", ShaderPropertyType.Texture));

    [Fact]
    public void PieceMaterialCopiesFurCutoutAndMovesOthersOntoSingleSidedCustomPiece()
    {
        var texture = new Texture();
        var material = new Material(new Shader("Standard", true, ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
            ("_Glossiness", ShaderPropertyType.Range), ("_WindStrength", ShaderPropertyType.Float), ("_MossTex", ShaderPropertyType.Texture), ("_Cull", ShaderPropertyType.Float))) { name = "Hide" };
        material.SetColor("_Color", new Color(0.5f, 0.4f, 0.3f));
        material.SetTexture("_MainTex", texture);
        material.SetTextureScale("_MainTex", new Vector2(2f, 3f));
        material.SetFloat("_Glossiness", 0.3f);
        material.SetFloat("_WindStrength", 4f);
        material.SetTexture("_MossTex", texture);
        // A Custom/Piece shader created with false as its flag must still make PieceMaterial
        // throw.
        _ = new Shader("Custom/Piece", false);
        Assert.Throws<InvalidOperationException>(() => BackpackRenderer.PieceMaterial(material));

        var piece = Piece();
        var result = BackpackRenderer.PieceMaterial(material);

        Assert.Same(piece, result.shader);
        Assert.Equal(("Hide_SingleSided", 2000, "Opaque", false), (result.name, result.renderQueue, result.GetTag("RenderType", false), result.enableInstancing));
        Assert.Equal(new Color(0.5f, 0.4f, 0.3f), result.GetColor("_Color"));
        Assert.Same(texture, result.GetTexture("_MainTex"));
        Assert.Equal(new Vector2(2f, 3f), result.GetTextureScale("_MainTex"));
        // Glossiness is carried over and culling becomes Back. Cutoff, TwoSidedNormals and
        // WindStrength read 0, even though the source set wind to 4. The moss texture is dropped.
        Assert.Equal([0.3f, (float)CullMode.Back, 0f, 0f, 0f], new[] { "_Glossiness", "_Cull", "_Cutoff", "_TwoSidedNormals", "_WindStrength" }.Select(result.GetFloat));
        Assert.Null(result.GetTexture("_MossTex"));

        var fur = new Material(new Shader("Gartatix/FurCutout", true, ("_Cutoff", ShaderPropertyType.Range))) { name = "Fur", renderQueue = 2450, enableInstancing = true };
        fur.SetFloat("_Cutoff", 0.45f);
        var copy = BackpackRenderer.PieceMaterial(fur);
        Assert.NotSame(fur, copy);
        // A FurCutout material keeps its own shader, name suffix, queue 2450 and cutoff, but
        // instancing is switched off in the copy.
        Assert.Equal((fur.shader, "Fur_SingleSided", 2450, 0.45f, false), (copy.shader, copy.name, copy.renderQueue, copy.GetFloat("_Cutoff"), copy.enableInstancing));
    }

    [Fact]
    public void InitializeMovesTheSkinIntoTheOriginalsSpaceAndBoundsFollowTheBakedPose()
    {
        _ = new BackpackVisuals(new BepInEx.Logging.ManualLogSource("GalriLin"));
        var rig = new Rig();
        var imported = rig.Body();
        var importRoot = new GameObject("Imported").transform;
        // The imported body sits under a moved and rotated root, so its world pose differs from
        // the original's space. The scale of 2 on the original is checked for a reset after
        // Initialize.
        importRoot.position = new Vector3(3f, 0f, 1f);
        importRoot.rotation = Quaternion.AngleAxis(30f, Vector3.up);
        imported.transform.SetParent(importRoot, false);
        var original = Rig.Skin(rig.Worn, "body", rig.Bones, [Vector3.zero], [0]);
        original.transform.localScale = new Vector3(2f, 2f, 2f);
        var settings = Rig.Skin(rig.Player.transform, "settings", rig.Bones, [Vector3.zero], [0]);
        settings.shadowCastingMode = ShadowCastingMode.Off;
        settings.receiveShadows = false;
        settings.sortingOrder = 7;
        settings.gameObject.layer = 9;
        settings.skinnedMotionVectors = false;
        settings.quality = SkinQuality.Bone2;
        settings.updateWhenOffscreen = true;
        settings.rootBone = rig.Spine;
        var hide = new Material(new Shader("Standard", true, ("_Color", ShaderPropertyType.Color))) { name = "Hide" };
        var renderer = rig.Worn.gameObject.AddComponent<BackpackRenderer>();

        renderer.Initialize(original, imported, "Ashlands", [hide], hide.shader, settings);

        Assert.Equal(Vector3.one, original.transform.localScale);
        foreach (var (expected, actual) in Skinned(imported).Zip(Skinned(original))) Near(expected, actual);
        // Shadow, sorting, layer, motion-vector and quality settings follow the settings renderer.
        // updateWhenOffscreen is expected false although the settings renderer has it true.
        Assert.Equal((ShadowCastingMode.Off, false, 7, 9, false, SkinQuality.Bone2, false),
            (original.shadowCastingMode, original.receiveShadows, original.sortingOrder, original.gameObject.layer, original.skinnedMotionVectors, original.quality, original.updateWhenOffscreen));
        Assert.Equal((rig.Spine, rig.Spine), (original.rootBone, original.probeAnchor));

        rig.Spine.localRotation = Quaternion.AngleAxis(40f, Vector3.right);
        renderer.SetMotionPadding(0.1f);
        // The baked points are expressed in Spine2's local space, the space of the root bone that
        // localBounds is measured in.
        var points = Skinned(original).Select(rig.Spine.worldToLocalMatrix.MultiplyPoint3x4).ToArray();
        var fitted = new Bounds(points[0], Vector3.zero);
        foreach (var point in points) fitted.Encapsulate(point);
        Near(fitted.center, original.localBounds.center);
        // The expected size is 5% larger than the fitted size, plus the padding on both sides of
        // each axis: 0.1 × 2 = 0.2.
        Near(fitted.size * 1.05f + new Vector3(0.2f, 0.2f, 0.2f), original.localBounds.size);

        // The first frame after spawn swaps in single-sided Custom/Piece copies, once the shader exists.
        Frame.Step(0.02f);
        Assert.Contains("Post-spawn backpack material apply failed", Log);
        // Creating the shader here and toggling the renderer off and on comes before the second
        // step, after which the first material should be the single-sided Custom/Piece copy.
        Piece();
        renderer.enabled = false;
        renderer.enabled = true;
        Frame.Step(0.02f);
        Assert.Equal(("Hide_SingleSided", "Custom/Piece"), (original.sharedMaterials[0].name, original.sharedMaterials[0].shader.name));
    }
}
