/*
 * Checks that LauncherConnection reassembles frames that are split across reads or merged into one
 * read. Also checks what ReceivePacket does with malformed headers.
 */
using System.Net;
using System.Net.Sockets;
using Launcher.Network;
using LocalCommons.Network;

namespace Launcher.Tests;

public class FramingTests
{
    [Fact]
    public async Task SplitAndMergedFramesArriveWholeAndInOrder()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var connecting = LauncherConnection.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, TimeSpan.FromSeconds(5));
        using var peer = await listener.AcceptTcpClientAsync();
        using var conn = await connecting;
        var received = new List<Packet>();
        var three = new TaskCompletionSource<bool>();
        // The event may be raised off the test thread, hence the lock. The task completes when the
        // third packet arrives.
        conn.PacketReceived += p => { lock (received) { received.Add(p); if (received.Count == 3) three.TrySetResult(true); } };

        var first = new ServerPackets.LoginBanned { Reason = "分两次收到的封包" }.GetPacketBytes().ToArray();
        var rest = new ServerPackets.Login { Result = 4 }.GetPacketBytes()
            .Concat(new ServerPackets.ChangePassword { Result = 6 }.GetPacketBytes()).ToArray();
        var stream = peer.GetStream();
        // Five bytes are the header plus one body byte, too few for the frame. The pause lets them
        // arrive as their own read.
        stream.Write(first, 0, 5);
        await Task.Delay(200);
        // This write finishes the first frame and carries two whole frames, so leftover bytes must
        // carry into later parses.
        stream.Write(first.Skip(5).Concat(rest).ToArray(), 0, first.Length - 5 + rest.Length);

        Assert.True(await Task.WhenAny(three.Task, Task.Delay(5000)) == three.Task);
        Assert.Equal("分两次收到的封包", Assert.IsType<ServerPackets.LoginBanned>(received[0]).Reason);
        Assert.Equal(4, Assert.IsType<ServerPackets.Login>(received[1]).Result);
        Assert.Equal(6, Assert.IsType<ServerPackets.ChangePassword>(received[2]).Result);
    }

    [Fact]
    public void UnknownIdOrImpossibleLengthThrows()
    {
        Packet.IsServer = false;
        var extra = Array.Empty<byte>();
        // The length is fine, but the id matches no ServerPacketIds value.
        Assert.ThrowsAny<Exception>(() => Packet.ReceivePacket(new byte[] { 5, 0, 0xFF, 0x7F, 0 }, ref extra));
        Assert.ThrowsAny<Exception>(() => Packet.ReceivePacket(new byte[] { 2, 0, 0, 0 }, ref extra));
        Assert.Null(Packet.ReceivePacket(new byte[] { 5, 0, 0, 0 }, ref extra));
    }
}
