/*
 * Builds the ordered profile list for Auto mode and handles closing the window.
 * AutoPreferredBusyAware checks each shared-key profile with KeyGuard, marks busy ones on the
 * profile, and lets AutoSelect order the attempts. OnClosing uses allowClose, exitRequested and
 * closing to choose between hiding to the tray, refusing the exit, and a real shutdown. A real
 * shutdown disconnects the tunnel and restores the internet before the window closes.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Dalveto.Desktop.Core;
namespace Dalveto.Desktop;
public partial class MainWindow
{
    /// <summary>
    /// Кандидаты последовательного авто-выбора: профиль с общим ключом заранее
    /// отмечается занятым, когда ключ используется другим устройством.
    /// </summary>
    async Task<List<VpnProfile>> AutoPreferredBusyAware(CancellationToken cancel)
    {
        // An empty list is used when no bundle is loaded.
        var profiles = bundle?.Profiles.Where(p => p.AutoEligible).ToList() ?? [];
        var busy = new HashSet<string>();
        // Only shared-key profiles that have not already failed availability are checked, one
        // request each, in order.
        foreach (var p in profiles.Where(p => KeyUsage.SharedKey(p.Protocol) && !p.AvailabilityFailed))
        {
            if (await KeyGuard.Busy(api, p.Protocol, KeyUsage.Default, cancel))
            {
                busy.Add(p.Id);
                // The busy mark is written on the profile itself with the failed flag set, and the
                // previous latency is kept.
                p.SetAvailability("Ключ занят другим устройством",
                    "Ключ AmneziaWG используется на другом устройстве аккаунта; "
                    + "«Авто» выбирает другой протокол", true, p.AvailabilityMs);
            }
        }
        // Candidate wraps each profile with its busy flag. AutoSelect decides which attempts
        // remain and in what order.
        var candidates = AutoSelect.Attempts(profiles.Select(p => Candidate(p, busy.Contains(p.Id))));
        if (candidates.Count == 0)
        {
            // If the list is empty and a busy key caused it, the key-busy card is shown and an
            // empty list is returned. If no profile was busy, the failure is thrown as an
            // ApiException.
            var busyItem = profiles.FirstOrDefault(p => busy.Contains(p.Id))
                ?? throw new ApiException("«Авто» не нашёл доступный протокол. Обновите список или выберите протокол вручную", false);
            PresentState("error");
            TunnelStatus.Text = KeyGuard.Message(busyItem.ProtocolLabel);
            ShowError(ErrorCard.Create(ErrorKind.KeyBusy, protocol: busyItem.ProtocolLabel,
                available: AvailableProtocols(), keyBusy: true));
            return [];
        }
        // Each attempt is mapped back to its profile object by id, keeping AutoSelect's order.
        return candidates.Select(a => profiles.First(p => p.Id == a.Id)).ToList();
    }

    /// <summary>
    /// Закрытие окна прячет его в трей; запрошенный выход отключает VPN,
    /// при необходимости восстанавливает интернет и закрывает окно.
    /// </summary>
    async void OnClosing(object? sender, CancelEventArgs e)
    {
        // allowClose is set for a finished exit or when an update is applied. Together with
        // preview mode, it lets the close go ahead unchanged.
        if (allowClose || previewMode)
        {
            return;
        }
        // Every other close is cancelled here and then handled asynchronously.
        e.Cancel = true;
        if (!exitRequested)
        {
            Hide();
            NotifyHiddenToTray();
            return;
        }
        // Ignores repeated exit requests while the first one is waiting on the dispatcher.
        if (closing)
        {
            return;
        }
        closing = true;
        // Yields once so the cancelled Closing event returns before any dialog or await runs.
        // During the yield, closing keeps repeated requests out.
        await Dispatcher.Yield(DispatcherPriority.Normal);
        closing = false;
        // If an operation is running with no tunnel, the exit is abandoned and the window comes
        // back from the tray with an explanation.
        if (working && !tunnel.IsActive)
        {
            exitRequested = false;
            RestoreFromTray();
            Status("Дождитесь окончания текущей операции, затем выберите «Завершить работу»");
            return;
        }
        if (tunnel.IsActive)
        {
            RestoreFromTray();
            if (MessageBox.Show(this, "VPN подключён. Отключить VPN и завершить работу DALVETO?",
                "Завершить работу DALVETO", MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                exitRequested = false;
                return;
            }
        }
        // From here, closing stays true until the final Close or a failure resets it.
        closing = true;
        Busy(true); Status("Завершаем работу DALVETO…");
        try
        {
            if (tunnel.IsActive)
            {
                PresentState("disconnecting");
                await tunnel.Disconnect();
            }
            // The guard is checked after disconnecting, so an active kill switch is lifted before
            // exit.
            if (guardActive())
            {
                await tunnel.Control("restore-internet", new Progress<TunnelEvent>(UpdateTunnel), lifetime.Token);
            }
            allowClose = true;
            // Close is posted, not called directly, so OnClosing runs again after this handler has
            // returned. That time allowClose lets it through.
            Dispatcher.BeginInvoke(Close);
        }
        catch (Exception ex)
        {
            // Any failure abandons the exit and restores the normal window and busy state.
            Handle(ex); exitRequested = false; closing = false; Busy(false); RestoreFromTray();
        }
    }
}
