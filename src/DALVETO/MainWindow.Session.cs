/*
 * Drives protocol choice for the window: the "Auto" option, background reachability checks of
 * profile endpoints, the logging and Auto preference toggles, and the device list with sign-in
 * revocation. Availability results stored on each profile feed AutoSelect. RefreshAutoChoice marks
 * and selects the best profile while idle, and AutoPlan orders connection attempts before
 * connecting. All of it reads the shared bundle, working, tunnel.IsActive, previewMode and
 * lifetime state. Preview mode shows sample data, saves nothing and makes no server calls.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Interop;
using Dalveto.Desktop.Core;
using WpfClipboard = System.Windows.Clipboard;

namespace Dalveto.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Source of the running availability check, kept so CancelAvailability and StopAvailability
    /// can cancel it; the finally block clears it only if it still refers to that same run.
    /// </summary>
    CancellationTokenSource? availabilityCancel;
    bool availabilityBusy;
    /// <summary>
    /// Throttle state: the same profile list instance checked less than 55 s ago is skipped, and
    /// setting the timestamp to MinValue forces the next check to run.
    /// </summary>
    List<VpnProfile>? lastAvailabilityProfiles;
    DateTimeOffset lastAvailabilityAt;

    ClientPreferences clientPreferences = new();
    List<DeviceInfo> devices = [];
    bool devicesBusy;
    ErrorCard? errorCard;
    string? lastTunnelState;
    readonly bool previewMode;
    string? shownState;
    SelfhostInfo? selfhost;
    TenantResponse? tenant;
    bool selfhostBusy, selfhostInvoiceSent, tenantKeysFull;
    bool serviceRulesBusy;
    readonly SpeedHistory speed = new(TimeSpan.FromSeconds(40));
    DateTimeOffset? sessionStarted;
    TunnelEvent? latestSessionUpdate;
    long sessionHandshake;
    double shownPeak;
    bool chartAnimated;
    TimeSpan lastFrame;
    CancellationTokenSource? siteCheck;

    // System tray
    System.Windows.Forms.NotifyIcon? tray;
    System.Drawing.Icon? trayIcon;
    HwndSource? traySource;
    bool exitRequested;
    bool AutoMode => clientPreferences.AutoSelect;
    /// <summary>
    /// Manual selection is allowed only while idle, disconnected and with Auto off.
    /// </summary>
    bool ProfilesSelectable => !working && !tunnel.IsActive && !AutoMode;
    System.Windows.Forms.ToolStripMenuItem? trayToggle, trayAuto;
    readonly List<(System.Windows.Forms.ToolStripMenuItem Item, string Protocol)> trayProtocols = [];
    readonly Dictionary<string, (System.Drawing.Icon Icon, IntPtr Handle)> trayIcons = [];
    string trayLook = "";
    bool hiddenNoticeShown;

    SignedUpdateSource? updateSource;
    Velopack.UpdateManager? updateManager;
    Velopack.UpdateInfo? availableUpdate;
    bool updateBusy, updateReady;

    /// <summary>
    /// Declares user32 DestroyIcon, which frees a native icon handle.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr handle);

    /// <summary>
    /// Snapshot of a profile's measured availability for AutoSelect; keyBusy stays false when only
    /// choosing what to display.
    /// </summary>
    static AutoCandidate Candidate(VpnProfile profile, bool keyBusy = false) =>
        new(profile.Id, profile.Protocol, profile.AvailabilityMs, profile.AvailabilityFailed, keyBusy);

    void AutoChanged(object sender, RoutedEventArgs e)
    {
        // Checkbox changes raised while InitializeClientOptions fills the controls return here, so
        // loading never writes the preferences back.
        if (initializingClientOptions) return;
        clientPreferences.AutoSelect = AutoOption.IsChecked == true;
        string? failure = null;
        // A failed save is only reported; the in-memory setting still applies for this run, and
        // preview never writes to disk.
        if (!previewMode)
            try { clientPreferences.Save(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failure = "Не удалось сохранить настройку «Авто»"; }
        ApplyAutoMode();
        Status(failure ?? (AutoMode ? "«Авто»: DALVETO сам выберет самый быстрый доступный протокол" : "Выберите протокол в списке"));
    }

    void ApplyAutoMode()
    {
        // Assigns only when the box differs from the preference.
        if (AutoOption.IsChecked != AutoMode) AutoOption.IsChecked = AutoMode;
        AutoHint.Visibility = AutoMode ? Visibility.Visible : Visibility.Collapsed;
        ProfileList.IsEnabled = ProfilesSelectable;
        RefreshAutoChoice();
    }

    void RefreshAutoChoice()
    {
        // While connected, or while connecting in Auto, the selection is left as AutoPlan or the
        // connection set it.
        if (bundle == null || tunnel.IsActive || (working && AutoMode)) return;
        var choice = AutoMode
            ? AutoSelect.Choose(bundle.Profiles.Where(p => p.AutoEligible).Select(p => Candidate(p)))
            : null;
        // With Auto off the choice is null and every profile's mark is cleared; otherwise only
        // profiles whose Id matches the choice are marked.
        foreach (var profile in bundle.Profiles) profile.SetAutoChoice(choice is not null && profile.Id == choice.Id);
        if (choice is not null) ProfileList.SelectedValue = choice.Id;
        // Called directly so the dependent details refresh even when the selected value did not
        // change.
        SelectedProfileChanged(ProfileList, null);
    }

    void ShowAutoChoice(VpnProfile chosen)
    {
        if (bundle is not null)
            foreach (var profile in bundle.Profiles) profile.SetAutoChoice(profile == chosen);
        ProfileList.SelectedValue = chosen.Id;
        SelectedProfileChanged(ProfileList, null);
    }

    /// <summary>
    /// Refreshes availability, asks whether the key is busy, and lets AutoSelect.Attempts order
    /// every profile with that flag. RefreshAvailability returns at once if working is set, the
    /// tunnel is active, or the same list was checked within 55 s, so the order may rest on earlier
    /// measurements. Returns null with no bundle or after cancellation, and throws when no profile
    /// qualifies.
    /// </summary>
    async Task<List<VpnProfile>?> AutoPlan(CancellationToken cancel)
    {
        if (bundle == null) return null;
        Status("Проверяем доступность серверов…");
        await RefreshAvailability();
        var keyBusy = await KeyIsBusy(cancel);
        if (cancel.IsCancellationRequested) return null;
        var order = AutoSelect.Attempts(bundle.Profiles.Select(p => Candidate(p, keyBusy)));
        if (order.Count == 0) throw new InvalidOperationException("Нет доступного для Auto протокола");
        if (order[0].Id != ProfileList.SelectedValue) ShowAutoChoice(bundle.Profiles.First(p => p.Id == order[0].Id));
        // Maps each attempt back to its profile in attempt order; the Ids come from the same list,
        // so each lookup finds a match.
        return [.. order.Select(choice => bundle.Profiles.First(p => p.Id == choice.Id))];
    }

    void InitializeAvailability()
    {
        availabilityTimer.Tick += async (_, _) => await RefreshAvailability();
        if (!previewMode) availabilityTimer.Start();
    }
    /// <summary>
    /// Cancels the running check and resets the throttle so checking restarts right away later.
    /// Profiles left mid-check get a note that checking resumes after DALVETO disconnects.
    /// </summary>
    void CancelAvailability()
    {
        availabilityCancel?.Cancel();
        lastAvailabilityAt = DateTimeOffset.MinValue;
        if (bundle is not null)
            foreach (var profile in bundle.Profiles.Where(p => p.AvailabilityText == "Проверка…"))
                profile.SetAvailability("Не проверено", "Проверка возобновится после отключения DALVETO", false);
    }
    void StopAvailability()
    {
        availabilityTimer.Stop();
        availabilityCancel?.Cancel();
    }
    async Task RefreshAvailability()
    {
        // Checks run only with a non-empty profile list, outside preview, while idle and
        // disconnected, and never two at a time.
        if (previewMode || working || tunnel.IsActive || availabilityBusy || lifetime.IsCancellationRequested || bundle?.Profiles.Count is not > 0)
            return;
        var profiles = bundle.Profiles;
        // While the Kill Switch guard is active, ordinary traffic is blocked, so every profile is
        // marked and the throttle reset. The check then runs on the first tick after the guard
        // lifts.
        if (GuardStatus.Read().Active)
        {
            lastAvailabilityAt = DateTimeOffset.MinValue;
            foreach (var profile in profiles)
                profile.SetAvailability("Защита активна", "Проверка отложена, пока Kill Switch блокирует обычный интернет");
            return;
        }
        // Example: a timer tick 30 s after a run on the same list returns here. A newly loaded
        // list is a different instance and passes at once.
        if (ReferenceEquals(profiles, lastAvailabilityProfiles)
            && DateTimeOffset.UtcNow - lastAvailabilityAt < TimeSpan.FromSeconds(55)) return;
        availabilityBusy = true;
        lastAvailabilityProfiles = profiles;
        lastAvailabilityAt = DateTimeOffset.UtcNow;
        // Linked to lifetime so closing the window cancels the run; CancelAfter caps the whole run
        // at 12 s.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            availabilityCancel = cancel;
            cancel.CancelAfter(TimeSpan.FromSeconds(12));
            using var slots = new SemaphoreSlim(3);
            // Profiles that resolve to an equal ProbeTarget share one measurement task, so an
            // endpoint is probed once per run.
            var probes = new Dictionary<ProbeTarget, Task<ProbeResult>>();
            var tasks = new List<Task>();
            // Only the first 16 profiles are probed; later ones keep whatever availability they
            // last showed.
            foreach (var profile in profiles.Take(16))
            {
                var target = EndpointProbe.Target(profile);
                if (target is null)
                {
                    profile.SetAvailability("Нет данных", "Не удалось проверить адрес профиля. Обновите список");
                    continue;
                }
                // The previous millisecond value is kept while the new probe runs.
                profile.SetAvailability("Проверка…", "Проверка текущей сети без подключения DALVETO", false, profile.AvailabilityMs);
                if (!probes.TryGetValue(target, out var probe))
                {
                    probe = ProbeTarget(target);
                    probes[target] = probe;
                }
                tasks.Add(ShowResult(profile, probe));
            }
            await Task.WhenAll(tasks);
            // The Auto choice is recomputed only if the run finished in time and the bundle was
            // not replaced meanwhile.
            if (!cancel.IsCancellationRequested && ReferenceEquals(bundle?.Profiles, profiles)) RefreshAutoChoice();

            // Не больше трёх проверок сразу и не дольше 12 с на все: неуспевший узел считается неответившим.
            async Task<ProbeResult> ProbeTarget(ProbeTarget target)
            {
                // A timeout or CancelAvailability turns into a result with no measurement, so
                // WhenAll still completes. Cancellation of lifetime is not caught here and ends
                // the run through the outer handler.
                try
                {
                    await slots.WaitAsync(cancel.Token);
                    try { return await EndpointProbe.Measure(target, cancel.Token); }
                    finally { slots.Release(); }
                }
                catch (OperationCanceledException) when (!lifetime.IsCancellationRequested) { return new(target.Transport, null); }
            }
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Any other failure marks every profile as having no data, unless the window is
            // closing.
            if (!lifetime.IsCancellationRequested)
                foreach (var profile in profiles)
                    profile.SetAvailability("Нет данных", "Проверка сейчас недоступна");
        }
        finally
        {
            // A newer run may already own the field, so it is cleared only when it is still this
            // run's source.
            if (ReferenceEquals(availabilityCancel, cancel)) availabilityCancel = null;
            availabilityBusy = false;
            // If the bundle was replaced during the run, a check starts for the new list; the
            // throttle cannot block it because the list instance differs.
            if (!lifetime.IsCancellationRequested && !ReferenceEquals(bundle?.Profiles, profiles))
                _ = RefreshAvailability();
        }
    }

    void InitializeClientOptions()
    {
        // Preview uses default preferences and never reads the stored file.
        clientPreferences = previewMode ? new ClientPreferences() : ClientPreferences.Load();
        LoggingOption.IsChecked = clientPreferences.Logging;
        SessionMonitoringOption.IsChecked = clientPreferences.SessionMonitoring;
        AutoOption.IsChecked = clientPreferences.AutoSelect;
        AutoHint.Visibility = clientPreferences.AutoSelect ? Visibility.Visible : Visibility.Collapsed;
        if (!previewMode) DiagnosticLog.Enabled = clientPreferences.Logging;
        // Cleared last, so the change handlers raised by the IsChecked assignments above return
        // without saving.
        initializingClientOptions = false;
    }

    void LoggingChanged(object sender, RoutedEventArgs e)
    {
        if (initializingClientOptions || previewMode) return;
        try
        {
            // If Save throws, the in-memory value has already changed but DiagnosticLog.Enabled
            // keeps its previous state.
            clientPreferences.Logging = LoggingOption.IsChecked == true;
            clientPreferences.Save();
            DiagnosticLog.Enabled = clientPreferences.Logging;
            Status(clientPreferences.Logging ? "Запись технического журнала включена" : "Запись технического журнала выключена");
        }
        catch { Status("Не удалось сохранить настройку журнала"); }
    }

    void ShowDevices(List<DeviceInfo> list)
    {
        devices = DeviceInfo.Ordered(list);
        DevicesList.ItemsSource = devices;
        DevicesState.Text = devices.Count == 0 ? "Устройств пока нет" : $"Устройств: {devices.Count}";
    }

    async Task LoadDevices()
    {
        // The card is hidden when signed out or in MemberMode, before the early return, so its
        // visibility is refreshed even when no load runs.
        DevicesCard.Visibility = authenticated ? Visibility.Visible : Visibility.Collapsed;
        if (MemberMode) DevicesCard.Visibility = Visibility.Collapsed;
        // devicesBusy blocks overlapping loads and revocations.
        if (previewMode || !authenticated || devicesBusy || MemberMode) return;
        devicesBusy = true;
        DevicesRefresh.IsEnabled = false;
        DevicesState.Text = "Загружаем устройства…";
        try
        {
            ShowDevices((await api.Devices(lifetime.Token)).Devices);
        }
        catch (ApiException ex) when (ex.Unauthorized)
        {
            DevicesState.Text = "";
            Handle(ex);
        }
        catch (ApiException ex)
        {
            DevicesState.Text = ex.Message;
        }
        catch (OperationCanceledException) { }
        finally
        {
            devicesBusy = false;
            DevicesRefresh.IsEnabled = true;
        }
    }

    async void RefreshDevices(object sender, RoutedEventArgs e)
    {
        if (previewMode) { Status("Демонстрация · сервер не вызывается"); return; }
        await LoadDevices();
    }

    async void RevokeDevice(object sender, RoutedEventArgs e)
    {
        if (previewMode)
        {
            Status("Демонстрация · устройства не меняются");
            return;
        }

        // The device Id comes from the button's Tag, and nothing happens while another device
        // action or a connection step is running.
        if (sender is not Button { Tag: int deviceId } || devicesBusy || working) return;
        var device = devices.FirstOrDefault(d => d.Id == deviceId);
        if (device is null) return;

        var message = device.Current
            ? "Выйти из DALVETO на этом компьютере?\n\nVPN будет отключён, вход на этом устройстве закроется. Правила и настройки сохранятся."
            : $"Отозвать вход на устройстве «{device.Title}» ({device.PlatformLabel})?\n\nОно выйдет из DALVETO и перестанет получать профили. Войти снова можно через бота.";
        if (System.Windows.MessageBox.Show(this, message, "Устройства DALVETO",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
            != System.Windows.MessageBoxResult.Yes) return;

        devicesBusy = true;
        Busy(true);
        try
        {
            // On this computer the tunnel is disconnected before the server revokes the sign-in.
            if (device.Current && tunnel.IsActive) await tunnel.Disconnect();
            await api.RevokeDevice(deviceId, lifetime.Token);
            if (device.Current)
            {
                // The return skips the reload below, though finally still clears the busy flags.
                ClearAccount();
                Status("Вход на этом компьютере отозван. Вы вышли из DALVETO");
                return;
            }
            else
            {
                Status($"Вход на устройстве «{device.Title}» отозван");
            }
        }
        catch (ApiException ex) when (ex.Unauthorized && device.Current)
        {
            ClearAccount();
            Status("Вход на этом компьютере уже закрыт. Вы вышли из DALVETO");
        }
        catch (Exception ex) { Handle(ex); }
        finally
        {
            devicesBusy = false;
            Busy(false);
        }
        // Reloads the list only if the account is still signed in.
        if (authenticated) await LoadDevices();
    }

    void LoadDevicesPreview()
    {
        DevicesCard.Visibility = Visibility.Visible;
        var now = DateTimeOffset.Now;
        // Fixed sample devices with times relative to now, for preview only.
        ShowDevices([
            new(3, "DESKTOP-DALVETO", "windows", now.AddDays(-40), now, true),
            new(7, "Pixel 8", "android", now.AddDays(-12), now.AddHours(-2)),
            new(9, "Ноутбук", "windows", now.AddDays(-90)),
        ]);
    }

    /// <summary>
    /// States the tunnel reports after a failed or blocked connection.
    /// </summary>
    static bool IsFailureState(string? state) =>
        state is "error" or "cleanup-error" or "blocked";

    /// <summary>
    /// Protocols of the profiles Auto may use, or an empty sequence before any bundle loads.
    /// </summary>
    IEnumerable<string> AvailableProtocols() =>
        bundle?.Profiles.Where(p => p.AutoEligible).Select(p => p.Protocol) ?? [];


}
