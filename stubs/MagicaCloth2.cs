// Stand-in for MagicaCloth2: the cloth component and its settings holders, colliders and vertex
// attributes. No cloth is simulated; a build checks its inputs and reports through OnBuildComplete.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MagicaCloth2
{
    public struct VertexAttribute
    {
        private readonly bool _fixed;
        private VertexAttribute(bool isFixed) { _fixed = isFixed; }
        public static readonly VertexAttribute Fixed = new VertexAttribute(true);
        public static readonly VertexAttribute Move = new VertexAttribute(false);
        public bool IsFixed() => _fixed;
        public bool IsMove() => !_fixed;
    }

    [Serializable]
    public sealed class CurveSerializeData
    {
        public float value;
        public bool useCurve;
        public AnimationCurve curve;
    }

    public sealed class ColliderCollisionConstraint
    {
        public enum Mode { None, Point, Edge }
    }

    [Serializable]
    public sealed class ClothSerializeData
    {
        public enum PaintMode { Manual, Texture_Fixed_Move }

        public ClothProcess.ClothType clothType;
        public List<Renderer> sourceRenderers = new List<Renderer>();
        public PaintMode paintMode;
        public float gravity = 5f;
        public CurveSerializeData damping = new CurveSerializeData(), radius = new CurveSerializeData();
        public float animationPoseRatio;
        public InertiaSettings inertiaConstraint = new InertiaSettings();
        public AngleRestorationSettings angleRestorationConstraint = new AngleRestorationSettings();
        public AngleLimitSettings angleLimitConstraint = new AngleLimitSettings();
        public ColliderCollisionSettings colliderCollisionConstraint = new ColliderCollisionSettings();
        public WindSettings wind = new WindSettings();
        public ReductionSettings reductionSetting = new ReductionSettings();

        [Serializable] public sealed class InertiaSettings { public float depthInertia; }
        [Serializable] public sealed class AngleRestorationSettings { public bool useAngleRestoration; public CurveSerializeData stiffness = new CurveSerializeData(); public float velocityAttenuation; }
        [Serializable] public sealed class AngleLimitSettings { public bool useAngleLimit; public CurveSerializeData limitAngle = new CurveSerializeData(); public float stiffness; }
        [Serializable] public sealed class ColliderCollisionSettings { public ColliderCollisionConstraint.Mode mode; public float friction; public CurveSerializeData limitDistance = new CurveSerializeData(); public List<ColliderComponent> colliderList = new List<ColliderComponent>(); }
        [Serializable] public sealed class WindSettings { public float influence, frequency, turbulence, blend, synchronization, depthWeight, movingWind; }
        [Serializable] public sealed class ReductionSettings { public float simpleDistance, shapeDistance; }
    }

    [Serializable]
    public sealed class ClothSerializeData2
    {
        public List<VertexAttribute[]> vertexAttributeList = new List<VertexAttribute[]>();
        public PreBuildSettings preBuildData = new PreBuildSettings();

        [Serializable] public sealed class PreBuildSettings { public bool enabled; public UniquePreBuildData uniquePreBuildData; }
    }

    [Serializable]
    public sealed class UniquePreBuildData { }

    public sealed class ResultCode
    {
        private readonly string _result, _information;
        internal ResultCode(string result, string information) { _result = result; _information = information; }
        /// <summary>
        /// Never true here, since BuildAndRun ends at once with Success or Error and a process
        /// starts at None; in MagicaCloth2 the result reads Process while a build runs in the
        /// background.
        /// </summary>
        public bool IsProcess() => _result == "Process";
        public bool IsSuccess() => _result == "Success";
        public string GetResultString() => _result;
        public string GetResultInformation() => _information;
    }

    public sealed class ClothProcess
    {
        public enum ClothType { MeshCloth, BoneCloth }
        internal bool Disposed;
        public ResultCode Result { get; internal set; } = new ResultCode("None", "");
        public void Dispose() => Disposed = true;
    }

    public sealed class MagicaCloth : MonoBehaviour
    {
        [SerializeField] private ClothSerializeData serializeData = new ClothSerializeData();
        [SerializeField] private ClothSerializeData2 serializeData2 = new ClothSerializeData2();
        private bool _initialized;
        private Dictionary<string, Transform> _replacements;

        public ClothSerializeData SerializeData => serializeData;
        public ClothSerializeData2 GetSerializeData2() => serializeData2;
        public Action<MagicaCloth, bool> OnBuildComplete;
        public ClothProcess Process { get; } = new ClothProcess();
        // Stand-in only: how often the simulation was reset.
        public int ResetCount { get; private set; }

        public void Initialize() => _initialized = true;
        // The stand-in never builds by itself, so there is no automatic build to turn off.
        public void DisableAutoBuild() { }
        public void ReplaceTransform(Dictionary<string, Transform> replacements) => _replacements = replacements;
        public bool IsValid() => !Process.Disposed && Process.Result.IsSuccess();
        /// <summary>
        /// Only counts the call; MagicaCloth2 puts the simulation back to its starting pose.
        /// </summary>
        public void ResetCloth() => ResetCount++;

        // Builds at once: the source must be one skinned renderer with a mesh and one attribute
        // per vertex, and every bone it skins to must be among the replacements.
        public bool BuildAndRun()
        {
            if (!_initialized || Process.Disposed) return false;
            var renderer = serializeData.sourceRenderers.Count == 1 ? serializeData.sourceRenderers[0] as SkinnedMeshRenderer : null;
            var attributes = serializeData2.vertexAttributeList.FirstOrDefault();
            var error = renderer == null || renderer.sharedMesh == null ? "The cloth needs one skinned source renderer with a mesh."
                : attributes == null || attributes.Length != renderer.sharedMesh.vertexCount ? "The vertex attributes do not match the mesh."
                : _replacements != null && renderer.bones.Any(bone => bone != null && !_replacements.ContainsKey(bone.name)) ? "A bone of the source renderer has no replacement."
                : null;
            Process.Result = new ResultCode(error == null ? "Success" : "Error", error ?? "");
            OnBuildComplete?.Invoke(this, error == null);
            return true;
        }
    }

    public abstract class ColliderComponent : MonoBehaviour
    {
        public Vector3 center;
    }

    public sealed class MagicaCapsuleCollider : ColliderComponent
    {
        public enum Direction { X, Y, Z }
        public Direction direction;
        public bool alignedOnCenter;
        public Vector3 Size { get; private set; }
        public void SetSize(float startRadius, float endRadius, float length) => Size = new Vector3(startRadius, endRadius, length);
    }

    public sealed class MagicaSphereCollider : ColliderComponent
    {
        public float Radius { get; private set; }
        public void SetSize(float radius) => Radius = radius;
    }
}
