/*
 * Test helpers. StaticSite serves an in-memory dictionary of files over HttpListener on loopback,
 * with a background loop answering one request at a time. LoginServerProcess starts
 * LoginServer.exe from the test output folder on a port from FreePort and blocks until the process
 * reports it is listening. Disposing either closes the listener, which ends the serve loop, or
 * kills the process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

// Config and Packet.IsServer are process-wide, and the dialogs share one display: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests;

/// <summary>Serves fixed files over HTTP on 127.0.0.1; anything else is a 404.</summary>
public sealed class StaticSite : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Keys are unescaped request paths without the leading slash, such as "list.json"; entries may
    /// be added after construction because each request looks them up anew.
    /// </summary>
    public readonly Dictionary<string, byte[]> Files = new();
    public string Url { get; }

    public StaticSite()
    {
        Url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            // Close in Dispose makes GetContextAsync throw, which is what ends this loop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            // A request for /list.json becomes "list.json"; percent-encoded names are decoded
            // before lookup.
            var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'));
            if (Files.TryGetValue(path, out var body))
                context.Response.OutputStream.Write(body, 0, body.Length);
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose an unused port, which is released again before returning so
        // the caller can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}

/// <summary>The login-server stand-in from stubs/, started as its own process on a free port.</summary>
public sealed class LoginServerProcess : IDisposable
{
    private readonly Process _process;
    public int Port { get; } = StaticSite.FreePort();

    public LoginServerProcess()
    {
        var dir = AppContext.BaseDirectory;
        _process = Process.Start(new ProcessStartInfo(Path.Combine(dir, "LoginServer.exe"),
            $"--port {Port} --accounts \"{Path.Combine(dir, "accounts.txt")}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        // ReadLine runs on a task so the wait can time out; startup counts only if the first line
        // within 20 seconds contains "listening".
        var started = Task.Run(() => _process.StandardOutput.ReadLine());
        if (!started.Wait(TimeSpan.FromSeconds(20)) || started.Result?.Contains("listening") != true)
            throw new InvalidOperationException("the login-server stand-in did not start: " + started.Result);
    }

    public void Dispose()
    {
        // Kill can throw if the process has already exited; that is ignored so Dispose still runs.
        try { _process.Kill(); } catch { }
        _process.Dispose();
    }
}
