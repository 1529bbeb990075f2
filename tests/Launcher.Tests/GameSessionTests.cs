/*
 * Runs GameSession's register, login and change-password calls against the login server from the
 * LoginServerProcess fixture, which xUnit shares across this class's tests. It also runs them
 * against ScriptedPeer, which sends fixed replies to test the version-mismatch and ban paths.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LocalCommons.Network;
using Mirira.Shared.Core.Packets;

namespace Launcher.Tests;

public class GameSessionTests : IClassFixture<LoginServerProcess>
{
    private readonly int _port;
    private readonly string _clientDir = AppContext.BaseDirectory;

    public GameSessionTests(LoginServerProcess server) => _port = server.Port;

    [Fact]
    public async Task RegisterLoginAndChangePasswordThroughTheStandIn()
    {
        // Each run uses a fresh name, so registering succeeds even though the shared server keeps
        // accounts from earlier tests.
        var account = "new" + Guid.NewGuid().ToString("N").Substring(0, 8);

        var (ok, message) = await GameSession.RegisterAsync("127.0.0.1", _port, _clientDir, account, "first1", "a@b.c");
        Assert.True(ok, message);

        var login = await GameSession.LoginAsync("127.0.0.1", _port, _clientDir, account, "first1");
        Assert.Equal(LoginOutcome.Success, login.Outcome);
        Assert.Empty(login.Characters!);

        (ok, message) = await GameSession.RegisterAsync("127.0.0.1", _port, _clientDir, account, "other1", "a@b.c");
        // Registering the same name a second time must be refused with the already-exists message.
        Assert.False(ok);
        Assert.Equal("该账号已存在", message);

        (ok, message) = await GameSession.ChangePasswordAsync("127.0.0.1", _port, _clientDir, account, "first1", "second2");
        Assert.True(ok, message);
        Assert.Equal(LoginOutcome.Success, (await GameSession.LoginAsync("127.0.0.1", _port, _clientDir, account, "second2")).Outcome);
        // The old password must now fail with the wrong-password outcome and its message.
        var old = await GameSession.LoginAsync("127.0.0.1", _port, _clientDir, account, "first1");
        Assert.Equal(LoginOutcome.WrongPassword, old.Outcome);
        Assert.Equal("密码错误", old.Message);
    }

    [Fact]
    public async Task SeededAccountReceivesItsCharacters()
    {
        // Expects the server to already hold test01 with two characters, in the order asserted
        // below.
        var login = await GameSession.LoginAsync("127.0.0.1", _port, _clientDir, "test01", "pass01");

        Assert.Equal(LoginOutcome.Success, login.Outcome);
        Assert.Collection(login.Characters!,
            c => { Assert.Equal("战神", c.Name); Assert.Equal(45, c.Level); Assert.Equal(MirClass.Warrior, c.Class); Assert.Equal(MirGender.Male, c.Gender); },
            c => { Assert.Equal("小雪", c.Name); Assert.Equal(12, c.Level); Assert.Equal(MirClass.Wizard, c.Class); Assert.Equal(MirGender.Female, c.Gender); });
    }

    [Fact]
    public async Task VersionMismatchEndsAtOnceWithoutRetrying()
    {
        // This test treats Result 0 on the version handshake as a mismatch.
        using var peer = new ScriptedPeer(new ServerPackets.ClientVersion { Result = 0 });
        var watch = Stopwatch.StartNew();

        var login = await GameSession.LoginAsync("127.0.0.1", peer.Port, _clientDir, "test01", "pass01");

        Assert.Equal(LoginOutcome.NetworkError, login.Outcome);
        Assert.Contains("版本不匹配", login.Message);
        // Finishing well under the limit shows the launcher ended at once instead of waiting to
        // retry.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2.5), $"took {watch.Elapsed}");
        // The peer accepts just one connection, so any retry would stay pending on the listener.
        Assert.False(peer.Listener.Pending());
    }

    [Fact]
    public async Task BannedReplyGivesBannedWithItsReason()
    {
        using var peer = new ScriptedPeer(new ServerPackets.ClientVersion { Result = 1 }, new ServerPackets.LoginBanned { Reason = "使用外挂" });

        var login = await GameSession.LoginAsync("127.0.0.1", peer.Port, _clientDir, "banned01", "pass01");

        Assert.Equal(LoginOutcome.Banned, login.Outcome);
        Assert.Contains("使用外挂", login.Message);
    }

    /// <summary>Accepts one connection and answers each read with the next scripted packet.</summary>
    private sealed class ScriptedPeer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back.
        /// </summary>
        public readonly TcpListener Listener = new(IPAddress.Loopback, 0);
        public int Port => ((IPEndPoint)Listener.LocalEndpoint).Port;

        public ScriptedPeer(params Packet[] replies)
        {
            Listener.Start();
            _ = Task.Run(async () =>
            {
                using var client = await Listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var buffer = new byte[4096];
                foreach (var reply in replies)
                {
                    // Each reply follows one read of any size, whatever the read contains. A
                    // closed connection ends the script.
                    if (await stream.ReadAsync(buffer, 0, buffer.Length) <= 0) return;
                    var bytes = reply.GetPacketBytes().ToArray();
                    await stream.WriteAsync(bytes, 0, bytes.Length);
                }
                // The last read holds the connection open until the client closes it.
                await stream.ReadAsync(buffer, 0, buffer.Length);
            });
        }

        /// <summary>
        /// Stopping the listener frees the port and refuses any further connections.
        /// </summary>
        public void Dispose() => Listener.Stop();
    }
}
