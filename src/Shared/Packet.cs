/*
 * Frames packets for both ends. GetPacketBytes writes a header and the fields, then patches in the
 * total length. ReceivePacket cuts one frame off the front of a receive buffer, builds the
 * matching type from its id and hands back the remaining bytes. Callers pass the same buffer as
 * both raw and extra and loop until null comes back, then append more received bytes and try
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LocalCommons.Network;

/// <summary>
/// 启动器与登录服共用的封包帧：ushort 总长度（含帧头）+ ushort 封包号 + 各字段（BinaryWriter 写入）。
/// </summary>
public abstract class Packet
{
    const int HeaderSize = 4;

    /// <summary>false：本端是启动器，解析服务端封包；true：本端是服务端，解析客户端封包。</summary>
    public static bool IsServer;

    public abstract ushort Index { get; }

    protected abstract void ReadPacket(BinaryReader reader);
    protected abstract void WritePacket(BinaryWriter writer);

    /// <summary>
    /// Parses the first whole frame in raw and leaves the bytes after it in extra; returns null
    /// while the frame is still incomplete. Throws on an impossible length or an unknown id.
    /// </summary>
    public static Packet? ReceivePacket(byte[] raw, ref byte[] extra)
    {
        if (raw.Length < HeaderSize) return null;

        int length = BitConverter.ToUInt16(raw, 0);
        if (length < HeaderSize)
            throw new InvalidDataException($"封包长度异常：{length}");
        // For example, {5,0,0,0} declares 5 bytes but holds only 4, so null is returned and extra
        // is left unchanged.
        if (raw.Length < length) return null;

        var id = BitConverter.ToUInt16(raw, 2);
        // IsServer chooses the factory. Both enums number from zero, so a wrong setting turns id 0
        // into the other side's ClientVersion instead of failing.
        var packet = (IsServer ? CreateClientPacket(id) : CreateServerPacket(id))
                     ?? throw new InvalidDataException($"未知的封包号：{id}");

        // The reader sees only this frame's body. A field reaching past the body throws, and bytes
        // left unread inside the frame are dropped.
        using (var reader = new BinaryReader(new MemoryStream(raw, HeaderSize, length - HeaderSize)))
            packet.ReadPacket(reader);

        var rest = new byte[raw.Length - length];
        Buffer.BlockCopy(raw, length, rest, 0, rest.Length);
        extra = rest;
        return packet;
    }

    public IEnumerable<byte> GetPacketBytes()
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            // This is a zero placeholder, patched once the body's size is known. The patch writes
            // low byte first, as BinaryWriter does, so 300 bytes become 0x2C, 0x01.
            writer.Write((ushort)0);
            writer.Write(Index);
            WritePacket(writer);
        }

        var bytes = stream.ToArray();
        if (bytes.Length > ushort.MaxValue)
            throw new InvalidOperationException($"封包过长：{bytes.Length}");
        bytes[0] = (byte)bytes.Length;
        bytes[1] = (byte)(bytes.Length >> 8);
        return bytes;
    }

    static Packet? CreateClientPacket(ushort id) => (ClientPacketIds)id switch
    {
        ClientPacketIds.ClientVersion => new ClientPackets.ClientVersion(),
        ClientPacketIds.Login => new ClientPackets.Login(),
        ClientPacketIds.NewAccount => new ClientPackets.NewAccount(),
        ClientPacketIds.ChangePassword => new ClientPackets.ChangePassword(),
        _ => null,
    };

    static Packet? CreateServerPacket(ushort id) => (ServerPacketIds)id switch
    {
        ServerPacketIds.ClientVersion => new ServerPackets.ClientVersion(),
        ServerPacketIds.Login => new ServerPackets.Login(),
        ServerPacketIds.LoginSuccess => new ServerPackets.LoginSuccess(),
        ServerPacketIds.LoginBanned => new ServerPackets.LoginBanned(),
        ServerPacketIds.NewAccount => new ServerPackets.NewAccount(),
        ServerPacketIds.ChangePassword => new ServerPackets.ChangePassword(),
        _ => null,
    };
}

public enum ClientPacketIds : ushort
{
    ClientVersion,
    Login,
    NewAccount,
    ChangePassword,
}

public enum ServerPacketIds : ushort
{
    ClientVersion,
    Login,
    LoginSuccess,
    LoginBanned,
    NewAccount,
    ChangePassword,
}
