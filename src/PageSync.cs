using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;

namespace TerminalTypingMirrorLocal;

/// <summary>
/// Carries terminal pages between players as one named message: a client sends its page to the server, and the
/// server sends it on to every other client.
/// </summary>
internal static class PageSync
{
    internal const string MessageName = "TerminalTypingMirrorLocal.Page";

    private static MonitorDisplay display;

    internal static void Send(TerminalPage page)
    {
        var network = NetworkManager.Singleton;
        if (network == null || !network.IsListening)
        {
            return;
        }

        if (network.IsServer)
        {
            SendToClients(network, page, network.LocalClientId);
            return;
        }

        using var writer = Write(page);
        network.CustomMessagingManager.SendNamedMessage(MessageName, NetworkManager.ServerClientId, writer);
    }

    /// <summary>
    /// Called when the display mounts: pages that other players send reach its ShowRemote.
    /// </summary>
    internal static void Listen(MonitorDisplay mounted)
    {
        display = mounted;
        var network = NetworkManager.Singleton;
        if (network != null && network.IsListening)
        {
            network.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, Receive);
        }
    }

    private static void Receive(ulong sender, FastBufferReader reader)
    {
        var page = Read(reader);
        var network = NetworkManager.Singleton;
        // The server first passes the page on to the other clients.
        if (network.IsServer)
        {
            SendToClients(network, page, sender);
        }

        if (display != null)
        {
            display.ShowRemote(page);
        }
    }

    // To every connected client but the server itself and the one the page came from.
    private static void SendToClients(NetworkManager network, TerminalPage page, ulong from)
    {
        var clients = new List<ulong>();
        foreach (var client in network.ConnectedClientsIds)
        {
            if (client != network.LocalClientId && client != from)
            {
                clients.Add(client);
            }
        }

        if (clients.Count == 0)
        {
            return;
        }

        using var writer = Write(page);
        network.CustomMessagingManager.SendNamedMessage(MessageName, clients, writer);
    }

    private static FastBufferWriter Write(TerminalPage page)
    {
        var writer = new FastBufferWriter(1024, Allocator.Temp, 1 << 20);
        writer.WriteValueSafe(page.Open);
        writer.WriteValueSafe(page.Text ?? "");
        writer.WriteValueSafe(page.Credits ?? "");
        writer.WriteValueSafe(page.Scroll);
        writer.WriteValueSafe(page.Caret);
        writer.WriteValueSafe(page.Image);
        writer.WriteValueSafe(page.ImageName ?? "");
        writer.WriteValueSafe(page.ImageReveal);
        return writer;
    }

    internal static TerminalPage Read(FastBufferReader reader)
    {
        var page = new TerminalPage();
        reader.ReadValueSafe(out page.Open);
        reader.ReadValueSafe(out page.Text);
        reader.ReadValueSafe(out page.Credits);
        reader.ReadValueSafe(out page.Scroll);
        reader.ReadValueSafe(out page.Caret);
        reader.ReadValueSafe(out page.Image);
        reader.ReadValueSafe(out page.ImageName);
        reader.ReadValueSafe(out page.ImageReveal);
        return page;
    }
}
