/*
 * Adds two procedurally swinging bones for items hanging from a character's back and drives them
 * each frame with a damped spring. Initialize measures each item's rest pose, hanging direction
 * and swing axes from the mesh bind data, then Bind parents the new bones under Spine2 and places
 * them in the renderer's bone slots 53 and 54. Update calls EnsureBinding, which rebinds when
 * those slots, the spine or the parenting drift. LateUpdate calls Step, which turns each bone's
 * world acceleration into pitch and yaw targets and advances them through Spring. Any reset clears
 * the motion state and returns the bones to rest.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Managers;
namespace GalriLin
{
    public sealed class BackpackSway : MonoBehaviour
    {
        /// <summary>
        /// Spring tuning for bone 0 (Lantern) and bone 1 (Item), passed as stiffness, damping and
        /// drive scale into Step and Spring.
        /// </summary>
        internal const float LanternStiffness = 15f;
        internal const float ItemStiffness = 35f;
        internal const float LanternDamping = 3f;
        internal const float ItemDamping = 4.5f;
        internal const float LanternDrive = 2.4f;
        internal const float ItemDrive = 3.2f;
        /// <summary>
        /// Defaults to on and is overwritten once by Configure; Step resets to rest every frame
        /// while it is false.
        /// </summary>
        internal static bool EnableSway = true;

        /// <summary>
        /// Serialized so the rest data survives object copies, while the runtime state below does
        /// not and is rebuilt by EnsureBinding and Step.
        /// </summary>
        [SerializeField] private SkinnedMeshRenderer _renderer;
        [SerializeField] private Transform[] _ownedBones;
        [SerializeField] private Vector3[] _restPositions;
        [SerializeField] private Quaternion[] _restRotations;
        [SerializeField] private Vector3[] _restScales;
        [SerializeField] private Vector3[] _hangingDirections;
        [SerializeField] private Vector3[] _lateralAxes, _outwardAxes;
        [SerializeField] private float[] _lengths;
        private Transform _spine;
        private bool _pending;
        /// <summary>
        /// Per-bone history, index 0 and 1 matching the two owned bones; _angles and _velocities
        /// hold pitch in x and yaw in y, in radians.
        /// </summary>
        private Vector3[] _previousPositions = new Vector3[2], _previousVelocities = new Vector3[2], _filteredAccelerations = new Vector3[2];
        private Vector2[] _angles = new Vector2[2], _velocities = new Vector2[2];
        private bool _sampleReady, _velocityReady;
        private Quaternion _previousSpineRotation;

        internal static void Configure(ConfigFile config)
        {
            // Reads the bound value once here, so later edits to the config entry do not reach
            // EnableSway.
            EnableSway = config.Bind("Motion", "EnableSway", true, "Enable sway on hanging items. Takes effect after restart.").Value;
        }

        /// <summary>
        /// Only two biome strings are accepted; any other value throws, which also aborts
        /// Initialize.
        /// </summary>
        internal static string[] BoneNames(string biome) => biome == "Ashlands"
            ? new[] { "AshlandsLanternSway", "AshlandsBombSway" }
            : biome == "DeepNorth"
                ? new[] { "DeepNorthLanternSway", "DeepNorthChargeSway" }
                : throw new InvalidOperationException("Unknown sway biome: " + biome);

        internal void Initialize(SkinnedMeshRenderer renderer, string biome)
        {
            _renderer = renderer;
            var bones = renderer.bones;
            // Slots 53 and 54 are assumed to be the two hanging items, so the count must be
            // exactly 55 in both the renderer and the mesh.
            if (bones.Length != 55 || renderer.sharedMesh.bindposes.Length != 55) throw new InvalidOperationException("Sway needs a 55-slot body.");
            int spine2 = Array.FindIndex(bones, bone => bone != null && bone.name == "Spine2");
            var bindposes = renderer.sharedMesh.bindposes;
            _ownedBones = new Transform[2]; _restPositions = new Vector3[2]; _restRotations = new Quaternion[2]; _restScales = new Vector3[2];
            _hangingDirections = new Vector3[2]; _lateralAxes = new Vector3[2]; _outwardAxes = new Vector3[2];
            _lengths = biome == "Ashlands" ? new[] { 0.20989175f, 0.09975549f } : new[] { 0.18f, 0.145f };
            // Both biome length sets are shortened by the same 15 percent before use as divisors
            // in Step.
            for (int axis = 0; axis < _lengths.Length; axis++) _lengths[axis] *= 0.85f;
            var vertices = renderer.sharedMesh.vertices;
            var weights = renderer.sharedMesh.boneWeights;
            for (int axis = 0; axis < 2; axis++)
            {
                int index = 53 + axis;
                var bone = new GameObject(BoneNames(biome)[axis]).transform;
                bone.SetParent(transform, false);
                _ownedBones[axis] = bone;
                // A bindpose is the inverse of a bone's bind-time transform, so this product gives
                // the item bone's bind transform in Spine2's local space, which becomes its rest
                // pose.
                var bind = bindposes[spine2] * bindposes[index].inverse;
                _restPositions[axis] = bind.GetColumn(3);
                _restRotations[axis] = bind.rotation;
                _restScales[axis] = bind.lossyScale;
                var bindLocalDown = Vector3.zero;
                int measured = 0;
                for (int vertex = 0; vertex < vertices.Length; vertex++)
                {
                    // Only vertices carried fully by this bone as their first influence are
                    // counted, so blended vertices do not bend the measured direction.
                    if (weights[vertex].boneIndex0 != index || weights[vertex].weight0 < 0.999f) continue;
                    // Summing the bone-local positions gives the direction toward the vertex
                    // centroid; dividing by the count is unnecessary since only the normalized
                    // direction is kept.
                    bindLocalDown += bindposes[index].MultiplyPoint3x4(vertices[vertex]);
                    measured++;
                }
                // Throws when nothing is rigidly attached or the centroid sits on the pivot, since
                // no hanging direction can be derived.
                if (measured == 0 || bindLocalDown.sqrMagnitude < 0.000001f) throw new InvalidOperationException("Sway item has no rigid moving vertices.");
                _hangingDirections[axis] = bindLocalDown.normalized;
                var swayParentWorld = bones[spine2].rotation * _restRotations[axis];
                // Both axes are crossed with the hanging direction, so rotating about them swings
                // the item's tip rather than spinning it along its length; they use Spine2's
                // rotation at the moment Initialize runs.
                _lateralAxes[axis] = Vector3.Cross(_hangingDirections[axis], Quaternion.Inverse(swayParentWorld) * transform.right).normalized;
                _outwardAxes[axis] = Vector3.Cross(_hangingDirections[axis], Quaternion.Inverse(swayParentWorld) * -transform.forward).normalized;
            }
            Bind();
        }

        private void OnEnable() { _pending = true; ResetMotion(); }
        private void OnDisable() { _pending = true; ResetMotion(); }
        private void Update() { EnsureBinding(); }

        internal void EnsureBinding()
        {
            if (_renderer == null || _ownedBones == null) return;
            var bones = _renderer.bones;
            // Rebinds on a pending enable change, a resized bone array, slots no longer holding
            // the owned bones, a different Spine2, or owned bones moved to another parent.
            if (_pending || bones.Length != 55 || bones[53] != _ownedBones[0] || bones[54] != _ownedBones[1] || _spine == null || bones.Take(53).FirstOrDefault(bone => bone != null && bone.name == "Spine2") != _spine || _ownedBones.Any(t => t.parent != _spine)) Bind();
        }

        private void Bind()
        {
            var bones = _renderer.bones;
            // Accepts 53 slots as well as 55, so a renderer whose extra slots were stripped can be
            // rebound.
            if ((bones.Length != 53 && bones.Length != 55) || bones.Take(53).Any(bone => bone == null)) throw new InvalidOperationException("Sway attachment lost canonical bones.");
            // Single throws if Spine2 is absent or appears more than once among the first 53
            // bones.
            _spine = bones.Take(53).Single(bone => bone.name == "Spine2");
            for (int axis = 0; axis < 2; axis++)
            {
                _ownedBones[axis].SetParent(_spine, false);
                _ownedBones[axis].localPosition = _restPositions[axis];
                _ownedBones[axis].localRotation = _restRotations[axis];
                _ownedBones[axis].localScale = _restScales[axis];
            }
            // Builds a fresh array of the first 53 bones plus the two owned bones and assigns it
            // back, which puts the owned bones into slots 53 and 54.
            _renderer.bones = bones.Take(53).Concat(_ownedBones).ToArray();
            _pending = false;
            ResetMotion();
        }

        private void ResetMotion()
        {
            _sampleReady = _velocityReady = false;
            for (int axis = 0; axis < 2; axis++)
            {
                _angles[axis] = Vector2.zero; _velocities[axis] = Vector2.zero;
                _previousVelocities[axis] = _filteredAccelerations[axis] = Vector3.zero;
                // The null check lets this run from OnEnable before Initialize has created the
                // bones.
                if (_ownedBones != null && _ownedBones[axis] != null) _ownedBones[axis].localRotation = _restRotations[axis];
            }
        }

        private void LateUpdate()
        {
            if (_spine == null || _ownedBones == null) return;
            Step(Time.deltaTime);
        }

        internal void Step(float deltaTime)
        {
            // Non-positive, non-finite or longer-than-0.25-second frames reset to rest instead of
            // feeding a huge or invalid step into the spring.
            if (!EnableSway || deltaTime <= 0f || deltaTime > 0.25f || float.IsNaN(deltaTime) || float.IsInfinity(deltaTime)) { ResetMotion(); return; }
            var anchors = _ownedBones.Select(bone => bone.position).ToArray();
            // Treats a first sample, a spine turn over 90 degrees or an anchor jump over 2 units
            // in one frame as a teleport: it takes a new baseline and skips simulation.
            if (!_sampleReady || Quaternion.Angle(_previousSpineRotation, _spine.rotation) > 90f || anchors.Where((position, index) => Vector3.Distance(position, _previousPositions[index]) > 2f).Any())
            {
                ResetMotion();
                _previousPositions = anchors; _previousSpineRotation = _spine.rotation; _sampleReady = true;
                return;
            }
            const float AccelerationSmoothTime = 0.08f;
            // Frame-rate independent smoothing factor; at 60 fps, 1 - exp(-0.0167/0.08) is about
            // 0.19 of the gap closed per frame.
            float accelerationResponse = 1f - Mathf.Exp(-deltaTime / AccelerationSmoothTime);
            for (int axis = 0; axis < 2; axis++)
            {
                var velocity = (anchors[axis] - _previousPositions[axis]) / deltaTime;
                // The first velocity after a re-sample has no predecessor, so it feeds no acceleration.
                if (!_velocityReady) _previousVelocities[axis] = velocity;
                const float MaximumAcceleration = 12f;
                var localAcceleration = (velocity - _previousVelocities[axis]) / deltaTime;
                var swayParentWorld = _spine.rotation * _restRotations[axis];
                // Moves the acceleration into the bone's parent frame, the same frame as the
                // hanging direction and swing axes.
                var parentAcceleration = Quaternion.Inverse(swayParentWorld) * localAcceleration;

                // Low-pass the acceleration.
                _filteredAccelerations[axis] = Vector3.Lerp(_filteredAccelerations[axis], Vector3.ClampMagnitude(parentAcceleration, MaximumAcceleration), accelerationResponse);

                // The item lags opposite the acceleration; dividing by length makes shorter items
                // respond more to the same acceleration.
                var drive = Vector3.Cross(_hangingDirections[axis], -_filteredAccelerations[axis]) / _lengths[axis];
                var extraExcitation = axis == 0 ? 0.6f : 0.8f;
                var stiffness = axis == 0 ? LanternStiffness : ItemStiffness;
                var damping = axis == 0 ? LanternDamping : ItemDamping;
                drive *= (axis == 0 ? LanternDrive : ItemDrive) * 0.85f;
                var pitch = _angles[axis].x; var pitchVelocity = _velocities[axis].x;
                var yaw = _angles[axis].y; var yawVelocity = _velocities[axis].y;
                // Pitch limits are symmetric: ±15 degrees for bone 0 and ±20 degrees for bone 1.
                Spring(ref pitch, ref pitchVelocity, Vector3.Dot(drive, _lateralAxes[axis]), stiffness, damping, deltaTime, -25 * extraExcitation, 25 * extraExcitation);
                // Yaw is lopsided: bone 0 spans -1.8 to 18 degrees, bone 1 -2.4 to 24 degrees.
                Spring(ref yaw, ref yawVelocity, Vector3.Dot(drive, _outwardAxes[axis]), stiffness, damping, deltaTime, -3 * extraExcitation, 30 * extraExcitation);

                _angles[axis] = new Vector2(pitch, yaw); _velocities[axis] = new Vector2(pitchVelocity, yawVelocity);
                // Applies pitch then yaw on top of the rest rotation, converting the radian angles
                // to degrees for AngleAxis.
                _ownedBones[axis].localRotation = _restRotations[axis]
                    * Quaternion.AngleAxis(pitch * Mathf.Rad2Deg, _lateralAxes[axis])
                    * Quaternion.AngleAxis(yaw * Mathf.Rad2Deg, _outwardAxes[axis]);
                _previousPositions[axis] = anchors[axis];
                _previousVelocities[axis] = velocity;
            }
            _previousSpineRotation = _spine.rotation;
            _velocityReady = true;
        }

        /// <summary>
        /// Advances angle'' = drive - stiffness*angle - damping*angle' exactly over deltaTime,
        /// holding drive constant, then clamps to limits given in degrees while angle and velocity
        /// stay in radians.
        /// </summary>
        internal static void Spring(ref float angle, ref float velocity, float drive, float stiffness, float damping, float deltaTime, float minimumDegrees, float maximumDegrees)
        {
            var equilibrium = drive / stiffness;
            float x = angle - equilibrium;
            // b is half the damping, and discriminant = stiffness - b*b picks the critical,
            // underdamped or overdamped closed form.
            float b = damping * 0.5f;
            float discriminant = stiffness - b * b;
            float v = velocity;
            if (Mathf.Abs(discriminant) < 0.0001f)
            {
                float decay = Mathf.Exp(-b * deltaTime), combined = v + b * x;
                angle = equilibrium + decay * (x + combined * deltaTime);
                velocity = decay * (v - b * combined * deltaTime);
            }
            else if (discriminant > 0)
            {
                // Underdamped case; bone 0 gives 15 - 1.5*1.5 = 12.75, so w is about 3.57 rad/s,
                // and bone 1 gives w about 5.47 rad/s.
                float w = Mathf.Sqrt(discriminant), decay = Mathf.Exp(-b * deltaTime);
                float cos = Mathf.Cos(w * deltaTime), sin = Mathf.Sin(w * deltaTime);
                angle = equilibrium + decay * (x * cos + ((v + b * x) / w) * sin);
                velocity = decay * (v * cos - ((b * v + stiffness * x) / w) * sin);
            }
            else
            {
                // Overdamped case with two real decay rates r1 and r2, and c1 and c2 fitted to the
                // current offset and velocity.
                float s = Mathf.Sqrt(-discriminant), r1 = -b + s, r2 = -b - s;
                float c1 = ((v - r2 * x) / (r1 - r2)) * Mathf.Exp(r1 * deltaTime), c2 = ((r1 * x - v) / (r1 - r2)) * Mathf.Exp(r2 * deltaTime);
                angle = equilibrium + c1 + c2;
                velocity = r1 * c1 + r2 * c2;
            }
            float clamped = Mathf.Clamp(angle, minimumDegrees * Mathf.Deg2Rad, maximumDegrees * Mathf.Deg2Rad);
            if (clamped != angle)
            {
                // Kill only velocity still driving past the wall; let the trajectory
                // return toward the wall (and bounce back in) once it has reversed.
                if (Mathf.Sign(velocity) == Mathf.Sign(angle - clamped)) velocity = 0;
                angle = clamped;
            }
            // Snaps to exactly zero once within 0.1 degrees and under 0.5 degrees per second, so
            // the bone can come fully to rest.
            if (Mathf.Abs(angle) < 0.1f * Mathf.Deg2Rad && Mathf.Abs(velocity) < 0.5f * Mathf.Deg2Rad) { angle = 0; velocity = 0; }
        }

        private void OnDestroy()
        {
            // After Bind the bones live under Spine2 rather than this object, so they must be
            // destroyed explicitly.
            if (_ownedBones != null) foreach (var bone in _ownedBones) if (bone != null) Destroy(bone.gameObject);
        }
    }
}
