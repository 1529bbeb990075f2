/*
 * Loads saved settings into Config before creating MainForm, whose Load handler reads them, then
 * runs the window's message loop on an STA thread as WinForms requires.
 */
namespace Launcher;

internal static class Program
{
    public static string ClientDir => AppContext.BaseDirectory;

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Config.Load();
        Application.Run(new MainForm());
    }
}
