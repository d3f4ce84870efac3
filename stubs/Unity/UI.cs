// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems), video player (UnityEngine.Video) and
// TextMeshPro (TMPro). Text is laid out in fixed-width cells in place of a font.
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
	public abstract class BaseRaycaster : MonoBehaviour { }
}

namespace UnityEngine.UI
{
	public abstract class Graphic : MonoBehaviour
	{
		public Color color = Color.white;
		public bool raycastTarget = true;
		public RectTransform rectTransform => (RectTransform)transform;
	}

	public sealed class Image : Graphic { }

	public sealed class RawImage : Graphic
	{
		public Texture texture;
		public Rect uvRect = new Rect(0, 0, 1, 1);
	}

	public sealed class RectMask2D : MonoBehaviour
	{
		public Vector4 padding;
	}

	public sealed class ScrollRect : MonoBehaviour
	{
		public RectTransform content, viewport;
		private float Hidden => Math.Max(0, content.rect.height - viewport.rect.height);

		// 1 shows the top of the content, 0 its bottom; the content's pivot is at its top.
		public float verticalNormalizedPosition
		{
			get => Hidden > 0 ? 1 - content.anchoredPosition.y / Hidden : 1;
			set => content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1 - value) * Hidden);
		}
	}
}

namespace UnityEngine.Video
{
	public enum VideoRenderMode { RenderTexture }
	public enum VideoAudioOutputMode { None }

	public sealed class VideoClip : Object { }

	public sealed class VideoPlayer : Behaviour
	{
		public VideoClip clip;
		/// <summary>
		/// playOnAwake is never acted on here: isPlaying stays false until Play is called. Unity
		/// starts playback when the player wakes with it set.
		/// </summary>
		public bool playOnAwake = true, isLooping;
		public VideoRenderMode renderMode;
		public RenderTexture targetTexture;
		public VideoAudioOutputMode audioOutputMode;
		public bool isPlaying { get; private set; }
		public void Play() => isPlaying = true;
		public void Stop() => isPlaying = false;
	}
}

namespace TMPro
{
	public class TMP_Text : Graphic
	{
		private const float CellWidth = 10, LineHeight = 20;
		public string text = "";
		public int maxVisibleCharacters = 99999, maxVisibleLines = 99999;
		public TMP_TextInfo textInfo = new TMP_TextInfo();

		// Lines split at '\n'; each character takes one cell, the line break included.
		public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
		{
			var info = new TMP_TextInfo { characterCount = text.Length, characterInfo = new TMP_CharacterInfo[text.Length] };
			var column = 0;
			for (var i = 0; i < text.Length; i++)
			{
				info.characterInfo[i] = new TMP_CharacterInfo { lineNumber = info.lineCount, origin = column * CellWidth, xAdvance = (column + 1) * CellWidth };
				column++;
				if (text[i] == '\n') (info.lineCount, column) = (info.lineCount + 1, 0);
			}
			info.lineCount = text.Length == 0 ? 0 : info.lineCount + 1;
			info.lineInfo = Enumerable.Range(0, info.lineCount).Select(line => new TMP_LineInfo { ascender = -line * LineHeight, descender = -(line + 1) * LineHeight }).ToArray();
			textInfo = info;
		}
	}

	public sealed class TMP_TextInfo
	{
		public int characterCount, lineCount;
		public TMP_CharacterInfo[] characterInfo = Array.Empty<TMP_CharacterInfo>();
		public TMP_LineInfo[] lineInfo = Array.Empty<TMP_LineInfo>();
	}

	public struct TMP_CharacterInfo
	{
		public int lineNumber;
		public float origin, xAdvance;
	}

	public struct TMP_LineInfo
	{
		public float ascender, descender;
	}

	public sealed class TMP_SelectionCaret : Graphic { }

	public sealed class TMP_InputField : MonoBehaviour
	{
		public TMP_Text textComponent;
#pragma warning disable CS0169 // The blink state, read by field name; the stand-in's caret does not blink.
		private bool m_CaretVisible;
#pragma warning restore CS0169
		public bool isFocused, customCaretColor, interactable = true, readOnly;
		public int caretPosition, selectionAnchorPosition, caretWidth = 1;
		public float caretBlinkRate = 0.85f;
		public Color caretColor = Color.white;
		public OnChangeEvent onValueChanged = new OnChangeEvent();
		public SubmitEvent onSubmit = new SubmitEvent(), onEndEdit = new SubmitEvent();
		public SelectionEvent onSelect = new SelectionEvent(), onDeselect = new SelectionEvent();
		/// <summary>
		/// Reads and writes the text component directly and raises no onValueChanged.
		/// TMP_InputField's text setter notifies listeners, but here SetTextWithoutNotify behaves
		/// the same as the setter.
		/// </summary>
		public string text { get => textComponent.text; set => textComponent.text = value; }
		public void SetTextWithoutNotify(string value) => text = value;

		/// <summary>
		/// These events are empty classes with no AddListener or Invoke, unlike TMP's UnityEvents,
		/// so nothing can subscribe to them.
		/// </summary>
		public sealed class OnChangeEvent { }
		public sealed class SubmitEvent { }
		public sealed class SelectionEvent { }
	}
}
