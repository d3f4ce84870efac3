/*
 * Checks GlassMesh.Create on the monitor mesh of a terminal scene rebuilt for each test, passing
 * the monitor's transform, the scroll view's viewport and the scroll rect's parent as the screen.
 * The tests expect a lifted, uv-mapped copy of the screen patch, null for altered meshes, and
 * identical output for either index format and a base vertex.
 */
using System.Linq;
using TerminalTypingMirrorLocal;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;

// The stand-ins keep static state, so tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GlassMeshTests
{
    private readonly MeshFilter monitor;
    private readonly RectTransform viewport, screen;

    public GlassMeshTests()
    {
        Engine.Reset();
        var terminal = TerminalScene.Build();
        var scroll = terminal.screenText.GetComponentInParent<ScrollRect>(true);
        monitor = terminal.GetComponentsInChildren<MeshFilter>(true)[0];
        viewport = scroll.viewport;
        screen = (RectTransform)scroll.transform.parent;
    }

    private Mesh Glass(Mesh source) => GlassMesh.Create(source, monitor.transform, viewport, screen);

    /// <summary>
    /// Rebuilds the mesh with x scaled by widthScale and the first skippedIndices indices dropped;
    /// uvs are not copied.
    /// </summary>
    private static Mesh Copy(Mesh source, float widthScale = 1, int skippedIndices = 0)
    {
        var copy = new Mesh();
        copy.SetVertices(source.vertices.Select(v => new Vector3(v.x * widthScale, v.y, v.z)).ToList());
        copy.SetTriangles(source.triangles.Skip(skippedIndices).ToList(), 0);
        return copy;
    }

    [Fact]
    public void TheScreenPatchBecomesLiftedGlassMappedIntoTheScreenRect()
    {
        var glass = Glass(monitor.sharedMesh);

        Assert.Equal(30, glass.triangles.Length);
        Assert.Equal(12, glass.vertices.Length);
        foreach (var (vertex, uv) in glass.vertices.Zip(glass.uv))
        {
            // 0.7 mm toward the viewer, who looks along +z.
            Assert.Contains(monitor.sharedMesh.vertices, v => (v - vertex - new Vector3(0, 0, 0.0007f)).magnitude < 1e-6f);
            // The screen rect is 640 × 480 canvas units of a thousandth each, centred on the monitor.
            Assert.Equal((vertex.x * 1000 + 320) / 640, uv.x, 3);
            // For example, x = 0.32 gives u = (320 + 320) / 640 = 1, the rect's right edge, and y
            // = -0.24 gives v = 0.
            Assert.Equal((vertex.y * 1000 + 240) / 480, uv.y, 3);
        }
    }

    [Fact]
    public void OtherPatchesAreRejected()
    {
        // Dropping three indices removes one triangle, and a scale of 0.9 narrows the patch. The
        // unaltered copy passing shows the refusals come from those changes, not from Copy.
        Assert.Null(Glass(Copy(monitor.sharedMesh, skippedIndices: 3)));
        Assert.Null(Glass(Copy(monitor.sharedMesh, widthScale: 0.9f)));
        Assert.NotNull(Glass(Copy(monitor.sharedMesh)));
    }

    [Fact]
    public void IndicesAreReadFromTheBaseVertexInBothFormats()
    {
        var expected = Glass(monitor.sharedMesh).vertices;
        foreach (var format in new[] { IndexFormat.UInt16, IndexFormat.UInt32 })
        {
            var shifted = new Mesh { indexFormat = format };
            shifted.SetVertices(monitor.sharedMesh.vertices.Prepend(Vector3.one).Prepend(Vector3.one).ToList());
            // baseVertex 2 offsets every index past the two prepended vertices, so Create must add
            // it to find the same positions.
            shifted.SetTriangles(monitor.sharedMesh.triangles.ToList(), 0, true, 2);
            Assert.Equal(expected, Glass(shifted).vertices);
        }
    }
}
