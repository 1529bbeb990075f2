/*
 * Defines the launcher's requests to the login server. Each packet's ReadPacket reads its fields
 * in exactly the order WritePacket writes them, and Index gives the ClientPacketIds value that
 * Packet.CreateClientPacket maps back to this type. BinaryWriter prefixes each string with its
 * UTF-8 byte length. Any change to a field or to field order must therefore be made on both ends
 * together.
 */
using System;
using System.IO;
using LocalCommons.Network;

namespace ClientPackets;

/// <summary>启动器 → 登录服：版本握手。</summary>
public sealed class ClientVersion : Packet
{
    public override ushort Index => (ushort)ClientPacketIds.ClientVersion;

    public byte[] VersionHash = Array.Empty<byte>();

    protected override void ReadPacket(BinaryReader reader)
    {
        // The hash travels as an Int32 count followed by that many bytes. ReadBytes returns a
        // shorter array if the frame ends first, and a negative count throws.
        VersionHash = reader.ReadBytes(reader.ReadInt32());
    }

    protected override void WritePacket(BinaryWriter writer)
    {
        writer.Write(VersionHash.Length);
        writer.Write(VersionHash);
    }
}

public sealed class Login : Packet
{
    public override ushort Index => (ushort)ClientPacketIds.Login;

    public string AccountID = "";
    public string Password = "";

    protected override void ReadPacket(BinaryReader reader)
    {
        AccountID = reader.ReadString();
        Password = reader.ReadString();
    }

    protected override void WritePacket(BinaryWriter writer)
    {
        writer.Write(AccountID);
        writer.Write(Password);
    }
}

public sealed class NewAccount : Packet
{
    public override ushort Index => (ushort)ClientPacketIds.NewAccount;

    public string AccountID = "";
    public string Password = "";
    public DateTime BirthDate;
    public string UserName = "";
    public string SecretQuestion = "";
    public string SecretAnswer = "";
    public string EMailAddress = "";

    protected override void ReadPacket(BinaryReader reader)
    {
        AccountID = reader.ReadString();
        Password = reader.ReadString();
        // ToBinary and FromBinary carry the DateTime's Kind along with its ticks, so a Local or
        // Utc value keeps its kind on the other end.
        BirthDate = DateTime.FromBinary(reader.ReadInt64());
        UserName = reader.ReadString();
        SecretQuestion = reader.ReadString();
        SecretAnswer = reader.ReadString();
        EMailAddress = reader.ReadString();
    }

    protected override void WritePacket(BinaryWriter writer)
    {
        writer.Write(AccountID);
        writer.Write(Password);
        writer.Write(BirthDate.ToBinary());
        writer.Write(UserName);
        writer.Write(SecretQuestion);
        writer.Write(SecretAnswer);
        writer.Write(EMailAddress);
    }
}

public sealed class ChangePassword : Packet
{
    public override ushort Index => (ushort)ClientPacketIds.ChangePassword;

    public string AccountID = "";
    public string CurrentPassword = "";
    public string NewPassword = "";

    protected override void ReadPacket(BinaryReader reader)
    {
        AccountID = reader.ReadString();
        CurrentPassword = reader.ReadString();
        NewPassword = reader.ReadString();
    }

    protected override void WritePacket(BinaryWriter writer)
    {
        writer.Write(AccountID);
        writer.Write(CurrentPassword);
        writer.Write(NewPassword);
    }
}
