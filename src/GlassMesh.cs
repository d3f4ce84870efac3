/*
 * Builds a new mesh from those triangles of a monitor mesh's first submesh that lie over a UI
 * viewport and face toward it. Raw position and index bytes are read from the mesh's GPU buffers.
 * Each triangle is projected into viewport-local space and filtered by its centroid and normal.
 * Kept vertices are renumbered compactly, lifted slightly off the surface, and given UVs inside a
 * screen rect. Null is returned when the input is unsuitable or the kept faces fail the count and
 * extent checks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TerminalTypingMirrorLocal;

internal static class GlassMesh
{
    internal static Mesh? Create(Mesh? source, Transform monitor, RectTransform viewport, RectTransform screen)
    {
        // Position reads three consecutive 4-byte floats, so only Float32 xyz positions are
        // accepted.
        if (source == null || source.subMeshCount == 0 || source.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32 || source.GetVertexAttributeDimension(VertexAttribute.Position) != 3) return null;
        var stream = source.GetVertexAttributeStream(VertexAttribute.Position);
        var positionStride = source.GetVertexBufferStride(stream);
        var positionOffset = source.GetVertexAttributeOffset(VertexAttribute.Position);
        using var vertexBuffer = source.GetVertexBuffer(stream);
        // The whole stream is copied, and the stride may include other attributes interleaved with
        // position.
        var vertices = new byte[source.vertexCount * positionStride];
        vertexBuffer.GetData(vertices);
        var part = source.GetSubMesh(0);
        using var indexBuffer = source.GetIndexBuffer();
        var indices = new byte[indexBuffer.count * indexBuffer.stride];
        indexBuffer.GetData(indices);
        // Each index is read as 2 or 4 bytes by format, and baseVertex is added; with 16-bit
        // indices, index 5 reads bytes 10 and 11.
        var indexStride = source.indexFormat == IndexFormat.UInt16 ? 2 : 4;
        int Index(int index)
        {
            var offset = index * indexStride;
            return part.baseVertex + (int)(indexStride == 2 ? BitConverter.ToUInt16(indices, offset) : BitConverter.ToUInt32(indices, offset));
        }
        Vector3 Position(int index)
        {
            var offset = index * positionStride + positionOffset;
            return new Vector3(BitConverter.ToSingle(vertices, offset), BitConverter.ToSingle(vertices, offset + 4), BitConverter.ToSingle(vertices, offset + 8));
        }

        var glass = new List<Vector3>();
        var screenUv = new List<Vector2>();
        var triangles = new List<int>();
        // Maps a source vertex index to its new index so a vertex shared by kept triangles is
        // emitted once.
        var used = new Dictionary<int, int>();
        var minimum = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
        var maximum = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
        // Maps monitor-local points into viewport-local space; subtracting the rect center makes
        // the viewport center the origin.
        var projection = viewport.worldToLocalMatrix * monitor.localToWorldMatrix;
        var toScreen = screen.worldToLocalMatrix * monitor.localToWorldMatrix;
        var screenRect = screen.rect;
        var center = (Vector3)viewport.rect.center;
        var size = viewport.rect.size;
        // Moves every kept vertex 0.0007 world units opposite the viewport's forward, converted
        // into monitor-local space.
        var lift = monitor.InverseTransformVector(viewport.forward * -0.0007f);

        void AddVertex(int index, Vector3 projected)
        {
            if (!used.TryGetValue(index, out var mapped))
            {
                mapped = glass.Count;
                used.Add(index, mapped);
                glass.Add(Position(index) + lift);
                Vector2 visible = toScreen.MultiplyPoint3x4(Position(index));
                // UVs are the position normalized within the screen rect; with xMin -50 and width
                // 100, a point at x 0 gets u 0.5.
                screenUv.Add(new Vector2((visible.x - screenRect.xMin) / screenRect.width, (visible.y - screenRect.yMin) / screenRect.height));
                // The extent covers only kept vertices, in the projected, center-relative space.
                minimum = Vector2.Min(minimum, projected);
                maximum = Vector2.Max(maximum, projected);
            }
            triangles.Add(mapped);
        }

        for (int i = part.indexStart; i < part.indexStart + part.indexCount; i += 3)
        {
            var a = Index(i);
            var b = Index(i + 1);
            var c = Index(i + 2);
            var A = projection.MultiplyPoint3x4(Position(a)) - center;
            var B = projection.MultiplyPoint3x4(Position(b)) - center;
            var C = projection.MultiplyPoint3x4(Position(c)) - center;
            var centroid = (A + B + C) / 3f;
            var normal = Vector3.Cross(B - A, C - A).normalized;
            // A normal z at or below -0.78 keeps faces whose normal lies within about 39 degrees
            // of the viewport's -z axis.
            var facesTheCamera = normal.z <= -0.78f;
            // Centroids must lie within 55.5% of the width and 58% of the height from center,
            // which is slightly past the rect edges, and between -4 and 18 in z.
            if (Mathf.Abs(centroid.x) > size.x * 0.555f || Mathf.Abs(centroid.y) > size.y * 0.580f || centroid.z < -4f || centroid.z > 18f || !facesTheCamera) continue;
            AddVertex(a, A);
            AddVertex(b, B);
            AddVertex(c, C);
        }

        // triangles holds indices, so 30 means exactly ten kept triangles; the kept extent must
        // also span at least the full viewport size on both axes.
        if (triangles.Count != 30 || maximum.x - minimum.x < size.x || maximum.y - minimum.y < size.y) return null;
        var glassMesh = new Mesh { name = "Curved terminal CRT" };
        glassMesh.SetVertices(glass);
        glassMesh.SetUVs(0, screenUv);
        glassMesh.SetTriangles(triangles, 0);
        // Source normals are not copied, so normals and tangents are rebuilt from the kept
        // geometry.
        glassMesh.RecalculateNormals();
        glassMesh.RecalculateTangents();
        return glassMesh;
    }
}
