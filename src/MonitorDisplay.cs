/*
 * Shows the terminal's UI on the monitor as a lit CRT surface. Mount adds a mesh whose material
 * samples a render texture, which PageSource cameras fill from one of two canvases: the stock
 * terminal canvas, moved 300 units down, or a stripped copy of it that shows another player's
 * page. Each LateUpdate picks the source (the open local page first, then an open remote page),
 * enables its capture camera only on frames that need a render, and shows the live texture or,
 * when idle, the last recorded local frame. The local page is packed into a TerminalPage and
 * passed to PageSync.Send when it changes, while ShowRemote takes incoming pages and replays new
 * typing key by key. RecordPage runs after each camera renders to keep a snapshot of the local
 * frame, and OnDestroy undoes the changes made to the stock canvas.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityEngine.Rendering;

namespace TerminalTypingMirrorLocal;

internal sealed class MonitorDisplay : MonoBehaviour
{
    internal const string DisplayName = "Terminal Glass Display";

    /// <summary>
    /// Base colour grey level. The emission is divided by it, so with albedo feeding emission the
    /// lit screen ends up at VanillaEmission times Plugin.Brightness.
    /// </summary>
    private const float LitShare = 0.12f;
    private const float VanillaEmission = 10f;

    /// <summary>
    /// Shortest gap between two capture renders, so at most 30 renders a second.
    /// </summary>
    private const float FrameTime = 1f / 30f;

    /// <summary>
    /// While the local terminal stays open, pages are sent at most once per 0.1 s. Opening and
    /// closing are sent at once.
    /// </summary>
    private const float SendTime = 0.1f;

    /// <summary>
    /// For this many seconds after a source opens it renders every frame slot, whether or not its
    /// signature changed.
    /// </summary>
    private const float WarmUp = 0.5f;

    private Terminal terminal;
    private Canvas stock;
    private RectTransform stockScreen;
    private Camera originalUiCamera;
    /// <summary>
    /// Layer of every GameObject under the stock canvas before Bind moved it to the capture layer,
    /// so OnDestroy can put each one back.
    /// </summary>
    private readonly Dictionary<GameObject, int> originalLayers = new Dictionary<GameObject, int>();
    private Vector3 stockPosition;
    /// <summary>
    /// Capture source for the local stock canvas. It is created in Bind, so a non-null value means
    /// binding finished.
    /// </summary>
    private PageSource local;
    /// <summary>
    /// Capture source for the copied canvas. It stays null until the first remote page builds it.
    /// </summary>
    private PageSource remote;
    private TMP_Text remoteCredits;
    private RawImage remoteImage;
    private RenderTexture live, lastPage;
    private Material material;
    private Mesh mesh;

    private enum Mode
    {
        Idle,
        Local,
        Remote
    }

    private Mode mode;
    /// <summary>
    /// Full text of the latest remote page. remoteShown counts how much of it has been replayed,
    /// and remoteDisplayed holds what was last written into the copy's input field.
    /// </summary>
    private string remoteTarget = "";
    private int remoteShown;
    private bool remoteOpen;
    private bool hasPage;
    private bool localWasOpen;
    private float remoteScroll;
    private float nextRender;
    private float nextSend;
    private TerminalPage lastSent;
    private Texture shownTexture;
    private string capturedText;
    private string savedText;
    private string remoteText;
    /// <summary>
    /// Character index the remote caret was last placed at. -1 forces PlaceCaret to run on the next
    /// replay.
    /// </summary>
    private int placedCaretIndex = -1;

    /// <summary>
    /// Seconds per replayed character, so 25 characters a second.
    /// </summary>
    private const float KeyTime = 0.04f;

    /// <summary>
    /// A remote text change longer than this many characters, either growing or shrinking, is shown
    /// at once instead of being replayed.
    /// </summary>
    private const int MaxReplayedKeys = 16;
    private string remoteDisplayed;
    private int remoteCaretIndex;
    private Image remoteCaret;
    private RectMask2D remoteMask;
    private VideoPlayer remoteVideo;
    private RenderTexture remoteVideoTexture;
    private string remoteImageKey;
    private Dictionary<string, UnityEngine.Object> nodeMedia;
    private float keyClock;
    private float nextKeySound;
    private TMP_InputField remoteInput;

    /// <summary>
    /// Creates the display on the monitor's layer, parented with local position zero, and binds it.
    /// If Bind throws, the half-made GameObject is destroyed and the exception is passed on to the
    /// caller. The mesh given here is owned by the display and is destroyed in OnDestroy.
    /// </summary>
    internal static MonitorDisplay Mount(Terminal terminal, Canvas stock, Transform monitor, RectTransform screen, Mesh mesh, Material original)
    {
        var holder = new GameObject(DisplayName, typeof(MeshFilter), typeof(MeshRenderer), typeof(MonitorDisplay));
        holder.layer = monitor.gameObject.layer;
        holder.transform.SetParent(monitor, false);
        var display = holder.GetComponent<MonitorDisplay>();

        display.mesh = mesh;
        try
        {
            display.Bind(terminal, stock, screen, original);
            return display;
        }
        catch
        {
            Destroy(holder);
            throw;
        }
    }

    private void Bind(Terminal terminal, Canvas stock, RectTransform screen, Material original)
    {
        this.terminal = terminal;
        this.stock = stock;
        stockScreen = screen;
        stockPosition = stock.transform.localPosition;
        originalUiCamera = stock.worldCamera;

        var size = screen.rect.size;
        // Width-to-height ratio of the screen in world units, so the render textures match the
        // monitor's shape. For example, ratio 1.6 with Resolution 1024 gives a 1638×1024 texture
        // (1638.4 rounded).
        var ratio = screen.TransformVector(Vector3.right * size.x).magnitude / screen.TransformVector(Vector3.up * size.y).magnitude;
        var height = Plugin.Resolution;
        var width = Mathf.RoundToInt(height * ratio);
        live = NewTexture(width, height, "Live CRT");
        lastPage = NewTexture(width, height, "Last terminal page");

        // A copy, never the shared original material.
        material = new Material(original) { name = "Terminal CRT phosphor" };
        // Blend One/One adds the screen's light onto what is already drawn. Alpha Zero/One keeps
        // the destination alpha, and with ZWrite off the surface does not hide what lies behind
        // it.
        material.SetFloat("_BlendMode", 1f);
        material.SetFloat("_SrcBlend", 1f); // One
        material.SetFloat("_DstBlend", 1f);
        material.SetFloat("_AlphaSrcBlend", 0f); // Zero
        material.SetFloat("_AlphaDstBlend", 1f);
        material.SetFloat("_ZWrite", 0f);
        material.SetFloat("_EnableBlendModePreserveSpecularLighting", 0f);
        material.SetFloat("_Smoothness", 0f);
        material.SetFloat("_Metallic", 1f);

        // One queue slot before the original material, so this surface is drawn before objects
        // using that queue.
        material.renderQueue = original.renderQueue - 1;
        material.SetTextureScale("_BaseColorMap", Vector2.one);
        material.SetTextureOffset("_BaseColorMap", Vector2.zero);
        material.SetColor("_BaseColor", new Color(LitShare, LitShare, LitShare));
        material.SetFloat("_AlbedoAffectEmissive", 1f);
        // The albedo is the texture times 0.12 and multiplies the emission. With Brightness 1 the
        // emissive colour is 10/0.12 ≈ 83.3, which brings a white pixel back to 10.
        material.SetColor("_EmissiveColor", Color.white * (VanillaEmission * Plugin.Brightness / LitShare));
        material.SetFloat("_EmissiveExposureWeight", 0f);
        Show(live);

        GetComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;

        // The stock canvas is moved far below and put on the capture layer. Its old layers are
        // recorded so OnDestroy can restore each one.
        stock.transform.position += Vector3.down * 300;
        foreach (var transform in stock.GetComponentsInChildren<Transform>(true))
        {
            originalLayers.Add(transform.gameObject, transform.gameObject.layer);
            transform.gameObject.layer = PageSource.CaptureLayer;
        }

        // Built only after the layer change, from the stock canvas and its scroll rect, drawing
        // into the live texture.
        local = new PageSource(stock, screen, terminal.screenText, terminal.screenText.GetComponentInParent<ScrollRect>(true), live);

        // RecordPage now runs after every camera render until OnDestroy unsubscribes it.
        RenderPipelineManager.endCameraRendering += RecordPage;
    }

    private static RenderTexture NewTexture(int width, int height, string name)
    {
        // Both textures are made here with the same size and format, which Graphics.CopyTexture in
        // RecordPage needs. Mips with trilinear and anisotropic filtering soften the text when the
        // screen is seen at an angle.
        var texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
        {
            name = name,
            useMipMap = true,
            autoGenerateMips = true,
            anisoLevel = 8,
            filterMode = FilterMode.Trilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        texture.Create();
        return texture;
    }

    private void Show(Texture texture)
    {
        // Skips the material write when the texture is already bound, since LateUpdate calls this
        // every frame.
        if (shownTexture == texture)
        {
            return;
        }

        shownTexture = texture;
        material.SetTexture("_BaseColorMap", texture);
    }

    internal void ShowRemote(TerminalPage page)
    {
        // If the copy cannot be built, the page is dropped and the next page tries again.
        if (remote == null && !CreateRemoteCanvas())
        {
            return;
        }

        var text = page.Text ?? "";
        var extension = text.Length - remoteTarget.Length;
        // Replay happens only when both the old and the new page are open and the new text extends
        // the old by 1 to 16 characters. For example, "help" followed by "help me" gives extension
        // 3: remoteShown is capped at 4, and the three new characters then appear at 0.04 s each.
        if (remoteOpen && page.Open && text.StartsWith(remoteTarget, StringComparison.Ordinal) && extension > 0 && extension <= MaxReplayedKeys)
        {
            // Typed text arrived: only the new characters are replayed.
            remoteShown = Mathf.Min(remoteShown, remoteTarget.Length);
        }
        else
        {
            // A short deletion sounds one key.
            if (remoteOpen && page.Open && extension < 0 && -extension <= MaxReplayedKeys && remoteTarget.StartsWith(text, StringComparison.Ordinal))
            {
                // For example, "hello" followed by "hell" gives extension -1 and one key sound.
                // The text still jumps straight to the new length.
                KeySound();
            }

            remoteShown = text.Length;
            // The shown text may no longer lead into the new one, even at the same length, so it is
            // set again.
            remoteDisplayed = null;
        }

        remoteTarget = text;
        if (remoteCredits != null)
        {
            remoteCredits.text = page.Credits ?? "";
        }

        remoteCaretIndex = page.Caret;
        ShowRemoteImage(page);

        remoteScroll = page.Scroll;
        // OpenedAt is stamped only on a closed-to-open change, which starts the warm-up renders.
        if (page.Open && !remoteOpen)
        {
            remote.OpenedAt = Time.unscaledTime;
        }

        remoteOpen = page.Open;
        // A remote page never takes the screen away from an open local terminal.
        if (mode != Mode.Local)
        {
            mode = Mode.Remote;
        }
    }

    private bool CreateRemoteCanvas()
    {
        GameObject copy = null;
        try
        {
            // The copy is placed 20 units below the stock canvas, which has itself already been
            // moved down by Bind.
            copy = Instantiate(stock.gameObject, stock.transform.parent);
            copy.name = "Terminal remote page";
            copy.transform.SetPositionAndRotation(stock.transform.position + Vector3.down * 20, stock.transform.rotation);
            foreach (var camera in copy.GetComponentsInChildren<Camera>(true))
            {
                // Removed with DestroyImmediate rather than Destroy, so these objects are already
                // gone when copy.SetActive(true) runs, instead of staying until the end of the
                // frame.
                DestroyImmediate(camera.gameObject);
            }

            foreach (var caret in copy.GetComponentsInChildren<TMP_SelectionCaret>(true))
            {
                DestroyImmediate(caret.gameObject);
            }

            foreach (var raycaster in copy.GetComponentsInChildren<UnityEngine.EventSystems.BaseRaycaster>(true))
            {
                DestroyImmediate(raycaster);
            }

            foreach (var animator in copy.GetComponentsInChildren<Animator>(true))
            {
                animator.enabled = false;
            }

            foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // The game's own scripts must not run on the copy.
                if (behaviour != null && behaviour.GetType().Assembly == typeof(Terminal).Assembly)
                {
                    DestroyImmediate(behaviour);
                }
            }

            var input = Twin<TMP_InputField>(copy, terminal.screenText);
            if (input == null)
            {
                throw new InvalidOperationException("The terminal input field was not found in the copy.");
            }

            // Instantiate copies the field's persistent listeners, so each event is replaced with
            // an empty one. Combined with being non-interactable and read-only, this keeps the
            // copy from reacting to input or calling handlers wired on the original.
            input.onValueChanged = new TMP_InputField.OnChangeEvent();
            input.onSubmit = new TMP_InputField.SubmitEvent();
            input.onEndEdit = new TMP_InputField.SubmitEvent();
            input.onSelect = new TMP_InputField.SelectionEvent();
            input.onDeselect = new TMP_InputField.SelectionEvent();
            input.interactable = false;
            input.readOnly = true;

            // This and the image and mask twins may be null. Each later use checks for that.
            remoteCredits = Twin<TMP_Text>(copy, terminal.topRightText);

            remoteImage = Twin<RawImage>(copy, terminal.terminalImage);
            if (remoteImage != null)
            {
                remoteImage.enabled = false;
            }

            remoteMask = Twin<RectMask2D>(copy, terminal.terminalImageMask);

            remoteCaret = CreateCaret(input);

            copy.SetActive(true);

            var canvas = copy.GetComponent<Canvas>();
            var screen = copy.transform.Find(stockScreen.name) as RectTransform;
            // The copy's screen is found by the stock screen's name directly under the copy's
            // root.
            remote = new PageSource(canvas, screen, input, input.GetComponentInParent<ScrollRect>(true), live);

            remote.Input = null;
            remoteInput = input;
            return true;
        }
        catch (Exception exception)
        {
            // A half-built copy would stay in the scene, and every later page builds another.
            if (copy != null)
            {
                Destroy(copy);
            }

            Debug.LogWarning("[Terminal Typing Mirror] Could not show another player's terminal page. " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Finds the copy's counterpart of a component under the stock canvas by its name path below
    /// the stock root. For example, stock/Screen/Text becomes "Screen/Text" inside the copy. If the
    /// object is not there, or has no component of type T, the result is null.
    /// </summary>
    private T Twin<T>(GameObject copy, Component original) where T : Component
    {
        if (original == null)
        {
            return null;
        }

        var path = new List<string>();
        for (var current = original.transform; current != null && current != stock.transform; current = current.parent)
        {
            path.Insert(0, current.name);
        }

        var twin = copy.transform.Find(string.Join("/", path));
        return twin != null ? twin.GetComponent<T>() : null;
    }

    private void LateUpdate()
    {
        if (local == null || stock == null)
        {
            return;
        }

        var now = Time.unscaledTime;
        // The local page counts as open while the stock canvas is active and enabled.
        var localOpen = stock.isActiveAndEnabled;
        if (localOpen)
        {
            if (mode != Mode.Local)
            {
                local.OpenedAt = now;
            }

            mode = Mode.Local;
        }
        else if (mode == Mode.Local)
        {
            // When the local terminal closes the mode becomes Idle, not Remote. A remote page is
            // shown again only when ShowRemote receives the next one.
            mode = Mode.Idle;
        }

        ShareLocalPage(localOpen, now);

        // Remote is used only while its latest page is open. Otherwise there is no source, no
        // camera renders, and the screen falls back to the live or last page.
        var source = mode == Mode.Local ? local : mode == Mode.Remote && remoteOpen ? remote : null;
        if (source == remote && remote != null)
        {
            ReplayRemoteTyping(now);
            if (remote.Scroll != null)
            {
                // The remote page's scroll is applied every frame, after any text change made by
                // the replay.
                remote.Scroll.verticalNormalizedPosition = remoteScroll;
            }
        }

        var render = false;
        if (source != null)
        {
            if (now >= nextRender)
            {
                // The signature is only computed once the frame gap has passed. nextRender moves
                // forward only when a render is chosen, so an unchanged page is checked again next
                // frame.
                var signature = source.Signature(out var animated);

                // A frame is rendered at most every 1/30 s. It renders only when the source
                // is animated, during the first 0.5 s after opening, or when its signature
                // changed.
                render = animated || now - source.OpenedAt < WarmUp || signature != source.LastSignature;
                if (render)
                {
                    source.LastSignature = signature;
                    nextRender = now + FrameTime;
                }
            }
        }

        // Each capture camera is enabled only on the frames chosen to render. On every other frame
        // the live texture keeps its last image.
        local.Camera.enabled = render && source == local;
        if (remote != null)
        {
            remote.Camera.enabled = render && source == remote;
        }

        // While idle, the snapshot from RecordPage is shown if there is one. Otherwise the live
        // texture stays, still holding its last render.
        Show(mode == Mode.Idle && hasPage ? lastPage : live);
    }

    // Replays the remote text one key at a time and places the caret.
    private void ReplayRemoteTyping(float now)
    {
        if (remoteShown < remoteTarget.Length)
        {
            // Uses unscaled time so the replay speed does not depend on the game's time scale. For
            // example, a 0.1 s frame shows 2 characters and carries 0.02 s into the next frame.
            // Key sounds are limited separately by KeySound.
            keyClock += Time.unscaledDeltaTime;
            while (keyClock >= KeyTime && remoteShown < remoteTarget.Length)
            {
                keyClock -= KeyTime;
                remoteShown++;
                KeySound();
            }
        }
        else
        {
            // Reset once caught up, so the next burst starts one full key time later.
            keyClock = 0;
        }

        if (remoteDisplayed == null || remoteDisplayed.Length != remoteShown)
        {
            remoteDisplayed = remoteTarget.Substring(0, remoteShown);
            remoteInput.SetTextWithoutNotify(remoteDisplayed);

            // The text layout changed, so the caret must be placed again even if its index is the
            // same.
            placedCaretIndex = -1;
        }

        var typing = remoteShown < remoteTarget.Length;
        // While replaying, the caret follows the last shown character. After that it uses the
        // page's caret, clamped to the shown text.
        var index = typing ? remoteShown : Mathf.Clamp(remoteCaretIndex, 0, remoteShown);
        var blinkRate = terminal.screenText.caretBlinkRate;
        // For example, with a blink rate of 1 the caret is visible during the first half of each
        // second. A rate of 0 or below keeps it always visible.
        var visible = blinkRate <= 0 || Mathf.Repeat(now * blinkRate, 1) < 0.5f;
        if (remoteCaret == null)
        {
            return;
        }

        if (index != placedCaretIndex)
        {
            PlaceCaret(index);
        }

        remoteCaret.enabled = remoteOpen && visible;
    }

    private static Image CreateCaret(TMP_InputField input)
    {
        var text = input.textComponent;
        var holder = new GameObject("Remote caret", typeof(RectTransform), typeof(Image)) { layer = text.gameObject.layer };
        var rect = (RectTransform)holder.transform;
        rect.SetParent(text.rectTransform, false);

        // Anchored at the text's pivot with a bottom-left pivot, so anchoredPosition uses the same
        // local coordinates as TMP's character positions.
        rect.anchorMin = rect.anchorMax = text.rectTransform.pivot;
        rect.pivot = Vector2.zero;
        var image = holder.GetComponent<Image>();
        image.raycastTarget = false;
        image.color = input.customCaretColor ? input.caretColor : text.color;
        image.enabled = false;
        return image;
    }

    private void PlaceCaret(int index)
    {
        var text = remoteInput.textComponent;
        // Rebuilds textInfo for the text just set, before it is read.
        text.ForceMeshUpdate(false, false);

        var info = text.textInfo;
        if (info.characterCount == 0 || info.lineCount == 0)
        {
            // With empty text the caret is not moved and placedCaretIndex stays unchanged, so
            // placement is tried again on later frames.
            return;
        }

        var character = info.characterInfo[Mathf.Clamp(index, 0, info.characterCount - 1)];
        var line = info.lineInfo[Mathf.Clamp(character.lineNumber, 0, info.lineCount - 1)];

        // An index past the last character puts the caret at that character's advance. For
        // example, in "ab" index 2 reads 'b' and uses its right edge.
        var x = index < info.characterCount ? character.origin : character.xAdvance;
        var transform = remoteCaret.rectTransform;
        transform.anchoredPosition = new Vector2(x, line.descender);
        // Spans the line from descender to ascender, and is at least 1 unit wide.
        transform.sizeDelta = new Vector2(Mathf.Max(1, remoteInput.caretWidth), line.ascender - line.descender);
        placedCaretIndex = index;
    }

    private void ShowRemoteImage(TerminalPage page)
    {
        if (remoteImage == null)
        {
            return;
        }

        // The texture or video is chosen again only when the image kind or name changes. The mask
        // padding below is applied for every page.
        var key = page.Image + ":" + page.ImageName;
        if (key != remoteImageKey)
        {
            remoteImageKey = key;
            if (remoteVideo != null)
            {
                remoteVideo.Stop();
            }

            Texture texture = null;
            switch (page.Image)
            {
                case TerminalPage.RadarImage:
                    // Radar pages show this client's own radar textures, not pixels sent from the
                    // other player.
                    texture = terminal.playerScreenTex;
                    break;
                case TerminalPage.RadarImageHighRes:
                    texture = terminal.playerScreenTexHighRes;
                    break;
                case TerminalPage.TextureImage:
                    texture = NodeMedia(page.ImageName) as Texture;
                    break;
                case TerminalPage.VideoImage:
                    if (NodeMedia(page.ImageName) is VideoClip clip)
                    {
                        texture = PlayRemoteVideo(clip);
                    }

                    break;
            }

            remoteImage.texture = texture;
            remoteImage.enabled = texture != null;
        }

        if (remoteMask != null)
        {
            remoteMask.padding = new Vector4(0, page.ImageReveal, 0, 0);
        }
    }

    // Every terminal node's texture or video by name.
    private UnityEngine.Object NodeMedia(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        if (nodeMedia == null || !nodeMedia.ContainsKey(name))
        {
            // Filled lazily. A name not in the cache triggers a rescan of every loaded
            // TerminalNode, so a name that is never found is rescanned on each call. A later node
            // with the same name overwrites an earlier one.
            nodeMedia ??= new Dictionary<string, UnityEngine.Object>();
            foreach (var node in Resources.FindObjectsOfTypeAll<TerminalNode>())
            {
                if (node.displayTexture != null)
                {
                    nodeMedia[node.displayTexture.name] = node.displayTexture;
                }

                if (node.displayVideo != null)
                {
                    nodeMedia[node.displayVideo.name] = node.displayVideo;
                }
            }
        }

        return nodeMedia.TryGetValue(name, out var media) ? media : null;
    }

    private Texture PlayRemoteVideo(VideoClip clip)
    {
        // The player and its texture are created once and reused for later clips. The player sits
        // on the copied canvas, so it is destroyed with that canvas in OnDestroy.
        if (remoteVideo == null)
        {
            var source = terminal.videoTexture;
            // Copies the local video texture's size and format when there is one, otherwise uses
            // 512×512 with no depth buffer.
            remoteVideoTexture = source != null ? new RenderTexture(source.descriptor) : new RenderTexture(512, 512, 0);
            remoteVideoTexture.name = "Remote terminal video";
            remoteVideo = remote.Canvas.gameObject.AddComponent<VideoPlayer>();
            remoteVideo.playOnAwake = false;
            remoteVideo.renderMode = VideoRenderMode.RenderTexture;
            remoteVideo.targetTexture = remoteVideoTexture;
            remoteVideo.audioOutputMode = VideoAudioOutputMode.None;
            // Sound is off, and looping follows the terminal's own player, or is on if there is
            // none.
            remoteVideo.isLooping = terminal.videoPlayer == null || terminal.videoPlayer.isLooping;
        }

        remoteVideo.clip = clip;
        remoteVideo.Play();
        return remoteVideoTexture;
    }

    // One of the terminal's keyboard clips, at most once every 50 ms.
    private void KeySound()
    {
        var now = Time.unscaledTime;
        var clips = terminal.keyboardClips;
        if (now < nextKeySound || clips == null || clips.Length == 0 || terminal.terminalAudio == null)
        {
            return;
        }

        nextKeySound = now + 0.05f;
        terminal.terminalAudio.PlayOneShot(clips[UnityEngine.Random.Range(0, clips.Length)]);
    }

    private void ShareLocalPage(bool localOpen, float now)
    {
        // Pages are built only while the terminal is open, plus the first closed frame after it
        // was open, which sends the close.
        if (!localOpen && !localWasOpen)
        {
            return;
        }

        var page = new TerminalPage { Open = localOpen };
        if (localOpen)
        {
            page.Text = terminal.screenText.text;
            page.Credits = terminal.topRightText != null ? terminal.topRightText.text : "";
            page.Scroll = local.Scroll != null ? local.Scroll.verticalNormalizedPosition : 0;
            page.Caret = terminal.screenText.caretPosition;

            var texture = terminal.terminalImage != null && terminal.terminalImage.isActiveAndEnabled ? terminal.terminalImage.texture : null;
            if (texture == null)
            {
                page.Image = TerminalPage.NoImage;
            }
            else if (texture == terminal.playerScreenTex)
            {
                page.Image = TerminalPage.RadarImage;
            }
            else if (texture == terminal.playerScreenTexHighRes)
            {
                page.Image = TerminalPage.RadarImageHighRes;
            }
            else if (texture == terminal.videoTexture && terminal.videoPlayer != null && terminal.videoPlayer.clip != null)
            {
                page.Image = TerminalPage.VideoImage;
                page.ImageName = terminal.videoPlayer.clip.name;
            }
            else
            {
                page.Image = TerminalPage.TextureImage;
                page.ImageName = texture.name;
            }

            if (terminal.terminalImageMask != null)
            {
                page.ImageReveal = terminal.terminalImageMask.padding.y;
            }
        }
        else
        {
            // A closed page keeps the last sent text, credits and scroll but leaves the image
            // fields at their defaults (NoImage).
            page.Text = lastSent.Text;
            page.Credits = lastSent.Credits;
            page.Scroll = lastSent.Scroll;
        }

        // Nothing is sent for an unchanged page. A page that stays open is also held back until
        // 0.1 s after the last send. Open and close changes skip that wait, because localWasOpen
        // changes only when a page is actually sent.
        if (page.Equals(lastSent) || (localOpen && localWasOpen && now < nextSend))
        {
            return;
        }

        PageSync.Send(page);
        lastSent = page;

        nextSend = now + SendTime;
        localWasOpen = localOpen;
    }

    private void RecordPage(ScriptableRenderContext context, Camera camera)
    {
        if (remote != null && camera == remote.Camera)
        {
            // For the remote camera only remoteText is set: the full target once replay has caught
            // up, else null.
            remoteText = remoteShown == remoteTarget.Length ? remoteTarget : null;
            return;
        }

        if (camera != local.Camera)
        {
            return;
        }

        capturedText = terminal.screenText.text;

        // A snapshot is kept only while terminal.terminalInUse is set and terminal.textAdded is
        // zero.
        if (!terminal.terminalInUse || terminal.textAdded != 0)
        {
            return;
        }

        // Runs right after the local camera has drawn into live, so lastPage gets a complete
        // frame.
        Graphics.CopyTexture(live, lastPage);
        savedText = capturedText;
        hasPage = true;
    }

    private void OnDestroy()
    {
        // Unsubscribes first so RecordPage cannot run against objects being destroyed below. The
        // stock canvas then gets back its position, UI camera and every recorded layer, skipping
        // objects already destroyed.
        RenderPipelineManager.endCameraRendering -= RecordPage;
        if (stock != null)
        {
            stock.transform.localPosition = stockPosition;
            stock.worldCamera = originalUiCamera;
            foreach (var item in originalLayers)
            {
                if (item.Key != null)
                {
                    item.Key.layer = item.Value;
                }
            }
        }

        if (local?.Camera != null)
        {
            Destroy(local.Camera.gameObject);
        }

        if (remote?.Canvas != null)
        {
            Destroy(remote.Canvas.gameObject);
        }

        if (remoteVideoTexture != null)
        {
            Destroy(remoteVideoTexture);
        }

        if (live != null)
        {
            Destroy(live);
        }

        if (lastPage != null)
        {
            Destroy(lastPage);
        }

        if (material != null)
        {
            Destroy(material);
        }

        if (mesh != null)
        {
            Destroy(mesh);
        }
    }
}

internal struct TerminalPage : IEquatable<TerminalPage>
{
    // Which picture the page's screen holds.
    internal const byte NoImage = 0;
    internal const byte RadarImage = 1;
    internal const byte RadarImageHighRes = 2;
    internal const byte TextureImage = 3;
    internal const byte VideoImage = 4;

    internal bool Open;
    internal string Text;
    internal string Credits;
    internal float Scroll;
    internal int Caret;

    internal byte Image;
    internal string ImageName;
    internal float ImageReveal;

    /// <summary>
    /// Scroll values within 0.001 and reveal paddings within 0.5 count as equal, so small float
    /// drift does not cause a send.
    /// </summary>
    public bool Equals(TerminalPage other) => Open == other.Open && Text == other.Text && Credits == other.Credits && Mathf.Abs(Scroll - other.Scroll) < 0.001f && Caret == other.Caret && Image == other.Image && ImageName == other.ImageName && Mathf.Abs(ImageReveal - other.ImageReveal) < 0.5f;
}
