/*
 * Runs one-shot account operations against a game server. Each public method opens its own
 * connection through OpenAsync, which performs a version handshake that sends an MD5 of the client
 * executable and retries on failure. The method then sends a single request packet and waits for
 * the matching reply. Replies arrive through the connection's PacketReceived event and are bridged
 * into awaitable TaskCompletionSources, and a timer completes those sources with the local code
 * 254 when the server stays silent. Numeric reply codes are mapped to outcomes with user-facing
 * messages, and exceptions become failed results rather than being thrown.
 */
using System.IO;
using System.Security.Cryptography;
using Launcher.Network;

namespace Launcher;

public static class GameSession
{
    /// <summary>
    /// Bounds both the TCP connect and the wait for the version reply, so one handshake attempt can
    /// take up to about twice this value.
    /// </summary>
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The digest is sent as VersionHash during the handshake. A missing file or any read error
    /// yields a zero-filled array of the same 16-byte length as an MD5 digest.
    /// </summary>
    private static byte[] ComputeVersionHash(string clientDir)
    {
        try
        {
            var path = Path.Combine(clientDir, Config.ClientExe);
            if (File.Exists(path))
            {
                using var md5 = MD5.Create();
                using var fs = File.OpenRead(path);
                return md5.ComputeHash(fs);
            }
        }
        catch { }
        return new byte[16];
    }

