using System.Collections.Generic;

namespace Launcher;

/// <summary>登录结果（登录服发来的角色列表数据）。</summary>
/// <param name="Outcome">登录结果类型。</param>
/// <param name="Characters">角色列表。</param>
/// <param name="Message">状态描述。</param>
public sealed record LoginResult(LoginOutcome Outcome, List<SelectInfo>? Characters, string Message);
