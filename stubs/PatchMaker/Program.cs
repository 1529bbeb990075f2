// 补丁站替身的生成器：游戏补丁站不属于本项目，这里从一个文件夹生成同样格式的静态站点，
// 用 python3 -m http.server --bind 127.0.0.1 提供下载。
// 用法：mono PatchMaker.exe 源文件夹 站点文件夹
using System.IO.Compression;
using Launcher.Patching;

namespace PatchMaker;

internal static class Program
{
    private static void Main(string[] args)
    {
        var source = Path.GetFullPath(args[0]);
        var site = Path.GetFullPath(args[1]);
        var entries = new List<PatchEntry>();

        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            var relative = file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar);
            var target = Path.Combine(site, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            var data = File.ReadAllBytes(file);
            var packed = Gzip(data);
            bool compress = packed.Length < data.Length;
            if (compress) File.WriteAllBytes(target + ".gz", packed);
            else File.WriteAllBytes(target, data);

            // Mono keeps file times to the microsecond only, so the list holds whole seconds and a
            // patched file's time matches it exactly.
            var time = File.GetLastWriteTime(file);
            entries.Add(new PatchEntry
            {
                FileName = relative.Replace(Path.DirectorySeparatorChar, '\\'),
                Length = data.Length,
                Compressed = compress ? packed.Length : data.Length,
                Creation = time.AddTicks(-(time.Ticks % TimeSpan.TicksPerSecond)),
            });
        }

        using (var list = new MemoryStream())
        {
            using (var writer = new BinaryWriter(list))
            {
                writer.Write(entries.Count);
                foreach (var entry in entries) entry.Write(writer);
            }
            File.WriteAllBytes(Path.Combine(site, "PList.gz"), Gzip(list.ToArray()));
        }
        Console.WriteLine($"{entries.Count} files written to {site}");
    }

    private static byte[] Gzip(byte[] data)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionMode.Compress))
            gzip.Write(data, 0, data.Length);
        return output.ToArray();
    }
}
