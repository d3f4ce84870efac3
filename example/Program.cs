// The host's part: starts the plug-in as the game and its loader would, opens the terminal, types each argument
// key by key and submits it, closes the terminal, and prints what the plug-in did.
using System;
using TerminalTypingMirrorLocal.Example;
using UnityEngine;

Host.Start("BepInEx/config");
Host.Run(Host.FrameTime);
if (Host.Display == null)
{
    Console.WriteLine("No display was mounted; the stock terminal stays.");
    return;
}

var glass = Host.Display.GetComponent<MeshFilter>().sharedMesh;
Console.WriteLine($"Glass made: {glass.vertexCount} vertices, {glass.triangles.Length / 3} triangles; textures {Host.Shown.width} x {Host.Shown.height}.");
var reported = 0;

Host.Open();
Run("Terminal opened", 0.6f);
foreach (var word in args)
{
    foreach (var key in word)
    {
        Host.Type(key);
        Run($"Key '{key}'", 0.1f);
    }

    Host.Submit();
    Run($"Submitted \"{word}\"", 0.2f);
}

Host.Close();
Run("Terminal closed", 0.2f);
Console.WriteLine($"After closing, the glass keeps {Host.Shown.name}.");

void Run(string what, float seconds)
{
    var frames = Host.Run(seconds);
    Console.WriteLine($"{what}: the capture camera rendered in {frames} of {Mathf.RoundToInt(seconds / Host.FrameTime)} frames; the glass shows {Host.Shown.name}.");
    var sent = Host.Network.CustomMessagingManager.Sent;
    for (; reported < sent.Count; reported++)
    {
        // Each page goes to both other players; one copy is printed.
        if (sent[reported].ClientId == 2)
        {
            var page = Host.Read(sent[reported].Data);
            Console.WriteLine($"  Sent {(page.Open ? "open" : "closing")} page: \"{page.Text.Replace("\n", "\\n")}\"");
        }
    }
}
