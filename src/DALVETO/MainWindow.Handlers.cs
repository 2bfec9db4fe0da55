/*
 * Event handlers for the main window. Two dependency properties are registered with defaults of 2
 * service columns and the people list collapsed. Timer ticks hand off to async refresh methods.
 * The power button is scaled on hover, press and key input, and the speed chart is redrawn or
 * stopped as its host changes.
 */
using Microsoft.Win32;
using System.Buffers.Text;
using System.Drawing;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColorConverter = System.Windows.Media.ColorConverter;

namespace Dalveto.Desktop;

public partial class MainWindow
{
    public static readonly DependencyProperty ServiceColumnsProperty =
        DependencyProperty.Register("ServiceColumns", typeof(int), typeof(MainWindow), new PropertyMetadata(2));

    public static readonly DependencyProperty PeopleExpandedProperty =
        DependencyProperty.Register("PeopleExpanded", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

    /// <summary>
    /// The async void signature matches the timer's event handler, so each tick starts a refresh
    /// without returning a task.
    /// </summary>
    private async void ConnectionTimerTick(object? sender, EventArgs e)
    {
        await RefreshAvailability();
    }

    /// <summary>
    /// The scale values are 1.04 for hover, 0.94 while pressed and 1 at rest.
    /// </summary>
    private void ScaleUp(object sender, MouseEventArgs e) => ScalePower(1.04);
    private void ScaleFree(object sender, MouseEventArgs e) => ScalePower(1);
    private void ScaleDown(object sender, MouseButtonEventArgs e) => ScalePower(0.94);
    /// <summary>
    /// On release the button goes back to the hover scale if the pointer is still over it,
    /// otherwise to 1.
    /// </summary>
    private void ReleasePower(object sender, MouseButtonEventArgs e) =>
        ScalePower(PowerButton.IsMouseOver ? 1.04 : 1);

    private void PressPowerKey(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Space)
            ScalePower(0.94);
    }

    /// <summary>
    /// Keyboard release resets to 1, since a key press carries no hover state.
    /// </summary>
    private void ReleasePowerKey(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Space)
            ScalePower(1);
    }

    private void PowerTransitionCompleted(object? sender, DependencyPropertyChangedEventArgs e) =>
        ScalePower(1);

    private async void SelfhostRefreshTick(object? sender, EventArgs e)
    {
        await RefreshSelfhost(true);
    }

    private async void ServiceRulesTick(object? sender, EventArgs e)
    {
        await RefreshServiceRules(force: false);
    }

    /// <summary>
    /// Each animation frame redraws the session using the current UTC time.
    /// </summary>
    private void ChartAnimationTick(object? sender, EventArgs e)
    {
        RefreshSession(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Resizing redraws the speed chart only while the session card is visible, with easing turned
    /// off.
    /// </summary>
    private void ChartSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (SessionCard.Visibility == Visibility.Visible)
        {
            DrawSpeed(DateTimeOffset.UtcNow, ease: false);
        }
    }

    /// <summary>
    /// Unloading the chart stops its animation.
    /// </summary>
    private void ChartUnloaded(object sender, EventArgs e)
    {
        StopChartAnimation();
    }
}
