/*
 * Runs PatchClient against a site served from memory. It fetches the gzip list, plans which files
 * differ from the client folder, downloads them, and checks contents, times, the kept old DLL and
 * progress totals. It then checks that a bad list, a short file and a name climbing out of the
 * folder each throw.
 */
using System.IO.Compression;
using System.Text;
using Launcher.Patching;

namespace Launcher.Tests;

public class PatchTests : IDisposable
{
    /// <summary>
    /// This is a whole-second local time. It is used as every entry's Creation and compared with
    /// the written files' times.
    /// </summary>
    private static readonly DateTime Listed = new(2026, 5, 6, 7, 8, 9, DateTimeKind.Local);
    private readonly StaticSite _site = new();
    private readonly string _clientDir = Path.Combine(Path.GetTempPath(), "patch-" + Guid.NewGuid().ToString("N"));

    public PatchTests() => Directory.CreateDirectory(_clientDir);

    public void Dispose()
    {
        _site.Dispose();
        Directory.Delete(_clientDir, true);
    }

    [Fact]
    public async Task PatchLandsFilesWithTheirTimesAndKeepsTheOldDll()
    {
        // Repeated text compresses well, so the map is published only as Map.txt.gz with a
        // Compressed size below Length, the layout PatchMaker produces.
        var map = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("地图数据 map data ", 200)));
        var notice = Encoding.UTF8.GetBytes("公告");
        var dll = Encoding.UTF8.GetBytes("new dll");
        var packedMap = Gzip(map);
        _site.Files["Map.txt.gz"] = packedMap;
        // Site paths use '/', while list names use backslashes, as PatchMaker writes them.
        _site.Files["Data/Notice.txt"] = notice;
        _site.Files["Game.dll"] = dll;
        Serve(Entry("Map.txt", map.Length, packedMap.Length), Entry(@"Data\Notice.txt", notice.Length), Entry("Game.dll", dll.Length));
        // This existing Game.dll is expected to be kept as Old__Game.dll once the new one lands.
        File.WriteAllText(Path.Combine(_clientDir, "Game.dll"), "old dll");

        var patch = new PatchClient(_site.Url);
        var manifest = await patch.FetchManifestAsync();
        var todo = PatchClient.Plan(manifest, _clientDir);
        Assert.Equal(3, todo.Count);
        long reported = 0;
        foreach (var entry in todo)
            await patch.DownloadAsync(entry, _clientDir, new SyncProgress(b => reported += b));

        // The progress total must equal the summed Compressed sizes rather than the unpacked
        // lengths.
        Assert.Equal(todo.Sum(t => t.Compressed), reported);
        Assert.Equal(map, File.ReadAllBytes(Path.Combine(_clientDir, "Map.txt")));
        Assert.Equal(notice, File.ReadAllBytes(Path.Combine(_clientDir, "Data", "Notice.txt")));
        Assert.Equal(dll, File.ReadAllBytes(Path.Combine(_clientDir, "Game.dll")));
        Assert.Equal("old dll", File.ReadAllText(Path.Combine(_clientDir, "Old__Game.dll")));
        Assert.Equal(Listed, File.GetLastWriteTime(Path.Combine(_clientDir, "Data", "Notice.txt")));
        // After patching, a fresh plan is empty because every file now matches its entry.
        Assert.Empty(PatchClient.Plan(await patch.FetchManifestAsync(), _clientDir));
    }

    [Fact]
    public async Task BadListWrongSizeAndEscapingNameThrow()
    {
        var patch = new PatchClient(_site.Url);
        _site.Files["PList.gz"] = Encoding.UTF8.GetBytes("<html>404</html>");
        await Assert.ThrowsAsync<InvalidDataException>(() => patch.FetchManifestAsync());

        _site.Files["a.txt"] = Encoding.UTF8.GetBytes("12345");
        // Five bytes are served against a listed length of 6.
        await Assert.ThrowsAsync<InvalidDataException>(() => patch.DownloadAsync(Entry("a.txt", 6), _clientDir));

        _site.Files["escape.txt"] = Encoding.UTF8.GetBytes("12345");
        // A name starting with ..\ must be refused before anything is written beside the client
        // folder.
        await Assert.ThrowsAsync<InvalidDataException>(() => patch.DownloadAsync(Entry(@"..\escape.txt", 5), _clientDir));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(_clientDir)!, "escape.txt")));
    }

    private static PatchEntry Entry(string name, int length, int? compressed = null) =>
        new() { FileName = name, Length = length, Compressed = compressed ?? length, Creation = Listed };

    /// <summary>
    /// Builds PList.gz the way PatchMaker does: an Int32 count, then each entry's Write, then gzip
    /// over the whole list.
    /// </summary>
    private void Serve(params PatchEntry[] entries)
    {
        using var list = new MemoryStream();
        using (var writer = new BinaryWriter(list))
        {
            writer.Write(entries.Length);
            foreach (var entry in entries) entry.Write(writer);
        }
        _site.Files["PList.gz"] = Gzip(list.ToArray());
    }

    private static byte[] Gzip(byte[] data)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionMode.Compress))
            gzip.Write(data, 0, data.Length);
        return output.ToArray();
    }

    /// <summary>Reports at once, unlike Progress, which posts to a context.</summary>
    private sealed class SyncProgress(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
