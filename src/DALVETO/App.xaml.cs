/*
 * Starts the single-instance app, or a mock of the main window when a --preview- argument is
 * given. In preview the instance check is skipped and the text after the prefix becomes the mode.
 * When the user session ends, the window is allowed to close.
 */
using System.Windows;

namespace Dalveto.Desktop;

/// <summary>Один экземпляр на сеанс пользователя; --preview-MODE открывает офлайн-макет окна.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Only the first matching argument counts. For example, "--preview-dark" gives the mode
        // "dark". Without such an argument, preview stays null.
        var preview = e.Args.FirstOrDefault(a => a.StartsWith("--preview-", StringComparison.Ordinal))?["--preview-".Length..];
        if (preview is null && !InstanceGate.Enter())
        {
            Shutdown();
            return;
        }
        var window = new MainWindow(preview);
        MainWindow = window;
        SessionEnding += (_, _) => window.AllowSystemShutdown();
        window.Show();
    }
}
