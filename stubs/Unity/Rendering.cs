// Stand-in for UnityEngine's meshes, materials, textures, cameras, canvases and audio, and for the render pipeline
// (UnityEngine.Rendering, HDRP's UnityEngine.Rendering.HighDefinition). Nothing renders pixels: a camera that
// renders only raises RenderPipelineManager.endCameraRendering.
using UnityEngine.Rendering;

namespace UnityEngine
{
	public sealed class GraphicsBuffer : IDisposable
	{
		private readonly byte[] data;
		internal GraphicsBuffer(byte[] data, int count, int stride) { this.data = data; this.count = count; this.stride = stride; }
		public int count { get; }
		public int stride { get; }
		public void GetData(Array into) => Buffer.BlockCopy(data, 0, into, 0, data.Length);
		public void Dispose() { }
	}

	// Positions only, three floats each in stream 0; one sub-mesh.
	public sealed class Mesh : Object
	{
		public Vector3[] vertices = Array.Empty<Vector3>();
		public Vector2[] uv = Array.Empty<Vector2>();
		public int[] triangles = Array.Empty<int>();
		private int baseVertex;
		public IndexFormat indexFormat;
		public int vertexCount => vertices.Length;
		public int subMeshCount => triangles.Length > 0 ? 1 : 0;
		public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attribute) => VertexAttributeFormat.Float32;
		public int GetVertexAttributeDimension(VertexAttribute attribute) => 3;
		public int GetVertexAttributeStream(VertexAttribute attribute) => 0;
		public int GetVertexAttributeOffset(VertexAttribute attribute) => 0;
		public int GetVertexBufferStride(int stream) => 12;
		/// <summary>
		/// The index is ignored and indexStart stays 0; Unity returns the descriptor of the
		/// sub-mesh asked for.
		/// </summary>
		public SubMeshDescriptor GetSubMesh(int index) => new SubMeshDescriptor { indexCount = triangles.Length, baseVertex = baseVertex };

		public GraphicsBuffer GetVertexBuffer(int stream)
		{
			var bytes = vertices.SelectMany(v => new[] { v.x, v.y, v.z }).SelectMany(BitConverter.GetBytes).ToArray();
			return new GraphicsBuffer(bytes, vertices.Length, 12);
		}

		public GraphicsBuffer GetIndexBuffer()
		{
			var wide = indexFormat == IndexFormat.UInt32;
			var bytes = triangles.SelectMany(i => wide ? BitConverter.GetBytes((uint)i) : BitConverter.GetBytes((ushort)i)).ToArray();
			return new GraphicsBuffer(bytes, triangles.Length, wide ? 4 : 2);
		}

		public void SetVertices(List<Vector3> positions) => vertices = positions.ToArray();
		/// <summary>
		/// The channel is ignored, so every call replaces uv, whereas Unity keeps a separate set
		/// for each channel.
		/// </summary>
		public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();

		/// <summary>
		/// submesh and calculateBounds are ignored, leaving one sub-mesh and no bounds. Unity sets
		/// the given sub-mesh's indices and, by default, recalculates bounds.
		/// </summary>
		public void SetTriangles(List<int> indices, int submesh, bool calculateBounds = true, int baseVertex = 0)
		{
			triangles = indices.ToArray();
			this.baseVertex = baseVertex;
		}

