/*
 * Holds a terminal canvas's UI parts and an offscreen orthographic camera that renders that canvas
 * into a RenderTexture. The constructor gathers texts, images and masks once. It sizes the camera
 * to the screen rect's world size and points the canvas at it. It leaves the camera disabled, so
 * rendering has to be requested elsewhere. Signature hashes the visible UI state so that a changed
 * value shows changed content. LastSignature can hold a previous result for comparison.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace TerminalTypingMirrorLocal;

internal sealed class PageSource
{
    /// <summary>
    /// Reads the input field's private caret-blink flag by name.
    /// </summary>
    private static readonly AccessTools.FieldRef<TMP_InputField, bool> CaretVisible = AccessTools.FieldRefAccess<TMP_InputField, bool>("m_CaretVisible");

    internal const int CaptureLayer = 31;
    internal Canvas Canvas;
    internal Camera Camera;
    internal TMP_InputField Input;
    internal ScrollRect Scroll;
    internal TMP_Text[] Texts;
    internal Graphic[] Images;
    internal RectMask2D[] Masks;
    internal int LastSignature;
    internal float OpenedAt = -1f;

    internal PageSource(Canvas canvas, RectTransform screen, TMP_InputField input, ScrollRect scroll, RenderTexture target)
    {
        Canvas = canvas;
        Input = input;
        Scroll = scroll;
        Texts = canvas.GetComponentsInChildren<TMP_Text>(true);
        var images = new List<Graphic>();
        // TMP texts are Graphics too, so only Image and RawImage are kept here; texts are hashed
        // through Texts.
        foreach (var graphic in canvas.GetComponentsInChildren<Graphic>(true)) if (graphic is Image or RawImage) images.Add(graphic);
        Images = images.ToArray();
        Masks = canvas.GetComponentsInChildren<RectMask2D>(true);

        var size = screen.rect.size;
        // Sizes come from the transformed rect axes, so they include the screen's world scale.
        var width = screen.TransformVector(Vector3.right * size.x).magnitude;
        var height = screen.TransformVector(Vector3.up * size.y).magnitude;
        var camera = new GameObject("Terminal UI capture camera");
        camera.transform.SetParent(canvas.transform, false);
        var center = screen.TransformPoint(screen.rect.center);
        // Places the camera one world unit behind the screen center, facing the canvas's forward;
        // near 0.2 and far 2 bracket that distance.
        camera.transform.SetPositionAndRotation(center - canvas.transform.forward, canvas.transform.rotation);
        Camera = camera.AddComponent<Camera>();
        Camera.targetTexture = target;
        Camera.orthographic = true;
        // orthographicSize is half the visible height.
        Camera.orthographicSize = height * 0.5f;
        Camera.aspect = width / height;
        Camera.nearClipPlane = 0.2f;
        Camera.farClipPlane = 2.0f;
        // int.MinValue sets only bit 31, matching CaptureLayer.
        Camera.cullingMask = int.MinValue;
        Camera.allowHDR = false;

        var hd = camera.AddComponent<HDAdditionalCameraData>();
        hd.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
        hd.backgroundColorHDR = Color.black;
        hd.volumeLayerMask = 0;
        hd.customRenderingSettings = true;
        // Turns off post-processing and exposure, and sets the override mask so these custom frame
        // settings take effect.
        foreach (var field in new[] { FrameSettingsField.Postprocess, FrameSettingsField.ExposureControl })
        {
            hd.renderingPathCustomFrameSettings.SetEnabled(field, false);
            hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)field] = true;
        }

        canvas.worldCamera = Camera;
        // Disabled so it does not render every frame on its own.
        Camera.enabled = false;
    }

    internal int Signature(out bool animated)
    {
        animated = false;
        var hash = new HashCode();
        foreach (var text in Texts)
        {
            // Activity is hashed even for inactive or destroyed entries, so toggling one changes
            // the result.
            var active = text != null && text.isActiveAndEnabled;
            hash.Add(active);
            if (!active) continue;
            hash.Add(text.text);
            hash.Add(text.color);
            hash.Add(text.maxVisibleCharacters);
            hash.Add(text.maxVisibleLines);
        }
        foreach (var graphic in Images)
        {
            var active = graphic != null && graphic.isActiveAndEnabled;
            hash.Add(active);
            if (!active) continue;
            hash.Add(graphic.color);
            hash.Add(graphic.rectTransform.anchoredPosition);
            hash.Add(graphic.rectTransform.sizeDelta);
            if (graphic is RawImage raw && raw.texture != null)
            {
                hash.Add(raw.texture);
                hash.Add(raw.uvRect);
                // A RenderTexture can change contents without the reference changing, so callers
                // are told via animated.
                animated |= raw.texture is RenderTexture;
            }
        }
        foreach (var mask in Masks) if (mask != null && mask.isActiveAndEnabled) hash.Add(mask.padding);
        // Rounded so sub-unit scroll jitter does not alter the hash.
        if (Scroll != null && Scroll.content != null) hash.Add(Mathf.Round(Scroll.content.anchoredPosition.y));
        if (Input != null)
        {
            // The caret counts only while focused, so its blinking changes the signature.
            hash.Add(Input.isFocused && CaretVisible(Input));
            hash.Add(Input.caretPosition);
            hash.Add(Input.selectionAnchorPosition);
        }
        return hash.ToHashCode();
    }
}
