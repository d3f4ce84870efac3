/*
 * Drives the example host through simulated frames and checks the mirrored terminal: config values
 * reaching the texture and emission, the glass mounted over a lowered stock canvas, render and
 * send rates, the idle page, and the canvas given back. Each test first calls Start, which writes
 * or deletes the config in a shared temp folder and restarts the host. It then runs one frame so
 * the terminal start can mount. Pages and Stock read host state back, so a test can compare the
 * state before and after.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TerminalTypingMirrorLocal;
using TerminalTypingMirrorLocal.Example;
using UnityEngine;
using Xunit;

public class HostTests
{
    // Starts the game as the example does, with the given config file (none when null), before the first frame.
    internal static void Start(string config = null)
    {
        // The folder is shared by every test, so Start rewrites or deletes the file each time and
        // a config left by an earlier test is never read.
        var folder = Path.Combine(Path.GetTempPath(), "terminal-typing-mirror-tests");
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, Plugin.Id + ".cfg");
        if (config == null) File.Delete(file);
        else File.WriteAllText(file, config);
        Host.Start(folder);
    }

    /// <summary>
    /// Decodes every message sent to the given client, client 2 by default, in send order.
    /// </summary>
    internal static TerminalPage[] Pages(ulong to = 2) => Host.Network.CustomMessagingManager.Sent.Where(m => m.ClientId == to).Select(m => Host.Read(m.Data)).ToArray();

    /// <summary>
    /// Captures the canvas position, the layer of every child joined into one string, and the world
    /// camera as a tuple. The tuple compares by value, so one Assert.Equal checks a whole restore.
    /// </summary>
    private static (Vector3, string, Camera) Stock() => (Host.Canvas.transform.position, string.Join(",", Host.Canvas.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject.layer)), Host.Canvas.worldCamera);

    [Fact]
    public void LoadingBindsTheConfigIntoTheTexturesAndTheEmission()
    {
        // Each case gives a config and the expected size and brightness. Null falls back to
        // 1024×768 at 1. Resolution 512 keeps 4:3, so 512×4/3 rounds to 683, and the unparsable
        // "bright" falls back to 1. Brightness 2.5 is taken as given.
        foreach (var (config, width, height, brightness) in new[] { (null, 1024, 768, 1f), ("[Display]\nResolution = 512\nBrightness = bright\n", 683, 512, 1f), ("[Display]\nBrightness = 2.5\n", 1024, 768, 2.5f) })
        {
            Start(config);
            Host.Run(Host.FrameTime);
            Assert.Equal((width, height), (Host.Shown.width, Host.Shown.height));
            // The expected red is 10 × brightness ÷ 0.12, for example 83.333 at brightness 1,
            // compared to three decimals.
            Assert.Equal(10 * brightness / 0.12f, Host.Display.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_EmissiveColor").r, 3);
        }
    }

    [Fact]
    public void TheTerminalStartMountsTheGlassOverTheLoweredStockCanvas()
    {
        Start();
        // Read before the first frame, because the mount moves the canvas.
        var (position, _, _) = Stock();
        Host.Run(Host.FrameTime);

        Assert.Equal(10, Host.Display.GetComponent<MeshFilter>().sharedMesh.triangles.Length / 3);
        Assert.Equal("Live CRT", Host.Shown.name);
        Assert.Equal(position.y - 300, Host.Canvas.transform.position.y, 3);
        Assert.All(Host.Canvas.GetComponentsInChildren<RectTransform>(true), t => Assert.Equal(31, t.gameObject.layer));
    }

    [Fact]
    public void AMonitorWithoutTheScreenPatchKeepsTheStockTerminal()
    {
        Start();
        var monitor = Host.Terminal.GetComponentsInChildren<MeshFilter>(true)[0];
        var mesh = new Mesh();
        mesh.SetVertices(monitor.sharedMesh.vertices.ToList());
        // Skipping the first three indices drops one triangle, which leaves a monitor without the
        // screen patch.
        mesh.SetTriangles(monitor.sharedMesh.triangles.Skip(3).ToList(), 0);
        monitor.sharedMesh = mesh;
        var stock = Stock();
        Host.Run(Host.FrameTime);

        Assert.Null(Host.Display);
        // When the mount is skipped, no part of the canvas snapshot may change.
        Assert.Equal(stock, Stock());
    }

    [Fact]
    public void TheOpenPageRendersWhileWarmingUpOrChangingAtMostThirtyTimesASecond()
    {
        Start();
        Host.Run(Host.FrameTime);
        Host.Open();

        // At thirty renders a second, the 0.5 s warm-up gives 14 to 16 renders depending on frame
        // alignment. The next unchanged 0.5 s gives none.
        Assert.InRange(Host.Run(0.5f), 14, 16);
        Assert.Equal(0, Host.Run(0.5f));
        Host.Type('a');
        Assert.Equal(1, Host.Run(0.1f));
        var frames = 0;
        for (var i = 0; i < 6; i++)
        {
            Host.Type('b');
            frames += Host.Run(Host.FrameTime);
        }
        // Six keys, one per frame, would each change the page, but the thirty-a-second cap lets
        // only 2 or 3 renders through.
        Assert.InRange(frames, 2, 3);
        // The single camera under the canvas must render into the texture shown on the glass.
        Assert.Same(Host.Shown, Host.Canvas.GetComponentsInChildren<Camera>(true).Single().targetTexture);
    }

    [Fact]
    public void TheIdlePageIsTheLastOneRecordedInUseWithNoTextBeingAdded()
    {
        Start();
        Host.Run(Host.FrameTime);
        Host.Open();
        // 0.6 s outlasts the warm-up, so the page has settled before typing.
        Host.Run(0.6f);
        Host.Type('a');
        Host.Run(0.1f);
        Host.Close();
        Host.Run(0.1f);

        Assert.Equal("Last terminal page", Host.Shown.name);
        // Reads the private savedText field by reflection. The page recorded is the one from
        // before the typed "a", the last one in use with no text being added.
        Assert.Equal("Welcome.\n\n>", typeof(MonitorDisplay).GetField("savedText", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Host.Display));

        // Shown but not in use: nothing is recorded.
        Start();
        Host.Run(Host.FrameTime);
        // Activating the canvas shows the page without opening it, so closing must leave the live
        // texture in place.
        Host.Canvas.gameObject.SetActive(true);
        Host.Run(0.6f);
        Host.Close();
        Host.Run(0.1f);
        Assert.Equal("Live CRT", Host.Shown.name);
    }

    [Fact]
    public void ChangedPagesAreSentAtMostTenASecondAndOnceOnClosing()
    {
        Start();
        Host.Run(Host.FrameTime);
        Host.Open();
        Host.Run(0.5f);
        // However many frames the warm-up renders, it sends only one page.
        Assert.Single(Pages());

        // The first key is sent at once. The ten-a-second limit holds the other five until the gap
        // reaches 0.1 s, and then only the latest text goes. Closing sends the same text again
        // with Open false.
        for (var i = 0; i < 6; i++)
        {
            Host.Type('x');
            Host.Run(Host.FrameTime);
        }
        Host.Run(0.1f);
        Host.Close();
        Host.Run(0.5f);

        var pages = Pages();
        Assert.Equal(new[] { "Welcome.\n\n>", "Welcome.\n\n>x", "Welcome.\n\n>xxxxxx", "Welcome.\n\n>xxxxxx" }, pages.Select(p => p.Text));
        Assert.Equal(new[] { true, true, true, false }, pages.Select(p => p.Open));
        // SentAt is indexed in step with Sent, so filtering by position keeps the send times of
        // client 2's pages.
        var times = Host.SentAt.Where((_, i) => Host.Network.CustomMessagingManager.Sent[i].ClientId == 2).ToArray();
        // Allows 1e-4 s of float rounding below the 0.1 s gap.
        Assert.True(times[2] - times[1] >= 0.1f - 1e-4f);
        Assert.DoesNotContain(Host.Network.CustomMessagingManager.Sent, m => m.ClientId == 0);
    }

    [Fact]
    public void UnmountingGivesTheStockCanvasBack()
    {
        Start();
        // A world camera is set first, so the restore is also checked for the camera reference.
        Host.Canvas.worldCamera = new GameObject("UI camera", typeof(Camera)).GetComponent<Camera>();
        var stock = Stock();
        Host.Run(Host.FrameTime);
        Host.Open();
        Host.Run(0.1f);
        Host.Close();
        // Destroying the display object unmounts it, and the snapshot must then match the one
        // taken before mounting.
        UnityEngine.Object.Destroy(Host.Display.gameObject);
        Assert.Equal(stock, Stock());

        // A mount that fails inside Bind, once it has moved the canvas.
        var monitor = Host.Terminal.GetComponentsInChildren<MeshFilter>(true)[0];
        var (canvas, input) = (Host.Canvas, Host.Terminal.screenText);
        Host.Terminal.screenText = null;
        // A fresh empty Mesh stands in for the screen. With screenText null the call must throw
        // and still leave the snapshot unchanged.
        Assert.ThrowsAny<Exception>(() => MonitorDisplay.Mount(Host.Terminal, canvas, monitor.transform, (RectTransform)canvas.transform.Find("MainContainer"), new Mesh(), monitor.GetComponent<MeshRenderer>().sharedMaterial));
        Host.Terminal.screenText = input;
        Assert.Equal(stock, Stock());
    }
}
