using System;
using System.IO;

namespace Launcher.Patching
{
    /// <summary>
    /// 补丁清单里的一个条目（重写自 ParmetPerr 的 PatchFile）。
    /// 序列化格式与原版二进制清单逐字节兼容：
    /// string FileName (BinaryWriter 写入：7 位变长长度前缀 + UTF-8) / int Length / int Compressed / long ToBinary。
    /// </summary>
    public sealed class PatchEntry
    {
        public string FileName { get; set; } = "";

        /// <summary>解压后的大小。</summary>
        public int Length { get; set; }

        /// <summary>落盘/下载时的大小（有 .gz 后缀）。Length == Compressed 表示不压缩。</summary>
        public int Compressed { get; set; }

        public DateTime Creation { get; set; }

        /// <summary>
        /// Compression is inferred from the sizes. An entry whose compressed size equals Length is
        /// fetched without the .gz suffix.
        /// </summary>
        public bool IsCompressed => Compressed != Length;

        /// <summary>
        /// The field order must mirror Write exactly, since the format has no field tags.
        /// </summary>
        public static PatchEntry Read(BinaryReader reader)
        {
            return new PatchEntry
            {
                FileName = reader.ReadString(),
                Length = reader.ReadInt32(),
                Compressed = reader.ReadInt32(),
                Creation = DateTime.FromBinary(reader.ReadInt64()),
            };
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(FileName);
            writer.Write(Length);
            writer.Write(Compressed);
            // ToBinary keeps the DateTimeKind alongside the ticks, and FromBinary restores it.
            writer.Write(Creation.ToBinary());
        }
    }
}
