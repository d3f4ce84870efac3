// Stand-in for the host game: its terminal with the members the plug-in reads, its terminal nodes, and the
// terminal's scene built in code (TerminalScene.Build) in place of the game's own scene.
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public class Terminal : MonoBehaviour
{
	public TMP_InputField screenText;
	public TMP_Text topRightText;
	public RawImage terminalImage;
	public RectMask2D terminalImageMask;
	public RenderTexture playerScreenTex, playerScreenTexHighRes, videoTexture;
	public VideoPlayer videoPlayer;
	public AudioClip[] keyboardClips;
	public AudioSource terminalAudio;
	public bool terminalInUse;
	public int textAdded;

	// The game's own start-up; plug-ins patch in after it.
	private void Start() { }
}

public class TerminalNode : UnityEngine.Object
{
	public Texture displayTexture;
	public VideoClip displayVideo;
}

public static class TerminalScene
{
	// A monitor one unit up, and in front of it a world-space canvas of 640 × 480 units, a thousandth of a unit each,
	// inactive until the terminal is used.
	public static Terminal Build()
	{
		var root = new GameObject("Terminal", typeof(Terminal), typeof(AudioSource), typeof(VideoPlayer));
		var terminal = root.GetComponent<Terminal>();
		var monitor = new GameObject("Monitor", typeof(MeshFilter), typeof(MeshRenderer)).transform;
		monitor.SetParent(root.transform, false);
		monitor.localPosition = Vector3.up;
		monitor.GetComponent<MeshFilter>().sharedMesh = MonitorMesh();
		// Unity's Material has no parameterless constructor and needs a shader or another material
		// to copy; this stub's Material can be built with new.
		monitor.GetComponent<MeshRenderer>().sharedMaterial = new Material { name = "Monitor", renderQueue = 2000 };

		var canvas = Rect("Canvas", root.transform, 640, 480, typeof(Canvas));
		canvas.localPosition = Vector3.up;
		canvas.localScale = Vector3.one * 0.001f;
		canvas.gameObject.SetActive(false);
		var screen = Rect("MainContainer", canvas, 640, 480);
		var scroll = Rect("Scroll View", screen, 600, 440, typeof(ScrollRect)).GetComponent<ScrollRect>();
		scroll.viewport = Rect("Viewport", scroll.transform, 600, 440, typeof(RectMask2D));
		scroll.content = Rect("Content", scroll.viewport, 600, 880);
		scroll.content.pivot = new Vector2(0.5f, 1);
		terminal.screenText = Rect("InputField", scroll.content, 600, 880, typeof(TMP_InputField)).GetComponent<TMP_InputField>();
		terminal.screenText.textComponent = Rect("Text", terminal.screenText.transform, 600, 880, typeof(TMP_Text)).GetComponent<TMP_Text>();
		Rect("Caret", terminal.screenText.transform, 600, 880, typeof(TMP_SelectionCaret));
		terminal.topRightText = Rect("TopRight", screen, 100, 20, typeof(TMP_Text)).GetComponent<TMP_Text>();
		terminal.terminalImageMask = Rect("ImageMask", screen, 300, 300, typeof(RectMask2D)).GetComponent<RectMask2D>();
		terminal.terminalImage = Rect("Image", terminal.terminalImageMask.transform, 300, 300, typeof(RawImage)).GetComponent<RawImage>();
		terminal.terminalImage.enabled = false;

		terminal.terminalAudio = root.GetComponent<AudioSource>();
		// Unity's AudioClip has no public constructor and makes clips through AudioClip.Create;
		// this stub's clips are built with new.
		terminal.keyboardClips = new[] { new AudioClip { name = "Key 1" }, new AudioClip { name = "Key 2" } };
		terminal.playerScreenTex = new RenderTexture(300, 300, 24) { name = "Radar" };
		terminal.playerScreenTexHighRes = new RenderTexture(600, 600, 24) { name = "Radar high res" };
		terminal.videoTexture = new RenderTexture(300, 300, 0) { name = "Terminal video" };
		terminal.videoPlayer = root.GetComponent<VideoPlayer>();
		terminal.videoPlayer.targetTexture = terminal.videoTexture;
		new TerminalNode { displayTexture = new Texture2D(300, 300) { name = "Creature picture" } };
		new TerminalNode { displayVideo = new VideoClip { name = "Creature video" } };
		return terminal;
	}

	private static RectTransform Rect(string name, Transform parent, float width, float height, params Type[] types)
	{
		var rect = (RectTransform)new GameObject(name, types.Prepend(typeof(RectTransform)).ToArray()).transform;
		rect.SetParent(parent, false);
		rect.gameObject.layer = 5;
		rect.sizeDelta = new Vector2(width, height);
		return rect;
	}

	// The screen bulges 3 mm toward the viewer (-z) in five strips, ten triangles; a bezel beside it and the back
	// face are faces the glass must leave out.
	private static Mesh MonitorMesh()
	{
		var vertices = new List<Vector3>();
		var triangles = new List<int>();
		for (var column = 0; column <= 5; column++)
		{
			var x = -0.32f + column * 0.128f;
			var z = 0.008f * (x / 0.32f) * (x / 0.32f) - 0.003f;
			vertices.Add(new Vector3(x, -0.24f, z));
			vertices.Add(new Vector3(x, 0.24f, z));
			if (column > 0) triangles.AddRange(new[] { vertices.Count - 4, vertices.Count - 3, vertices.Count - 1, vertices.Count - 4, vertices.Count - 1, vertices.Count - 2 });
		}
		void Quad(float left, float right, float z, bool back)
		{
			var first = vertices.Count;
			vertices.AddRange(new[] { new Vector3(left, -0.24f, z), new Vector3(left, 0.24f, z), new Vector3(right, 0.24f, z), new Vector3(right, -0.24f, z) });
			foreach (var corner in back ? new[] { 0, 2, 1, 0, 3, 2 } : new[] { 0, 1, 2, 0, 2, 3 }) triangles.Add(first + corner);
		}
		Quad(-0.45f, -0.34f, 0, false);
		Quad(0.34f, 0.45f, 0, false);
		Quad(-0.45f, 0.45f, 0.05f, true);
		var mesh = new Mesh { name = "Monitor" };
		mesh.SetVertices(vertices);
		mesh.SetTriangles(triangles, 0);
		return mesh;
	}
}
