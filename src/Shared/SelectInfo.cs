/*
 * Holds one character as LoginSuccess carries it. Class and gender travel as one byte each,
 * numbered by their position in these enums.
 */
using System;

namespace Mirira.Shared.Core.Packets;

/// <summary>角色列表里的一个角色（登录成功后由登录服发来）。</summary>
public sealed class SelectInfo
{
    public string Name = "";
    public ushort Level;
    public MirClass Class;
    public MirGender Gender;
    public DateTime LastAccess;
}

public enum MirClass : byte
{
    Warrior,
    Wizard,
    Taoist,
    Assassin,
    Archer,
}

public enum MirGender : byte
{
    Male,
    Female,
}
