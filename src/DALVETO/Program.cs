using System.Diagnostics;
using Velopack;
using Dalveto.Desktop.Core;
namespace Dalveto.Desktop;
/// <summary>Запускает оболочку; ядро обновления обязательно обслуживает хуки Velopack.</summary>
public static class Program
{
    [STAThread]
    /// <summary>Создаёт приложение только после хуков установки, обновления и удаления.</summary>
    /// <remarks>Ошибка удаления сетевого сервиса лишь записывается в трассировку,
    /// чтобы Velopack продолжил удаление.</remarks>
    public static void Main()
    {
        // Automatic apply on startup is off, so a pending update is not installed during this
        // call.
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .OnBeforeUninstallFastCallback(_ =>
            {
                try
                {
                    // The 25-second limit stops a stalled service call from blocking the uninstall
                    // hook indefinitely.
                    using var bounded = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                    ManagerConnection.Uninstall(bounded.Token).GetAwaiter().GetResult();
                }
                catch
                {
                    Trace.WriteLine("DALVETO: сетевой сервис не удалён, требуется повторить удаление после отключения VPN");
                }
            })
            .Run();
        ShellIconRefresh.Notify();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
