/*
 * Shows the registration dialog, which collects an account, a password, its confirmation and an
 * email, and closes with OK only after OnOk's checks pass in turn. The caller reads the trimmed
 * Account and Email and the untrimmed Password once ShowDialog returns OK.
 */
namespace Launcher;

/// <summary>
/// 「注册账号」对话框：账号 / 密码 / 确认密码 / 邮箱。
/// 账号 3–20、密码 5–15、邮箱必填。
/// </summary>
public sealed class NewAccountForm : Form
{
    /// <summary>
    /// Account and Email are trimmed but Password is not, matching how MainForm reads its login
    /// fields.
    /// </summary>
    public string Account => _account.Text.Trim();
    public string Password => _password.Text;
    public string Email => _email.Text.Trim();

    private readonly TextBox _account = new();
    private readonly TextBox _password = new();
    private readonly TextBox _confirm = new();
    private readonly TextBox _email = new();
    private readonly Label _hint = new();

    public NewAccountForm()
    {
        Text = "注册账号";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(360, 230);
        Font = new Font("Microsoft YaHei UI", 9f);

        AddRow("账号：", _account, 20);
        AddRow("密码：", _password, 55);
        AddRow("确认密码：", _confirm, 90);
        AddRow("邮箱：", _email, 125);
        _password.UseSystemPasswordChar = true;
        _confirm.UseSystemPasswordChar = true;

        _hint.SetBounds(20, 158, 320, 20);
        _hint.ForeColor = Color.FromArgb(160, 30, 30);
        _hint.Text = "";
        Controls.Add(_hint);

        // DialogResult.None stops a click, or Enter through AcceptButton, from closing the dialog,
        // so OnOk can reject input and show a hint instead.
        var ok = new Button { Text = "确定", DialogResult = DialogResult.None };
        ok.SetBounds(180, 185, 75, 28);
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
        var l = new Label { Text = label, TextAlign = ContentAlignment.MiddleRight };
        l.SetBounds(15, top + 3, 85, 22);
        box.SetBounds(105, top, 235, 24);
        Controls.Add(l);
        Controls.Add(box);
    }

    /// <summary>
    /// Stops at the first failing check and shows only that message; e.g. a 2-character account
    /// reports the account length even if the passwords also differ. The email only has to contain
    /// an '@'.
    /// </summary>
    private void OnOk(object? sender, EventArgs e)
    {
        if (Account.Length < 3 || Account.Length > 20)
        {
            _hint.Text = "账号长度需在 3-20 个字符之间";
            return;
        }

        if (Password.Length < 5 || Password.Length > 15)
        {
            _hint.Text = "密码长度需在 5-15 个字符之间";
            return;
        }

        if (Password != _confirm.Text)
        {
            _hint.Text = "两次输入的密码不一致";
            return;
        }

        if (Email.Length == 0 || !Email.Contains('@'))
        {
            _hint.Text = "请填写有效的邮箱地址";
            return;
        }

        // Setting OK before Close makes ShowDialog return OK to RegisterAsync.
        DialogResult = DialogResult.OK;
        Close();
    }
}