		// Normals and tangents only serve lighting, which nothing here draws.
		public void RecalculateNormals() { }
		public void RecalculateTangents() { }
	}

	public sealed class Material : Object
	{
		private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
		public int renderQueue;

		public Material(Material source = null)
		{
			if (source == null) return;
			properties = new Dictionary<string, object>(source.properties);
			renderQueue = source.renderQueue;
		}

		public void SetFloat(string property, float value) => properties[property] = value;
		public void SetColor(string property, Color value) => properties[property] = value;
		public Color GetColor(string property) => properties.TryGetValue(property, out var value) ? (Color)value : default;
		public void SetTexture(string property, Texture value) => properties[property] = value;
		public Texture GetTexture(string property) => properties.TryGetValue(property, out var value) ? (Texture)value : null;
		public void SetTextureScale(string property, Vector2 value) => properties[property + "_Scale"] = value;
		public void SetTextureOffset(string property, Vector2 value) => properties[property + "_Offset"] = value;
	}

	public enum RenderTextureFormat { ARGB32 }
	public enum FilterMode { Trilinear }
	public enum TextureWrapMode { Clamp }

	public class Texture : Object
	{
		public int width, height, anisoLevel;
		public FilterMode filterMode;
		public TextureWrapMode wrapMode;
	}

	public sealed class Texture2D : Texture
	{
		public Texture2D(int width, int height) { this.width = width; this.height = height; }
	}

	public struct RenderTextureDescriptor
	{
		public int width, height;
	}

	public sealed class RenderTexture : Texture
	{
		public bool useMipMap, autoGenerateMips;
		/// <summary>
		/// depth and format are not kept, unlike Unity's RenderTexture, which exposes both.
		/// </summary>
		public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32) { this.width = width; this.height = height; }
		public RenderTexture(RenderTextureDescriptor descriptor) : this(descriptor.width, descriptor.height, 0) { }
		public RenderTextureDescriptor descriptor => new RenderTextureDescriptor { width = width, height = height };
		/// <summary>
		/// Reports success without allocating anything; Unity creates the GPU texture here.
		/// </summary>
		public bool Create() => true;
	}

	public static class Graphics
	{
		// No pixels are kept, so there is nothing to copy.
		public static void CopyTexture(Texture source, Texture destination) { }
	}

	public sealed class Camera : Behaviour
	{
		public RenderTexture targetTexture;
		public bool orthographic, allowHDR = true;
		public float orthographicSize, aspect, nearClipPlane, farClipPlane;
		public int cullingMask = -1;
	}

	public sealed class Canvas : Behaviour
	{
		public Camera worldCamera;
	}

	public sealed class MeshFilter : Component
	{
		public Mesh sharedMesh;
	}

	public sealed class MeshRenderer : Component
	{
		public Material sharedMaterial;
		public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
	}

	public sealed class Animator : Behaviour { }

	public sealed class AudioClip : Object { }

	public sealed class AudioSource : Behaviour
	{
		public int oneShotsPlayed;
		/// <summary>
		/// Only counts calls; unlike Unity, nothing is played.
		/// </summary>
		public void PlayOneShot(AudioClip clip) => oneShotsPlayed++;
	}
}

namespace UnityEngine.Rendering
{
	public struct ScriptableRenderContext { }

	public static class RenderPipelineManager
	{
		public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
		internal static void EndCameraRendering(Camera camera) => endCameraRendering?.Invoke(default, camera);
		internal static void Clear() => endCameraRendering = null;
	}

	public enum ShadowCastingMode { Off, On }
	public enum VertexAttribute { Position }
	public enum VertexAttributeFormat { Float32 }
	public enum IndexFormat { UInt16, UInt32 }

	public struct SubMeshDescriptor
	{
		public int indexStart, indexCount, baseVertex;
	}
}

namespace UnityEngine.Rendering.HighDefinition
{
	public enum FrameSettingsField { Postprocess, ExposureControl }

	public sealed class FrameSettings
	{
		private readonly HashSet<FrameSettingsField> disabled = new HashSet<FrameSettingsField>();
		public void SetEnabled(FrameSettingsField field, bool enabled) { if (enabled) disabled.Remove(field); else disabled.Add(field); }
	}

	public sealed class FrameSettingsOverrideMask
	{
		public bool[] mask = new bool[128];
	}

	public sealed class HDAdditionalCameraData : MonoBehaviour
	{
		public enum ClearColorMode { Sky, Color }
		public ClearColorMode clearColorMode;
		public Color backgroundColorHDR;
		public int volumeLayerMask = -1;
		public bool customRenderingSettings;
		public FrameSettings renderingPathCustomFrameSettings = new FrameSettings();
		public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask = new FrameSettingsOverrideMask();
	}
}
