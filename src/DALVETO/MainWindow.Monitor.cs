/*
 * Drives the monitoring and helper parts of the main window: the live session card with its speed
 * chart, the periodic service-rules refresh, the site route check, the support-report dialog and
 * the notification-area icon with its menu. Tunnel updates reach ShowSession, which starts a
 * dispatcher timer for the text and, where animation is allowed, a per-frame handler that redraws
 * the chart. HideSession undoes all of that and clears the shared speed history, so the next
 * tunnel's curve starts empty. The preview loaders fill the same fields with fixed demo data, and
 * previewMode keeps timers, the network and the tray out of the way.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Documents.DocumentStructures;
using System.Windows.Markup;
using System.Threading;
using DrawingIcon = System.Drawing.Icon;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingSize = System.Drawing.Size;
using WindowsFormsBalloonTipIcon = System.Windows.Forms.ToolTipIcon;
using WindowsFormsContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using WindowsFormsCursor = System.Windows.Forms.Cursor;
using WindowsFormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using WindowsFormsToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using WindowsFormsToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using WindowsFormsToolTipIcon = System.Windows.Forms.ToolTipIcon;
using Dalveto.Desktop.Core;

namespace Dalveto.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds fixed demo data for the self-host screens from the mode string, then shows it through
    /// PresentSelfhost. "selfhost" gets a server with a tenant and four keys, "selfhost-install"
    /// gets a running install job and no tenant, and "selfhost-offer" ends up with no active plan.
    /// </summary>
    private void LoadSelfhostPreview(string mode)
    {
        var now = DateTimeOffset.UtcNow;
        selfhost = new SelfhostInfo
        {
            Active = true,
            PaidUntil = now.AddDays(24),
            Price = 750,
            Days = 30,
            Server = mode == "selfhost",
            Kind = "own",
            Prices = new() { ["own"] = 750, ["managed"] = 1500 },
            Install = mode == "selfhost-install"
                ? new SelfhostJob("running", "Ставим AmneziaWG 3.1 в контейнере")
                : null,
        };
        // Only the "selfhost" mode gets a tenant. Every other mode leaves tenant null, so the
        // screen has no key list to show.
        tenant = mode == "selfhost"
            ? new TenantResponse(
                new TenantInfo("Дача", "active", true, now.AddDays(24), 20,
                    new TenantNode(true),
                    new TenantTraffic(48_318_382_080, 2_199_023_255_552),
                    new TenantRelay("home.example", 40000, "relay.example", "relay.example", ["relay.example", "203.0.113.10", "203.0.113.20", "203.0.113.30"], false)),
                [
                    new TenantKey(1, "Мама, телефон", "10.8.1.2", now.AddMinutes(-1).ToUnixTimeSeconds(), 734_003_200, 52_428_800),
                    new TenantKey(2, "Папа, ноутбук", "10.8.1.3", now.AddHours(-5).ToUnixTimeSeconds(), 1_288_490_188, 104_857_600, KeyStatus: "paused"),
                    new TenantKey(4, "Гость", "10.8.1.5", ExpiresAt: now.AddDays(6)),
                    new TenantKey(3, "Брат, AmneziaVPN", "10.8.1.4", Kind: "amnezia"),
                ])
            : null;
        // A non-destructive copy that turns the paid plan built above into a not-yet-bought offer.
        // For "selfhost-offer" Server and Install were already false and null; Active, Kind and
        // PaidUntil are cleared here.
        if (mode == "selfhost-offer") selfhost = selfhost with { Active = false, Server = false, Kind = null, PaidUntil = null };
        PresentSelfhost();
    }

    /// <summary>
    /// The Tick handler is attached even in preview, but there the timer is never started and no
    /// first refresh runs.
    /// </summary>
    private void InitializeServiceRules()
    {
        serviceRulesTimer.Tick += async (_, _) => await RefreshServiceRules(false);
        if (previewMode) return;
        serviceRulesTimer.Start();
        // The first check is fired and not awaited, so startup does not wait on the network. Its
        // exceptions are handled inside RefreshServiceRules.
        _ = RefreshServiceRules(false);
    }

    /// <summary>
    /// The timer passes force false and the button passes true; force goes straight to
    /// ServiceRules.Refresh. A call that arrives while another is running, in preview, or after
    /// shutdown has begun returns at once without touching the UI.
    /// </summary>
    private async Task RefreshServiceRules(bool force)
    {
        if (previewMode || serviceRulesBusy || lifetime.IsCancellationRequested) return;
        serviceRulesBusy = true;
        RulesUpdateButton.IsEnabled = false;
        RulesStatusText.Text = "Проверяем правила сервисов…";
        try
        {
            // Rules are cached per user under LocalApplicationData\MivaVan\DALVETO\routes.
            var cache = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MivaVan", "DALVETO", "routes");
            // The status joins the text Refresh returns with a suffix. While the tunnel is up, new
            // rules only take effect after reconnecting.
            RulesStatusText.Text =
                await ServiceRules.Refresh(cache, force, lifetime.Token) +
                (tunnel.IsActive
                    ? " · применятся после переподключения"
                    : " · автоматическая проверка раз в сутки");
        }
        catch (OperationCanceledException){}
        catch { RulesStatusText.Text = "Используются проверенные правила · повторим проверку позже"; }
        finally
        {
            // The busy flag is cleared on every path, so a failed check never blocks later ones.
            // The button stays disabled once the window's lifetime is cancelled.
            serviceRulesBusy = false;
            if (!lifetime.IsCancellationRequested) RulesUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The manual button forces a refresh. It is still ignored while a timer-driven check is in
    /// progress.
    /// </summary>
    private async void UpdateServiceRules(object sender, RoutedEventArgs e) =>
        await RefreshServiceRules(true);

    private void InitializeSession()
    {
        // The timer only refreshes the text. When animation is off, RefreshSession also redraws
        // the chart on each tick.
        sessionTimer.Tick += (_, _) => RefreshSession(DateTimeOffset.UtcNow);
        SpeedChart.SizeChanged += (_, _) =>
        {
            // A resize redraws at once without easing, so the curve fits the new size instead of
            // sliding toward it.
            if (SessionCard.Visibility == Visibility.Visible)
                DrawSpeed(DateTimeOffset.UtcNow, false);
        };
        // Frames live on the UI dispatcher; leaving it with animation live leaks frame requests.
        Closed += (_, _) => StopChartAnimation();
    }

    private void SessionMonitoringChanged(object sender, RoutedEventArgs e)
    {
        // Set while the code itself changes IsChecked, so the Checked/Unchecked event raised by
        // that change does not save again.
        if (initializingClientOptions) return;
        var previous = clientPreferences.SessionMonitoring;
        clientPreferences.SessionMonitoring = SessionMonitoringOption.IsChecked == true;
        if (!previewMode)
        {
            // A preference that cannot be written must not masquerade as working state — the display
            // and the remembered value are the same act, and neither changes until the write lands.
            try
            {
                clientPreferences.Save();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Rolls back both the stored value and the checkbox. The flag is set around the
                // assignment because setting IsChecked raises this handler again.
                clientPreferences.SessionMonitoring = previous;
                initializingClientOptions = true;
                SessionMonitoringOption.IsChecked = previous;
                initializingClientOptions = false;
                Status("Не удалось сохранить настройку мониторинга сессии");
                return;
            }
        }
        // The card only appears if a tunnel update has already arrived; otherwise turning
        // monitoring on just waits for the next one.
        if (clientPreferences.SessionMonitoring && latestSessionUpdate is { } update)
            ShowSession(update, DateTimeOffset.UtcNow);
        else HideSession();
    }

    /// <summary>
    /// Stops the timer and the per-frame handler, hides both panels and clears the speed history,
    /// the chart geometry and the byte totals, so the next ShowSession starts empty.
    /// </summary>
    private void HideSession()
    {
        sessionTimer.Stop();
        StopChartAnimation();
        SessionCard.Visibility = SessionPanel.Visibility = Visibility.Collapsed;
        // A new tunnel's peer reports a fresh handshake; the old one must not colour it.
        sessionHandshake = 0;
        // Resetting the shown peak means the next session's first scale is taken from its own
        // samples.
        shownPeak = 0;
        speed.Reset();
        DownLine.Data = UpLine.Data = DownFill.Data = null;
        ReceivedText.Text = SentText.Text = "—";
    }

    /// <summary>
    /// Called with each tunnel update and when monitoring is switched on. It is safe to call
    /// repeatedly: the timer and the animation start only once.
    /// </summary>
    private void ShowSession(TunnelEvent update, DateTimeOffset now)
    {
        // An update with both counters at zero leaves the last totals on screen instead of showing
        // 0 B.
        if (update.Rx > 0 || update.Tx > 0)
        {
            ReceivedText.Text = TenantFormat.Bytes(update.Rx);
            SentText.Text = TenantFormat.Bytes(update.Tx);
        }
        // 0 means "no handshake" (wg show) — keep the last known one rather than erase it.
        if (update.Handshake > 0) sessionHandshake = update.Handshake;
        SessionCard.Visibility = SessionPanel.Visibility = Visibility.Visible;
        // IsEnabled doubles as "already running", so repeated updates do not restart the
        // one-second cadence.
        if (!previewMode && !sessionTimer.IsEnabled)
            sessionTimer.Start();
        StartChartAnimation();
        RefreshSession(now);
    }

    /// <summary>
    /// Without a session start time there is nothing to time, so nothing is updated.
    /// </summary>
    private void RefreshSession(DateTimeOffset now)
    {
        if (sessionStarted is not { } started) return;
        // speed.Last is null until a sample exists; then both speed labels and chips show a dash.
        var sampled = speed.Last;
        var down = sampled is null ? "—" : SpeedHistory.Format(sampled.DownBytesPerSecond);
        var up = sampled is null ? "—" : SpeedHistory.Format(sampled.UpBytesPerSecond);
        DownLabel.Text = "↓ " + down;
        UpLabel.Text = "↑ " + up;
        // The handshake row is only shown when the selected profile's protocol is "awg31".
        var awg = (ProfileList.SelectedItem as VpnProfile)?.Protocol == "awg31";
        HandshakePanel.Visibility = awg ? Visibility.Visible : Visibility.Collapsed;
        HandshakeText.Text = sessionHandshake > 0
            ? SpeedHistory.Ago(DateTimeOffset.FromUnixTimeSeconds(sessionHandshake), now)
            : "нет данных";
        SessionTimeChip.Text = SpeedHistory.FormatDuration(now - started);
        DownChip.Text = "↓ " + down;
        UpChip.Text = "↑ " + up;
        // While the per-frame handler is running it owns chart drawing; otherwise this tick
        // redraws without easing.
        if (!chartAnimated) DrawSpeed(now, false);
    }

    private void StartChartAnimation()
    {
        // Respects the Windows client-area animation setting. With it off, the chart only updates
        // on timer ticks and resizes. The chartAnimated flag keeps the handler from being added
        // twice.
        if (chartAnimated || previewMode || !SystemParameters.ClientAreaAnimation) return;
        chartAnimated = true;
        CompositionTarget.Rendering += RenderChartFrame;
    }

    private void StopChartAnimation()
    {
        // Safe to call repeatedly; the handler is removed only if it was added.
        if (!chartAnimated) return;
        chartAnimated = false;
        CompositionTarget.Rendering -= RenderChartFrame;
    }

    private void RenderChartFrame(object? sender, EventArgs e)
    {
        // A hidden card or a minimized window skips drawing but keeps the subscription, so drawing
        // resumes with no restart.
        if (!SessionCard.IsVisible || WindowState == WindowState.Minimized) return;
        // Rendering fires per display frame; 30 fps is smooth and keeps an idle window cheap.
        var frame = e is RenderingEventArgs rendering ? rendering.RenderingTime : TimeSpan.Zero;
        // With a 60 Hz display, frames come 16.7 ms apart. At 16.7 ms the gap is under 30 and the
        // frame is skipped; at 33.3 ms the chart is drawn, and so on, giving about every second
        // frame. An event with no RenderingEventArgs counts as time zero and never passes the
        // check.
        if (frame - lastFrame < TimeSpan.FromMilliseconds(30)) return;
        lastFrame = frame;
        DrawSpeed(DateTimeOffset.UtcNow, true);
    }

    /// <summary>
    /// ease true lets the vertical scale move gradually toward the current peak via EasePeak; false
    /// snaps to speed.Peak. The chart is drawn at now minus SpeedHistory.Lag, not at the newest
    /// sample.
    /// </summary>
    private void DrawSpeed(DateTimeOffset now, bool ease)
    {
        // Before layout the chart has no size, so a 300×58 fallback keeps the geometry usable.
        var width = SpeedChart.ActualWidth > 0 ? SpeedChart.ActualWidth : 300;
        var height = SpeedChart.ActualHeight > 0 ? SpeedChart.ActualHeight : 58;
        shownPeak = ease
            ? SpeedHistory.EasePeak(shownPeak, speed.Peak)
            : speed.Peak;
        var at = now - SpeedHistory.Lag;
        // The curve lives in a band 3 px below the top and 1 px above the bottom. At height 58 the
        // band is 54, so curve Y from 0 to 54 becomes 3 to 57.
        var top = 3.0;
        var band = height - top - 1;
        DownLine.Data = Chart(true, false);
        UpLine.Data = Chart(false, false);
        DownFill.Data = Chart(true, true);

        // Returns an empty geometry when speed.Curve has nothing to plot, which clears that path.
        Geometry Chart(bool down, bool fill)
        {
            var geometry = new StreamGeometry();
            if (speed.Curve(at, width, band, down, shownPeak) is not { } curve) return geometry;
            using var draw = geometry.Open();
            Point At(ChartPoint point) => new(point.X, top + point.Y);
            // The fill starts on the baseline under the first point and rises to it with an
            // unstroked line. The Bézier segments follow, and the last point drops back to the
            // baseline, so the fill's side edges draw no outline.
            draw.BeginFigure(fill ? new Point(curve.Start.X, top + band) : At(curve.Start), fill, false);
            if (fill) draw.LineTo(At(curve.Start), false, false);
            foreach (var segment in curve.Segments) draw.BezierTo(At(segment.Control1), At(segment.Control2), At(segment.End), true, false);
            if (fill) { draw.LineTo(new Point(curve.Segments[^1].End.X, top + band), false, false); }
            return geometry;
        }
    }

    private void LoadSessionPreview()
    {
        var now = DateTimeOffset.UtcNow;
        long down = 0, up = 0;
        SessionMonitoringOption.IsChecked = true;
        // Forty-three samples 1.5 s apart, from 62 s ago to about now. The running totals grow
        // along two sine waves, so the demo curve rises and falls.
        for (var step = 0; step <= 42; step++)
        {
            down += (long)(900_000 + 650_000 * Math.Sin(step / 4.0) + 300_000 * Math.Sin(step / 1.7));
            up += (long)(90_000 + 50_000 * Math.Cos(step / 3.0));
            speed.Add(now.AddSeconds(-62 + step * 1.5), down, up);
        }
        // A fixed 12 min 34 s start gives the session chip a plausible duration.
        sessionStarted = now.AddMinutes(-12).AddSeconds(-34);
        // The demo update carries the same totals as the last sample and a handshake 14 s old.
        latestSessionUpdate = new TunnelEvent("connected", "Подключено", down, up, now.AddSeconds(-14).ToUnixTimeSeconds());
        ShowSession(latestSessionUpdate, now);
    }
    /// <summary>
    /// Enter runs the same check as the button. It passes the key event as the routed arguments,
    /// and it still works while the button is disabled.
    /// </summary>
    private void SiteInput_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { CheckSite(sender, e); } }

    // The answer is where the web goes when VPN is on, reasoned from what the customer sees.
    private async void CheckSite(object sender, RoutedEventArgs e)
    {
        SiteRouteText.Visibility = Visibility.Visible;
        SiteCheckResult result;
        // Route parses the typed text against the current split settings; text it cannot read
        // throws ApiException, whose message is shown as the detail.
        try { result = SiteCheck.Route(SiteInput.Text, split); }
        catch (ApiException problem)
        {
            SiteRouteText.Text = "Адрес не распознан";
            SiteRouteText.Foreground = (Brush)FindResource("WarningBrush");
            SiteDetailText.Text = problem.Message;
            return;
        }
        SiteRouteText.Text = $"{result.Host}: {result.RouteLabel}";
        // Green only when the site goes through VPN; every other route uses the accent colour.
        SiteRouteText.Foreground = (Brush)FindResource(result.Route == SiteRoute.Vpn ? "SuccessBrush" : "AccentBrush");
        var detail = SiteCheck.Explain(result, split);
        // Reasoning about saved rules must never reason about rules the screen merely displays —
        // and a change the software has not applied must not pretend to have already met the web.
        if (RoutingSaveState.Text.StartsWith("Изменения не сохранены", StringComparison.Ordinal))
            detail += " Несохранённые изменения не учтены.";
        else if (RoutingTunnelActive && RoutingSaveState.Text.StartsWith("Сохранено. Переподключитесь", StringComparison.Ordinal))
            detail += " Правила сохранены, но применятся после переподключения.";
        // One HEAD proves a page answers — measured only while VPN is connected.
        var measurable = tunnel.IsActive && lastTunnelState is "connected" or "limited";
        SiteDetailText.Text = measurable || previewMode ? detail + " Измеряем время ответа…" : detail + " Время ответа измеряется при включённом VPN.";
        // Preview replaces the "measuring" text at once and never reaches the network.
        if (previewMode) { SiteDetailText.Text = detail + " Демонстрация · сеть не вызывается."; return; }
        if (!measurable) return;
        // A new check cancels the one still running. Because the source is linked to the window
        // lifetime, closing the window cancels it too.
        siteCheck?.Cancel();
        siteCheck?.Dispose();
        siteCheck = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var cancel = siteCheck.Token;
        SiteCheckButton.IsEnabled = false;
        try
        {
            // The probe goes out directly, with no proxy and no redirects, and the handler is
            // disposed when the probe ends.
            using var handler = new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false };
            var probe = await SiteCheck.Probe(handler, result.Host, cancel);
            // A cancelled probe writes nothing, so a newer check's text is never overwritten by an
            // older result.
            if (!cancel.IsCancellationRequested) SiteDetailText.Text = detail + " HEAD: " + probe.Text + ".";
        }
        catch (OperationCanceledException) { }
        finally { SiteCheckButton.IsEnabled = true; }
    }

    private void SendSupportReport(object sender, RoutedEventArgs e)
        => OpenSupportReport();

    /// <summary>
    /// Diagnostics only ever leave on the customer's explicit send. Gathering needs the very
    /// access that is unreliable, so it happens here — and on failure nothing is sent at all.
    /// </summary>
    private void OpenSupportReport()
    {
        // The checks run in order: preview, member mode, sign-in, then logging. Only the last one
        // can lead to the dialog.
        if (previewMode) { Status("Демонстрация · диагностика не отправляется"); return; }
        if (MemberMode)
        {
            // The same boundary the server enforces: there is no ticket path for members.
            Status("С вопросами о подключении — к владельцу сервера, который выдал вам код");
            return;
        }
        if (!authenticated) { Status("Войдите в DALVETO, чтобы отправить диагностику в поддержку"); return; }
        // Without logging there is nothing to read. A null from SupportReport.Read likewise means
        // there is nothing to send yet.
        var report = DiagnosticLog.Enabled ? SupportReport.Read(DiagnosticLog.PathName) : null;
        if (report is null)
        {
            var detail = DiagnosticLog.Enabled
                ? "Сведений о подключении пока нет.\n\nПопробуйте подключиться ещё раз, затем снова нажмите «Сообщить о проблеме»."
                : "Чтобы поддержка увидела, что происходит при подключении, DALVETO нужно записывать сведения о подключении.\n\nВключить запись? Затем попробуйте подключиться ещё раз и снова нажмите «Сообщить о проблеме».";
            if (!DiagnosticLog.Enabled)
            {
                // No records, no diagnostics — support can never be reached without this opt-in.
                if (MessageBox.Show(this, detail, "Сообщить о проблеме",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // Ticks the logging option after the customer says yes, and asks for a new
                // connection attempt before reporting.
                LoggingOption.IsChecked = true;
                Status("Запись включена. Попробуйте подключиться, затем сообщите о проблеме");
                return;
            }

            // Logging is already on but has nothing yet, so the customer is only told to reconnect
            // and try again.
            MessageBox.Show(this, detail, "Сообщить о проблеме", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The form carries the honest framing: the user's words, then the technical report.
        ShowSupportDialog(report);
    }

    private void ShowSupportDialog(string report) => CreateSupportDialog(report).ShowDialog();

    /// <summary>
    /// Builds the dialog in code: six auto-height rows for the title, the note, the label, the
    /// comment box, the counter and the buttons.
    /// </summary>
    private Window CreateSupportDialog(string report)
    {
        var dialog = new Window
        {
            Title = "Сообщить о проблеме", Width = 520, SizeToContent = SizeToContent.Height,
            MinWidth = 400, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = (Brush)FindResource("CanvasBrush"), ShowInTaskbar = false
        };
        // WPF refuses an Owner that has never been shown, so a window still hidden in the tray
        // opens the dialog without one.
        if (IsVisible) dialog.Owner = this;
        var root = new Grid { Margin = new Thickness(20) };
        foreach (var height in new GridLength[] {
            GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto })
            root.RowDefinitions.Add(new RowDefinition { Height = height });
        // The Text helper has just added this block as the last child, which lets the next line
        // make it bold.
        Text("Опишите, что случилось", 0, false, 0).FontSize = 17;
        ((TextBlock)root.Children[^1]).FontWeight = FontWeights.SemiBold;
        Text("Вместе с сообщением в поддержку уйдут сведения о подключении — они помогут быстрее разобраться. Ключи, пароли и посещённые сайты не отправляются.", 1, true, 0);
        Text("Ваше сообщение (необязательно)", 2, false, 8);
        var comment = new TextBox { MaxLength = SupportReport.MaxComment, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, MaxHeight = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(10) };
        System.Windows.Automation.AutomationProperties.SetName(comment, "Комментарий для поддержки");
        Grid.SetRow(comment, 3); root.Children.Add(comment);
        // The counter is the writing aid: it says how much has been said out of what the transport
        // accepts, and turns amber when less than a tenth remains — before HTTP would refuse.
        var state = Text($"0 из {SupportReport.MaxComment}", 4, true, 6);
        comment.TextChanged += (_, _) =>
        {
            // Counts the comment as SupportReport.Comment shapes it, not the raw text. The
            // remainder is clamped at zero, so the shown count never goes past the maximum.
            var left = Math.Max(0, SupportReport.MaxComment - SupportReport.Comment(comment.Text).Length);
            state.Text = $"{SupportReport.MaxComment - left} из {SupportReport.MaxComment}";
            // Turns amber once fewer than 100 characters remain, for example at 99 left.
            state.Foreground = (Brush)FindResource(left < 100 ? "WarningBrush" : "MutedBrush");
        };
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        var send = new Button { Content = "Отправить", Style = (Style)FindResource("PrimaryButton"), Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancel = new Button { Content = "Отмена", IsCancel = true };
        actions.Children.Add(send); actions.Children.Add(cancel); Grid.SetRow(actions, 5); root.Children.Add(actions);
        cancel.Click += (_, _) => dialog.Close();
        // The dialog closes first and the send runs without being awaited. The shaped comment goes
        // along separately and is also merged into the report text.
        send.Click += (_, _) => { dialog.Close(); _ = SendSupport(SupportReport.Comment(comment.Text), SupportReport.With(report, comment.Text), "Диагностика отправлена"); };
        dialog.Content = root;
        return dialog;

        // Muted text uses BodyText with MutedBrush, other text WrappingText with TextBrush. Each
        // block is placed in its row, added to root, and returned for further styling.
        TextBlock Text(string value, int row, bool muted, double top)
        { var text = new TextBlock { Text = value, Style = (Style)FindResource(muted ? "BodyText" : "WrappingText"), Foreground = (Brush)FindResource(muted ? "MutedBrush" : "TextBrush"), Margin = new Thickness(0, top, 0, 0) }; Grid.SetRow(text, row); root.Children.Add(text); return text; }
    }

    internal void AllowSystemShutdown() => allowClose = true;

    private void InitializeTray()
    {
        if (previewMode) return;
        // The clone kept in trayIcon outlives both the resource stream and the original icon,
        // which are disposed when this method returns.
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("Dalveto.Brand.Icon")!;
        using var original = new DrawingIcon(stream);
        trayIcon = (DrawingIcon)original.Clone();
        var menu = new WindowsFormsContextMenuStrip();
        menu.Items.Add("Открыть DALVETO", null, (_, _) => RestoreFromTray());
        trayToggle = new WindowsFormsToolStripMenuItem("Подключить", null, (_, _) => HandlePower());
        menu.Items.Add(trayToggle);
        // Picking a protocol picks automatic selection off and that protocol — the same intent as
        // one card click upstream, never a new mode of its own.
        var protocols = new WindowsFormsToolStripMenuItem("Протокол");
        trayAuto = new WindowsFormsToolStripMenuItem("Авто", null, (_, _) => ToggleAuto());
        protocols.DropDownItems.Add(trayAuto);
        protocols.DropDownItems.Add(new WindowsFormsToolStripSeparator());
        // One menu item per protocol, in AutoSelect.Order. The label falls back to the raw key
        // when DesignTokens has none. Each item is kept in trayProtocols so UpdateTrayMenu can
        // enable and check it later.
        foreach (var choice in AutoSelect.Order)
        {
            var item = new WindowsFormsToolStripMenuItem(
                DesignTokens.Protocols.TryGetValue(choice, out var token) ? token.Label : choice, null,
                (_, _) => SelectProtocolFromTray(choice));
            protocols.DropDownItems.Add(item);
            trayProtocols.Add((item, choice));
        }
        menu.Items.Add(protocols);
        menu.Items.Add(new WindowsFormsToolStripSeparator());
        menu.Items.Add("Завершить работу", null, (_, _) => ExitFromTray());
        // Menu state is rebuilt each time it opens rather than tracked on every change.
        menu.Opening += (_, _) => UpdateTrayMenu();
        // trayLook records the look the icon starts with, "off".
        tray = new WindowsFormsNotifyIcon { Icon = TrayIcon("off"), Text = "DALVETO · VPN отключён", Visible = true, ContextMenuStrip = menu };
        trayLook = "off";
        tray.DoubleClick += (_, _) => RestoreFromTray();
        // The window handle exists only after SourceInitialized, so the message hook is attached
        // there.
        SourceInitialized += (_, _) =>
        {
            traySource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            traySource?.AddHook(TrayMessage);
        };
    }

    private void UpdateTrayMenu()
    {
        // Nothing to update until InitializeTray has created the items, and in preview it never
        // does.
        if (trayToggle is null || trayAuto is null) return;
        trayToggle.Text = tunnel.IsActive ? "Отключить" : "Подключить";
        trayToggle.Enabled = PowerButton.IsEnabled && authenticated;
        // Protocol choice is locked while a request is running or the tunnel is up, the same rule
        // SelectProtocolFromTray checks.
        var canSelect = !working && !tunnel.IsActive;
        trayAuto.Checked = AutoMode;
        trayAuto.Enabled = canSelect && authenticated;
        var selected = (ProfileList.SelectedItem as VpnProfile)?.Protocol;
        foreach (var (item, protocol) in trayProtocols)
        {
            // A protocol counts as offered only if the loaded bundle has an auto-eligible profile
            // for it. With no bundle every protocol item is disabled.
            var offered = bundle?.Profiles.Any(p => p.Protocol == protocol && p.AutoEligible) == true;
            item.Enabled = canSelect && offered;
            item.Checked = !AutoMode && offered && selected == protocol;
        }
    }

    /// <summary>Selecting a protocol here is the same act as clicking its card: automatic
    /// choice off, select that protocol. Ignored while a connection or request is in flight.</summary>
    private void SelectProtocolFromTray(string protocol)
    {
        // Checks the same conditions as the menu again, because the menu's state may be out of
        // date by the time an item is clicked.
        var profile = bundle?.Profiles.FirstOrDefault(p => p.Protocol == protocol && p.AutoEligible);
        if (profile is null || working || tunnel.IsActive) return;
        // Automatic choice is switched off before the profile is selected, matching a card click.
        AutoOption.IsChecked = false;
        ProfileList.SelectedValue = profile.Id;
        Status($"Выбран {profile.ProtocolLabel}");
    }

    private nint TrayMessage(nint window, int message, nint w, nint l, ref bool handled)
    {
        // Only the message whose number is InstanceGate.ShowMessage is handled. It brings the
        // window back; every other message passes through untouched.
        if (message == InstanceGate.ShowMessage) { RestoreFromTray(); handled = true; }
        return nint.Zero;
    }

    private void NotifyHiddenToTray()
    {
        // The balloon appears at most once per window lifetime, and never without a tray icon.
        if (tray is null || hiddenNoticeShown) return;
        hiddenNoticeShown = true;
        // Shown for 4 seconds, with wording that says whether VPN keeps running.
        tray.ShowBalloonTip(4000, "DALVETO работает в трее",
            tunnel.IsActive
                ? "VPN продолжает работать. Завершить работу — в меню значка у часов."
                : "Завершить работу — в меню значка у часов.",
            WindowsFormsBalloonTipIcon.Info);
    }

    private void RestoreFromTray()
    {
        // Show alone leaves a minimized window minimized, so the state is restored before the
        // window is activated.
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }
}
