/*
 * Checks that ClientConfigWriter puts the server and account into the client's Mir2Config.ini
 * while keeping the keys it does not write.
 */
namespace Launcher.Tests;

public class ClientConfigWriterTests
{
    [Fact]
    public void WritesServerAndAccountAndKeepsOtherKeys()
    {
        var dir = Path.Combine(Path.GetTempPath(), "client-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "Mir2Config.ini");
        File.WriteAllText(path, "[Game]\nSound=5\nPassword=old\n");
        var server = new ServerEntry { Name = "一区", Host = "127.0.0.1", Port = 7001 };

        ClientConfigWriter.Write(dir, server, "玩家", "secret1", true, "http://127.0.0.1:8000/patch/", "Chinese");
        // A fresh InIReader is needed to see the new contents, because each reader keeps the lines
        // it read when it was built.
        var ini = new InIReader(path);
        Assert.Equal("127.0.0.1", ini.ReadString("Network", "IPAddress", ""));
        Assert.Equal(7001, ini.ReadInt32("Network", "Port", 0));
        Assert.Equal("玩家", ini.ReadString("Game", "AccountID", ""));
        Assert.Equal("secret1", ini.ReadString("Game", "Password", ""));

        ClientConfigWriter.Write(dir, server, "玩家", "secret1", false, "", "Chinese");
        ini = new InIReader(path);
        // With remember off, the password is written as empty rather than removed, so the default
        // x is not returned.
        Assert.Equal("", ini.ReadString("Game", "Password", "x"));
        Assert.Equal(5, ini.ReadInt32("Game", "Sound", 0));
        Directory.Delete(dir, true);
    }
}
