// The host's part: starts the plug-in as the game and its loader would, opens the terminal, types each argument
// key by key and submits it, closes the terminal, and prints what the plug-in did.
using System;
using System.Linq;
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
for (var w = 0; w < args.Length; w++)
{
    var word = args[w];
    foreach (var key in word)
    {
        Host.Type(key);
        Run($"Key '{key}'", 0.1f);
    }

    Host.Submit();
    if (w == args.Length - 1)
    {
        Host.ShowPicture(Host.Terminal.playerScreenTex);
    }

    Run($"Submitted \"{word}\"", 0.2f);
}

Host.Close();
Run("Terminal closed", 0.2f);
Console.WriteLine($"After closing, the glass keeps {Host.Shown.name}.");

// The pages sent to client 2 come back in from client 2, through this server, as another player's, at the pace
// they were sent.
Console.WriteLine("Replay as another player's terminal:");
var messages = Host.Network.CustomMessagingManager.Sent.Select((message, i) => (message, at: Host.SentAt[i])).Where(sent => sent.message.ClientId == 2).ToList();
var offset = Time.unscaledTime - messages[0].at;
var last = "";
foreach (var (message, at) in messages)
{
    while (Time.unscaledTime < at + offset - Host.FrameTime / 2)
    {
        ReplayFrame();
    }

    Host.Network.CustomMessagingManager.Receive(message.Name, 2, message.Data);
}

for (var i = 0; i < 30; i++)
{
    ReplayFrame();
}

void ReplayFrame()
{
    Host.Run(Host.FrameTime);
    var (text, picture) = Host.Remote();
    var line = $"  The remote copy shows \"{text.Replace("\n", "\\n")}\" with picture {picture}; {Host.Terminal.terminalAudio.oneShotsPlayed} key sounds played; the glass shows {Host.Shown.name}.";
    if (line != last)
    {
        Console.WriteLine(last = line);
    }
}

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
