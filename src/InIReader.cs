/*
 * Keeps an INI file as a list of its lines, read once when the reader is built. Reads search that
 * list, and each Write edits it and rewrites the whole file. Locate serves both: it finds a key
 * inside a section and also the line where a new key should go. Section and key names match
 * case-insensitively after trimming, and keys above the first section are never found. Edits made
 * to the file by anything else after construction are lost at the next Write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Launcher;

/// <summary>
/// INI 读写：[节] 下的 key=value。每次 Write 立即存盘，文件里其它节和键原样保留；UTF-8 编码。
/// </summary>
public sealed class InIReader
{
    private readonly string _path;
    private readonly List<string> _lines;

    public InIReader(string path)
    {
        _path = path;
        // A missing file starts empty. The file is first created by a Write, and that Write needs
        // the folder to exist already.
        _lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path, Encoding.UTF8)) : new List<string>();
    }

    /// <summary>
    /// Returns the value of key under [section], else the default; with writeWhenNull a missing key
    /// is written into the file with the default.
    /// </summary>
    public string ReadString(string section, string key, string defaultValue, bool writeWhenNull = false)
    {
        int line = Locate(section, key, out _);
        if (line >= 0) return ValueOf(_lines[line]);
        if (writeWhenNull) Write(section, key, defaultValue);
        return defaultValue;
    }

    /// <summary>
    /// A stored value that is not an integer gives the default but stays in the file, because
    /// writeWhenNull only writes when the key is absent.
    /// </summary>
    public int ReadInt32(string section, string key, int defaultValue, bool writeWhenNull = false) =>
        int.TryParse(ReadString(section, key, defaultValue.ToString(), writeWhenNull), out var value) ? value : defaultValue;

    public bool ReadBoolean(string section, string key, bool defaultValue, bool writeWhenNull = false) =>
        bool.TryParse(ReadString(section, key, defaultValue.ToString(), writeWhenNull), out var value) ? value : defaultValue;

    public void Write(string section, string key, int value) => Write(section, key, value.ToString());

    public void Write(string section, string key, bool value) => Write(section, key, value.ToString());

    public void Write(string section, string key, string value)
    {
        int line = Locate(section, key, out int insertAt);
        if (line >= 0)
        {
            _lines[line] = $"{key}={value}";
        }
        else if (insertAt >= 0)
        {
            _lines.Insert(insertAt, $"{key}={value}");
        }
        else
        {
            // A blank separator goes before the new section only when the last line has text, so
            // repeated appends never stack blank lines.
            if (_lines.Count > 0 && _lines[_lines.Count - 1].Trim().Length > 0) _lines.Add("");
            _lines.Add($"[{section}]");
            _lines.Add($"{key}={value}");
        }
        // Every call rewrites the whole file as UTF-8 without a byte order mark, so n writes mean
        // n full rewrites.
        File.WriteAllLines(_path, _lines, new UTF8Encoding(false));
    }

    /// <summary>
    /// The line of key under [section], or -1; insertAt is the line after the section's last entry,
    /// or -1 when the section is missing.
    /// </summary>
    private int Locate(string section, string key, out int insertAt)
    {
        insertAt = -1;
        bool inSection = false;
        for (int i = 0; i < _lines.Count; i++)
        {
            var text = _lines[i].Trim();
            if (text.StartsWith("[") && text.EndsWith("]"))
            {
                // A header with another name ends the section. If the same section appears twice,
                // a key in the first copy is still found, but insertAt ends up inside the last
                // copy.
                inSection = string.Equals(text.Substring(1, text.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                // Blank lines are skipped below, so insertAt stays just after the last non-blank
                // line. For example, with [Game], Sound=5, a blank line and [Net], a new Game key
                // is inserted at index 2, before the blank line.
                if (inSection) insertAt = i + 1;
                continue;
            }
            if (!inSection || text.Length == 0) continue;

            insertAt = i + 1;
            int eq = text.IndexOf('=');
            // eq > 0 means a line starting with '=' never matches. Any other non-blank line in the
            // section, such as a comment, still moves insertAt.
            if (eq > 0 && string.Equals(text.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// The value is everything after the first '=', trimmed, so a=b=c gives b=c.
    /// </summary>
    private static string ValueOf(string line) => line.Substring(line.IndexOf('=') + 1).Trim();
}
