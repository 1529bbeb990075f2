/*
 * Downloads and applies client patches over HTTP. FetchManifestAsync retrieves the binary
 * manifest, which may be gzip-compressed, and parses it into PatchEntry records. The static Plan
 * compares those records against files on disk by size and last-write time. DownloadAsync then
 * fetches each outdated entry, decompresses it when needed, checks its size, moves replaced
 * binaries aside and writes the file inside the client directory. One HttpClient carries the base
 * URL and the optional Basic credentials for every request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Launcher.Patching
{
    /// <summary>
    /// 补丁客户端（重写自 ParmetPerr）。
    /// 核心差异：补丁地址现在可配置，不再是写死的内网 IP。
    /// 仍支持 HTTP Basic 鉴权（对应原版的 WebProxy 凭据），需要认证时再传。
    /// </summary>
    public sealed class PatchClient
    {
        private readonly HttpClient _http;
        private readonly string _baseUrl;

        public PatchClient(string baseUrl, string? user = null, string? password = null)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new ArgumentException("补丁地址不能为空", nameof(baseUrl));

            _baseUrl = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";
            _http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

            if (!string.IsNullOrEmpty(user))
            {
                // 等价于原版给 WebProxy 设置的 Credentials
                var token = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}"));
                // A null password gives the user name followed by a bare colon, because
                // interpolating null yields an empty string.
                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);
            }
        }

        // ------------------------------------------------------------------
        // 1) 拉清单
        // ------------------------------------------------------------------

        /// <summary>下载并解析补丁清单。patchFileName 对应原版的 PatchFileName。</summary>
        public async Task<List<PatchEntry>> FetchManifestAsync(
            string patchFileName = "PList.gz",
            CancellationToken ct = default)
        {
            var url = _baseUrl + patchFileName;
            using var response = await _http.GetAsync(
                url,
                HttpCompletionOption.ResponseContentRead,
                ct);

            // Non-2xx statuses throw before any parsing starts.
            response.EnsureSuccessStatusCode();

            var content = await response.Content.ReadAsByteArrayAsync(ct);

            // 反向代理在上游文件缺失时可能返回 200 + HTML/404 页面。先拒绝非二进制清单，避免把错误信息解析成补丁目录。
            if (content.Length == 0 || content[0] == (byte)'<')
                throw new InvalidDataException($"{url} 返回的不是补丁清单（可能是 HTML 错误页）");

            // Gzip is detected by its magic bytes rather than by the name, so a plain manifest
            // served under a .gz name still parses.
            var data = IsGzip(content) ? Gunzip(content) : content;

            using var ms = new MemoryStream(data);
            using var reader = new BinaryReader(ms);

            // The layout is a 32-bit entry count followed by that many PatchEntry.Read records; if
            // the data is truncated, BinaryReader throws EndOfStreamException.
            var count = reader.ReadInt32();
            if (count < 0) throw new InvalidDataException("补丁清单条目数异常");

            var manifest = new List<PatchEntry>(count);
            for (int k = 0; k < count; k++)
                manifest.Add(PatchEntry.Read(reader));

            return manifest;
        }

        // ------------------------------------------------------------------
        // 2) 对比本地
        // ------------------------------------------------------------------

        /// <summary>
        /// 找出需要更新的条目（重写自 CompairFile）。
        /// 对齐原版判定口径：本地不存在、长度不符、最后修改时间不符 —— 三者有其一即需更新。
        /// 不再只比文件名（原版 Find(Name=...)），否则换了内容但名字相同的文件永远不会被更新。
        /// </summary>
        public static List<PatchEntry> Plan(List<PatchEntry> manifest, string clientDir)
        {
            var needUpdate = new List<PatchEntry>();

            foreach (var entry in manifest)
            {
                var localPath = Path.Combine(clientDir, entry.FileName.Replace('\\', Path.DirectorySeparatorChar));
                if (!File.Exists(localPath))
                {
                    needUpdate.Add(entry);
                    continue;
                }

                var info = new FileInfo(localPath);
                // The comparison is exact, so a size off by one byte or a timestamp off by one
                // tick schedules the file again.
                if (info.Length != entry.Length || info.LastWriteTime != entry.Creation)
                    needUpdate.Add(entry);
            }

            return needUpdate;
        }

        // ------------------------------------------------------------------
        // 3) 下载 + 解压 + 应用
        // ------------------------------------------------------------------

        /// <summary>
        /// 下载单个条目并覆盖到客户端目录（重写自 FTPThreadEvent / Gzip_Decompress + File_OverWrite）。
        /// progress 回报字节数，供 UI 写进度条。
        /// </summary>
        /// <param name="entry">补丁条目。</param>
        /// <param name="clientDir">游戏客户端目录。</param>
        /// <param name="progress">带 Report(long bytes) 的进度回调。</param>
        /// <param name="ct">取消令牌。</param>
        public async Task DownloadAsync(
            PatchEntry entry,
            string clientDir,
            IProgress<long>? progress = null,
            CancellationToken ct = default)
        {
            // 原版按 "\" 拼路径、本地用 "d:\patch\" 混用，这里统一成正斜杠，避免落盘目录错乱
            var relative = entry.FileName.Replace('\\', '/');
            var url = _baseUrl + relative;
            if (entry.IsCompressed) url += ".gz";   // 压缩条目带扩展名；否则直拿原文件

            byte[] content;
            using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseContentRead, ct))
            {
                response.EnsureSuccessStatusCode();
                content = await response.Content.ReadAsByteArrayAsync(ct);
            }

            // Reports the bytes actually received, which for compressed entries is the compressed
            // size, once per file.
            progress?.Report(content.Length);

            if (entry.IsCompressed)
                content = Gunzip(content);

            // 原版也按原始长度校验解压结果，兼顾传输完整性与压缩前后的目标大小。
            if (content.Length != entry.Length)
                throw new InvalidDataException($"{entry.FileName} 解压后大小不符：期望 {entry.Length}，实际 {content.Length}");

            // 允许通过补丁清单修改已登记的根文件（原版如此）。沿用清单相对路径，日后长文件名/子目录补丁不需改落盘逻辑。
            var target = ResolveInClientDir(clientDir, entry.FileName);
            var parent = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(parent))
                Directory.CreateDirectory(parent);

            // 已存在的 PE/PDB 文件先挪成 Old__ 备份，再写入新内容。
            var extension = Path.GetExtension(target).ToLowerInvariant();
            // Only these three extensions are moved aside; any other existing file is overwritten
            // in place.
            if (File.Exists(target) && (extension is ".dll" or ".exe" or ".pdb"))
            {
                // 在单文件内容已校验后再替换旧 PE/PDB，缩短“旧文件已挪走但新文件尚未写入”的窗口。
                var oldPath = Path.Combine(Path.GetDirectoryName(target)!, "Old__" + Path.GetFileName(target));
                try
                {
                    // An earlier backup is deleted first, because File.Move throws when the
                    // destination already exists.
                    if (File.Exists(oldPath)) File.Delete(oldPath);
                    File.Move(target, oldPath);
                }
                catch (UnauthorizedAccessException)
                {
                    // 无权挪动时保持现状。
                }
            }

            // When the move was skipped after an access error, the original file is overwritten
            // here directly.
            await File.WriteAllBytesAsync(target, content, ct);

            // 关键：补丁的版本号就是文件时间戳（清单 Creation）。
            // 写完必须把本地 mtime 设为清单时间，否则本地是下载时间，
            // 下一轮 Plan 的 LastWriteTime != entry.Creation 成立 → 每次启动都判定要更新。
            File.SetLastWriteTime(target, entry.Creation);
        }

        /// <summary>
        /// Arrays shorter than two bytes count as not gzip.
        /// </summary>
        private static bool IsGzip(byte[] data)
            => data.Length >= 2 && data[0] == 0x1f && data[1] == 0x8b;

        private static string ResolveInClientDir(string clientDir, string fileName)
        {
            // An empty client directory means the current working directory.
            var root = Path.GetFullPath(string.IsNullOrEmpty(clientDir) ? "." : clientDir);
            // The added separator stops a sibling such as C:\Game2 from passing the prefix check
            // for root C:\Game.
            var rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
            // GetFullPath collapses .. segments, so a name like ..\x resolves outside the root and
            // is rejected below.
            var full = Path.GetFullPath(Path.Combine(root, fileName.Replace('\\', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"{fileName} 不在客户端目录内");
            return full;
        }

        private static byte[] Gunzip(byte[] data)
        {
            using var input = new MemoryStream(data);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            gzip.CopyTo(output);
            return output.ToArray();
        }
    }
}
