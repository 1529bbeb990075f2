// Client.exe 替身：游戏客户端不属于本项目。启动后把同目录 Mir2Config.ini 里的服务器地址、账号和语言
// 写进同目录的 Client.log，然后退出。
using Launcher;

namespace Client;

internal static class Program
{
    private static void Main()
    {
        var dir = AppContext.BaseDirectory;
        var ini = new InIReader(Path.Combine(dir, "Mir2Config.ini"));
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} 服务器 {ini.ReadString("Network", "IPAddress", "")}:{ini.ReadInt32("Network", "Port", 0)}" +
                   $" 账号 {ini.ReadString("Game", "AccountID", "")} 语言 {ini.ReadString("Game", "Language", "")}";
        File.AppendAllText(Path.Combine(dir, "Client.log"), line + Environment.NewLine);
    }
}
