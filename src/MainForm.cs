/*
 * Runs the launcher's main window. On load it restores the saved account fields and fetches the
 * server list and notice. Login checks the credentials against the selected server, and only a
 * successful login enables the start button. Starting the game first downloads outdated client
 * files from the patch site when one is configured. It then writes the client config, saves the
 * launcher settings, launches the client executable and closes. Most button states come from
 * SetBusy, which combines the busy flag with _loggedIn, and settings are saved through the static
 * Config on login, on game start and on close.
 */
using System.Diagnostics;
using System.Text.Json;
using Launcher.Patching;

namespace Launcher;

public sealed class MainForm : Form
{
    // 控件
    private readonly ComboBox _serverBox = new();
    private readonly Button _refresh = new();
    private readonly TextBox _notice = new();
    private readonly TextBox _account = new();
    private readonly TextBox _password = new();
    private readonly CheckBox _remember = new();
    private readonly Button _login = new();
    private readonly Button _register = new();
    private readonly Button _changePassword = new();
    private readonly Button _start = new();
    private readonly Label _status = new();
    private readonly ProgressBar _progress = new();
    private readonly TextBox _log = new();

    /// <summary>
    /// Holds the same entries in the same order as _serverBox.Items, because LoadServerListAsync
    /// fills both from one list, so a combo index maps straight into this list.
    /// </summary>
    private List<ServerEntry> _servers = new();
    /// <summary>
    /// Holds list.json's patch field when it is not blank, else Config.PatchUrl; an empty value
    /// makes StartGameAsync skip updating altogether.
    /// </summary>
    private string _patchUrl = "";
    /// <summary>
    /// Set true only after a successful login and reset only at the start of the next login
    /// attempt; SetBusy reads it to keep login and register disabled and start enabled.
    /// </summary>
    private bool _loggedIn;     // 已验证账号密码
    private bool _busy;

    public MainForm()
    {
        BuildUi();
        // Bootstrap runs on Load rather than in the constructor, so the log box and server combo
        // already exist when it writes to them.
        Load += async (_, _) => await BootstrapAsync();
    }

