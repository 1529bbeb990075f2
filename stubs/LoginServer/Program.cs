// 登录服替身：游戏登录服的简易替代品，不属于本项目。
// 只在 127.0.0.1 上监听，按 GameSession 读取的返回码回答版本握手、注册、登录和改密，账号只保存在内存里。
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using LocalCommons.Network;
using Mirira.Shared.Core.Packets;

namespace LoginServer;

internal sealed class Account
{
    public string Password = "";
    public string BanReason = "";
    public List<SelectInfo> Characters = new();
}

internal static class Program
{
    static readonly Dictionary<string, Account> Accounts = new();

    private static void Main(string[] args)
    {
        int port = 7000;
        string? accountsFile = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            else if (args[i] == "--accounts") accountsFile = args[i + 1];
        }
        if (accountsFile != null) LoadAccounts(accountsFile);

        Packet.IsServer = true;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"LoginServer listening on 127.0.0.1:{port}, {Accounts.Count} accounts");

        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    private static void LoadAccounts(string path)
    {
        Account? last = null;
        foreach (var line in File.ReadAllLines(path))
        {
            if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
            var f = line.TrimStart('>').Split('|');
            if (line.StartsWith(">"))
            {
                last!.Characters.Add(new SelectInfo
                {
                    Name = f[0],
                    Level = ushort.Parse(f[1]),
                    Class = (MirClass)Enum.Parse(typeof(MirClass), f[2]),
                    Gender = (MirGender)Enum.Parse(typeof(MirGender), f[3]),
                    LastAccess = DateTime.Parse(f[4], CultureInfo.InvariantCulture),
                });
                continue;
            }
            last = new Account { Password = f[1], BanReason = f.Length > 2 ? f[2] : "" };
            Accounts[f[0]] = last;
        }
    }

    /// <summary>Serves one connection until the launcher closes it.</summary>
    private static void Serve(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            var buffer = new byte[8192];
            var raw = Array.Empty<byte>();
            try
            {
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    raw = raw.Concat(buffer.Take(n)).ToArray();
                    while (Packet.ReceivePacket(raw, ref raw) is { } packet)
                    {
                        var bytes = Reply(packet).GetPacketBytes().ToArray();
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("connection closed: " + ex.Message);
            }
        }
    }

    private static Packet Reply(Packet packet)
    {
        lock (Accounts)
        {
            switch (packet)
            {
                case ClientPackets.ClientVersion:
                    return new ServerPackets.ClientVersion { Result = 1 };

                case ClientPackets.NewAccount p:
                    if (Accounts.ContainsKey(p.AccountID)) return new ServerPackets.NewAccount { Result = 7 };
                    Accounts[p.AccountID] = new Account { Password = p.Password };
                    return new ServerPackets.NewAccount { Result = 8 };

                case ClientPackets.Login p:
                    if (!Accounts.TryGetValue(p.AccountID, out var account)) return new ServerPackets.Login { Result = 3 };
                    if (account.Password != p.Password) return new ServerPackets.Login { Result = 4 };
                    if (account.BanReason.Length > 0) return new ServerPackets.LoginBanned { Reason = account.BanReason };
                    return new ServerPackets.LoginSuccess { Characters = account.Characters };

                case ClientPackets.ChangePassword p:
                    if (!Accounts.TryGetValue(p.AccountID, out account)) return new ServerPackets.ChangePassword { Result = 4 };
                    if (account.Password != p.CurrentPassword) return new ServerPackets.ChangePassword { Result = 5 };
                    account.Password = p.NewPassword;
                    return new ServerPackets.ChangePassword { Result = 6 };

                default:
                    throw new InvalidDataException("unexpected packet " + packet.GetType().Name);
            }
        }
    }
}
