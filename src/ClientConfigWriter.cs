/*
 * Writes the chosen server's host and port, the login fields, the language and the patch settings
 * into Mir2Config.ini in the client directory, one key at a time through InIReader.
 */
using System.IO;

namespace Launcher;

/// <summary>
/// 启动游戏前把登录器选中的服务器/账号写进客户端 Mir2Config.ini。
/// </summary>
public static class ClientConfigWriter
{
    /// <param name="clientDir">客户端目录</param>
    /// <param name="server">服务器</param>
    /// <param name="account">账号</param>
    /// <param name="password">密码（remember=false 时写空）</param>
    /// <param name="remember">是否保存账号密码</param>
    /// <param name="patchUrl">补丁根 Url（空则写空）</param>
    /// <param name="language">客户端语言</param>
    public static void Write(
        string clientDir,
        ServerEntry server,
        string account,
        string password,
        bool remember,
        string patchUrl,
        string language)
    {
        string path = Path.Combine(clientDir, "Mir2Config.ini");
        var ini = new InIReader(path);

        ini.Write("Network", "UseConfig", true);
        ini.Write("Network", "IPAddress", server.Host);
        ini.Write("Network", "Port", server.Port);

        // When remember is false, the account and password keys are still written, as empty
        // strings.
        ini.Write("Game", "AccountID", remember ? account : "");
        ini.Write("Game", "Password", remember ? password : "");
        ini.Write("Game", "Language", language);

        ini.Write("Launcher", "Enabled", true);
        // A null or empty patchUrl becomes "", so the Host key is written either way.
        ini.Write("Launcher", "Host", string.IsNullOrEmpty(patchUrl) ? "" : patchUrl);
        ini.Write("Launcher", "PatchFile", "PList.gz");
        // A null server name is written as an empty string.
        ini.Write("Launcher", "ServerName", server.Name ?? "");
        ini.Write("Launcher", "AutoStart", false);
        ini.Write("Launcher", "ConcurrentDownloads", 2);
    }
}
