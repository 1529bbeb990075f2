/*
 * Defines the shapes of list.json for System.Text.Json, which maps them through the lowercase
 * JsonPropertyName attributes. A field missing from the JSON keeps its initializer value, e.g. an
 * entry without port gets 7000.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Launcher;

/// <summary>一个游戏服务器条目（对应 list.json 里的一项）</summary>
public sealed class ServerEntry
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("host")] public string Host { get; set; } = "";
    [JsonPropertyName("port")] public int Port { get; set; } = 7000;
    [JsonPropertyName("group")] public string Group { get; set; } = "";

    /// <summary>
    /// Supplies the text the server combo box shows, e.g. group "East" and name "S1" display as
    /// "[East] S1", and an empty group shows just the name.
    /// </summary>
    public override string ToString() =>
        string.IsNullOrEmpty(Group) ? Name : $"[{Group}] {Name}";
}

/// <summary>
/// list.json 的结构。
/// </summary>
public sealed class ServerListFile
{
    [JsonPropertyName("servers")] public List<ServerEntry> Servers { get; set; } = new();
    [JsonPropertyName("notice")] public string Notice { get; set; } = "";
    [JsonPropertyName("patch")] public string Patch { get; set; } = "";
}
