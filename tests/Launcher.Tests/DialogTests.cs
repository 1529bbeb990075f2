/*
 * Drives the account dialogs without user input. Text boxes are filled in the order they were
 * added, the confirm button is found by its caption and clicked, and the last label is read as the
 * hint.
 */
namespace Launcher.Tests;

public class DialogTests
{
    [Fact]
    public void NewAccountFormStaysOpenUntilEveryCheckPasses()
    {
        using var form = new NewAccountForm();
        form.Show();
        var boxes = form.Controls.OfType<TextBox>().ToArray();   // 账号, 密码, 确认密码, 邮箱

        // Each row breaks exactly one check (a 4-character password, a differing confirmation, or
        // an email without '@') and names the hint it expects.
        foreach (var (password, confirm, email, hint) in new[]
                 {
                     ("abcd", "abcd", "a@b.c", "密码长度需在 5-15 个字符之间"),
                     ("abcde", "abcdf", "a@b.c", "两次输入的密码不一致"),
                     ("abcde", "abcde", "ab.c", "请填写有效的邮箱地址"),
                 })
        {
            Fill(boxes, "tester", password, confirm, email);
            ClickOk(form);
            Assert.True(form.Visible);
            // A failed check must leave DialogResult at None, so the form stays open for another
            // try.
            Assert.Equal(DialogResult.None, form.DialogResult);
            Assert.Equal(hint, Hint(form));
        }

        Fill(boxes, "tester", "abcde", "abcde", "a@b.c");
        ClickOk(form);
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.False(form.Visible);
        Assert.Equal(("tester", "abcde", "a@b.c"), (form.Account, form.Password, form.Email));
    }

    [Fact]
    public void ChangePasswordFormRefusesTheSamePassword()
    {
        using var form = new ChangePasswordForm("tester", "abcde");
        form.Show();
        var boxes = form.Controls.OfType<TextBox>().ToArray();   // 账号, 当前密码, 新密码, 确认新密码

        Fill(boxes, "tester", "abcde", "abcde", "abcde");
        ClickOk(form);

        Assert.True(form.Visible);
        Assert.Equal(DialogResult.None, form.DialogResult);
        Assert.Equal("新密码不能与当前密码相同", Hint(form));
    }

    private static void Fill(TextBox[] boxes, params string[] texts)
    {
        // Only the first texts.Length boxes are set; later boxes keep their text.
        for (int i = 0; i < texts.Length; i++) boxes[i].Text = texts[i];
    }

    /// <summary>
    /// First throws if no button has that caption.
    /// </summary>
    private static void ClickOk(Form form) => form.Controls.OfType<Button>().First(b => b.Text == "确定").PerformClick();

    // The hint is the label added after the rows' labels.
    private static string Hint(Form form) => form.Controls.OfType<Label>().Last().Text;
}
