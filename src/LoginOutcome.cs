/*
 * Enumerates login results with explicit integer codes: zero is success, and each other value is
 * one kind of failure, including network errors.
 */
namespace Launcher
{
    /// <summary>登录结果。</summary>
    public enum LoginOutcome
    {
        Success          = 0,
        Disabled         = 1,
        BadAccountID     = 2,
        BadPassword      = 3,
        AccountNotExist  = 4,
        WrongPassword    = 5,
        Banned           = 6,
        NetworkError     = 7,
    }
}
