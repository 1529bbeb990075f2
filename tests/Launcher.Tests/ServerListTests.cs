/*
 * Tests ServerListClient.FetchAsync against JSON files served by a local StaticSite. The first
 * test checks that servers, notice and patch URL are read, that a server without a port gets 7000,
 * and that a group is shown in brackets before the name. The second test checks that an
 * unreachable URL and an empty server list both yield one server built from the fallback host and
 * port.
 */
using System.Text;

namespace Launcher.Tests;

public class ServerListTests
{
    [Fact]
    public async Task FetchReturnsServersNoticeAndPatch()
    {
        using var site = new StaticSite();
        site.Files["list.json"] = Encoding.UTF8.GetBytes(
            "{ \"notice\": \"今晚维护\", \"patch\": \"http://127.0.0.1:8000/patch/\", \"servers\": [" +
            "{ \"name\": \"一区\", \"host\": \"127.0.0.1\" }," +
            "{ \"name\": \"二区\", \"host\": \"127.0.0.1\", \"port\": 7001, \"group\": \"电信\" } ] }");

        // The last two arguments are the fallback host and port, which the second test expects
        // back when no list is usable.
        var file = await new ServerListClient().FetchAsync(site.Url + "list.json", "127.0.0.9", 7999);

        Assert.Equal(2, file.Servers.Count);
        // The first entry gives no port, so 7000 is the default the client fills in.
        Assert.Equal(7000, file.Servers[0].Port);
        Assert.Equal("一区", file.Servers[0].ToString());
        Assert.Equal("[电信] 二区", file.Servers[1].ToString());
        Assert.Equal(7001, file.Servers[1].Port);
        Assert.Equal("今晚维护", file.Notice);
        Assert.Equal("http://127.0.0.1:8000/patch/", file.Patch);
    }

    [Fact]
    public async Task UnreachableOrEmptyListFallsBackToOneServer()
    {
        using var site = new StaticSite();
        site.Files["empty.json"] = Encoding.UTF8.GetBytes("{ \"notice\": \"x\", \"servers\": [] }");
        var client = new ServerListClient();

        // Nothing listens on a fresh FreePort, so the first request fails; the second gets valid
        // JSON whose server list is empty.
        foreach (var url in new[] { $"http://127.0.0.1:{StaticSite.FreePort()}/list.json", site.Url + "empty.json" })
        {
            var file = await client.FetchAsync(url, "127.0.0.9", 7999);
            var only = Assert.Single(file.Servers);
            Assert.Equal("127.0.0.9", only.Host);
            Assert.Equal(7999, only.Port);
        }
    }
}
