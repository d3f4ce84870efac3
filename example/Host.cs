using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace TerminalTypingMirrorLocal.Example;

/// <summary>
/// What the game and the loader would do around the plug-in: start a networked session, load the plug-in, build the
/// terminal and use it, frame by frame.
/// </summary>
public static class Host
{
    public const float FrameTime = 1f / 60f;

    public static Terminal Terminal;
    public static NetworkManager Network;
    // When each message in Network.CustomMessagingManager.Sent was sent.
    public static readonly List<float> SentAt = new List<float>();
    private static int renders;
    private static string pageText = "";

    public static Canvas Canvas => Terminal.screenText.GetComponentInParent<Canvas>(true);
    internal static MonitorDisplay Display => Terminal.GetComponentsInChildren<MonitorDisplay>(true).FirstOrDefault();
    public static Texture Shown => Display.GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_BaseColorMap");

    // A new game, hosting a session with clients 1 and 2, whose loader reads configs from configFolder. The terminal
    // starts with the first frame.
    public static void Start(string configFolder)
    {
        Engine.Reset();
        // Patches from an earlier start in this process go, as with a new process.
        new Harmony(Plugin.Id).UnpatchAll(Plugin.Id);
        SentAt.Clear();
        Paths.ConfigPath = configFolder;
        Network = new GameObject("NetworkManager", typeof(NetworkManager)).GetComponent<NetworkManager>();
        Network.IsServer = Network.IsListening = true;
        Network.ConnectedClientsIds = new ulong[] { 0, 1, 2 };

        // The loader starts each plug-in class of the plug-in's assembly.
        foreach (var type in Assembly.Load("TerminalTypingMirrorLocal").GetTypes().Where(type => type.GetCustomAttribute<BepInPlugin>() != null))
        {
            new GameObject("BepInEx_Manager").AddComponent(type);
        }

        RenderPipelineManager.endCameraRendering += (_, _) => renders++;
        Terminal = TerminalScene.Build();
    }

    // Runs frames for the given time; gives how many of them rendered a camera.
    public static int Run(float seconds)
    {
        var frames = 0;
        for (var end = Time.unscaledTime + seconds - FrameTime / 2; Time.unscaledTime < end;)
        {
            renders = 0;
            Engine.Step(FrameTime);
            frames += renders > 0 ? 1 : 0;
            while (SentAt.Count < Network.CustomMessagingManager.Sent.Count) SentAt.Add(Time.unscaledTime);
        }

        return frames;
    }

    public static void Open()
    {
        Canvas.gameObject.SetActive(true);
        Terminal.terminalInUse = true;
        Terminal.topRightText.text = "$60";
        Show("Welcome.\n\n>");
    }

    public static void Type(char key)
    {
        Terminal.screenText.text += key;
        Terminal.screenText.caretPosition = Terminal.screenText.text.Length;
        Terminal.textAdded++;
    }

    // The typed word's page replaces the screen.
    public static void Submit()
    {
        var word = Terminal.screenText.text.Substring(pageText.Length);
        Show($"{word.ToUpperInvariant()}\n\nThe {word} page.\n\n>");
    }

    // As the game shows its radar view or a node's picture on the terminal; null hides it.
    public static void ShowPicture(Texture texture)
    {
        Terminal.terminalImage.texture = texture;
        Terminal.terminalImage.enabled = texture != null;
    }

    public static void Close()
    {
        ShowPicture(null);
        Terminal.terminalInUse = false;
        Canvas.gameObject.SetActive(false);
    }

    private static void Show(string page)
    {
        Terminal.screenText.text = pageText = page;
        Terminal.screenText.caretPosition = page.Length;
        Terminal.textAdded = 0;
    }

    public static Canvas RemoteCopy => Resources.FindObjectsOfTypeAll<Canvas>().FirstOrDefault(canvas => canvas.name == "Terminal remote page");

    // The text and the picture that the copy of the canvas shows for another player's page.
    public static (string Text, string Picture) Remote()
    {
        var copy = RemoteCopy;
        var image = copy.GetComponentsInChildren<RawImage>(true)[0];
        return (copy.GetComponentsInChildren<TMP_InputField>(true)[0].text, image.enabled ? image.texture.name : "none");
    }

    internal static TerminalPage Read(byte[] message) => PageSync.Read(new FastBufferReader(message));
}