    /// <summary>
    /// Makes up to three attempts with 2.5 s pauses between them, so the worst case is three
    /// attempts plus 5 s of waiting. Only the last failure is rethrown, and cancelling ct during a
    /// pause ends the loop with OperationCanceledException.
    /// </summary>
    private static async Task<LauncherConnection> OpenAsync(string host, int port, string clientDir, CancellationToken ct)
    {
        Exception? last = null;
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                return await OpenOnceAsync(host, port, clientDir, ct);
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("版本不匹配"))
            {
                // A version rejection will not change on retry, so it is recognized by the text of
                // the message thrown in OpenOnceAsync and rethrown at once.
                throw;
            }
            catch (Exception ex)
            {
                last = ex;
                if (attempt < 3)
                    await Task.Delay(TimeSpan.FromSeconds(2.5), ct);
            }
        }
        // last is non-null here because the loop only ends this way after three caught failures.
        throw last!;
    }

    private static async Task<LauncherConnection> OpenOnceAsync(string host, int port, string clientDir, CancellationToken ct)
    {
        var conn = await LauncherConnection.ConnectAsync(host, port, HandshakeTimeout);

        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the thread
        // that raises PacketReceived or fires the timer.
        var handshake = new TaskCompletionSource<byte>(TaskCreationOptions.RunContinuationsAsynchronously);
        conn.PacketReceived += p =>
        {
            if (p is ServerPackets.ClientVersion v)
                handshake.TrySetResult(v.Result);
        };

        // The handler is attached before sending, so a reply that arrives quickly is still seen.
        conn.Send(new ClientPackets.ClientVersion { VersionHash = ComputeVersionHash(clientDir) });

        using var timeout = new CancellationTokenSource(HandshakeTimeout);
        // On timeout 0xff is injected. TrySetResult lets whichever of the reply or the timer comes
        // first win and silently ignores the other.
        using var reg = timeout.Token.Register(() => handshake.TrySetResult(0xff));

        var result = await handshake.Task;
        // 1 means accepted and 0 is a server rejection. Any other value, including the injected
        // 0xff, is reported as a handshake timeout, which OpenAsync retries.
        if (result != 1)
        {
            conn.Dispose();
            throw new InvalidOperationException(result == 0
                ? "客户端版本不匹配，服务端拒绝了连接。请用登陆器更新客户端，或把服务端 Setup.ini 的 CheckVersion 设为 False。"
                : "服务端握手超时（未收到版本响应）");
        }

        return conn;
    }

    public static async Task<LoginResult> LoginAsync(
        string host, int port, string clientDir,
        string account, string password,
        CancellationToken ct = default)
    {
        LauncherConnection? conn = null;
        try
        {
            conn = await OpenAsync(host, port, clientDir, ct);

            // A login can be answered by three different packet kinds, so each gets its own
            // source.
            var loginReply = new TaskCompletionSource<byte>(TaskCreationOptions.RunContinuationsAsynchronously);
            var successReply = new TaskCompletionSource<List<SelectInfo>?>(TaskCreationOptions.RunContinuationsAsynchronously);
            var banned = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);

            conn.PacketReceived += p =>
            {
                if (p is ServerPackets.Login l) loginReply.TrySetResult(l.Result);
                else if (p is ServerPackets.LoginSuccess s) successReply.TrySetResult(s.Characters);
                else if (p is ServerPackets.LoginBanned b) banned.TrySetResult(b.Reason);
            };

            conn.Send(new ClientPackets.Login { AccountID = account, Password = password });

            using var timeout = new CancellationTokenSource(ResponseTimeout);
            // loginReply is set first with 254, and the null results on the other two sources make
            // the checks below fall through to it.
            using var reg = timeout.Token.Register(() =>
            {
                loginReply.TrySetResult(254);
                successReply.TrySetResult(null);
                banned.TrySetResult(null);
            });

            // For example, a LoginSuccess packet completes successReply with its character list,
            // so the method returns Success without waiting for a Login code. A LoginBanned with a
            // null reason falls through to awaiting loginReply, which the timer sets to 254 if no
            // Login packet arrives.
            var winner = await Task.WhenAny(loginReply.Task, successReply.Task, banned.Task);
            if (winner == banned.Task && banned.Task.Result is { } reason)
                return new LoginResult(LoginOutcome.Banned, null, "账号已被封禁：" + reason);

            if (winner == successReply.Task && successReply.Task.Result is { } list)
                return new LoginResult(LoginOutcome.Success, list, "");

            // Reached for a plain Login code or after a timeout. 254 is the value injected by the
            // timer.
            var raw = await loginReply.Task;
            return raw switch
            {
                0 => new LoginResult(LoginOutcome.Disabled, null, "服务端已关闭登录功能"),
                1 => new LoginResult(LoginOutcome.BadAccountID, null, "账号格式不正确"),
                2 => new LoginResult(LoginOutcome.BadPassword, null, "密码格式不正确"),
                3 => new LoginResult(LoginOutcome.AccountNotExist, null, "账号不存在"),
                4 => new LoginResult(LoginOutcome.WrongPassword, null, "密码错误"),
                254 => new LoginResult(LoginOutcome.NetworkError, null, "登录超时，服务端无响应"),
                _ => new LoginResult(LoginOutcome.NetworkError, null, $"未知的登录返回码：{raw}")
            };
        }
        catch (Exception ex)
        {
            // Connection and handshake failures surface here and are returned as NetworkError
            // carrying the exception text.
            return new LoginResult(LoginOutcome.NetworkError, null, ex.Message);
        }
        finally
        {
            // conn is null when OpenAsync itself failed, and OpenOnceAsync has already disposed a
            // rejected connection.
            conn?.Dispose();
        }
    }

    public static async Task<(bool ok, string message)> RegisterAsync(
        string host, int port, string clientDir,
        string account, string password, string email,
        CancellationToken ct = default)
    {
        LauncherConnection? conn = null;
        try
        {
            conn = await OpenAsync(host, port, clientDir, ct);

            var reply = new TaskCompletionSource<byte>(TaskCreationOptions.RunContinuationsAsynchronously);
            conn.PacketReceived += p =>
            {
                if (p is ServerPackets.NewAccount n) reply.TrySetResult(n.Result);
            };

            // Fields the launcher does not collect are filled with fixed values: a set birth date,
            // the account name as the user name, and placeholder secret question and answer.
            conn.Send(new ClientPackets.NewAccount
            {
                AccountID = account,
                Password = password,
                BirthDate = new DateTime(1990, 1, 1),
                UserName = account,
                SecretQuestion = "无",
                SecretAnswer = "无",
                EMailAddress = email
            });

            using var timeout = new CancellationTokenSource(ResponseTimeout);
            using var reg = timeout.Token.Register(() => reply.TrySetResult(254));

            var raw = await reply.Task;
            // Success is code 8. Codes 5 and 6 are not mapped and end in the unknown-code message.
            return raw switch
            {
                8 => (true, "账号创建成功，祝你游戏愉快！"),
                0 => (false, "服务端已关闭注册功能"),
                1 => (false, "账号格式不正确（长度或字符不合法）"),
                2 => (false, "密码格式不正确（长度或字符不合法）"),
                3 => (false, "邮箱地址不正确"),
                4 => (false, "用户名不正确"),
                7 => (false, "该账号已存在"),
                254 => (false, "注册超时，服务端无响应"),
                _ => (false, $"未知的注册返回码：{raw}")
            };
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
        finally
        {
            conn?.Dispose();
        }
    }

    public static async Task<(bool ok, string message)> ChangePasswordAsync(
        string host, int port, string clientDir,
        string account, string currentPassword, string newPassword,
        CancellationToken ct = default)
    {
        LauncherConnection? conn = null;
        try
        {
            conn = await OpenAsync(host, port, clientDir, ct);

            var reply = new TaskCompletionSource<byte>(TaskCreationOptions.RunContinuationsAsynchronously);
            conn.PacketReceived += p =>
            {
                if (p is ServerPackets.ChangePassword c) reply.TrySetResult(c.Result);
            };

            conn.Send(new ClientPackets.ChangePassword
            {
                AccountID = account,
                CurrentPassword = currentPassword,
                NewPassword = newPassword
            });

            using var timeout = new CancellationTokenSource(ResponseTimeout);
            using var reg = timeout.Token.Register(() => reply.TrySetResult(254));

            var raw = await reply.Task;
            // Success here is 6, unlike 8 for registration. Codes 2 and 5 both report a password
            // problem but with different messages.
            return raw switch
            {
                6 => (true, "密码修改成功！"),
                0 => (false, "服务端已关闭改密功能"),
                1 => (false, "账号格式不正确"),
                2 => (false, "当前密码不正确"),
                3 => (false, "新密码格式不正确"),
                4 => (false, "账号不存在"),
                5 => (false, "原密码错误"),
                254 => (false, "改密超时，服务端无响应"),
                _ => (false, $"未知的改密返回码：{raw}")
            };
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
        finally
        {
            // One connection serves one operation and is closed whatever the outcome.
            conn?.Dispose();
        }
    }
}
