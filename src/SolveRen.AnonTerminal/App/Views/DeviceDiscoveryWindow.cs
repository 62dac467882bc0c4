/*
 * Shows a device discovery dialog that shrinks and moves itself to fit the screen when opened,
 * then links to its DeviceDiscoveryViewModel if one is the DataContext. While open, it keeps the
 * log list scrolled to the newest line. Double-tapping a device closes the window with that device
 * as its result, and the close button returns null. On close it detaches from the log and disposes
 * the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using SolveRen.AnonTerminal.App.ViewModels;
using System;
using System.Collections.Specialized;

namespace SolveRen.AnonTerminal.App.Views;

public partial class DeviceDiscoveryWindow : Window
{
    /// <summary>
    /// Kept so OnClosed detaches from the same collection it subscribed to, even if DataContext has
    /// changed.
    /// </summary>
    private INotifyCollectionChanged? _logSource;

    public DeviceDiscoveryWindow()
    {
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        FitToScreen();

        if (DataContext is not DeviceDiscoveryViewModel vm)
        {
            return;
        }

        vm.OwnerWindow = this;

        _logSource = vm.LogLines;
        _logSource.CollectionChanged += OnLogChanged;

        // Runs after subscribing, so log lines added during startup still trigger autoscroll.
        vm.OnWindowOpened();

        // Her şey ekrana sığsın diye kaydırma en üste alınır
        Dispatcher.UIThread.Post(() =>
        {
            RootScroll.Offset = new Vector(0, 0);
        }, DispatcherPriority.Loaded);
    }

    private void FitToScreen()
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null)
        {
            return;
        }

        var workArea = screen.WorkingArea;
        // A scaling of zero or less falls back to 1.
        var scale = screen.Scaling > 0 ? screen.Scaling : 1.0;
        // The working area is in physical pixels, so it is divided by scale to get DIPs, minus a
        // 20 DIP margin; for example, 1920 px at 1.5 gives 1260.
        var maxWidthDip = (workArea.Width / scale) - 20;
        var maxHeightDip = (workArea.Height / scale) - 20;

        if (Width > maxWidthDip)
        {
            Width = maxWidthDip;
        }

        if (Height > maxHeightDip)
        {
            Height = maxHeightDip;
        }

        var widthPx = (int)(Width * scale);
        var heightPx = (int)(Height * scale);

        // Math.Max keeps the upper bound at or above the lower one, which Math.Clamp requires.
        var clampedX = Math.Clamp(
            Position.X,
            workArea.X,
            Math.Max(workArea.X, workArea.X + workArea.Width - widthPx));
        var clampedY = Math.Clamp(
            Position.Y,
            workArea.Y,
            Math.Max(workArea.Y, workArea.Y + workArea.Height - heightPx));

        Position = new PixelPoint(clampedX, clampedY);
    }

    private void OnLogChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only additions move the scroll position.
        if (e.Action != NotifyCollectionChangedAction.Add)
        {
            return;
        }

        // Background priority lets layout include the new line in Extent before the bottom offset
        // is computed.
        Dispatcher.UIThread.Post(() =>
        {
            // LogList her zaman en altta kalır
            if (LogList.Scroll is IScrollable scrollable)
            {
                var maxOffset = Math.Max(0, scrollable.Extent.Height - scrollable.Viewport.Height);
                scrollable.Offset = new Vector(scrollable.Offset.X, maxOffset);
            }
        }, DispatcherPriority.Background);
    }

    private void OnDeviceDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not DeviceDiscoveryViewModel vm)
        {
            return;
        }

        // A null result, meaning nothing usable is selected, leaves the window open.
        var picked = vm.PickSelectedDevice();
        if (picked is null)
        {
            return;
        }

        Close(picked);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        // A null result tells the caller that no device was chosen.
        Close(null);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_logSource is not null)
        {
            _logSource.CollectionChanged -= OnLogChanged;
            _logSource = null;
        }

        (DataContext as DeviceDiscoveryViewModel)?.Dispose();
        base.OnClosed(e);
    }
}
