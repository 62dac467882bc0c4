/*
 * Hosts a reader edit form whose ReaderEditViewModel is taken from DataContext when the window
 * opens. The window closes itself on the model's Saved event and detaches the handler on close. It
 * refreshes COM ports as the dropdown opens and runs a modal discovery dialog seeded with the
 * current IP and port.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SolveRen.AnonTerminal.App.ViewModels;

namespace SolveRen.AnonTerminal.App.Views;

public partial class ReaderEditWindow : Window
{
    private ReaderEditViewModel? _vm;

    public ReaderEditWindow()
    {
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (DataContext is ReaderEditViewModel vm)
        {
            _vm = vm;
            // Subscribing here rather than in the constructor picks up a DataContext assigned
            // after construction.
            _vm.Saved += OnSaved;
        }
    }

    private void OnSaved()
    {
        // Posting to the UI dispatcher lets Saved be raised from any thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(Close);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_vm is not null)
        {
            // Detaching keeps the view model from holding or closing this window after it closes.
            _vm.Saved -= OnSaved;
            _vm = null;
        }
        base.OnClosed(e);
    }

    private void OnComPortDropDownOpened(object? sender, EventArgs e)
    {
        if (DataContext is ReaderEditViewModel vm)
            vm.RefreshComPorts();
    }

    // Cihaz Ara: cihaz keşif penceresi açılır, sonuç (IP/port/ad) geri yazılır.
    private async void OnDiscoverClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ReaderEditViewModel vm) return;

        var keşifVm = new DeviceDiscoveryViewModel(vm.BaglantiIp, vm.BaglantiIpPort);
        var pencere = new DeviceDiscoveryWindow { DataContext = keşifVm };
        var sonuç = await pencere.ShowDialog<DeviceDiscoveryResult?>(this);

        // A null result leaves the form's connection fields unchanged.
        if (sonuç is not null)
            vm.ApplyDiscoveredDevice(sonuç.Ip, sonuç.Port, sonuç.DeviceName);
    }
}
