using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Dalveto.Desktop.Core;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace Dalveto.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Offline demo: builds fake data for the given mode and never calls the API. Several blocks
    /// below can apply to one mode, so their order matters.
    /// </summary>
    private void LoadPreview(string mode)
    {
        // "compact" only resizes the window, then continues as a normal signed-in demo.
        if (mode == "compact")
        {
            Width = 430;
            Height = 820;
            AdaptLayout();
        }
        // The login demo stops here, before any signed-in state is set, so this status is the one
        // left showing.
        if (mode == "login")
        {
            Status("Демонстрация интерфейса · без сети");
            return;
        }
        authenticated = true;
        ShowSignedIn();
        // Every demo profile expires on the same fixed date, so expiry text does not change
        // between runs.
        bundle = new ProfileBundle(new Owner(0, "Демо-аккаунт"), new(), [
            new() { Id = "awg31", Protocol = "awg31", ExpiresAt = new DateTimeOffset(2027, 4, 12, 0, 0, 0, TimeSpan.Zero) },
            new() { Id = "vless", Protocol = "vless", ExpiresAt = new DateTimeOffset(2027, 4, 12, 0, 0, 0, TimeSpan.Zero) },
            new() { Id = "hysteria2", Protocol = "hysteria2", ExpiresAt = new DateTimeOffset(2027, 4, 12, 0, 0, 0, TimeSpan.Zero) },
            new() { Id = "awg", Protocol = "awg", ExpiresAt = new DateTimeOffset(2027, 4, 12, 0, 0, 0, TimeSpan.Zero) }
        ], []).Visible();
        ProfileList.ItemsSource = bundle.Profiles;
        ProfileList.SelectedIndex = 0;
        foreach (var profile in bundle.Profiles)
        {
            // Baseline: vless shows 45 ms and every other protocol 24 ms. The auto block below
            // overwrites some of these.
            profile.SetAvailability(profile.Protocol == "vless" ? "Демо TCP · 45 мс" : "Демо узел · 24 мс", "Демонстрационные данные; сеть не вызывается", false, profile.Protocol == "vless" ? 45 : 24);
        }
        if (mode == "auto")
        {
            // A null time marks the first profile as not answering, so the auto demo includes a
            // failed candidate.
            bundle.Profiles[0].SetAvailability("Пинг не отвечает", "Демонстрационные данные; сеть не вызывается", false, null);
            bundle.Profiles[1].SetAvailability("Демо TCP · 31 мс", "Демонстрационные данные; сеть не вызывается", false, 31);
            bundle.Profiles[2].SetAvailability("Демо узел · 58 мс", "Демонстрационные данные; сеть не вызывается", false, 58);
            // Set in memory only. Nothing in this method saves it.
            clientPreferences.AutoSelect = true;
            ApplyAutoMode();
        }
        RefreshSubscription();
        Subtitle.Text = bundle.User.Name;
        if (mode == "routing") ShowRouting(this, new());
        if (mode == "devices") { ShowSettings(this, new()); LoadDevicesPreview(); }
        if (mode == "settings") ShowSettings(this, new());
        if (mode is "selfhost" or "selfhost-install" or "selfhost-form") { LoadSelfhostPreview(mode); ShowSelfhost(this, new()); }
        if (mode == "selfhost-offer") { ShowHelp(this, new()); LoadSelfhostPreview(mode); }
        if (mode == "member")
        {
            // A new record with a filtered list replaces the bundle, so the list control has to be
            // rebound to it.
            bundle = bundle with { Profiles = bundle.Profiles.Where(p => p.Protocol == "awg31").ToList(), Tenant = new(true) };
            ProfileList.ItemsSource = bundle.Profiles;
            ProfileList.SelectedIndex = 0;
            // Runs after the bundle is replaced because MemberMode reads the current bundle.
            ApplyMemberMode();
            ShowHelp(this, new());
        }
        if (mode == "own")
        {
            var own = new VpnProfile { Id = "selfhost", Protocol = "awg31", Name = "Мой сервер · Дача", SelfHost = true, ExpiresAt = new(2027, 4, 12, 0, 0, 0, TimeSpan.Zero) };
            own.SetAvailability("Демо узел · 31 мс", "Демонстрационные данные; сеть не вызывается", false, 31);
            // The spread builds a new list, so ItemsSource is rebound below.
            bundle = bundle with { Profiles = [.. bundle.Profiles, own] };
            ProfileList.ItemsSource = bundle.Profiles;
            ProfileList.SelectedValue = "selfhost";
        }
        // "own" also passes through this block, so it shows both its own server and the people
        // rows.
        if (mode is "own" or "people")
        {
            var people = new (string Id, string Server, string Owner)[]
            {
                ("tenant-7", "Дача", "Иван (@ivan)"),
                ("tenant-3", "Хельсинки", "Мария")
            };
            var rows = people.Select(p => new VpnProfile
                {
                    Id = p.Id, Protocol = "awg31", Name = $"{p.Server} · {p.Owner}",
                    SelfHost = true, People = true, ServerName = p.Server, OwnerName = p.Owner,
                    ExpiresAt = new(2027, 4, 12, 0, 0, 0, TimeSpan.Zero)
                })
                .ToList();
            foreach (var row in rows) row.SetAvailability("Демо узел · 40 мс", "Демонстрационные данные; сеть не вызывается", false, 40);
            bundle = bundle with { Profiles = [.. bundle.Profiles, .. rows] };
            ProfileList.ItemsSource = bundle.Profiles;
            // In "own" the own server stays selected. Only "people" selects a person's row.
            ProfileList.SelectedValue = mode == "people" ? "tenant-7" : "selfhost";
            PeopleExpanded = mode == "people";
        }
        if (mode == "connected")
        {
            PresentState("connected");
            // Locks profile selection, as during a live connection.
            ProfileList.IsEnabled = false;
            TunnelStatus.Text = "Подключено · интернет работает";
            LoadSessionPreview();
        }
        if (mode == "error")
        {
            PresentState("error");
            TunnelStatus.Text = KeyGuard.Message("AmneziaWG 3.1");
            ShowError(ErrorCard.Create(ErrorKind.KeyBusy, null, "AmneziaWG 3.1", AvailableProtocols(), true));
        }
        // Runs last, so it replaces any status set by the blocks above.
        Status("Офлайн-макет · данные демонстрационные");
        RefreshPower();
    }

    /// <summary>
    /// False when no bundle is loaded.
    /// </summary>
    private bool MemberMode => bundle?.Member == true;

    /// <summary>
    /// Poll ticks refresh quietly, so a failed poll leaves the messages already on screen.
    /// </summary>
    private void InitializeSelfhost() =>
        selfhostPoll.Tick += async (_, _) => await RefreshSelfhost(quiet: true);

    private void ApplyMemberMode()
    {
        var member = MemberMode;
        var hidden = member ? Visibility.Collapsed : Visibility.Visible;
        SupportReportButton.Visibility = NavSupportButton.Visibility = SupportBotButton.Visibility = hidden;
        SupportCardText.Text = member ? "С вопросами о подключении — к владельцу сервера, который выдал вам код." : "Подписка, помощь и ключ входа — в вашем боте MivaVan.";
        // Member mode only hides these. Leaving member mode does not re-show them here.
        if (member) { DevicesCard.Visibility = SelfhostOffer.Visibility = SelfhostNav.Visibility = Visibility.Collapsed; selfhostPoll.Stop(); }
        AdaptLayout();
    }

    private void ClearSelfhost()
    {
        // Also resets the sent-invoice flag, so the next account starts from the plan choices.
        selfhost = null; tenant = null; selfhostInvoiceSent = false; selfhostPoll.Stop();
        SelfhostOffer.Visibility = SelfhostNav.Visibility = Visibility.Collapsed;
        TenantKeys.ItemsSource = null;
        SelfhostMessage.Text = SelfhostOfferMessage.Text = "";
        // Leaves the self-host panel if it is open, so it does not keep showing the cleared state.
        if (SelfhostPanel.Visibility == Visibility.Visible) ShowProfiles(this, new());
        AdaptLayout();
    }

    private async Task RefreshSelfhost(bool quiet = false)
    {
        // selfhostBusy is shared with the request, install and relay actions. A refresh that finds
        // it set is dropped, not queued.
        if (previewMode || !authenticated || MemberMode || selfhostBusy) return;
        selfhostBusy = true;
        try
        {
            selfhost = await api.Selfhost(lifetime.Token);
            // The tenant is fetched only when the account has a section. Otherwise any previous
            // tenant is cleared.
            tenant = selfhost.HasSection ? await api.Tenant(lifetime.Token) : null;
            if (!quiet) SelfhostMessage.Text = SelfhostOfferMessage.Text = "";
        }
        catch (ApiException ex) when (ex.Unauthorized) { Handle(ex); return; }
        catch (ApiException ex) { if (!quiet) SelfhostMessage.Text = SelfhostOfferMessage.Text = ex.Message; }
        catch (OperationCanceledException) { return; }
        finally { selfhostBusy = false; }
        // Also reached after a non-auth API error. If the tenant call failed, selfhost is already
        // new while tenant keeps its previous value. Unauthorized and cancellation return before
        // this line.
        PresentSelfhost();
    }

    private void PresentSelfhost()
    {
        var offered = selfhost;
        // "present" means the account already has a section or a tenant. That swaps the plan
        // buttons for the open button.
        var present = offered?.HasSection == true || tenant is not null;
        SelfhostNav.Visibility = present && !MemberMode ? Visibility.Visible : Visibility.Collapsed;
        SelfhostOffer.Visibility = offered is not null && authenticated && !MemberMode ? Visibility.Visible : Visibility.Collapsed;
        SelfhostOpenButton.Visibility = present ? Visibility.Visible : Visibility.Collapsed;
        // Sent and Choices are exclusive, and both are hidden once present. After an invoice
        // request the plans stay hidden until a section appears or ClearSelfhost resets the flag.
        SelfhostSent.Visibility = !present && selfhostInvoiceSent ? Visibility.Visible : Visibility.Collapsed;
        SelfhostChoices.Visibility = !present && !selfhostInvoiceSent ? Visibility.Visible : Visibility.Collapsed;
        // Days that are null, zero or negative fall back to 30, e.g. Days 0 gives "/ 30 дней".
        var days = offered?.Days is > 0 ? offered.Days : 30;
        // When a plan has no price, its button reads just "Выбрать".
        SelfhostOwnButton.Content = offered?.PriceOf("own") is { } own ? $"Выбрать · {own} ₽ / {days} дней" : "Выбрать";
        SelfhostManagedButton.Content = offered?.PriceOf("managed") is { } managed ? $"Выбрать · {managed} ₽ / {days} дней" : "Выбрать";
        var job = offered?.Install;
        var connected = tenant is not null;
        SelfhostPaidText.Text = offered?.PaidUntil is { } paid ? $"Оплачено до {paid.ToLocalTime():dd.MM.yyyy}" : "";
        TenantBlock.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        // At most one of progress, preparing and form shows. A tenant hides all three. Otherwise a
        // running job shows progress, a managed plan shows preparing, and an active own plan shows
        // the form.
        SelfhostProgress.Visibility = !connected && job?.Running == true ? Visibility.Visible : Visibility.Collapsed;
        SelfhostPreparing.Visibility = !connected && job?.Running != true && offered?.Managed == true ? Visibility.Visible : Visibility.Collapsed;
        SelfhostPreparingFailed.Visibility = job?.Failed == true ? Visibility.Visible : Visibility.Collapsed;
        SelfhostForm.Visibility = !connected && job?.Running != true && offered?.Managed != true && offered?.Active == true ? Visibility.Visible : Visibility.Collapsed;
        SelfhostStepText.Text = job?.Step ?? "";
        // A failed job without a message gets a generic text.
        SelfhostInstallError.Text = job?.Failed == true ? job.Message ?? "Установка не удалась. Проверьте данные и попробуйте снова" : "";
        // Managed plans never show this line. Rewriting the text here also replaces any validation
        // message left by InstallSelfhost.
        SelfhostInstallError.Visibility = SelfhostInstallError.Text.Length > 0 && offered?.Managed != true ? Visibility.Visible : Visibility.Collapsed;
        // Polls only while an install runs and no tenant exists yet. In every other case the timer
        // stops.
        if (job?.Running == true && !connected)
        {
            if (!selfhostPoll.IsEnabled) selfhostPoll.Start();
        }
        else selfhostPoll.Stop();
        if (tenant is { } service)
        {
            // A null key list is treated as empty.
            var keys = service.Keys ?? [];
            var (health, healthy) = TenantFormat.Health(service.Tenant, keys.Count);
            TenantStatus.Text = $"{service.Tenant.Title} · {health}";
            // Green when healthy, amber when unhealthy but usable, red otherwise. FindResource
            // throws if a brush key is missing.
            TenantStatus.Foreground = (System.Windows.Media.Brush)FindResource(healthy ? "SuccessBrush" : service.Tenant.Usable ? "WarningBrush" : "DangerBrush");
            TenantTraffic.Text = service.Tenant.Traffic?.Text ?? "";
            TenantTraffic.Visibility = service.Tenant.Traffic is null ? Visibility.Collapsed : Visibility.Visible;
            PresentTenantRelay(service.Tenant.Relay);
            var now = DateTimeOffset.UtcNow;
            // One timestamp for all rows, so every key status is computed against the same moment.
            TenantKeys.ItemsSource = keys.Select(k => new TenantKeyRow(k, k.Title, $"{(k.ForAmnezia ? "AmneziaVPN · " : "DALVETO · ")}{k.Status(now)}")).ToList();
            TenantEmpty.Visibility = keys.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The limit counts as reached at equality, e.g. KeyLimit 5 with 5 keys disables
            // creation.
            var limited = keys.Count >= service.Tenant.KeyLimit;
            TenantCreateButton.IsEnabled = service.Tenant.Usable && !limited;
            tenantKeysFull = limited;
            UpdateTenantCreateButton();
        }
        AdaptLayout();
    }

    private async void ShowSelfhost(object sender, RoutedEventArgs e)
    {
        // Hides every other panel, so only this one is visible.
        LoginPanel.Visibility = AccountPanel.Visibility = RoutingPanel.Visibility = SettingsPanel.Visibility = HelpPanel.Visibility = Visibility.Collapsed;
        SelfhostPanel.Visibility = Visibility.Visible;
        SelectNav(SelfhostNav);
        Heading.Text = "Self-host";
        Subtitle.Text = "Ключи VPN для ваших людей";
        // Not quiet, so a successful refresh clears old messages.
        await RefreshSelfhost();
    }

    private async void RequestSelfhost(object sender, RoutedEventArgs e)
    {
        if (previewMode) { Status("Демонстрация · счёт не отправляется"); return; }
        // The plan name travels in the button's Tag. A click while another self-host call runs is
        // ignored.
        if (sender is not System.Windows.Controls.Button { Tag: string plan } || selfhostBusy) return;
        // The finally block re-enables the buttons and redraws even after the unauthorized return.
        selfhostBusy = true;
        SelfhostOwnButton.IsEnabled = SelfhostManagedButton.IsEnabled = false;
        // Setting the flag makes PresentSelfhost show the sent notice instead of the plan choices.
        try { await api.RequestSelfhost(plan, lifetime.Token); selfhostInvoiceSent = true; SelfhostOfferMessage.Text = ""; Status("Счёт Self-host отправлен в Telegram"); }
        catch (ApiException ex) when (ex.Unauthorized) { Handle(ex); return; }
        catch (ApiException ex) { SelfhostOfferMessage.Text = ex.Message; }
        catch (OperationCanceledException) { return; }
        finally { selfhostBusy = false; SelfhostOwnButton.IsEnabled = SelfhostManagedButton.IsEnabled = true; PresentSelfhost(); }
    }

    private void SelfhostSecretChanged(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while the XAML is still loading, before SelfhostKey exists.
        if (SelfhostKey is null) return;
        var key = SelfhostUseKey.IsChecked == true;
        SelfhostPassword.Visibility = key ? Visibility.Collapsed : Visibility.Visible;
        SelfhostKey.Visibility = key ? Visibility.Visible : Visibility.Collapsed;
        // Both inputs are cleared on every switch, so a secret typed for one method is never sent
        // with the other.
        SelfhostPassword.Clear();
        SelfhostKey.Clear();
    }

    private async void InstallSelfhost(object sender, RoutedEventArgs e)
    {
        if (previewMode) { Status("Демонстрация · сервер не устанавливается"); return; }
        if (selfhostBusy) return;
        var key = SelfhostUseKey.IsChecked == true;
        // The secret is the key text when key auth is chosen, otherwise the password.
        var form = new SshForm(
            SelfhostHost.Text, SelfhostPort.Text, SelfhostUser.Text,
            key ? SelfhostKey.Text : SelfhostPassword.Password, key, SelfhostName.Text);
        // Validate returns null for a valid form and a message otherwise. The busy flag is taken
        // only after it passes.
        var bad = form.Validate();
        if (bad is not null)
        {
            SelfhostInstallError.Text = bad;
            SelfhostInstallError.Visibility = Visibility.Visible;
            return;
        }
        // Whatever the outcome, the finally block wipes both secret inputs and releases the busy
        // flag.
        selfhostBusy = true;
        SelfhostInstallButton.IsEnabled = false;
        SelfhostInstallError.Visibility = Visibility.Collapsed;
        try { await api.InstallSelfhost(form, lifetime.Token); Status("Установка сервера началась"); }
        catch (ApiException ex) when (ex.Unauthorized) { Handle(ex); }
        catch (ApiException ex) { SelfhostInstallError.Text = ex.Message; SelfhostInstallError.Visibility = Visibility.Visible; }
        catch (OperationCanceledException) { }
        finally { SelfhostPassword.Clear(); SelfhostKey.Clear(); form = form with { Secret = "" }; selfhostBusy = false; SelfhostInstallButton.IsEnabled = true; }
        // Runs after the busy flag is released, because RefreshSelfhost returns early while it is
        // set.
        await RefreshSelfhost(quiet: true);
    }

    private void PresentTenantRelay(TenantRelay? relay)
    {
        // A null relay hides the whole card and leaves the other fields as they were.
        TenantRelayCard.Visibility = relay is null ? Visibility.Collapsed : Visibility.Visible;
        if (relay is null) return;
        TenantRelayAddress.Text = $"{relay.Host}:{relay.Port}";
        TenantRelayTarget.Text = relay.Label(relay.Target);
        TenantRelayButton.Visibility = relay.Choices is { Length: > 1 } ? Visibility.Visible : Visibility.Collapsed;
        TenantRelayState.Visibility = TenantRelayRefreshButton.Visibility = relay.Pending ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void ChangeTenantRelay(object sender, RoutedEventArgs e)
    {
        // Repeats the more-than-one-choice rule of the button, since the tenant may have changed
        // after it was drawn.
        if (selfhostBusy || tenant is not { Tenant.Relay: { Choices: { Length: > 1 } } relay }) return;
        var target = ChooseTenantRelay(relay);
        if (target is null) return;
        // The preview check comes after the chooser, so the demo still opens it.
        if (previewMode) { Status("Демонстрация · вход релея не меняется"); return; }
        await TenantAction(async () =>
        {
            var updated = await api.ChangeTenantRelay(target, lifetime.Token);
            // tenant is read again after the await. If it was cleared meanwhile, the result is
            // dropped.
            if (tenant is { } service)
            {
                // Only the relay is replaced. The rest of the tenant record is kept without a full
                // refresh.
                tenant = service with { Tenant = service.Tenant with { Relay = updated } };
                PresentTenantRelay(updated);
            }
        });
    }
}
