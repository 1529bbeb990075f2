/*
 * Shows a fixed-size dialog that collects an account, the current password and a new password
 * typed twice, and closes with OK only when the input passes its checks. The constructor lays out
 * four label and text box rows through AddRow and fills in the account and current password given
 * to it. OnOk runs its checks in order, stops at the first failure, shows the message in the hint
 * label and leaves the dialog open. After OK, callers read Account, CurrentPassword and
 * NewPassword.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Launcher;

/// <summary>
/// 修改密码窗口：账号 + 当前密码 + 新密码 + 确认新密码，协议要求新密码 5–15 位。
/// </summary>
public sealed class ChangePasswordForm : Form
{
    readonly TextBox _account = new TextBox();
    readonly TextBox _current = new TextBox();
    readonly TextBox _next = new TextBox();
    readonly TextBox _confirm = new TextBox();
    readonly Label _hint = new Label();

    /// <summary>
    /// Trimmed, so an account of only spaces counts as empty in OnOk; the password properties
    /// return the text exactly as typed.
    /// </summary>
    public string Account => _account.Text.Trim();
    public string CurrentPassword => _current.Text;
    public string NewPassword => _next.Text;

    public ChangePasswordForm(string defaultAccount, string defaultPassword)
    {
        Text = "修改密码";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(360, 230);
        Font = new Font("Microsoft YaHei UI", 9f);

        AddRow("账号：", _account, 20);
        AddRow("当前密码：", _current, 55);
        AddRow("新密码：", _next, 90);
        AddRow("确认新密码：", _confirm, 125);
        _account.Text = defaultAccount;
        _current.Text = defaultPassword;
        _current.UseSystemPasswordChar = _next.UseSystemPasswordChar = _confirm.UseSystemPasswordChar = true;

        _hint.SetBounds(20, 158, 320, 20);
        _hint.ForeColor = Color.FromArgb(160, 30, 30);
        Controls.Add(_hint);

        var ok = new Button { Text = "确定" };
        ok.SetBounds(180, 185, 75, 28);
        // The OK button has no DialogResult, so clicking it or pressing Enter only runs OnOk, and
        // the dialog stays open until every check passes.
        ok.Click += OnOk;
        var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
        cancel.SetBounds(265, 185, 75, 28);
        Controls.Add(ok);
        Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    private void AddRow(string label, TextBox box, int top)
    {
        var lab = new Label { Text = label, TextAlign = ContentAlignment.MiddleRight };
        lab.SetBounds(15, top + 3, 85, 22);
        box.SetBounds(105, top, 235, 24);
        Controls.Add(lab);
        Controls.Add(box);
    }

    private void OnOk(object? sender, EventArgs e)
    {
        if (Account.Length == 0)
        {
            _hint.Text = "请填写账号";
            return;
        }
        // Length counts UTF-16 characters: 5 and 15 pass, while "abcd" (4) or a 16-character entry
        // fails.
        if (NewPassword.Length < 5 || NewPassword.Length > 15)
        {
            _hint.Text = "新密码长度需在 5-15 个字符之间";
            return;
        }
        if (NewPassword != _confirm.Text)
        {
            _hint.Text = "两次输入的新密码不一致";
            return;
        }
        // This runs only after both new-password boxes match, so a mismatch is reported before a
        // reused password.
        if (NewPassword == CurrentPassword)
        {
            _hint.Text = "新密码不能与当前密码相同";
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }
}
