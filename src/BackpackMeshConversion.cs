/*
 * Copies a readable mesh and re-expresses its vertices, normals, tangents, triangle winding and
 * bind poses through a transform matrix. A second method computes the axis-aligned bounds of
 * vertices under such a matrix. Normals go through the inverse-transpose. A negative determinant
 * marks a mirroring transform, and in that case Convert also flips the triangle winding and the
 * tangent handedness.
 */
using System;
using System.Linq;
using UnityEngine;

namespace GalriLin
{
    internal static class BackpackMeshConversion
    {
        internal static Mesh Convert(Mesh source, Matrix4x4 conversion, string name)
        {
            // A determinant near zero means the matrix has no usable inverse, and both the normal
            // matrix and the bind poses depend on that inverse.
            if (source == null || !source.isReadable || Mathf.Abs(conversion.determinant) < 1e-10f)
                throw new InvalidOperationException("Cannot convert an unreadable mesh or singular transform.");
            var mesh = UnityEngine.Object.Instantiate(source);
            mesh.name = name;
            // The inverse-transpose keeps normals perpendicular to surfaces under non-uniform
            // scale. For example, scale (2, 1, 1) maps normal (1, 1, 0) to (0.5, 1, 0) before
            // normalizing.
            var normalMatrix = conversion.inverse.transpose;
            mesh.vertices = source.vertices.Select(conversion.MultiplyPoint3x4).ToArray();
            var normals = source.normals.Select(normal => normalMatrix.MultiplyVector(normal).normalized).ToArray();
            mesh.normals = normals;
            // A mirrored mesh would render inside out, so swapping the last two indices of each
            // triangle restores front-facing winding.
            if (conversion.determinant < 0f)
            {
                for (var subMesh = 0; subMesh < mesh.subMeshCount; subMesh++)
                {
                    var triangles = mesh.GetTriangles(subMesh);
                    for (var offset = 0; offset < triangles.Length; offset += 3)
                    {
                        var second = triangles[offset + 1];
                        triangles[offset + 1] = triangles[offset + 2];
                        triangles[offset + 2] = second;
                    }
                    mesh.SetTriangles(triangles, subMesh);
                }
            }
            var tangents = source.tangents;
            for (var index = 0; index < tangents.Length; index++)
            {
                var tangent = tangents[index];
                var transformed = conversion.MultiplyVector(new Vector3(tangent.x, tangent.y, tangent.z));
                // Removes any part of the tangent that lies along the new normal, keeping the
                // tangent in the surface plane.
                transformed -= normals[index] * Vector3.Dot(transformed, normals[index]);
                if (transformed.sqrMagnitude < 1e-10f)
                {
                    // If the tangent collapses to zero, a perpendicular is built from up, or from
                    // right when the normal is close to vertical.
                    var helper = Mathf.Abs(normals[index].y) < 0.9f ? Vector3.up : Vector3.right;
                    transformed = Vector3.Cross(helper, normals[index]);
                }
                transformed.Normalize();
                // w carries the bitangent sign. It is flipped under mirroring to match the
                // reversed winding.
                tangents[index] = new Vector4(transformed.x, transformed.y, transformed.z,
                                              tangent.w * Mathf.Sign(conversion.determinant));
            }
            mesh.tangents = tangents;
            // Multiplying by the inverse means a converted vertex v' gives bindpose * inverse * v'
            // = bindpose * v, so skinning produces the same result as before.
            mesh.bindposes = source.bindposes.Select(bindpose => bindpose * conversion.inverse).ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        internal static Bounds BoundsInSpace(Vector3[] vertices, Matrix4x4 conversion)
        {
            if (vertices.Length == 0) throw new InvalidOperationException("Cannot fit bounds to an empty mesh.");
            // Bounds start at the first converted vertex with zero size, not at the origin, so the
            // origin is included only when a vertex lies there.
            var bounds = new Bounds(conversion.MultiplyPoint3x4(vertices[0]), Vector3.zero);
            foreach (var vertex in vertices) bounds.Encapsulate(conversion.MultiplyPoint3x4(vertex));
            return bounds;
        }
    }
}
