/*
 * Holds the launcher's settings as static fields with built-in defaults, backed by Launcher.ini in
 * the application's base directory. Load must run first: it creates the InIReader kept in _reader
 * and replaces each field with the value read, using the field's current value as the fallback.
 * Save reuses that same reader to write every field back.
 */
using System;
using System.IO;

namespace Launcher;

public static class Config
{
    const string FileName = "Launcher.ini";
    static InIReader? _reader;

    // ---- 登录器自己的配置：Launcher.ini 放在登录器运行目录 -----
    public static string ListUrl = "";                 // 服务器列表入口地址
    public static string PatchUrl = "";                // 补丁根目录地址（用于传给游戏客户端）
    public static string LastHost = "127.0.0.1";       // 登录器自身连接的登录服地址
    public static int LastPort = 7000;                  // 登录器自身连接的登录服端口

    public static bool Remember = false;     // 是否保存账号密码
    public static string Account = "";
    public static string Password = "";
    public static string Language = "Chinese";
    public const string ClientExe = "Client.exe";

    public static void Load()
    {
        _reader = new InIReader(Path.Combine(AppContext.BaseDirectory, FileName));

        // Each read passes the field's current value as the default, so a missing key keeps the
        // default set above, for example Port staying 7000.
        ListUrl = _reader.ReadString("Server", "ListUrl", ListUrl, true);
        PatchUrl = _reader.ReadString("Server", "PatchUrl", PatchUrl, true);
        LastHost = _reader.ReadString("Server", "Host", LastHost, true);
        LastPort = _reader.ReadInt32("Server", "Port", LastPort, true);

        Remember = _reader.ReadBoolean("Login", "Remember", Remember, true);
        Account = _reader.ReadString("Login", "Account", Account, true);
        Password = _reader.ReadString("Login", "Password", Password, true);

        Language = _reader.ReadString("Client", "Language", Language, true);
    }

    public static void Save()
    {
        // Before Load runs, _reader is null and Save returns without writing anything.
        if (_reader == null) return;
        _reader.Write("Server", "ListUrl", ListUrl);
        _reader.Write("Server", "PatchUrl", PatchUrl);
        _reader.Write("Server", "Host", LastHost);
        _reader.Write("Server", "Port", LastPort);

        _reader.Write("Login", "Remember", Remember);
        _reader.Write("Login", "Account", Account);
        // The password is stored only when Remember is true and is otherwise written as "", while
        // Account is saved in both cases.
        _reader.Write("Login", "Password", Remember ? Password : "");

        _reader.Write("Client", "Language", Language);
    }
}
