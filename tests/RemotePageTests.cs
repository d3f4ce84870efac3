/*
 * Checks how the server handles a page that arrives from another player. The page is shown on a
 * copy of the stock canvas, relayed, replayed key by key and overridden by an open local page,
 * with its picture and caret placed. Receive fakes client 2 sending by flipping the network's role
 * for the send only. It then feeds the last sent message back in as coming from client 2.
 */
using System.Linq;
using TerminalTypingMirrorLocal;
using TerminalTypingMirrorLocal.Example;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

public class RemotePageTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts freshly started and mounted.
    /// </summary>
    public RemotePageTests()
    {
        HostTests.Start();
        Host.Run(Host.FrameTime);
    }

    // Client 2 sends the page to this server, which takes it in.
    private static void Receive(string text, byte image = TerminalPage.NoImage, string imageName = "", int caret = 0)
    {
        var network = Host.Network;
        (network.IsServer, network.LocalClientId) = (false, 2);
        PageSync.Send(new TerminalPage { Open = true, Text = text, Credits = "$5", Scroll = 0.5f, Caret = caret, Image = image, ImageName = imageName });
        (network.IsServer, network.LocalClientId) = (true, 0);
        var message = network.CustomMessagingManager.Sent.Last();
        Assert.Equal(NetworkManager.ServerClientId, message.ClientId);
        network.CustomMessagingManager.Receive(message.Name, 2, message.Data);
    }

    /// <summary>
    /// Counts the terminal audio's one-shots, which is how the replay's key sounds are observed.
    /// </summary>
    private static int KeySounds => Host.Terminal.terminalAudio.oneShotsPlayed;

    [Fact]
    public void AnotherPlayersPageIsShownOnTheGlassAndPassedOnToTheOtherClient()
    {
        Receive("abc");
        Assert.True(Host.Run(0.1f) > 0);

        Assert.Equal(("abc", "none"), Host.Remote());
        Assert.Equal("$5", Host.RemoteCopy.GetComponentsInChildren<TMP_Text>(true).Single(t => t.name == "TopRight").text);
        // Scroll 0.5 is expected to place the content at y 220, to three decimals.
        Assert.Equal(220, Host.RemoteCopy.GetComponentsInChildren<ScrollRect>(true)[0].content.anchoredPosition.y, 3);
        Assert.Equal("Live CRT", Host.Shown.name);
        // The first message is client 2's own send to the server. The only relay goes to client 1,
        // and none goes back to client 2.
        Assert.Equal(new ulong[] { 0, 1 }, Host.Network.CustomMessagingManager.Sent.Select(m => m.ClientId));
    }

    [Fact]
    public void TypingIsReplayedAtTwentyFiveKeysASecondUnlessItJumps()
    {
        Receive("abc");
        Host.Run(0.1f);
        Receive("abcdefgh");
        Host.Run(0.1f);
        // At 25 keys a second, 0.1 s yields two whole keys, so "abc" grows to "abcde".
        Assert.Equal("abcde", Host.Remote().Text);
        Host.Run(0.2f);
        Assert.Equal("abcdefgh", Host.Remote().Text);

        var sounds = KeySounds;
        // Removing one character shows at once with one key sound.
        Receive("abcd");
        Host.Run(Host.FrameTime);
        Assert.Equal(("abcd", sounds + 1), (Host.Remote().Text, KeySounds));

        // A jump of 17 new characters, an unrelated text and a case change each show whole on the
        // next frame.
        foreach (var text in new[] { "abcd" + new string('x', 17), "other", "OTHER" })
        {
            Receive(text);
            Host.Run(Host.FrameTime);
            Assert.Equal(text, Host.Remote().Text);
        }
    }

    [Fact]
    public void ACopyThatCannotBeBuiltIsNotLeftInTheScene()
    {
        // The input field is no longer under the stock canvas, so the copy has no twin of it.
        Host.Terminal.screenText.transform.SetParent(null, false);
        Receive("abc");
        Receive("abcd");

        Assert.Null(Host.RemoteCopy);
    }

    [Fact]
    public void AnOpenLocalPageWins()
    {
        Host.Open();
        Host.Run(0.6f);
        Receive("remote");

        // Neither the remote page nor a new warm-up of the unchanged local page renders.
        Assert.Equal(0, Host.Run(0.2f));
        Assert.NotEqual("remote", Host.Remote().Text);
    }

    [Fact]
    public void TheRemotePictureFollowsThePage()
    {
        // Each case pairs an image kind and name with the expected picture. A video shows as
        // "Remote terminal video", and NoImage clears the picture back to none.
        foreach (var (image, name, picture) in new[] { (TerminalPage.RadarImage, "", "Radar"), (TerminalPage.TextureImage, "Creature picture", "Creature picture"), (TerminalPage.VideoImage, "Creature video", "Remote terminal video"), (TerminalPage.NoImage, "", "none") })
        {
            Receive("abc", image, name);
            Host.Run(Host.FrameTime);
            Assert.Equal(picture, Host.Remote().Picture);
            // A copy without a VideoPlayer counts as not playing.
            Assert.Equal(image == TerminalPage.VideoImage, Host.RemoteCopy.GetComponent<VideoPlayer>()?.isPlaying ?? false);
        }
    }

    [Fact]
    public void TheCaretStandsAfterTheLastShownCharacter()
    {
        Receive("ab\ncd", caret: 5);
        Host.Run(0.1f);

        var caret = Host.RemoteCopy.GetComponentsInChildren<Image>(true).Single(i => i.name == "Remote caret");
        // Caret 5 in "ab\ncd" falls after "d" on the second line, which is expected at (20, -40).
        Assert.Equal(new Vector2(20, -40), caret.rectTransform.anchoredPosition);
    }
}
