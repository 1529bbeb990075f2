/*
 * Defines the login server's replies. Most carry a single result byte through ResultPacket, and
 * the others write their own fields in the same order they read them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LocalCommons.Network;
using Mirira.Shared.Core.Packets;

namespace ServerPackets;

/// <summary>登录服 → 启动器：只带一个结果码的回复，各码含义见 GameSession。</summary>
public abstract class ResultPacket : Packet
{
    public byte Result;

    protected override void ReadPacket(BinaryReader reader) => Result = reader.ReadByte();
    protected override void WritePacket(BinaryWriter writer) => writer.Write(Result);
}

public sealed class ClientVersion : ResultPacket
{
    public override ushort Index => (ushort)ServerPacketIds.ClientVersion;
}

public sealed class Login : ResultPacket
{
    public override ushort Index => (ushort)ServerPacketIds.Login;
}

public sealed class LoginSuccess : Packet
{
    public override ushort Index => (ushort)ServerPacketIds.LoginSuccess;

    public List<SelectInfo> Characters = new();

    protected override void ReadPacket(BinaryReader reader)
    {
        // The count is an Int32 ahead of the entries. A negative count throws when it is used as
        // the list's capacity.
        int count = reader.ReadInt32();
        Characters = new List<SelectInfo>(count);
        for (int i = 0; i < count; i++)
        {
            // Class and Gender are cast from a byte without a range check, so an unknown number
            // stays as a bare enum value.
            Characters.Add(new SelectInfo
            {
                Name = reader.ReadString(),
                Level = reader.ReadUInt16(),
                Class = (MirClass)reader.ReadByte(),
                Gender = (MirGender)reader.ReadByte(),
                LastAccess = DateTime.FromBinary(reader.ReadInt64()),
            });
        }
    }

    protected override void WritePacket(BinaryWriter writer)
    {
        // Fields are written in the order ReadPacket reads them: name, level, class byte, gender
        // byte, then the binary time.
        writer.Write(Characters.Count);
        foreach (var c in Characters)
        {
            writer.Write(c.Name);
            writer.Write(c.Level);
            writer.Write((byte)c.Class);
            writer.Write((byte)c.Gender);
            writer.Write(c.LastAccess.ToBinary());
        }
    }
}

public sealed class LoginBanned : Packet
{
    public override ushort Index => (ushort)ServerPacketIds.LoginBanned;

    public string Reason = "";

    protected override void ReadPacket(BinaryReader reader) => Reason = reader.ReadString();
    protected override void WritePacket(BinaryWriter writer) => writer.Write(Reason);
}

public sealed class NewAccount : ResultPacket
{
    public override ushort Index => (ushort)ServerPacketIds.NewAccount;
}

public sealed class ChangePassword : ResultPacket
{
    public override ushort Index => (ushort)ServerPacketIds.ChangePassword;
}
