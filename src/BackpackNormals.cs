/*
 * Recomputes mesh normals by welding vertices that share position, bone weight and uv2. Each
 * vertex then sums the area-weighted normals of the faces around its weld group that lie within
 * maximumAngle of its own face normal. Split copies of a vertex therefore smooth together, while
 * edges sharper than the angle stay hard. The result replaces mesh.normals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GalriLin
{
    internal static class BackpackNormals
    {
        internal static void Smooth(Mesh mesh, float maximumAngle)
        {
            // maximumAngle must be finite and in the range (0, 180] degrees.
            if (mesh == null || !mesh.isReadable || mesh.vertexCount == 0 ||
                float.IsNaN(maximumAngle) || float.IsInfinity(maximumAngle) ||
                maximumAngle <= 0f || maximumAngle > 180f)
                throw new InvalidOperationException("Cannot smooth an empty, unreadable mesh or invalid angle.");
            var vertices = mesh.vertices;
            var weights = mesh.boneWeights;
            var pins = mesh.uv2;
            // When the mesh has no bone weights or no uv2, default values stand in, so every
            // vertex agrees on that part of the key.
            var keys = vertices.Select((position, index) =>
                new WeldKey(position,
                            weights.Length == 0 ? new BoneWeight() : weights[index],
                            pins.Length == 0 ? new Vector2() : pins[index])).ToArray();
            var buckets = new Dictionary<WeldKey, List<Vector3>>();
            var accumulated = new Vector3[vertices.Length];
            foreach (var key in keys) if (!buckets.ContainsKey(key)) buckets.Add(key, new List<Vector3>());
            foreach (var subMesh in Enumerable.Range(0, mesh.subMeshCount))
            {
                var triangles = mesh.GetTriangles(subMesh);
                for (var offset = 0; offset + 2 < triangles.Length; offset += 3)
                {
                    var first = triangles[offset];
                    var second = triangles[offset + 1];
                    var third = triangles[offset + 2];
                    // The cross product is left unnormalized; its length is twice the triangle's
                    // area, so larger faces weigh more. Near-degenerate triangles are skipped.
                    var geometric = Vector3.Cross(vertices[second] - vertices[first], vertices[third] - vertices[first]);
                    if (geometric.sqrMagnitude < 1e-20f) continue;
                    foreach (var corner in new[] { first, second, third })
                    {
                        buckets[keys[corner]].Add(geometric);
                        // Each vertex's own sum of adjacent face normals serves as the reference
                        // direction for the angle test.
                        accumulated[corner] += geometric;
                    }
                }
            }
            var original = mesh.normals;
            var cosine = Mathf.Cos(maximumAngle * Mathf.Deg2Rad);
            for (var index = 0; index < vertices.Length; index++)
            {
                var geometric = accumulated[index].normalized;
                // A vertex with no usable faces falls back to its existing normal when the normal
                // count matches, otherwise to up.
                if (geometric == Vector3.zero) geometric = original.Length == vertices.Length ? original[index] : Vector3.up;
                var smoothed = Vector3.zero;
                foreach (var candidate in buckets[keys[index]])
                    if (Vector3.Dot(geometric, candidate.normalized) >= cosine - 1e-5f) smoothed += candidate;
                // Reusing accumulated as output is safe: each index reads only its own entry
                // before overwriting it, and the buckets hold separate values.
                accumulated[index] = smoothed.sqrMagnitude > 1e-20f ? smoothed.normalized : geometric;
            }
            mesh.normals = accumulated;
        }
        /// <summary>
        /// Equality is exact on the float values, so positions that differ by any rounding are not
        /// welded.
        /// </summary>
        private readonly struct WeldKey : IEquatable<WeldKey>
        {
            private readonly Vector3 _position;
            private readonly BoneWeight _weight;
            private readonly Vector2 _pin;
            internal WeldKey(Vector3 position, BoneWeight weight, Vector2 pin)
            {
                _position = position;
                _weight = weight;
                _pin = pin;
            }
            public bool Equals(WeldKey other) =>
                _position.Equals(other._position) && _weight.Equals(other._weight) && _pin.Equals(other._pin);
            public override bool Equals(object other) => other is WeldKey x && Equals(x);
            public override int GetHashCode() => ((_position.GetHashCode() * 31 + _weight.GetHashCode()) * 31) + _pin.GetHashCode();
        }
    }
}
