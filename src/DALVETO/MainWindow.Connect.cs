/*
 * Drives the power button and the kill-switch controls. HandlePower either disconnects an active
 * tunnel or tries candidate profiles one by one. Progress events from the tunnel service go to
 * UpdateTunnel, which updates the button, tray, session panel and error card. PresentState caches
 * the last state it drew, so repeated events do not restyle the button. RefreshPower and
 * RefreshGuard recompute what is enabled from tunnel.IsActive, working and authenticated after
 * each change. Restoring the internet and the guard test use tunnel.Control inside the same Busy
 * and RefreshGuard bracket.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Dalveto.Desktop.Core;

namespace Dalveto.Desktop;

public partial class MainWindow
{
    void PowerClick(object sender, RoutedEventArgs e) => HandlePower();

    /// <summary>Кнопка питания и трей: отключает активный туннель или подключает выбранный профиль («Авто» — по очереди).</summary>
    async void HandlePower()
    {
        if (previewMode) { Status("Демонстрация · VPN не подключается"); return; }
        // An active tunnel takes priority: this click disconnects and never starts a new
        // connection.
        if (tunnel.IsActive)
        {
            try
            {
                PresentState("disconnecting");
                await tunnel.Disconnect();
            }
            catch (Exception error) { Handle(error); }
            finally { RefreshPower(); RefreshGuard(); }
            return;
        }
        // Blocks repeated clicks while Busy, and blocks connecting before sign-in or before a
        // profile bundle has been loaded.
        if (working || !authenticated || bundle is null) return;
        Busy(true);
        try
        {
            ShowError(null);
            // In Auto mode the candidates come in order from AutoPreferredBusyAware. That call may
            // return an empty list after showing its own key-busy error. Otherwise the list holds
            // only the selected profile, or nothing.
            List<VpnProfile> candidates = AutoMode ? await AutoPreferredBusyAware(lifetime.Token)
                : ProfileList.SelectedItem is VpnProfile selected ? [selected] : [];
            if (candidates.Count == 0)
            {
                // In Auto mode the reason for an empty list has already been reported, so only
                // manual mode needs this prompt.
                if (!AutoMode) Status("Выберите профиль");
                return;
            }
            // A manual choice of a shared-key protocol that is not SelfHost is checked against
            // other devices first. If the key is in use, the user sees a key-busy card and no
            // connection is attempted.
            if (!AutoMode && KeyUsage.SharedKey(candidates[0].Protocol) && !candidates[0].SelfHost && await KeyIsBusy(lifetime.Token))
            {
                PresentState("error");
                TunnelStatus.Text = KeyGuard.Message(candidates[0].ProtocolLabel);
                ShowError(ErrorCard.Create(ErrorKind.KeyBusy, null, candidates[0].ProtocolLabel, AvailableProtocols(), true));
                return;
            }
            // Rules are read from disk at connect time, so changes in the routing editor that were
            // not saved are not sent.
            var rules = SplitStore.Load();
            // Подключение уходит с сохранёнными правилами: просьба переподключиться выполнена.
            if (RoutingSaveState.Text.StartsWith("Сохранено. Переподключитесь", StringComparison.Ordinal)) RoutingSaveState.Text = "Сохранено";
            // Candidates are tried in order, and the first successful Connect returns at once.
            // Example with three candidates: a non-authorization ApiException on the first posts a
            // status note and moves on to the second. A failure on the last one skips the catch
            // filter and reaches Handle.
            for (var index = 0; index < candidates.Count; index++)
            {
                var profile = candidates[index];
                if (AutoMode) ShowAutoChoice(profile);
                try
                {
                    // Progress<T> captures the UI synchronization context when it is created, so
                    // UpdateTunnel runs on the UI thread.
                    await tunnel.Connect(SessionToken(), profile.Id, rules, new Progress<TunnelEvent>(UpdateTunnel), lifetime.Token, profileStore.ServerUnavailable);
                    return;
                }
                catch (ApiException error) when (index + 1 < candidates.Count && !error.Unauthorized && !tunnel.IsActive)
                {
                    // The filter only continues the loop when another candidate remains, the error
                    // is not an authorization failure and no tunnel became active. Any other error
                    // leaves the loop.
                    Status($"{profile.ProtocolLabel} не подключился · пробуем {candidates[index + 1].ProtocolLabel}");
                }
            }
        }
        catch (Exception error) { Handle(error); }
        finally
        {
            // Also runs on the early returns above, so the working flag is always cleared.
            Busy(false);
            RefreshGuard();
        }
    }

    /// <summary>Занят ли общий ключ аккаунта (AmneziaWG 3.1) другим устройством.</summary>
    async Task<bool> KeyIsBusy(CancellationToken ct)
    {
        // Only the first auto-eligible shared-key profile is checked. If the bundle has none, the
        // key is treated as free.
        var shared = bundle?.Profiles.FirstOrDefault(p => p.AutoEligible && KeyUsage.SharedKey(p.Protocol));
        if (shared is null) return false;
        return await KeyGuard.Busy(api, shared.Protocol, KeyUsage.Default, ct);
    }

    /// <summary>Ход подключения из сетевого сервиса.</summary>
    void UpdateTunnel(TunnelEvent update)
    {
        lastTunnelState = update.State;
        PresentState(update.State);
        TunnelStatus.Text = update.Message;
        // Each event is logged together with the split settings that are currently loaded.
        DiagnosticLog.Record(update, split);
        UpdateTray(update.State);
        var now = DateTimeOffset.UtcNow;
        if (update.State is "connected" or "limited")
        {
            // ??= keeps the first timestamp across repeated connected or limited events. It is
            // reset only by stopped, checked or a failure state below.
            sessionStarted ??= now;
            latestSessionUpdate = update;
            // Each live event adds its rx and tx counters with the current time to the speed
            // tracker.
            speed.Add(now, update.Rx, update.Tx);
            // A limited state keeps any error card already shown. Only a full connection clears
            // it.
            if (update.State == "connected") ShowError(null);
            if (clientPreferences.SessionMonitoring) ShowSession(update, now);
        }
        else if (update.State is "stopped" or "checked" || IsFailureState(update.State))
        {
            // Ending a session clears both the start time and the last update, so the next
            // connected event starts a new session.
            sessionStarted = null;
            latestSessionUpdate = null;
            HideSession();
        }
        // A failure state both ends the session above and shows an error card. "blocked" gets its
        // own kind, and every other failure counts as a connection error.
        if (IsFailureState(update.State))
            ShowError(ErrorCard.Create(update.State == "blocked" ? ErrorKind.Blocked : ErrorKind.Connection, update.Message));
        // Selection is re-evaluated after each event because the tunnel state may have changed.
        ProfileList.IsEnabled = ProfilesSelectable;
        RefreshPower();
        RefreshGuard();
    }

    /// <summary>Состояние на кнопке питания.</summary>
    void PresentState(string state)
    {
        // Identical states return early, so FindResource and the label text are not reapplied on
        // every progress tick.
        if (shownState == state) return;
        shownState = state;
        // States not listed here, such as intermediate connection steps, fall through to the
        // connecting label and the accent colour.
        PowerLabel.Text = state switch
        {
            "connected" or "limited" or "recovering" => "Отключить",
            "disconnecting" => "Отключаем…",
            "stopped" or "checked" or "error" or "cleanup-error" or "blocked" => "Подключить",
            _ => "Подключаем…",
        };
        PowerButton.Background = (Brush)FindResource(state switch
        {
            "connected" => "SuccessBrush",
            "limited" or "recovering" or "blocked" => "WarningBrush",
            "error" or "cleanup-error" => "DangerBrush",
            "stopped" or "checked" => "CanvasBrush",
            _ => "AccentBrush",
        });
    }

    /// <summary>Доступность кнопки питания и её подпись без активного туннеля.</summary>
    void RefreshPower()
    {
        // In preview the button stays clickable so it can show the demo message. Otherwise it
        // needs either a tunnel to disconnect, or a signed-in, idle state with at least one
        // profile.
        PowerButton.IsEnabled = previewMode || tunnel.IsActive || (authenticated && !working && bundle is { Profiles.Count: > 0 });
        // Resets a connecting label that PresentState may have left, once no tunnel and no
        // operation remain.
        if (!previewMode && !working && !tunnel.IsActive) PowerLabel.Text = "Подключить";
        // The accessible name follows the tunnel state directly, not the visual label.
        System.Windows.Automation.AutomationProperties.SetName(PowerButton, tunnel.IsActive ? "Отключить VPN" : "Подключить VPN");
    }

    void InitializePowerMotion()
    {
        // With the origin at the centre, the button scales around its middle instead of its
        // top-left corner.
        PowerButton.RenderTransformOrigin = new Point(0.5, 0.5);
        PowerButton.RenderTransform = new ScaleTransform(1, 1);
    }

    /// <summary>Нажатие и наведение: плавный масштаб кнопки питания.</summary>
    void ScalePower(double scale)
    {
        // Returns when the ScaleTransform from InitializePowerMotion is not in place.
        if (PowerButton.RenderTransform is not ScaleTransform transform) return;
        // When Windows client-area animations are turned off, the scale is applied instantly.
        if (!SystemParameters.ClientAreaAnimation)
        {
            transform.ScaleX = transform.ScaleY = scale;
            return;
        }
        // Pressing (scale below 1) animates in 90 ms, while release or hover takes 160 ms. One
        // animation object drives both axes, so they stay equal.
        var motion = new DoubleAnimation(scale, TimeSpan.FromMilliseconds(scale < 1 ? 90 : 160)) { EasingFunction = new QuadraticEase() };
        transform.BeginAnimation(ScaleTransform.ScaleXProperty, motion);
        transform.BeginAnimation(ScaleTransform.ScaleYProperty, motion);
    }

    void ShowError(ErrorCard? card)
    {
        // The current card is kept in errorCard. Passing null hides the panel and leaves the old
        // texts in the hidden controls.
        errorCard = card;
        ErrorPanel.Visibility = card is null ? Visibility.Collapsed : Visibility.Visible;
        if (card is null) return;
        ErrorTitle.Text = card.Title;
        ErrorDetail.Text = card.Detail;
        ErrorAction.Text = card.Action;
    }

    /// <summary>Пока Kill Switch блокирует интернет без туннеля, предлагается восстановить обычный интернет.</summary>
    void RefreshGuard()
    {
        // The restore button is shown only when the kill switch is active and no tunnel is
        // running. guardTimer refreshes this every two seconds.
        RestoreInternetButton.Visibility = !previewMode && !tunnel.IsActive && guardActive() ? Visibility.Visible : Visibility.Collapsed;
        // Both guard actions are disabled during other work or while connected.
        RestoreInternetButton.IsEnabled = GuardTestButton.IsEnabled = !working && !tunnel.IsActive;
    }

    async void RestoreInternet(object sender, RoutedEventArgs e)
    {
        if (working || tunnel.IsActive) return;
        Busy(true);
        // Each service message replaces the status text as it arrives. Failures go to Handle.
        try { await tunnel.Control("restore-internet", new Progress<TunnelEvent>(update => Status(update.Message)), lifetime.Token); }
        catch (Exception error) { Handle(error); }
        finally
        {
            Busy(false);
            RefreshGuard();
        }
    }

    async void TestGuard(object sender, RoutedEventArgs e)
    {
        if (previewMode) { GuardTestText.Text = "Демонстрация · проверка не запускается"; return; }
        if (working || tunnel.IsActive) return;
        Busy(true);
        GuardTestText.Text = "Проверяем защиту…";
        // Service messages go to the guard test text. An ApiException shows its message there as
        // well, instead of going through the general handler.
        try { await tunnel.Control("guard-test", new Progress<TunnelEvent>(update => GuardTestText.Text = update.Message), lifetime.Token); }
        catch (ApiException error) { GuardTestText.Text = error.Message; }
        catch (Exception error) { Handle(error); }
        finally
        {
            Busy(false);
            RefreshGuard();
        }
    }

    void SelectedProfileChanged(object sender, SelectionChangedEventArgs? e)
    {
        // The selection is previewed in the status text only while idle, so live tunnel messages
        // are never overwritten.
        if (!tunnel.IsActive && !working && ProfileList.SelectedItem is VpnProfile profile)
            TunnelStatus.Text = (AutoMode ? "«Авто» · " : "") + profile.FullTitle + " · VPN отключён";
        RefreshPower();
    }

    static async Task ShowResult(VpnProfile profile, Task<ProbeResult> probe)
    {
        // Stores the probe's text, failure flag and latency on the profile. The explanation
        // depends on whether the node answered from the current network.
        var result = await probe;
        profile.SetAvailability(result.Text, result.Failed
            ? "Узел не ответил из текущей сети; подключение всё равно можно попробовать"
            : "Проверено из текущей сети до подключения DALVETO", result.Failed, result.Ms);
    }

    void ToggleAuto()
    {
        if (working || tunnel.IsActive) return;
        // Only flips the Auto checkbox, and only while idle and disconnected.
        AutoOption.IsChecked = !AutoMode;
    }

    void ExitFromTray()
    {
        // Set before Close so OnClosing treats this as a real exit rather than hiding the window
        // to the tray.
        exitRequested = true;
        Close();
    }
}