    /// <summary>
    /// Places every control with absolute SetBounds coordinates in a fixed 800x560 client area;
    /// with no layout engine, moving one control means adjusting its neighbours' numbers by hand.
    /// </summary>
    private void BuildUi()
    {
        Text = "皓石传奇二 登陆器";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(800, 560);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        Font = new Font("Microsoft YaHei UI", 9f);
        BackColor = Color.FromArgb(28, 28, 32);
        ForeColor = Color.Gainsboro;

        // 标题
        var title = new Label
        {
            Text = "皓石传奇二",
            Font = new Font("Microsoft YaHei UI", 18f, FontStyle.Bold),
            ForeColor = Color.FromArgb(212, 175, 55),
        };
        title.SetBounds(20, 12, 300, 36);
        Controls.Add(title);

        var subtitle = new Label { Text = "Legend of Mir 2  ·  开源项目，仅供学习使用", ForeColor = Color.Gray };
        subtitle.SetBounds(22, 48, 400, 18);
        Controls.Add(subtitle);

        // 服务器选择
        AddLabel("服务器：", 20, 82);
        _serverBox.SetBounds(85, 79, 240, 25);
        _serverBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _serverBox.FlatStyle = FlatStyle.Flat;
        _serverBox.BackColor = Color.FromArgb(45, 45, 50);
        _serverBox.ForeColor = Color.Gainsboro;
        // A selection change only rewrites the status text; it leaves _loggedIn alone, and
        // StartGameAsync uses whichever server is selected when it runs.
        _serverBox.SelectedIndexChanged += (_, _) => UpdateServerHint();
        Controls.Add(_serverBox);

        _refresh.SetBounds(335, 79, 70, 25);
        _refresh.Text = "刷新";
        _refresh.FlatStyle = FlatStyle.Flat;
        // Refreshing reloads the list and notice, and the selection returns to the entry matching
        // the saved last host and port, or to the first entry.
        _refresh.Click += async (_, _) => await LoadServerListAsync();
        Controls.Add(_refresh);

        // 公告
        AddLabel("公告：", 20, 115);
        _notice.SetBounds(85, 112, 690, 78);
        _notice.Multiline = true;
        _notice.ReadOnly = true;
        _notice.ScrollBars = ScrollBars.Vertical;
        _notice.BackColor = Color.FromArgb(38, 38, 43);
        _notice.ForeColor = Color.FromArgb(200, 200, 160);
        _notice.BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(_notice);

        // 账号密码
        AddLabel("账号：", 20, 205);
        _account.SetBounds(85, 202, 200, 25);
        StyleInput(_account);
        Controls.Add(_account);

        AddLabel("密码：", 300, 205);
        _password.SetBounds(365, 202, 200, 25);
        StyleInput(_password);
        _password.UseSystemPasswordChar = true;
        Controls.Add(_password);

        _remember.SetBounds(580, 203, 90, 22);
        _remember.Text = "记住密码";
        _remember.ForeColor = Color.Gainsboro;
        _remember.FlatStyle = FlatStyle.Flat;
        Controls.Add(_remember);

        // 按钮
        StyleButton(_login, "登录", 85, 240, 90);
        _login.Click += async (_, _) => await LoginAsync();
        Controls.Add(_login);

        StyleButton(_register, "注册账号", 185, 240, 90);
        _register.Click += async (_, _) => await RegisterAsync();
        Controls.Add(_register);

        StyleButton(_changePassword, "修改密码", 285, 240, 90);
        _changePassword.Click += async (_, _) => await ChangePasswordAsync();
        Controls.Add(_changePassword);

        _status.SetBounds(390, 244, 385, 20);
        _status.Text = "就绪";
        _status.ForeColor = Color.Gray;
        Controls.Add(_status);

        // 进度条 + 日志
        _progress.SetBounds(20, 275, 760, 12);
        _progress.Style = ProgressBarStyle.Continuous;
        Controls.Add(_progress);

        AddLabel("日志：", 20, 295);
        _log.SetBounds(20, 315, 760, 190);
        _log.Multiline = true;
        _log.ReadOnly = true;
        _log.ScrollBars = ScrollBars.Vertical;
        _log.BackColor = Color.FromArgb(18, 18, 20);
        _log.ForeColor = Color.FromArgb(150, 180, 150);
        _log.BorderStyle = BorderStyle.FixedSingle;
        _log.Font = new Font("Consolas", 9f);
        Controls.Add(_log);

        _start.SetBounds(600, 515, 180, 34);
        _start.Text = "进 入 游 戏";
        _start.Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold);
        _start.FlatStyle = FlatStyle.Flat;
        _start.BackColor = Color.FromArgb(120, 40, 40);
        _start.ForeColor = Color.White;
        // Stays disabled until a login succeeds; after that, SetBusy ties it to _loggedIn.
        _start.Enabled = false;
        _start.Click += async (_, _) => await StartGameAsync();
        Controls.Add(_start);

