/*
 * Wraps one TCP connection from the launcher to the login server. ConnectAsync opens the socket
 * under a timeout and then starts a background pump. The pump reads the stream, buffers partial
 * data, slices out complete packets through Packet.ReceivePacket and raises PacketReceived for
 * each one. When reading ends, the pump raises Closed with a reason. Send writes packet bytes on
 * the caller's thread, and Dispose cancels the pump and releases the stream and socket.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LocalCommons.Network;

namespace Launcher.Network
{
    /// <summary>启动器与登录服务器连接（启动器视角的 ClientConnection）</summary>
    public sealed class LauncherConnection : IDisposable
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        /// <summary>
        /// Dispose cancels this token, and both the pump's loop condition and its pending ReadAsync
        /// observe it.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Every read appends to this buffer, and ReceivePacket shrinks it through its ref argument
        /// as frames are consumed.
        /// </summary>
        private byte[] _raw = Array.Empty<byte>();   // 尚未拆出整帧的流数据（累积待解析）

        /// <summary>收到一个完整封包时触发</summary>
        public event Action<Packet>? PacketReceived;
        /// <summary>连接断开/解析出错时触发, reason 为人类可读原因</summary>
        public event Action<string>? Closed;
        public bool IsConnected => _client?.Connected ?? false;

        private LauncherConnection(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
        }

        public static async Task<LauncherConnection> ConnectAsync(string host, int port, TimeSpan timeout)
        {
            // Packet.IsServer is static, so this puts every Packet in the process into client
            // mode, not just the packets of this connection.
            Packet.IsServer = false;   // 启动器是客户端

            var client = new TcpClient { NoDelay = true, ReceiveTimeout = (int)timeout.TotalMilliseconds };
            // This token limits only the connect phase; it is disposed when the method returns and
            // has no effect on later reads.
            using var cts = new CancellationTokenSource(timeout);
            try
            {
                await client.ConnectAsync(host, port, cts.Token);
            }
            catch (OperationCanceledException)
            {
                // When the timeout fires, the connect surfaces as a cancellation and is reported
                // as a TimeoutException; both failure branches dispose the unconnected client
                // before throwing.
                client.Dispose();
                throw new TimeoutException($"连接 {host}:{port} 超时");
            }
            catch
            {
                client.Dispose();
                throw;
            }

            var conn = new LauncherConnection(client);
            conn.StartPump();
            return conn;
        }

        private void StartPump()
        {
            // The task is not kept, so failures inside the pump reach callers only through the
            // Closed event.
            _ = Task.Run(PumpAsync);
        }

        /// <summary>读线程：接收字节流，按协议头拆出完整封包</summary>
        /// <remarks>TCP 报文可被拆分/合并，必须累积到 _raw 后再交给 Packet.ReceivePacket 解析。解析异常视为协议错误、原因带出</remarks>
        private async Task PumpAsync()
        {
            string reason = "连接已关闭";
            var buffer = new byte[8192];
            bool parseFailed = false;
            try
            {
                // The loop stops after a parse failure or a cancellation; a zero-byte read, which
                // means the peer closed the stream, ends it through the break below.
                while (!parseFailed && !_cts.IsCancellationRequested)
                {
                    int n = await _stream.ReadAsync(buffer, _cts.Token);
                    if (n <= 0) break;

                    // 合并新数据到缓冲区
                    int start = _raw.Length;
                    // Example: 10 leftover bytes plus a 100-byte read give a 110-byte array, with
                    // the old bytes first so frames stay in order.
                    var merged = new byte[start + n];
                    Buffer.BlockCopy(_raw, 0, merged, 0, start);
                    Buffer.BlockCopy(buffer, 0, merged, start, n);
                    _raw = merged;

                    // 循环拆出可能含多帧的数据
                    Packet? packet;
                    // One read can hold several frames, so parsing repeats until ReceivePacket
                    // returns null or throws.
                    while (true)
                    {
                        try
                        {
                            // Passing _raw both as the input and by ref lets the parser replace
                            // the buffer with whatever remains after the extracted frame.
                            packet = Packet.ReceivePacket(_raw, ref _raw);
                        }
                        catch (Exception ex)
                        {
                            reason = "协议解析失败：" + ex.Message;
                            parseFailed = true;
                            break;
                        }
                        if (packet is null) break;   // 余量不足一整帧，等待更多数据

                        // Handlers run synchronously on the pump task, so a slow handler delays
                        // further reads, and an exception in a handler ends the pump with a
                        // connection-error reason.
                        PacketReceived?.Invoke(packet);
                    }
                }
            }
            catch (OperationCanceledException) { reason = "已主动关闭"; }
            catch (Exception ex) { reason = "连接异常：" + ex.Message; }

            // Every exit path reaches this line, so Closed fires once per pump with the last
            // reason that was recorded.
            Closed?.Invoke(reason);
        }

        /// <summary>发送一个已构造好的封包</summary>
        public void Send(Packet packet)
        {
            // The whole packet becomes one array and goes out in a single blocking Write call.
            var bytes = packet.GetPacketBytes().ToArray();
            _stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            // Each step is guarded on its own, so a failure in one still lets the others run.
            try { _cts.Cancel(); } catch { }
            try { _stream?.Dispose(); } catch { }
            try { _client?.Dispose(); } catch { }
            _cts.Dispose();
        }
    }
}
