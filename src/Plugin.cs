/*
 * Reads page resolution and brightness from the BepInEx config into static fields on load, then
 * applies every Harmony patch in the assembly, so patched code finds both values already set.
 */
using BepInEx;
using HarmonyLib;

namespace TerminalTypingMirrorLocal;

[BepInPlugin(Id, "Terminal Typing Mirror", "1.0.0")]
internal sealed class Plugin : BaseUnityPlugin
{
    internal const string Id = "TerminalTypingMirrorLocal";

    internal static int Resolution;
    internal static float Brightness;

    private void Awake()
    {
        Resolution = Config.Bind("Display", "Resolution", 768, "Height in pixels of the page textures; the width follows the screen's aspect.").Value;
        Brightness = Config.Bind("Display", "Brightness", 1f, "Glow of the page on the glass; 1 matches the stock terminal.").Value;
        new Harmony(Id).PatchAll(typeof(Plugin).Assembly);
    }
}
