/*
 * Holds the main window's shared state and constructor wiring, plus the tray icon, sign-in by
 * access key or Telegram, the update flow and mouse-wheel routing. Both sign-in paths end in
 * Accept, and a saved session goes through Restore. Each of them sets api.Token, switches panels
 * and loads profiles. Busy is the single switch that marks work in progress and enables or
 * disables controls. Updates go through check, download with verification, and apply, guarded by
 * updateBusy and by the lifetime token that is cancelled when the window closes.
 */
using System.Security.Claims;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
using Dalveto.Desktop.Core;
using System.Timers;

using Icon = System.Drawing.Icon;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;
using WpfBrush = System.Windows.Media.Brush;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfPoint = System.Windows.Point;
using WpfRadioButton = System.Windows.Controls.RadioButton;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;

namespace Dalveto.Desktop;

public partial class MainWindow : Window
{
    #region Состояние
    /// <summary>
    /// Timer with one tick per minute; no tick handler is attached in this part of the class.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer availabilityTimer = new()
    {
        Interval = TimeSpan.FromSeconds(60)
    };
    private bool initializingClientOptions = true;
    private readonly System.Windows.Threading.DispatcherTimer selfhostPoll = new()
    {
        Interval = TimeSpan.FromSeconds(3)
    };
    private readonly System.Windows.Threading.DispatcherTimer serviceRulesTimer = new()
    {
        Interval = TimeSpan.FromHours(1)
    };
    private readonly System.Windows.Threading.DispatcherTimer sessionTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    #endregion
    #region Состояние обновлений
    private UpdateSettings updateSettings = new();
    /// <summary>
    /// When automatic updates are on, each six-hour tick runs a quiet check; the handler is
    /// attached in InitializeUpdates.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer updateTimer = new()
    {
        Interval = TimeSpan.FromHours(6)
    };
    /// <summary>
    /// Keeps UpdatePreferencesChanged from saving while the checkboxes are filled in at start-up.
    /// </summary>
    private bool initializingUpdates = true;
    #endregion
    #region Состояние сессии
    private readonly DalvetoApi api = new();
    private readonly SessionVault vault = new();
    private readonly ProfileStore profileStore = new();
    /// <summary>
    /// Cancelled when the window closes. Most network, tunnel and update calls take its token, so
    /// their pending work stops with the window.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly SemaphoreSlim refreshLock = new(1, 1);
    private readonly TunnelClient tunnel = new();
    private SplitSettings split = new();
    private bool routingInitializing = true;
    private readonly ObservableCollection<string> routingApps = [];
    private readonly List<ServiceChoice> serviceChoices = [];
    private readonly System.Windows.Threading.DispatcherTimer guardTimer = new()
    {
        Interval = TimeSpan.FromSeconds(2)
    };
    /// <summary>
    /// Reads GuardStatus again on every call, so each refresh sees the current kill-switch state.
    /// </summary>
    private Func<bool> guardActive = () => GuardStatus.Read().Active;
    /// <summary>
    /// Source for the current Telegram attempt, linked to lifetime so closing the window also
    /// cancels it.
    /// </summary>
    private CancellationTokenSource? loginAttempt;
    private string? telegramUrl;
    #endregion
    #region Окно
    public MainWindow(string? preview = null)
    {
        // Set first, because the initializers below check preview mode.
        previewMode = preview is not null;
        InitializeComponent();
        InitializePowerMotion();
        InitializeRouting();
        InitializeUpdates();
        InitializeAvailability();
        InitializeClientOptions();
        InitializeTray();
        InitializeSession();
        InitializeSelfhost();
        InitializeWheel();
        ((CollectionView)ProfileList.Items).GroupDescriptions.Add(new PropertyGroupDescription("Group"));
        RefreshGuard();
        guardTimer.Tick += (_, _) => RefreshGuard();
        // A two-second poll keeps the restore-internet button in step with the kill-switch state.
        guardTimer.Start();
        SizeChanged += (_, _) => AdaptLayout();
        StateChanged += (_, _) => RefreshMaximizeButton();
        // Loading work starts once the window is loaded. Preview fills in a mock; otherwise
        // service rules are set up, the saved session is restored, and update checks start, in
        // that order.
        Loaded += async (_, _) =>
        {
            AdaptLayout();
            if (previewMode)
            {
                LoadPreview(preview);
            }
            else
            {
                InitializeServiceRules();
                await Restore();
                StartUpdates();
            }
        };
        Closing += OnClosing;
        // Timers are stopped and lifetime is cancelled before api is disposed.
        Closed += (_, _) =>
        {
            DisposeTray();
            sessionTimer.Stop();
            selfhostPoll.Stop();
            serviceRulesTimer.Stop();
            guardTimer.Stop();
            lifetime.Cancel();
            StopAvailability();
            StopUpdates();
            loginAttempt?.Cancel();
            api.Dispose();
        };
    }
    private void Status(string value) => StatusText.Text = value;
    private void Busy(bool value)
    {
        // working is the flag that HandlePower, RefreshPower, RefreshGuard and the login handlers
        // check before starting anything.
        working = value;
        TelegramButton.IsEnabled = KeyButton.IsEnabled = RefreshButton.IsEnabled = LogoutButton.IsEnabled = !value;
        AccessKey.IsEnabled = !value;
        // The profile list also stays locked while connected and in Auto mode, not only while
        // busy.
        ProfileList.IsEnabled = !value && !tunnel.IsActive && !AutoMode;
        RefreshPower();
        // When work ends, the auto choice is refreshed and an availability check starts without
        // being awaited.
        if (!value)
        {
            RefreshAutoChoice();
            _ = RefreshAvailability();
        }
    }
    private string? SessionToken()
    {
        // A token failure becomes null, so the connect call is made without a session token.
        try { return api.TokenForTunnel(); }
        catch (ApiException) { return null; }
    }
    #endregion
    #region Трей
    private void UpdateTray(string state)
    {
        if (tray is null) return;
        // Tunnel states map onto four icon looks. Any state not listed here shows as off.
        string look = state switch
        {
            "connected" => "connected",
            "error" or "blocked" or "cleanup-error" or "limited" => "warning",
            "elevating" or "starting" or "handshaking" or "validating"
                or "disconnecting" or "recovering" => "pending",
            _ => "off"
        };
        // The tooltip text is updated on every event.
        tray.Text = state switch
        {
            "connected" => "DALVETO · VPN подключён",
            "recovering" => "DALVETO · восстанавливаем VPN",
            "error" or "blocked" or "cleanup-error" => "DALVETO · нужна проверка",
            _ => tunnel.IsActive ? "DALVETO · подключение VPN" : "DALVETO · VPN отключён"
        };
        // The icon is swapped only when its look changes.
        if (look == trayLook) return;
        trayLook = look;
        tray.Icon = TrayIcon(look);
    }
    private Icon TrayIcon(string look)
    {
        // Icons are built once per look and cached. Their handles are freed in DisposeTray.
        if (trayIcons.TryGetValue(look, out var existing)) return existing.Icon;
        System.Drawing.Size size = WinForms.SystemInformation.SmallIconSize;
        // Renders the base icon at the system small-icon size before drawing on it.
        using var transparent = new Icon(trayIcon, size);
        using System.Drawing.Bitmap bitmap = transparent.ToBitmap();
        using var canvas = new System.Drawing.Bitmap(size.Width, size.Height,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(canvas))
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var target = new System.Drawing.Rectangle(0, 0, size.Width, size.Height);
            if (look == "off")
            {
                // Gray matrix: every output colour channel gets the same weighted mix of red,
                // green and blue, and alpha is scaled to 0.70. The off icon is therefore gray and
                // slightly faded.
                var gray = new System.Drawing.Imaging.ColorMatrix(
                [
                    [0.30f, 0.30f, 0.30f, 0, 0],
                    [0.59f, 0.59f, 0.59f, 0, 0],
                    [0.11f, 0.11f, 0.11f, 0, 0],
                    [0, 0, 0, 0.70f, 0],
                    [0, 0, 0, 0, 1]
                ]);
                using var attributes = new System.Drawing.Imaging.ImageAttributes();
                attributes.SetColorMatrix(gray);
                graphics.DrawImage(bitmap, target, 0, 0, bitmap.Width, bitmap.Height,
                    System.Drawing.GraphicsUnit.Pixel, attributes);
            }
            else
            {
                // Every other look draws the icon unchanged and adds a coloured status dot.
                graphics.DrawImage(bitmap, target);
                string key = look switch
                {
                    "connected" => "Token.Color.Connected",
                    "warning" => "Token.Color.Warning",
                    _ => "Token.Color.Accent"
                };
                WpfColor color = (WpfColor)FindResource(key);
                WpfColor canvasColor = (WpfColor)FindResource("Token.Color.Canvas");
                // The dot covers half the icon width in the bottom-right corner. On a 16-pixel
                // icon, an 8-pixel disc is drawn in the canvas colour, then shrunk by 1.28 px on
                // each side to a 5.44-pixel coloured dot, leaving a ring around it.
                float diameter = size.Width * 0.50f;
                var marker = new System.Drawing.RectangleF(size.Width - diameter, size.Height - diameter,
                    diameter, diameter);
                using var ring = new System.Drawing.SolidBrush(
                    System.Drawing.Color.FromArgb(canvasColor.R, canvasColor.G, canvasColor.B));
                using var fill = new System.Drawing.SolidBrush(
                    System.Drawing.Color.FromArgb(color.R, color.G, color.B));
                graphics.FillEllipse(ring, marker);
                marker.Inflate(-size.Width * 0.08f, -size.Height * 0.08f);
                graphics.FillEllipse(fill, marker);
            }
        }
        // Icon.FromHandle does not take ownership of the handle that GetHicon returns, so the
        // handle is stored next to the icon for DestroyIcon.
        IntPtr handle = canvas.GetHicon();
        var icon = System.Drawing.Icon.FromHandle(handle);
        trayIcons[look] = (icon, handle);
        return icon;
    }
    private void DisposeTray()
    {
        // Unhooks the tray message handler and hides the icon so it leaves the notification area.
        // Then the menu, the cached icons with their handles, and the base icon are released.
        traySource?.RemoveHook(TrayMessage);
        if (tray is not null)
        {
            tray.Visible = false;
            tray.ContextMenuStrip?.Dispose();
            tray.Dispose();
        }
        foreach (var pair in trayIcons.Values)
        {
            pair.Icon.Dispose();
            DestroyIcon(pair.Handle);
        }
        trayIcons.Clear();
        trayIcon?.Dispose();
    }
    #endregion
    #region Вход
    private static void OpenUrl(string url)
    {
        // Only absolute https links to t.me are opened. Anything else is rejected before it
        // reaches the shell.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != "https" || uri.Host != "t.me")
            throw new ApiException("Неверная ссылка Telegram");
        try
        {
            // UseShellExecute hands the link to the system's default handler.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            throw new ApiException("Не удалось открыть браузер. Откройте Telegram вручную");
        }
    }
    private async void LoginKey(object sender, RoutedEventArgs e)
    {
        if (previewMode) return;
        if (working) return;
        // The text box is cleared whether or not the key parses, so the entered key does not stay
        // in it.
        bool parsed = LoginCredential.TryNormalize(AccessKey.Text, out string key);
        AccessKey.Clear();
        if (!parsed)
        {
            Status("Введите 5 латинских букв и цифр из /appkey. Проверьте английскую раскладку");
            return;
        }

        Busy(true);
        try
        {
            Status("Проверяем код…");
            // The ticket from Login goes through Accept, the same path the Telegram login uses.
            SessionTicket session = await api.Login(key, lifetime.Token);
            await Accept(session, lifetime.Token);
        }
        catch (Exception error) { Handle(error); }
        finally
        {
            // Drops the local reference to the key once the attempt ends.
            key = string.Empty;
            Busy(false);
        }
    }
    private async void LoginTelegram(object sender, RoutedEventArgs e)
    {
        if (previewMode) return;
        if (working) return;
        Busy(true);
        // Disposes the previous attempt's source before creating one linked to lifetime.
        loginAttempt?.Dispose();
        loginAttempt = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        CancellationToken attempt = loginAttempt.Token;
        try
        {
            Status("Создаём запрос входа…");
            // A new verifier is made for each attempt and sent with Begin and with every Poll for
            // this grant.
            string verifier = DalvetoApi.NewVerifier();
            DeviceGrant grant = await api.Begin(verifier, attempt);
            telegramUrl = grant.TelegramUrl;
            CodeText.Text = grant.ConfirmationCode;
            PendingPanel.Visibility = Visibility.Visible;
            Status("Подтвердите вход в личном чате с ботом. Сравните код");
            // If the link cannot be opened, this is only reported. The user can still confirm in
            // the chat by comparing the code shown.
            try { OpenUrl(telegramUrl); } catch (ApiException error) { Status(error.Message); }
            // Polls every two seconds until ExpiresAt. Any status other than "approved" keeps
            // polling, and an approval without a token or expiry is an error.
            while (DateTimeOffset.UtcNow < grant.ExpiresAt)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), attempt);
                PollResult poll = await api.Poll(grant.Id, verifier, attempt);
                if (poll.Status != "approved") continue;
                if (poll.Token is null || poll.ExpiresAt is null)
                    throw new ApiException("Вход не завершён. Попробуйте снова");
                await Accept(new(poll.Token, poll.ExpiresAt.Value), attempt);
                return;
            }
            Status("Время подтверждения истекло. Начните вход заново");
        }
        catch (OperationCanceledException)
        {
            // Cancellation caused by closing the window stays silent; any other cancellation is
            // reported.
            if (!lifetime.IsCancellationRequested) Status("Вход отменён");
        }
        catch (Exception error) { Handle(error); }
        finally
        {
            // Runs on every exit path, so the link and the pending panel never outlast the
            // attempt.
            telegramUrl = null;
            PendingPanel.Visibility = Visibility.Collapsed;
            Busy(false);
        }
    }
    private async Task Restore()
    {
        try
        {
            // With no saved session, the login panel stays as it is.
            SessionTicket? session = vault.Load();
            if (session is null) return;
            api.Token = session.Token;
            ShowSignedIn();
            Busy(true);
            Status("Проверяем сохранённый вход…");
            // Loading profiles is the check on the saved token; any failure goes to Handle.
            await LoadProfiles(lifetime.Token);
        }
        catch (Exception error) { Handle(error); }
        finally { Busy(false); }
    }
    private async Task Accept(SessionTicket session, CancellationToken ct)
    {
        api.Token = session.Token;
        ShowSignedIn();
        // Sign-in continues when saving fails; only the stored copy is missing.
        try { vault.Save(session); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        { Status("Вход выполнен, но Windows не смогла сохранить сессию. После закрытия потребуется войти заново"); }
        await LoadProfiles(ct);
    }
    private void ShowSignedIn()
    {
        authenticated = true;
        // Every other panel is collapsed, so the account panel is the only one visible after
        // sign-in.
        HelpPanel.Visibility = SettingsPanel.Visibility = SelfhostPanel.Visibility =
            RoutingPanel.Visibility = LoginPanel.Visibility = Visibility.Collapsed;
        AccountPanel.Visibility = LogoutButton.Visibility = Visibility.Visible;
        Heading.Text = string.Empty;
        Subtitle.Text = "Вход выполнен";
    }
    #endregion
    #region Обновления
    private void InitializeUpdates()
    {
        VersionText.Text = $"{UpdatePolicy.Version} · Windows";
        // Preview uses in-memory settings with automatic updates off instead of reading them from
        // disk.
        updateSettings = previewMode ? new() { Automatic = false } : UpdateSettings.Load();
        AutomaticUpdates.IsChecked = updateSettings.Automatic;
        BetaUpdates.IsChecked = updateSettings.Channel == "beta";
        UpdateVersionText.Text = $"Версия {UpdatePolicy.Version}";
        if (previewMode)
            UpdateStateText.Text = "Предпросмотр · обновления не запускаются";
        else
            CreateUpdateManager();
        // Cleared only after the checkboxes are filled, so setting them did not trigger a save.
        initializingUpdates = false;
        updateTimer.Tick += async (_, _) =>
        {
            if (updateSettings.Automatic) await CheckUpdates(quiet: true);
        };
        RefreshUpdateControls();
    }
    private void CreateUpdateManager()
    {
        // Each manager gets a new source, and the previous source is disposed first.
        updateSource?.Dispose();
        updateSource = new SignedUpdateSource();
        try
        {
            updateManager = new Velopack.UpdateManager(updateSource, new Velopack.UpdateOptions
            {
                ExplicitChannel = updateSettings.Channel,
                AllowVersionDowngrade = false,
                MaximumDeltasBeforeFallback = -1
            });
            // An installed copy gets the schedule text. A copy not run from the installer is told
            // how to enable updates.
            UpdateStateText.Text = updateManager.IsInstalled
                ? "Обновления проверяются при запуске и каждые 6 часов"
                : "Установите DALVETO через установщик, чтобы включить автообновление";
        }
        catch
        {
            // If building the manager fails, updateManager is left null, which keeps update
            // controls disabled.
            updateManager = null;
            UpdateStateText.Text = "Для автообновления установите DALVETO через установщик";
        }
    }
    private void StartUpdates()
    {
        if (previewMode) return;
        updateTimer.Start();
        // The first automatic check runs at start-up, and the timer handles the later ones.
        if (updateSettings.Automatic) _ = CheckUpdates(quiet: true);
    }
    private void RefreshUpdateControls()
    {
        // Updates are offered only for an installed copy outside preview.
        bool available = updateManager?.IsInstalled == true && !previewMode;
        CheckUpdatesButton.IsEnabled = available && !updateBusy;
        // Only one of the two buttons shows: download while an update is known but not ready,
        // apply once it is ready.
        DownloadUpdateButton.Visibility = availableUpdate is not null && !updateReady
            ? Visibility.Visible : Visibility.Collapsed;
        ApplyUpdateButton.Visibility = availableUpdate is not null && updateReady
            ? Visibility.Visible : Visibility.Collapsed;
        DownloadUpdateButton.IsEnabled = ApplyUpdateButton.IsEnabled =
            UpdateBannerButton.IsEnabled = !updateBusy;
        AutomaticUpdates.IsEnabled = BetaUpdates.IsEnabled = !updateBusy && !previewMode;
        UpdateBannerButton.Content = updateReady ? "Обновить" : "Скачать";
    }
    private async Task CheckUpdates(bool quiet)
    {
        // Returns when another check or download is running, so a timer tick during a manual check
        // does nothing.
        if (updateBusy || previewMode || updateManager?.IsInstalled != true || updateSource is null) return;
        updateBusy = true;
        RefreshUpdateControls();
        try
        {
            UpdateStateText.Text = "Проверяем подписанный релиз…";
            // Clears the previous result before the request, so a failure never leaves an old
            // update on screen.
            availableUpdate = null;
            updateReady = false;
            UpdateNotes.Text = "";
            UpdateNotes.Visibility = Visibility.Collapsed;
            availableUpdate = await updateManager.CheckForUpdatesAsync();
            updateReady = false;
            // After the window closes, no further UI is touched.
            if (lifetime.IsCancellationRequested) return;
            if (availableUpdate is null)
            {
                UpdateBanner.Visibility = Visibility.Collapsed;
                UpdateStateText.Text = "Установлена актуальная версия";
                return;
            }
            UpdateBanner.Visibility = Visibility.Visible;
            UpdateBannerText.Text = $"Доступна DALVETO {availableUpdate.TargetFullRelease.Version}";
            UpdateStateText.Text = "Доступна новая версия. Загрузка не отключает VPN";
            string notes = availableUpdate.TargetFullRelease.NotesMarkdown ?? "";
            // Notes are cut to 8000 characters, then Markdown heading markers at line starts are
            // removed. For example, "## Fixes" becomes "Fixes".
            if (notes.Length > 8000) notes = notes[..8000];
            UpdateNotes.Text = System.Text.RegularExpressions.Regex.Replace(notes, @"(?m)^#{1,6}\s+", "");
            UpdateNotes.Visibility = notes.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch
        {
            availableUpdate = null;
            updateReady = false;
            if (!lifetime.IsCancellationRequested)
            {
                UpdateBanner.Visibility = Visibility.Collapsed;
                UpdateStateText.Text = "Не удалось проверить обновления. Попробуйте позже";
            }
        }
        finally
        {
            updateBusy = false;
            if (!lifetime.IsCancellationRequested) RefreshUpdateControls();
        }
        // In automatic mode a found update is downloaded straight after the check.
        if (availableUpdate is not null && updateSettings.Automatic && !lifetime.IsCancellationRequested)
            await DownloadUpdate();
    }
    private async void CheckUpdatesClick(object sender, RoutedEventArgs e) => await CheckUpdates(false);
    private async void DownloadUpdateClick(object sender, RoutedEventArgs e) => await DownloadUpdate();
    private async Task DownloadUpdate()
    {
        if (updateBusy || availableUpdate is null || updateManager is null || previewMode) return;
        updateBusy = true;
        RefreshUpdateControls();
        try
        {
            string packagesDirectory = Velopack.Locators.VelopackLocator.Current.PackagesDir
                ?? throw new ApiException("Каталог обновлений не найден");
            // Passes the expected release and its path in the packages folder to the source before
            // the download starts.
            await updateSource!.RemoveInvalidCachedPackage(availableUpdate.TargetFullRelease,
                Path.Combine(packagesDirectory, availableUpdate.TargetFullRelease.FileName),
                lifetime.Token);
            // The progress callback runs on the UI thread and does nothing once the window has
            // closed.
            IProgress<int> progress = new Progress<int>(value =>
            {
                if (lifetime.IsCancellationRequested) return;
                UpdateStateText.Text = $"Скачиваем обновление: {value}%";
                UpdateBannerText.Text = $"Загрузка DALVETO {availableUpdate.TargetFullRelease.Version} · {value}%";
            });
            await updateManager.DownloadUpdatesAsync(availableUpdate, progress.Report, lifetime.Token);
            // The download counts as ready only after VerifyReadyUpdate succeeds on the downloaded
            // file.
            await VerifyReadyUpdate();
            updateReady = true;
            UpdateStateText.Text = "Обновление проверено и готово. При установке активный VPN будет штатно отключён";
            UpdateBannerText.Text = $"DALVETO {availableUpdate.TargetFullRelease.Version} готова к установке";
        }
        catch
        {
            if (!lifetime.IsCancellationRequested)
            {
                updateReady = false;
                UpdateStateText.Text = "Не удалось скачать или проверить обновление. Повторите попытку";
            }
        }
        finally
        {
            updateBusy = false;
            if (!lifetime.IsCancellationRequested) RefreshUpdateControls();
        }
    }
    private async Task VerifyReadyUpdate()
    {
        // Verification needs the manager, the source and a known release. If any is missing, the
        // user must check again.
        if (updateManager is null || updateSource is null || availableUpdate is null)
            throw new ApiException("Проверьте обновления заново");
        string packagesDirectory = Velopack.Locators.VelopackLocator.Current.PackagesDir
            ?? throw new ApiException("Каталог обновлений не найден");
        await updateSource.VerifyDownloaded(availableUpdate.TargetFullRelease,
            Path.Combine(packagesDirectory, availableUpdate.TargetFullRelease.FileName),
            lifetime.Token);
    }
    private async void UpdateBannerClick(object sender, RoutedEventArgs e)
    {
        if (updateReady) await ApplyUpdate();
        else await DownloadUpdate();
    }
    private async void ApplyUpdateClick(object sender, RoutedEventArgs e) => await ApplyUpdate();
    private async Task ApplyUpdate()
    {
        // Applying needs a verified download and no other window operation running.
        if (updateBusy || working || !updateReady || updateManager is null || availableUpdate is null || previewMode) return;
        updateBusy = true;
        // Busy locks the account and connect controls while the update is installed.
        Busy(true);
        RefreshUpdateControls();
        try
        {
            // Checks the package again right before applying, not only after the download.
            await VerifyReadyUpdate();
            UpdateStateText.Text = "Отключаем VPN перед установкой…";
            if (tunnel.IsActive) await tunnel.Disconnect();
            // Refuses to apply while a tunnel is still up or the kill switch is active.
            if (tunnel.IsActive || GuardStatus.Read().Active)
                throw new ApiException("Перед обновлением восстановите обычный интернет или завершите активный VPN");
            // Routing rules are backed up under the current version before the installer runs.
            UpdateSettings.BackupRouting(updateManager.CurrentVersion?.ToString() ?? UpdatePolicy.Version);
            UpdateStateText.Text = "Устанавливаем обновление. DALVETO перезапустится";
            // Both flags let OnClosing pass straight through when the updater closes the app.
            exitRequested = true;
            allowClose = true;
            updateManager.ApplyUpdatesAndRestart(availableUpdate.TargetFullRelease);
        }
        catch (Exception error)
        {
            // On failure the exit flags are reset and the found update is discarded, so the next
            // attempt starts with a fresh check.
            exitRequested = false;
            allowClose = false;
            availableUpdate = null;
            updateReady = false;
            if (!lifetime.IsCancellationRequested)
            {
                UpdateBanner.Visibility = Visibility.Collapsed;
                UpdateStateText.Text = error is ApiException ? error.Message
                    : "Обновление остановлено. Текущая версия сохранена; проверьте обновления заново";
            }
        }
        finally
        {
            updateBusy = false;
            Busy(false);
            RefreshUpdateControls();
        }
    }
    private void UpdatePreferencesChanged(object sender, RoutedEventArgs e)
    {
        if (initializingUpdates || previewMode || updateBusy) return;
        try
        {
            string selectedChannel = BetaUpdates.IsChecked == true ? "beta" : "stable";
            // A channel switch drops any update already found and rebuilds the manager for the new
            // channel.
            bool channelChanged = updateSettings.Channel != selectedChannel;
            updateSettings.Automatic = AutomaticUpdates.IsChecked == true;
            updateSettings.Channel = selectedChannel;
            // Settings are saved before the manager is rebuilt, so a save failure leaves the
            // current manager in place.
            updateSettings.Save();
            if (channelChanged)
            {
                availableUpdate = null;
                updateReady = false;
                UpdateBanner.Visibility = Visibility.Collapsed;
                CreateUpdateManager();
            }
            RefreshUpdateControls();
            if (updateSettings.Automatic) _ = CheckUpdates(quiet: true);
        }
        catch
        {
            UpdateStateText.Text = "Не удалось сохранить настройки обновлений";
        }
    }
    private void OpenUpdatesWebsite(object sender, RoutedEventArgs e)
    {
        if (previewMode) return;
        try
        {
            Process.Start(new ProcessStartInfo(
                "https://updates.vpn-client.example/")
            { UseShellExecute = true });
        }
        catch { UpdateStateText.Text = "Откройте updates.vpn-client.example в браузере"; }
    }
    private void StopUpdates()
    {
        updateTimer.Stop();
        updateSource?.Dispose();
    }
    #endregion
    #region Колесо мыши
    /// <summary>
    /// PreviewMouseWheel tunnels down from the window, so routing is decided before inner controls
    /// handle the wheel.
    /// </summary>
    private void InitializeWheel() => PreviewMouseWheel += RouteMouseWheel;
    private void RouteMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (e.Handled || e.OriginalSource is not DependencyObject source) return;
        ScrollViewer? target = WheelTarget(source, e.Delta, PageScroll);
        if (target is null) return;
        // One wheel notch is a delta of 120, and each notch scrolls 48 pixels. A delta of +120
        // moves the offset up by 48; −240 moves it down by 96.
        target.ScrollToVerticalOffset(target.VerticalOffset - e.Delta / 120.0 * 48.0);
        e.Handled = true;
    }
    /// <summary>
    /// Walks from the event source up towards the page. If an inner ScrollViewer can still scroll
    /// in that direction, it handles the wheel and null is returned. Otherwise the page scrolls if
    /// it can; a source outside the page gets null.
    /// </summary>
    public static ScrollViewer? WheelTarget(DependencyObject? source, int delta, ScrollViewer page)
    {
        bool reachedPage = false;
        for (DependencyObject? node = source; node is not null; node = Parent(node))
        {
            if (ReferenceEquals(node, page)) { reachedPage = true; break; }
            // An inner viewer that is already at its limit is skipped, so the wheel passes on to
            // the page.
            if (node is ScrollViewer nested && CanScroll(nested, delta)) return null;
        }
        return reachedPage && CanScroll(page, delta) ? page : null;
    }
    public static bool CanScroll(ScrollViewer viewer, int delta)
    {
        if (viewer.ScrollableHeight <= 0) return false;
        // A positive delta scrolls up and needs an offset above 0. A negative delta needs room
        // below the current offset.
        return delta > 0 ? viewer.VerticalOffset > 0 : viewer.VerticalOffset < viewer.ScrollableHeight;
    }
    /// <summary>
    /// Visual and 3D nodes use their visual parent and fall back to the logical one. Other nodes,
    /// such as content elements, use only the logical parent.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject node) => node is Visual or System.Windows.Media.Media3D.Visual3D
        ? System.Windows.Media.VisualTreeHelper.GetParent(node) ?? System.Windows.LogicalTreeHelper.GetParent(node)
        : System.Windows.LogicalTreeHelper.GetParent(node);
    #endregion
}