        var hint = new Label { Text = "登录成功后即可进入游戏", ForeColor = Color.Gray };
        hint.SetBounds(20, 524, 400, 20);
        Controls.Add(hint);
    }

    /// <summary>
    /// Every label is 62x22, and callers place the paired input 65 pixels to the right by hand,
    /// e.g. a label at x=20 with its box at x=85, or 300 with 365.
    /// </summary>
    private void AddLabel(string text, int x, int y)
    {
        var l = new Label { Text = text, ForeColor = Color.Gainsboro };
        l.SetBounds(x, y, 62, 22);
        Controls.Add(l);
    }

    private static void StyleInput(TextBox box)
    {
        box.BackColor = Color.FromArgb(45, 45, 50);
        box.ForeColor = Color.Gainsboro;
        box.BorderStyle = BorderStyle.FixedSingle;
    }

    private static void StyleButton(Button b, string text, int x, int y, int w)
    {
        b.Text = text;
        b.SetBounds(x, y, w, 28);
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = Color.FromArgb(60, 60, 68);
        b.ForeColor = Color.Gainsboro;
    }

    // ================= 启动：拉取服务器列表 =================

    private async Task BootstrapAsync()
    {
        // A missing client executable only produces a log warning here, so the user can still log
        // in; StartGameAsync checks for it again before launching.
        Log($"登陆器目录：{Program.ClientDir}");
        if (!File.Exists(Path.Combine(Program.ClientDir, Config.ClientExe)))
            Log("⚠ 未找到 Client.exe，进入游戏前请把它和登陆器放在同一目录。");

        // Restores the saved account and password into the fields whatever the Remember flag
        // holds.
        _account.Text = Config.Account;
        _password.Text = Config.Password;
        _remember.Checked = Config.Remember;

        await LoadServerListAsync();
    }

    private async Task LoadServerListAsync()
    {
        // SetBusy(true) disables refresh and the server box, so a second fetch can't start while
        // this one is awaiting.
        SetBusy(true, "正在获取服务器列表…");
        var client = new ServerListClient();
        // FetchAsync falls back to one server at the last used host and port, so Servers is never
        // null or empty, and this method indexes it without checks.
        var file = await client.FetchAsync(Config.ListUrl, Config.LastHost, Config.LastPort);

        _servers = file.Servers;
        _patchUrl = string.IsNullOrWhiteSpace(file.Patch) ? Config.PatchUrl : file.Patch;
        _serverBox.Items.Clear();
        foreach (var s in _servers) _serverBox.Items.Add(s);

        // Preselects the last used server by exact host and port match; e.g. a saved port of 7000
        // matches the entry on that host with port 7000, not one with 7100. No match gives -1,
        // which falls back to index 0.
        var idx = _servers.FindIndex(s => s.Host == Config.LastHost && s.Port == Config.LastPort);
        _serverBox.SelectedIndex = idx >= 0 ? idx : 0;

        _notice.Text = string.IsNullOrWhiteSpace(file.Notice) ? "（暂无公告）" : file.Notice;
        Log($"已加载 {_servers.Count} 个服务器" + (string.IsNullOrEmpty(_patchUrl) ? "" : $"，补丁站：{_patchUrl}"));
        SetBusy(false, "就绪");
    }

    /// <summary>
    /// Null when nothing is selected or the combo index is outside _servers, e.g. -1 right after
    /// Items.Clear; every action treats null as "choose a server first".
    /// </summary>
    private ServerEntry? CurrentServer =>
        _serverBox.SelectedIndex >= 0 && _serverBox.SelectedIndex < _servers.Count
            ? _servers[_serverBox.SelectedIndex]
            : null;

    /// <summary>
    /// Only writes the status when a server resolves, and a later SetBusy(false, ...) overwrites
    /// this text.
    /// </summary>
    private void UpdateServerHint()
    {
        if (CurrentServer is { } s)
            _status.Text = $"目标：{s.Host}:{s.Port}";
    }

    // ================= 按钮动作 =================

    private async Task LoginAsync()
    {
        // The account is checked and sent trimmed, but the password is not trimmed, so spaces in
        // it are sent as typed.
        if (CurrentServer is not { } server) { Warn("请先选择服务器"); return; }
        if (_account.Text.Trim().Length == 0) { Warn("请输入账号"); return; }
        if (_password.Text.Length == 0) { Warn("请输入密码"); return; }

        SetBusy(true, "正在登录…");
        // Clears the login state before awaiting, so a failed retry leaves start disabled when
        // SetBusy(false) runs.
        _loggedIn = false;
        _start.Enabled = false;

        var result = await GameSession.LoginAsync(server.Host, server.Port, Program.ClientDir,
                                                  _account.Text.Trim(), _password.Text);
        if (result.Outcome != LoginOutcome.Success)
        {
            SetBusy(false, "登录失败");
            Log($"✗ 登录失败：{result.Message}");
            Warn(result.Message);
            return;
        }

        // _loggedIn must be set before SetBusy(false), so that call enables start and keeps login
        // and register off. The server and credentials are saved only after success, so the next
        // launch preselects this server.
        _loggedIn = true;
        _start.Enabled = true;
        SetBusy(false, "登录成功");

        // 保存配置
        Config.LastHost = server.Host;
        Config.LastPort = server.Port;
        Config.Account = _account.Text.Trim();
        Config.Password = _password.Text;
        Config.Remember = _remember.Checked;
        Config.Save();

        Log("✓ 登录成功");
        // Characters may be null or empty, and both cases log the message that the account has no
        // characters yet.
        if (result.Characters is { Count: > 0 })
        {
            Log($"  该账号下有 {result.Characters.Count} 个角色：");
            foreach (var c in result.Characters)
                Log($"    【{c.Name}】 {c.Level}级 {GenderName(c.Gender)}{ClassName(c.Class)}  最后登录：{c.LastAccess:yyyy-MM-dd HH:mm}");
        }
        else
        {
            Log("  该账号还没有角色，进入游戏后创建。");
        }

        _login.Enabled = false;
        _register.Enabled = false;
    }

    /// <summary>
    /// The dialog validates its own fields, so only OK with input that passed its checks reaches
    /// the server call; a success fills the login fields but does not log in.
    /// </summary>
    private async Task RegisterAsync()
    {
        if (CurrentServer is not { } server) { Warn("请先选择服务器"); return; }

        using var dialog = new NewAccountForm();
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        SetBusy(true, "正在注册…");
        var (ok, message) = await GameSession.RegisterAsync(
            server.Host, server.Port, Program.ClientDir,
            dialog.Account, dialog.Password, dialog.Email);
        SetBusy(false, ok ? "注册成功" : "注册失败");
        Log((ok ? "✓ " : "✗ ") + message);

        if (ok)
        {
            _account.Text = dialog.Account;
            _password.Text = dialog.Password;
            _password.Focus();
        }
        else Warn(message);
    }

    private async Task ChangePasswordAsync()
    {
        if (CurrentServer is not { } server) { Warn("请先选择服务器"); return; }

        // Seeds the dialog with the current account and password field values.
        using var dialog = new ChangePasswordForm(_account.Text.Trim(), _password.Text);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        SetBusy(true, "正在修改密码…");
        var (ok, message) = await GameSession.ChangePasswordAsync(
            server.Host, server.Port, Program.ClientDir,
            dialog.Account, dialog.CurrentPassword, dialog.NewPassword);
        SetBusy(false, ok ? "改密成功" : "改密失败");
        Log((ok ? "✓ " : "✗ ") + message);

        if (ok)
        {
            // Updates the password field so a following login uses the new password; Config is not
            // saved here, so the stored password changes at the next login, game start or close.
            _password.Text = dialog.NewPassword;
            Warn(message);
        }
        else Warn(message);
    }

    /// <summary>
    /// Runs in order: patch, write the client config, save settings, launch, close. A patch failure
    /// lets the user choose to start anyway, while a launch failure leaves the launcher open with
    /// its controls enabled again.
    /// </summary>
    private async Task StartGameAsync()
    {
        if (CurrentServer is not { } server) { Warn("请先选择服务器"); return; }

        // Checked again here because the file may have gone since bootstrap; this return happens
        // before SetBusy, so no state needs restoring.
        var clientExe = Path.Combine(Program.ClientDir, Config.ClientExe);
        if (!File.Exists(clientExe))
        {
            Warn("未找到 Client.exe，请确认它和登陆器在同一目录");
            return;
        }

        SetBusy(true, "正在检查更新…");
        Log($"补丁站：{(_patchUrl.Length > 0 ? _patchUrl : "(未配置)")}");

        if (!string.IsNullOrWhiteSpace(_patchUrl))
        {
            try
            {
                var patch = new PatchClient(_patchUrl);
                var manifest = await patch.FetchManifestAsync();
                // An empty manifest is logged and skipped rather than treated as an error.
                if (manifest.Count == 0)
                {
                    Log("补丁清单为空，跳过更新");
                }
                else
                {
                    // An empty plan is logged as up to date, and nothing is downloaded.
                    var todo = PatchClient.Plan(manifest, Program.ClientDir);
                    if (todo.Count == 0)
                    {
                        Log($"✓ 客户端已是最新（共 {manifest.Count} 个文件）");
                    }
                    else
                    {
                        // Total bytes to download, summed from the plan: DownloadAsync reports what
                        // it fetches, the .gz size for a compressed entry, so Compressed is summed.
                        var total = todo.Sum(t => t.Compressed);
                        // Converts bytes to MB with one decimal, e.g. a total of 5,242,880 bytes
                        // logs 5.0 MB.
                        Log($"发现 {todo.Count} 个文件需要更新，共 {total / 1024.0 / 1024:F1} MB");
                        _progress.Maximum = 100;

                        long done = 0;
                        // Progress<long> is created on the UI thread, so its callbacks are posted
                        // back there and may update done and the controls directly. The percentage
                        // is capped at 100, e.g. done 500,000 of total 2,000,000 gives 25, and a
                        // zero total shows 0 so nothing is divided by zero.
                        var progress = new Progress<long>(bytes =>
                        {
                            done += bytes;
                            _progress.Value = total > 0 ? (int)Math.Min(100, done * 100 / total) : 0;
                            _status.Text = $"正在更新… {done / 1024.0 / 1024:F1} / {total / 1024.0 / 1024:F1} MB";
                        });

                        var index = 0;
                        foreach (var entry in todo)
                        {
                            index++;
                            // Logs only the first file, every 50th file and the last one, e.g.
                            // with 120 files it logs 1, 50, 100 and 120.
                            if (index == 1 || index % 50 == 0 || index == todo.Count)
                                Log($"  [{index}/{todo.Count}] {entry.FileName}");
                            // Files download one at a time; an exception from any of them stops
                            // the rest and goes to the catch below.
                            await patch.DownloadAsync(entry, Program.ClientDir, progress);
                        }
                        Log($"✓ 更新完成，共 {todo.Count} 个文件");
                    }
                }
            }
            catch (Exception ex)
            {
                // 失败时必须明确告知用户，而不是以为「没更新」
                Log($"⚠ 更新失败：{ex.Message}");
                // Yes falls through to launch with the status still busy, and the next
                // SetBusy(true) overwrites it. No restores the controls and stops.
                var startAnyway = MessageBox.Show(this,
                    $"检查客户端更新失败：\n\n{ex.Message}\n\n" +
                    $"补丁站地址：{_patchUrl}\n\n" +
                    "常见原因：\n" +
                    "  · 补丁站地址不对（检查分发站点 list.json 里的 patch 字段）\n" +
                    "  · 分发站点（web 容器）没有运行\n" +
                    "  · 当前网络连不上补丁站\n\n" +
                    "仍要启动客户端吗？\n（素材不全时客户端会提示「无法获取补丁信息」）",
                    "检查更新失败", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (startAnyway != DialogResult.Yes)
                {
                    SetBusy(false, "更新失败");
                    return;
                }
            }
        }
        else
        {
            Log("未配置补丁站，跳过更新");
        }

        try
        {
            // The client config gets the patch URL even when it is empty, and it is written before
            // the client process is started.
            SetBusy(true, "正在启动游戏…");

            // 把账号密码、服务器地址写进 Mir2Config.ini
            ClientConfigWriter.Write(Program.ClientDir, server,
                                     _account.Text.Trim(), _password.Text,
                                     _remember.Checked, _patchUrl, Config.Language);
            Log($"✓ 已写入 Mir2Config.ini（服务器 {server.Host}:{server.Port}）");

            Config.LastHost = server.Host;
            Config.LastPort = server.Port;
            Config.Account = _account.Text.Trim();
            Config.Password = _password.Text;
            Config.Remember = _remember.Checked;
            Config.Save();

            // UseShellExecute starts the executable through the shell, and WorkingDirectory makes
            // the client's relative paths resolve against the launcher directory.
            Process.Start(new ProcessStartInfo
            {
                FileName = clientExe,
                WorkingDirectory = Program.ClientDir,
                UseShellExecute = true,
            });
            Log("✓ 客户端已启动，登陆器退出");
            // Close runs OnFormClosing, which saves the account fields to Config once more.
            Close();
        }
        catch (Exception ex)
        {
            // Reached when writing the client config, saving Config or starting the process
            // throws; the launcher stays open with its buttons re-enabled.
            SetBusy(false, "启动失败");
            Log($"✗ 启动客户端失败：{ex.Message}");
            Warn($"启动客户端失败：{ex.Message}");
        }
    }

    // ================= 工具 =================

    private void SetBusy(bool busy, string status)
    {
        // Derives the buttons from busy and _loggedIn: refresh, the server box and change-password
        // follow busy alone, login and register also need _loggedIn false, and start needs it
        // true. E.g. busy=false with _loggedIn=true enables start and disables login and register.
        _busy = busy;
        _status.Text = status;
        _refresh.Enabled = !busy;
        _serverBox.Enabled = !busy;
        _register.Enabled = !busy && !_loggedIn;
        _changePassword.Enabled = !busy;
        _login.Enabled = !busy && !_loggedIn;
        _start.Enabled = !busy && _loggedIn;
        UseWaitCursor = busy;
    }

    private void Log(string message)
    {
        // Prefixes each line with the local time as HH:mm:ss; AppendText moves the caret to the
        // end, so the box scrolls to the newest line.
        _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
    }

    /// <summary>
    /// Used for both errors and success notices, such as a changed password, so it always shows the
    /// information icon.
    /// </summary>
    private void Warn(string message)
    {
        MessageBox.Show(this, message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// A class missing from this switch falls back to its enum name.
    /// </summary>
    private static string ClassName(MirClass c) => c switch
    {
        MirClass.Warrior => "战士",
        MirClass.Wizard => "法师",
        MirClass.Taoist => "道士",
        MirClass.Assassin => "刺客",
        MirClass.Archer => "弓箭手",
        _ => c.ToString(),
    };

    /// <summary>
    /// An unknown gender yields an empty string, so the log line shows only the class.
    /// </summary>
    private static string GenderName(MirGender g) => g switch
    {
        MirGender.Male => "男",
        MirGender.Female => "女",
        _ => "",
    };

    /// <summary>
    /// Saves the account, password and remember flag on every close, including after a launch;
    /// LastHost and LastPort are left as the last login or start set them.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        Config.Account = _account.Text.Trim();
        Config.Password = _password.Text;
        Config.Remember = _remember.Checked;
        Config.Save();
        base.OnFormClosing(e);
    }
}
