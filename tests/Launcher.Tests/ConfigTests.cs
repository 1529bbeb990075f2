/*
 * Checks Config's round trip through Launcher.ini beside the test binary: defaults on first start,
 * saved values on reload, and the password kept only while Remember is on.
 */
namespace Launcher.Tests;

public class ConfigTests
{
    [Fact]
    public void FirstStartWritesDefaults_SavedValuesComeBack_PasswordOnlyWhileRemembered()
    {
        var ini = Path.Combine(AppContext.BaseDirectory, "Launcher.ini");
        // File.Delete does nothing when the file is absent, so Load always sees a first start
        // here.
        File.Delete(ini);

        Config.Load();
        var written = File.ReadAllLines(ini);
        foreach (var line in new[] { "[Server]", "ListUrl=", "PatchUrl=", "Host=127.0.0.1", "Port=7000",
                                     "[Login]", "Remember=False", "Account=", "Password=", "[Client]", "Language=Chinese" })
            Assert.Contains(line, written);

        Config.ListUrl = "http://127.0.0.1:8000/list.json";
        Config.LastHost = "127.0.0.2";
        Config.LastPort = 7100;
        Config.Account = "玩家一号";
        Config.Password = "密码12345";
        Config.Remember = true;
        Config.Save();
        // Blanking the static fields makes the next asserts prove that the values came from the
        // file.
        Config.ListUrl = Config.LastHost = Config.Account = Config.Password = "";
        Config.LastPort = 0;
        Config.Remember = false;

        Config.Load();
        Assert.Equal("http://127.0.0.1:8000/list.json", Config.ListUrl);
        Assert.Equal("127.0.0.2", Config.LastHost);
        Assert.Equal(7100, Config.LastPort);
        Assert.Equal("玩家一号", Config.Account);
        Assert.Equal("密码12345", Config.Password);
        Assert.True(Config.Remember);

        Config.Remember = false;
        Config.Save();
        Config.Load();
        Assert.Equal("玩家一号", Config.Account);
        // The account survives the reload, but the password is cleared once Remember is off.
        Assert.Equal("", Config.Password);
    }
}
