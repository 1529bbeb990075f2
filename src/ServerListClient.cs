/*
 * Fetches the server list and notice as JSON. It returns a one-server fallback built from the
 * caller's host and port when the URL is blank, when fetching or parsing throws, or when the list
 * is empty. Entries that are kept get a missing host, port or name filled in with defaults.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace Launcher
{
    /// <summary>
    /// 服务器列表 + 公告客户端（替代原版 CFileSetting）。
    /// 自定义 header 的单一区服地址无法满足「多服务器 + 公告 + 空闲状态」—— 这里用远程 JSON。
    /// 约定补丁服务器下多一个 serverlist.json：
    /// {
    ///   "notice": "公告文本",
    ///   "servers": [
    ///     { "name": "飞空艇", "host": "203.0.113.10", "port": 27780, "status": "爆满" },
    ///     { "name": "青石渡", "host": "203.0.113.10", "port": 27781, "status": "正常", "url": "http://203.0.113.10:26880/" }
    ///   ]
    /// }
    /// `url` 可选：该区独立的补丁目录。没有公共补丁服时，每个区可以各自一份补丁目录。
    /// 拿不到时回退到调用方传入的单一地址，保证开箱可用。
    /// </summary>
    public sealed class ServerListClient
    {
        /// <summary>
        /// The ten-second timeout bounds how long an unreachable list URL can stall FetchAsync.
        /// </summary>
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

        public async Task<ServerListFile> FetchAsync(
            string listUrl, string fallbackHost, int fallbackPort, CancellationToken ct = default)
        {
            var fallback = new ServerListFile
            {
                Servers = new List<ServerEntry> { new() { Name = "默认服务器", Host = fallbackHost, Port = fallbackPort } },
                Notice = "（未能获取在线公告）",
            };
            // A blank URL skips the network entirely.
            if (string.IsNullOrWhiteSpace(listUrl)) return fallback;

            try
            {
                var json = await _http.GetStringAsync(listUrl, ct);
                var file = JsonSerializer.Deserialize<ServerListFile>(json);
                // A null result or an empty server list is treated the same as a failed fetch.
                if (file?.Servers == null || file.Servers.Count == 0) return fallback;

                foreach (var s in file.Servers)
                {
                    if (string.IsNullOrWhiteSpace(s.Host)) s.Host = fallbackHost;
                    // Zero or negative ports take the caller's port, just as blank hosts take the
                    // fallback host.
                    if (s.Port <= 0) s.Port = fallbackPort;
                    if (string.IsNullOrWhiteSpace(s.Name)) s.Name = "未命名服务器";
                }
                return file;
            }
            catch
            {
                // 拿不到列表就退化成单服务器，保证启动器总能工作
                return fallback;
            }
        }
    }
}
