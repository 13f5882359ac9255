/*
 * Runs a cloth simulation for a cape mesh at runtime and wraps the pack part of the body mesh in
 * colliders for it. BackpackCapeCloth.LateUpdate waits for RequestBuild, finds the VisEquipment
 * above the renderer's Spine2 bone and calls Build. Build reads a pin mask from UV2, combines the
 * player's seven cloth colliders with the pack colliders from BackpackCapeColliders, and starts an
 * asynchronous MagicaCloth build whose result arrives in BuildComplete. Before the cape mesh
 * changes, callers use PrepareMeshChange, which saves the first 53 renderer bones and puts them
 * back on the renderer, disposing the cloth when no build is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using MagicaCloth2;
using UnityEngine;

namespace GalriLin;

public sealed class BackpackCapeCloth : MonoBehaviour
{
    /// <summary>
    /// Checked on every LateUpdate; Configure sets it once from the config value.
    /// </summary>
    internal static bool EnableCapeCloth = true;

    /// <summary>
    /// Reads the entry once, so later edits to the config entry do not reach the flag until
    /// Configure runs again.
    /// </summary>
    internal static void Configure(ConfigFile config) =>
        EnableCapeCloth = config.Bind("Motion", "CapeCloth", true,
            "Deep North cape cloth. Set to false for a rigid cape. Takes effect after restart.").Value;

    [SerializeField] private SkinnedMeshRenderer _renderer;
    [SerializeField] private SkinnedMeshRenderer _bodyRenderer;
    private MagicaCloth _cloth;
    private GameObject _host, _packHost;
    /// <summary>
    /// _boundBones holds the first 53 bones taken at Build, used for transform replacement and
    /// teleport checks; _pendingBones is the saved copy waiting to be written back to the renderer.
    /// </summary>
    private Transform[] _boundBones, _pendingBones;
    private bool _materialsReady, _building, _failed;
    private Vector3 _lastPosition;
    private Quaternion _lastRotation;
    private static ManualLogSource _logger;

    internal static void SetLogger(ManualLogSource logger) => _logger = logger;
    internal void Initialize(SkinnedMeshRenderer renderer, SkinnedMeshRenderer body)
    {
        _renderer = renderer;
        _bodyRenderer = body;
    }

    /// <summary>
    /// Arms a build for the next LateUpdate and clears an earlier failure, so this is the only path
    /// that retries after a failed build.
    /// </summary>
    internal void RequestBuild()
    {
        _materialsReady = true;
        _failed = false;
    }

    /// <summary>
    /// True while saved bones are still waiting to be restored, or when the renderer's first 53
    /// bones no longer match, in order, those the cloth was built with.
    /// </summary>
    internal bool NeedsRebind() =>
        _pendingBones != null || (_boundBones != null &&
         !_renderer.bones.Take(53).SequenceEqual(_boundBones));

    /// <summary>
    /// Returns true when the cloth is disposed and bones are restored, so the mesh can change now.
    /// Returns false while a build runs: the cloth stays, and _pendingBones is kept, so NeedsRebind
    /// keeps reporting true.
    /// </summary>
    internal bool PrepareMeshChange()
    {
        CapturePendingBones();
        _materialsReady = false;
        if (_cloth != null) _cloth.enabled = false;
        if (_building)
        {
            // The running build still reads the skeleton on worker threads, so only the saved
            // renderer bones are restored; the cloth is rebuilt after the build completes.
            _renderer.bones = _pendingBones;
            return false;
        }
        DisposeCloth();
        _renderer.bones = _pendingBones;
        _pendingBones = null;
        return true;
    }

    private void CapturePendingBones()
    {
        // Without a renderer there are no bones to save, and _pendingBones stays null.
        if (_renderer == null) return;
        // Keeps the first capture across repeated calls, so bones saved before a change are not
        // overwritten by the changed skeleton.
        if (_pendingBones == null)
            _pendingBones = _renderer.bones.Take(53).ToArray();
    }

    private void OnEnable() => _materialsReady = false;
    /// <summary>
    /// Hides both hosts instead of destroying them, so the cloth object survives; the saved bones
    /// are written back but not cleared.
    /// </summary>
    private void OnDisable()
    {
        CapturePendingBones();
        _materialsReady = false;
        if (_host != null) _host.SetActive(false);
        if (_packHost != null) _packHost.SetActive(false);
        if (_renderer != null && _pendingBones != null) _renderer.bones = _pendingBones;
    }
    /// <summary>
    /// Teardown on destroy goes through DisposeCloth, the same path as a mesh change.
    /// </summary>
    private void OnDestroy() { DisposeCloth(); }

    private void LateUpdate()
    {
        // No work until RequestBuild has run since the last enable or mesh change, no failure is
        // pending, and the config flag is on.
        if (!(EnableCapeCloth && _materialsReady && !_failed) || _renderer == null) return;
        if (_cloth == null)
        {
            var spine = _renderer.bones.FirstOrDefault(b => b != null && b.name == "Spine2");
            var equipment = spine != null ? spine.GetComponentInParent<VisEquipment>() : null;
            // If the renderer is not yet under a player's equipment, this returns without failing
            // and tries again next frame.
            if (equipment == null || equipment.m_playerComponent == null) return;
            try { Build(equipment); }
            catch (Exception error) { _failed = true; DisposeCloth(); _logger?.LogError("GARTATIX_CLOTH failed: " + error); }
            return;
        }
        // The teleport check waits until the cloth reports itself valid.
        if (!_cloth.IsValid()) return;
        var position = _boundBones[0].position;
        var rotation = _boundBones[0].rotation;
        // Resets the simulation on large jumps: for example, a root bone moving 3 units in one
        // frame, turning more than 90 degrees, or a frame longer than 0.25 s.
        if (Vector3.Distance(position, _lastPosition) > 2f ||
            Quaternion.Angle(rotation, _lastRotation) > 90f ||
            Time.deltaTime > 0.25f)
            _cloth.ResetCloth();
        // The last pose is updated every valid frame, so the thresholds compare consecutive
        // frames.
        _lastPosition = position;
        _lastRotation = rotation;
    }

    /// <summary>
    /// UV2 x of 1 pins a vertex and x of 0 lets it move; y must be 0. For example, (1,0) gives
    /// Fixed, (0,0) gives Move, and (0.5,0) throws. The mask needs one UV2 entry per vertex, with
    /// at least one vertex of each kind.
    /// </summary>
    internal static VertexAttribute[] Attributes(Mesh mesh)
    {
        var values = mesh.uv2;
        if (values.Length != mesh.vertexCount ||
            values.Any(value => value.x != 0f && value.x != 1f || value.y != 0f))
            throw new InvalidOperationException("Cape UV2 pin mask is missing or malformed.");
        var attributes = values.Select(value =>
            value.x == 1f ? VertexAttribute.Fixed : VertexAttribute.Move).ToArray();
        if (!attributes.Any(value => value.IsFixed()) ||
            !attributes.Any(value => value.IsMove()))
            throw new InvalidOperationException("Cape pin mask needs both fixed and moving vertices.");
        return attributes;
    }

    private void Build(VisEquipment equipment)
    {
        // Requires exactly seven colliders, none null and no duplicates, before anything is
        // created.
        if (equipment.m_clothColliders == null || equipment.m_clothColliders.Count != 7 ||
            equipment.m_clothColliders.Any(collider => collider == null) ||
            equipment.m_clothColliders.Distinct().Count() != 7)
            throw new InvalidOperationException("Cape needs the seven registered player cloth colliders.");
        var attributes = Attributes(_renderer.sharedMesh);
        // The pack host is assigned through the out parameter before the cape host exists, so if a
        // later step throws, DisposeCloth in LateUpdate's catch still destroys it.
        var packColliders = BackpackCapeColliders.Create(_bodyRenderer, out _packHost);
        _boundBones = _renderer.bones.Take(53).ToArray();
        _host = new GameObject("GartatixCapeCloth");
        _host.SetActive(false);
        _host.transform.SetParent(transform, false);
        _cloth = _host.AddComponent<MagicaCloth>();
        var data = _cloth.SerializeData;
        data.clothType = ClothProcess.ClothType.MeshCloth;
        data.sourceRenderers = new List<Renderer> { _renderer };
        data.paintMode = ClothSerializeData.PaintMode.Manual;
        data.gravity = 7f;
        data.damping.value = 0.1f; data.damping.useCurve = false;
        data.radius.value = 0.01f; data.radius.useCurve = false;
        data.animationPoseRatio = 0f;
        data.inertiaConstraint.depthInertia = 0.7f;
        data.angleRestorationConstraint.useAngleRestoration = true;
        data.angleRestorationConstraint.stiffness.value = 0.15f;
        data.angleRestorationConstraint.stiffness.useCurve = true;
        // Stiffness curve runs from 1 at 0 down to about 0.097 at 1.
        data.angleRestorationConstraint.stiffness.curve = new AnimationCurve(
            new Keyframe(0f, 1f, 0f, 0f),
            new Keyframe(1f, 0.09678346f, -0.7f, -0.7f));
        data.angleRestorationConstraint.velocityAttenuation = 0.8f;
        data.angleLimitConstraint.useAngleLimit = true;
        data.angleLimitConstraint.limitAngle.value = 45f;
        data.angleLimitConstraint.limitAngle.useCurve = true;
        // The limit-angle curve rises from 0 to 1 with a starting slope of 2, so it grows fast and
        // then levels off.
        data.angleLimitConstraint.limitAngle.curve = new AnimationCurve(
            new Keyframe(0f, 0f, 2f, 2f), new Keyframe(1f, 1f, 0f, 0f));
        data.angleLimitConstraint.stiffness = 1f;
        data.colliderCollisionConstraint.mode = ColliderCollisionConstraint.Mode.Point;
        data.colliderCollisionConstraint.friction = 0.2f;
        data.colliderCollisionConstraint.limitDistance.value = 0.05f;
        data.colliderCollisionConstraint.limitDistance.useCurve = false;
        // Combines the seven player colliders and the nine pack colliders into 16 entries.
        data.colliderCollisionConstraint.colliderList = new List<ColliderComponent>(
            equipment.m_clothColliders.Concat(packColliders));
        data.wind.influence = 0.15f;
        data.wind.frequency = 1f;
        data.wind.turbulence = 1f;
        data.wind.blend = 0.7f;
        data.wind.synchronization = 0.7f;
        data.wind.depthWeight = 0f;
        data.wind.movingWind = 0f;
        data.reductionSetting.simpleDistance = 0.01f;
        data.reductionSetting.shapeDistance = 0f;
        var data2 = _cloth.GetSerializeData2();
        data2.vertexAttributeList.Add(attributes);
        data2.preBuildData.enabled = false;
        data2.preBuildData.uniquePreBuildData = new UniquePreBuildData();
        // The callback is attached before Initialize, because Initialize already starts a build
        // whose completion BuildComplete must see.
        _cloth.OnBuildComplete = BuildComplete;
        _cloth.Initialize();
        _cloth.DisableAutoBuild();
        // ToDictionary throws on a null bone or a duplicate bone name; that exception reaches the
        // catch in LateUpdate.
        _cloth.ReplaceTransform(_boundBones.ToDictionary(bone => bone.name, bone => bone));
        // Both hosts were created inactive and are switched on only after configuration is done.
        _packHost.SetActive(true);
        _host.SetActive(true);
        var shelter = _host.AddComponent<PlayerClothWindShelter>();
        shelter.SetPlayer(equipment.m_playerComponent);
        // Seeds the last pose so the first simulated frame does not trigger a reset.
        _lastPosition = _boundBones[0].position;
        _lastRotation = _boundBones[0].rotation;
        // Set before BuildAndRun so that a PrepareMeshChange during the build defers disposal;
        // BuildComplete or DisposeCloth clears it.
        _building = true;
        if (!_cloth.BuildAndRun())
        {
            _building = false;
            _failed = true;
            throw new InvalidOperationException("Cape runtime build did not start; see the cloth failure log.");
        }
    }

    /// <summary>
    /// Ignores callbacks from a cloth that has since been replaced. On failure it logs, then calls
    /// PrepareMeshChange; with _building now false, that disposes the cloth and restores the bones,
    /// while _failed blocks retries until RequestBuild.
    /// </summary>
    private void BuildComplete(MagicaCloth cloth, bool success)
    {
        if (cloth != _cloth) return;
        // Initialize() starts this same build. Its repeated completion says
        // nothing about that original attempt, which may still be writing.
        if (!success && (cloth.Process.Result.IsProcess() || cloth.Process.Result.IsSuccess())) return;
        _building = false;
        _failed = !success;
        if (!success)
        {
            _logger?.LogError("GARTATIX_CLOTH build failed: " +
                cloth.Process.Result.GetResultString() + " " +
                cloth.Process.Result.GetResultInformation());
            PrepareMeshChange();
        }
    }

    /// <summary>
    /// The callback is detached first, so a completion arriving later cannot reach BuildComplete.
    /// Destroy takes effect at frame end, but the fields are nulled at once.
    /// </summary>
    private void DisposeCloth()
    {
        if (_cloth != null)
        {
            _cloth.OnBuildComplete = null;
            _cloth.enabled = false;
            _cloth.Process.Dispose();
        }
        if (_host != null) Destroy(_host);
        if (_packHost != null) Destroy(_packHost);
        _packHost = null;
        _host = null; _cloth = null; _boundBones = null;
        _building = false;
    }
}

/// <summary>
/// Fits capsules and a sphere around the part of the body mesh bound rigidly to Spine2, in a host
/// under that bone.
/// </summary>
internal static class BackpackCapeColliders
{
    internal static ColliderComponent[] Create(SkinnedMeshRenderer body, out GameObject host)
    {
        host = null;
        if (body == null || body.sharedMesh == null || !body.sharedMesh.isReadable)
            throw new InvalidOperationException("Pack colliders need a readable body mesh.");
        var mesh = body.sharedMesh;
        var bones = body.bones;
        // Needs 55 bones and 55 bindposes, plus one bone weight per vertex.
        if (bones.Length != 55 || mesh.bindposes.Length != 55 || mesh.boneWeights.Length != mesh.vertexCount)
            throw new InvalidOperationException("Pack colliders need the bound 55-slot body.");
        var spineSlot = Array.FindIndex(bones, bone => bone != null && bone.name == "Spine2");
        var hipsSlot = Array.FindIndex(bones, bone => bone != null && bone.name == "Hips");
        if (spineSlot < 0 || hipsSlot < 0)
            throw new InvalidOperationException("Pack collider anchors are missing.");
        host = new GameObject("GartatixPackColliders");
        try
        {
            host.SetActive(false);
            host.transform.SetParent(bones[spineSlot], false);
            // Spine bindpose times inverse hips bindpose maps hips-local space into spine-local
            // space, so the host's axes match the hips' orientation in the bind pose.
            host.transform.localRotation = (mesh.bindposes[spineSlot] * mesh.bindposes[hipsSlot].inverse).rotation;
            var colliderScale = host.transform.lossyScale;
            if (colliderScale.x <= 0f || colliderScale.y <= 0f || colliderScale.z <= 0f)
                throw new InvalidOperationException("Pack collider scale must be positive.");
            // Collider sizes assume a world scale of one on the host, while the spine may carry
            // a scale from its parents.
            host.transform.localScale = new Vector3(1f / colliderScale.x, 1f / colliderScale.y, 1f / colliderScale.z);
            // The per-axis inverse cannot cancel a scale that parents combine with rotation, so
            // the remaining error is checked.
            if ((host.transform.lossyScale - Vector3.one).sqrMagnitude > 1e-4f)
                throw new InvalidOperationException("Pack collider axes could not be normalized.");
            // Maps a bind-pose vertex into host space: bindpose into spine space, spine to world,
            // world to host.
            var colliderMatrix = host.transform.worldToLocalMatrix *
                bones[spineSlot].localToWorldMatrix * mesh.bindposes[spineSlot];
            var vertices = mesh.vertices;
            var weights = mesh.boneWeights;
            // Keeps only vertices whose first influence is Spine2 with weight above 0.999, which
            // is the rigid pack part.
            var points = Enumerable.Range(0, vertices.Length)
                .Where(index => weights[index].boneIndex0 == spineSlot && weights[index].weight0 > 0.999f)
                .Select(index => vertices[index]).ToArray();
            var bounds = BackpackMeshConversion.BoundsInSpace(points, colliderMatrix);
            var size = bounds.size;
            // Rejects NaN or infinite sizes and any side shorter than 1 cm.
            if (!Finite(size.x) || !Finite(size.y) || !Finite(size.z) ||
                size.x < 0.01f || size.y < 0.01f || size.z < 0.01f)
                throw new InvalidOperationException("Pack rigid-body bounds are empty or malformed.");
            const float margin = 0.005f;
            // Example: with x 0.3 and z 0.2, radius is 0.08, and the face capsules sit 0.08 in
            // from each x side at depths min+0.028, centre, and max-0.028.
            var radius = Mathf.Min(size.z * 0.4f, size.x * 0.4f);
            var left = bounds.min.x + radius;
            var parent = host.transform;
            var leftFace = new[] { bounds.min.z + radius * 0.35f, bounds.center.z, bounds.max.z - radius * 0.35f }
                .Select((depth, index) => Capsule(parent, "LeftFace" + index,
                    new Vector3(left, bounds.center.y, depth),
                    radius + margin, size.y + (radius + margin) * 2f,
                    MagicaCapsuleCollider.Direction.Y)).ToArray();
            var right = bounds.max.x - radius;
            var rightFace = new[] { bounds.min.z + radius * 0.35f, bounds.center.z, bounds.max.z - radius * 0.35f }
                .Select((depth, index) => Capsule(parent, "RightFace" + index,
                    new Vector3(right, bounds.center.y, depth),
                    radius + margin, size.y + (radius + margin) * 2f,
                    MagicaCapsuleCollider.Direction.Y)).ToArray();
            // Cover is 15 percent of the smaller of height and depth; the edge capsule runs along
            // z at the top, min-x corner.
            var cover = Mathf.Min(size.y, size.z) * 0.15f;
            var topCenter = new Vector3(bounds.min.x + cover, bounds.max.y - cover, bounds.center.z);
            var topEdge = Capsule(host.transform, "TopCoverEdge", topCenter,
                cover + margin, size.z + margin * 2f, MagicaCapsuleCollider.Direction.Z);
            // A sphere at the min-z end of that edge, pushed out by the margin on x and y.
            var topCorner = new GameObject("TopCoverCorner").AddComponent<MagicaSphereCollider>();
            topCorner.transform.SetParent(host.transform, false);
            topCorner.center = new Vector3(topCenter.x - margin, topCenter.y + margin,
                bounds.min.z + cover);
            topCorner.SetSize(cover + margin);
            // The bottom roll runs along x, resting on the lowest y of the bounds.
            var rollRadius = Mathf.Min(size.z * 0.25f, size.y * 0.18f);
            var bottomRoll = Capsule(host.transform, "BottomRoll",
                new Vector3(bounds.center.x, bounds.min.y + rollRadius, bounds.center.z),
                rollRadius + margin, size.x + margin * 2f, MagicaCapsuleCollider.Direction.X);
            // Order: three left, three right, top edge, corner and bottom roll, nine in all.
            return leftFace.Concat(rightFace).Cast<ColliderComponent>()
                .Concat(new ColliderComponent[] { topEdge, topCorner, bottomRoll })
                .ToArray();
        }
        catch
        {
            // Removes the partly built host and nulls the out value before rethrowing, so callers
            // never keep a half-made set.
            UnityEngine.Object.Destroy(host);
            host = null;
            throw;
        }
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Length is clamped to at least the diameter; the same radius is passed for both values, and
    /// the collider is aligned on its centre.
    /// </summary>
    private static MagicaCapsuleCollider Capsule(Transform parent, string name, Vector3 centre,
        float radius, float length, MagicaCapsuleCollider.Direction direction)
    {
        var collider = new GameObject(name).AddComponent<MagicaCapsuleCollider>();
        collider.transform.SetParent(parent, false);
        collider.center = centre;
        collider.direction = direction;
        collider.alignedOnCenter = true;
        collider.SetSize(radius, radius, Mathf.Max(length, radius * 2f));
        return collider;
    }
}
