/*
 * Edits split-tunnelling rules. InitializeRouting loads the saved SplitSettings into the editor
 * controls while routingInitializing keeps change handlers quiet. The add and remove handlers edit
 * observable lists and mark the rules as unsaved. SaveRouting builds a validated SplitSettings
 * from the controls and writes it to SplitStore. Saved rules are sent on the next connect, so an
 * active tunnel needs a reconnect to use them.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Dalveto.Desktop.Core;

namespace Dalveto.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Bound to RoutingDomainsList. It holds normalized domains, without duplicates.
    /// </summary>
    readonly ObservableCollection<string> routingDomains = [];

    /// <summary>
    /// When this is true at save time, the user is asked to reconnect.
    /// </summary>
    bool RoutingTunnelActive => tunnel.IsActive;

    /// <summary>Сохранённые правила в редактор; нечитаемый файл называется в RoutingSaveState.</summary>
    void InitializeRouting()
    {
        // Keeps the unsaved-changes message from appearing while checkboxes and radio buttons are
        // set from code.
        routingInitializing = true;
        // If the rules file cannot be read, defaults are used and the load error is shown in the
        // save state text.
        try { split = SplitStore.Load(); }
        catch (ApiException error)
        {
            split = new SplitSettings();
            RoutingSaveState.Text = error.Message;
        }
        serviceChoices.Clear();
        // Each catalog preset is placed in the section matching its category, or in the last
        // section when no id matches. Its chosen flag reflects the saved service ids.
        serviceChoices.AddRange(SplitSettings.Catalog.Select(preset => new ServiceChoice(preset,
            SplitSettings.Sections.FirstOrDefault(section => section.Id == preset.Category) ?? SplitSettings.Sections[^1], split.Services.Contains(preset.Id))));
        // Sections with no presets are left out, so only headings that have entries appear.
        ServiceSections.ItemsSource = SplitSettings.Sections
            .Select(section => new { section.Name, Items = serviceChoices.Where(choice => choice.Section == section).ToList() })
            .Where(group => group.Items.Count > 0).ToList();
        routingApps.Clear();
        foreach (var app in split.Applications) routingApps.Add(app);
        routingDomains.Clear();
        foreach (var domain in split.Domains) routingDomains.Add(domain);
        RoutingAppsList.ItemsSource = routingApps;
        RoutingDomainsList.ItemsSource = routingDomains;
        // Mode labels use the Summary of a settings object built for each mode, so they match the
        // subtitle text that RoutingModeChanged shows.
        RoutingModeAll.Content = new SplitSettings { Mode = "all" }.Summary;
        RoutingModeExclude.Content = new SplitSettings { Mode = "exclude" }.Summary;
        RoutingModeInclude.Content = new SplitSettings { Mode = "include" }.Summary;
        RoutingModeAll.IsChecked = split.Mode == "all";
        RoutingModeExclude.IsChecked = split.Mode == "exclude";
        RoutingModeInclude.IsChecked = split.Mode == "include";
        KillSwitchOption.IsChecked = split.KillSwitch;
        RussianDirectOption.Content = RussianDirectRules.Label;
        RussianDirectOption.IsChecked = split.RussianDirect;
        routingInitializing = false;
    }

    void RoutingChanged(object sender, RoutedEventArgs e)
    {
        if (!routingInitializing) RoutingSaveState.Text = "Изменения не сохранены · нажмите «Сохранить правила»";
    }

    void RoutingModeChanged(object sender, RoutedEventArgs e)
    {
        RoutingChanged(sender, e);
        // Each mode radio button carries its mode name in Tag. The subtitle previews that mode's
        // summary before it is saved.
        if (!routingInitializing && sender is RadioButton { Tag: string mode }) Subtitle.Text = new SplitSettings { Mode = mode }.Summary;
    }

    void AddRoutingApp(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Приложения (*.exe)|*.exe", Title = "Приложение для правил DALVETO" };
        if (dialog.ShowDialog(this) != true) return;
        // Only the executable's file name is stored, not its folder.
        var name = Path.GetFileName(dialog.FileName);
        // The comparison ignores case, so "App.exe" and "app.exe" count as one entry.
        if (routingApps.Contains(name, StringComparer.OrdinalIgnoreCase)) return;
        routingApps.Add(name);
        RoutingChanged(sender, e);
    }

    void RemoveRoutingApp(object sender, RoutedEventArgs e)
    {
        // The changed mark is set only when the tagged entry was actually in the list.
        if (sender is Button { Tag: string app } && routingApps.Remove(app)) RoutingChanged(sender, e);
    }

    void AddRoutingDomain(object sender, RoutedEventArgs e)
    {
        try
        {
            // NormalizeDomain throws ApiException on invalid input. In that case the text box
            // keeps its text and the message is shown.
            var domain = SplitSettings.NormalizeDomain(RoutingDomainInput.Text);
            // A domain that is a duplicate after normalization is not added again, but the input
            // is still cleared and the rules are marked changed.
            if (!routingDomains.Contains(domain)) routingDomains.Add(domain);
            RoutingDomainInput.Clear();
            RoutingChanged(sender, e);
        }
        catch (ApiException error) { RoutingSaveState.Text = error.Message; }
    }

    void RemoveRoutingDomain(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string domain } && routingDomains.Remove(domain)) RoutingChanged(sender, e);
    }

    /// <summary>Проверенные правила в SplitStore; следующее подключение отправит их.</summary>
    void SaveRouting(object sender, RoutedEventArgs e)
    {
        if (previewMode) { RoutingSaveState.Text = "Демонстрация · правила не сохраняются"; return; }
        try
        {
            // The mode falls back to "all" when neither include nor exclude is checked. Validated
            // may throw ApiException, which is reported without saving anything.
            var edited = new SplitSettings
            {
                Mode = RoutingModeInclude.IsChecked == true ? "include" : RoutingModeExclude.IsChecked == true ? "exclude" : "all",
                Services = serviceChoices.Where(choice => choice.Chosen).Select(choice => choice.Preset.Id).ToArray(),
                Applications = routingApps.ToArray(),
                Domains = routingDomains.ToArray(),
                KillSwitch = KillSwitchOption.IsChecked == true,
                RussianDirect = RussianDirectOption.IsChecked == true,
            }.Validated();
            // split is replaced only after a successful save, so a failed write keeps the previous
            // rules in memory.
            SplitStore.Save(edited);
            split = edited;
            // The reconnect request is cleared again by HandlePower when the next connection
            // starts.
            RoutingSaveState.Text = RoutingTunnelActive ? "Сохранено. Переподключитесь, чтобы применить правила" : "Сохранено";
        }
        catch (ApiException error) { RoutingSaveState.Text = error.Message; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { RoutingSaveState.Text = "Windows не сохранила правила. Повторите попытку"; }
    }
}
