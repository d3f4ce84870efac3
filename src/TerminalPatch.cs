using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TerminalTypingMirrorLocal;

/// <summary>
/// Mounts the display on the terminal's monitor once the game's terminal has started. When no monitor mesh gives
/// glass, or the mount fails, the stock terminal stays as it is.
/// </summary>
[HarmonyPatch(typeof(Terminal), "Start")]
internal static class TerminalPatch
{
    private static void Postfix(Terminal __instance)
    {
        try
        {
            var input = __instance.screenText;
            var canvas = input.GetComponentInParent<Canvas>(true);
            // The screen rect is the canvas's child that holds the page.
            var screen = input.transform;
            while (screen.parent != canvas.transform)
            {
                screen = screen.parent;
            }

            var viewport = input.GetComponentInParent<ScrollRect>(true).viewport;
            foreach (var monitor in __instance.GetComponentsInChildren<MeshFilter>(true))
            {
                var glass = GlassMesh.Create(monitor.sharedMesh, monitor.transform, viewport, (RectTransform)screen);
                if (glass != null)
                {
                    PageSync.Listen(MonitorDisplay.Mount(__instance, canvas, monitor.transform, (RectTransform)screen, glass, monitor.GetComponent<MeshRenderer>().sharedMaterial));
                    return;
                }
            }

            Debug.LogWarning("[Terminal Typing Mirror] The terminal's monitor has no screen patch to cover, so the stock terminal stays.");
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[Terminal Typing Mirror] Could not mount the terminal display. " + exception.Message);
        }
    }
}
