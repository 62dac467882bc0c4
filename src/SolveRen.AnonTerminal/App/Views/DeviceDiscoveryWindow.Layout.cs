/*
 * Builds the whole device discovery window in code. A top bar holds host, port, connect and UDP
 * discovery controls. The left column has the found-device list plus the HandShake, relay and
 * manual test panels. A scrollable network configuration panel sits on the right and a log list at
 * the bottom. Every interactive control binds by string path to properties and commands of the
 * DataContext, so the layout keeps no state of its own, and the helpers at the end create the
 * repeated labels, bound boxes and command buttons.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Microsoft.Extensions.DependencyInjection;
using SolveRen.AnonTerminal.App.ViewModels;

namespace SolveRen.AnonTerminal.App.Views;

public partial class DeviceDiscoveryWindow : Window
{
    /// <summary>
    /// These three fields are assigned only inside InitializeComponent, which also registers them
    /// by name, so the constructor must call it before anything reads them.
    /// </summary>
    private ScrollViewer RootScroll = null!;
    private ListBox DeviceList = null!;
    private ListBox LogList = null!;

    /// <summary>
    /// The styles added here, keyed by the group, groupTitle and field classes, give every panel in
    /// this window the same border, heading and label look.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Cihaz Ara / Ağ Yapılandırma";
        Width = 1120;
        Height = 780;
        MinWidth = 480;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var lineBrush = new ImmutableSolidColorBrush(0x40808080);

        Styles.Add(new Style(x => x.OfType<Border>().Class("group"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, lineBrush),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Decorator.PaddingProperty, new Thickness(10)),
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("groupTitle"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 6)),
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("field"))
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.FontSizeProperty, 12d),
            }
        });

        // Üst çubuk: hedef, bağlantı ve UDP keşif
        var topBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        topBar.Children.Add(Field("İp / Dns"));
        var hostBox = BoundTextBox("Host");
        hostBox.Width = 180;
        hostBox.Watermark = "192.168.1.177";
        hostBox[!InputElement.IsEnabledProperty] = new Binding("IsIdle");
        topBar.Children.Add(hostBox);
        topBar.Children.Add(Field("Port"));
        var portBox = BoundTextBox("Port");
        portBox.Width = 80;
        portBox[!InputElement.IsEnabledProperty] = new Binding("IsIdle");
        topBar.Children.Add(portBox);
        var connectButton = new Button { Width = 140 };
        connectButton[!ContentControl.ContentProperty] = new Binding("ConnectButtonText");
        connectButton[!Button.CommandProperty] = new Binding("ConnectCommand");
        topBar.Children.Add(connectButton);
        topBar.Children.Add(new Rectangle { Width = 1, Fill = lineBrush, Margin = new Thickness(6, 2, 6, 2) });
        topBar.Children.Add(CommandButton("Cihaz Ara (UDP)", "DiscoverCommand"));
        topBar.Children.Add(CommandButton("UDP Durdur", "StopDiscoveryCommand", "IsListening"));
        var listeningText = new TextBlock
        {
            Text = "● Dinleniyor",
            Foreground = new ImmutableSolidColorBrush(0xFF008000),
            Classes = { "field" }
        };
        listeningText[!Visual.IsVisibleProperty] = new Binding("IsListening");
        topBar.Children.Add(listeningText);

        var topBorder = new Border { Margin = new Thickness(0, 0, 0, 8), Child = topBar, Classes = { "group" } };
        Grid.SetRow(topBorder, 0);

        // Sol: bulunan cihazlar
        DeviceList = new ListBox { Name = "DeviceList" };
        Grid.SetRow(DeviceList, 1);
        DeviceList[!ItemsControl.ItemsSourceProperty] = new Binding("Devices");
        DeviceList.DisplayMemberBinding = new Binding("DisplayText");
        DeviceList[!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedDevice");
        DeviceList.DoubleTapped += OnDeviceDoubleTapped;

        var devicesTitle = GroupTitle("Bulunan Cihazlar (çift tıkla → IP'yi aktar)");
        Grid.SetRow(devicesTitle, 0);
        var devicesGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        devicesGrid.Children.Add(devicesTitle);
        devicesGrid.Children.Add(DeviceList);
        var devicesBorder = new Border { Margin = new Thickness(0, 0, 0, 8), Child = devicesGrid, Classes = { "group" } };
        Grid.SetRow(devicesBorder, 0);

        // HandShake
        var handshakeGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        handshakeGrid.Children.Add(Cell(Field("Oto Kod", new Thickness(0, 0, 6, 4)), 0, 0));
        handshakeGrid.Children.Add(Cell(BoundTextBox("HandshakeCode", new Thickness(0, 0, 10, 4)), 0, 1));
        handshakeGrid.Children.Add(Cell(Field("Periyot (ms)", new Thickness(0, 0, 6, 4)), 0, 2));
        handshakeGrid.Children.Add(Cell(BoundTextBox("HandshakePeriodMs", new Thickness(0, 0, 0, 4)), 0, 3));
        handshakeGrid.Children.Add(Cell(Field("Sayaç", new Thickness(0, 0, 6, 0)), 1, 0));
        handshakeGrid.Children.Add(Cell(BoundField("HandshakeCounter"), 1, 1));
        handshakeGrid.Children.Add(Cell(Field("Kalan", new Thickness(0, 0, 6, 0)), 1, 2));
        handshakeGrid.Children.Add(Cell(BoundField("HandshakeRemaining"), 1, 3));

        var handshakeButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        handshakeButton[!ContentControl.ContentProperty] = new Binding("HandshakeButtonText");
        handshakeButton[!Button.CommandProperty] = new Binding("ToggleHandshakeCommand");
        handshakeButton[!InputElement.IsEnabledProperty] = new Binding("IsConnected");

        var handshakePanel = new StackPanel { Spacing = 6 };
        handshakePanel.Children.Add(GroupTitle("HandShake"));
        handshakePanel.Children.Add(handshakeGrid);
        handshakePanel.Children.Add(handshakeButton);

        // Röle
        var relayGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        relayGrid.Children.Add(Cell(Field("Açık (ms)", new Thickness(0, 0, 6, 4)), 0, 0));
        relayGrid.Children.Add(Cell(BoundTextBox("RelayOnMs", new Thickness(0, 0, 10, 4)), 0, 1));
        relayGrid.Children.Add(Cell(Field("Tekrar (sn)", new Thickness(0, 0, 6, 4)), 0, 2));
        relayGrid.Children.Add(Cell(BoundTextBox("RelayRepeatSec", new Thickness(0, 0, 0, 4)), 0, 3));
        relayGrid.Children.Add(Cell(Field("Sayaç", new Thickness(0, 0, 6, 0)), 1, 0));
        relayGrid.Children.Add(Cell(BoundField("RelayCounter"), 1, 1));

        var relayButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        relayButtons.Children.Add(CommandButton("Röle Çek-Bırak", "StartRelayCycleCommand", "IsConnected"));
        relayButtons.Children.Add(CommandButton("Durdur", "StopRelayCycleCommand", "IsRelayCycleRunning"));

        var relayPanel = new StackPanel { Spacing = 6 };
        relayPanel.Children.Add(GroupTitle("Röle"));
        relayPanel.Children.Add(relayGrid);
        relayPanel.Children.Add(relayButtons);

        // Manuel
        var manualButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        manualButtons.Children.Add(CommandButton("Ses Çal", "PlaySoundCommand", "IsConnected"));
        var soundBox = BoundTextBox("SoundIndex");
        soundBox.Width = 55;
        manualButtons.Children.Add(soundBox);
        manualButtons.Children.Add(CommandButton("Röle Çek", "RelayOnCommand", "IsConnected"));
        manualButtons.Children.Add(CommandButton("Röle Bırak", "RelayOffCommand", "IsConnected"));

        var manualPanel = new StackPanel { Spacing = 6 };
        manualPanel.Children.Add(GroupTitle("Manuel"));
        manualPanel.Children.Add(manualButtons);

        var testsPanel = new StackPanel { Spacing = 8 };
        Grid.SetRow(testsPanel, 1);
        testsPanel.Children.Add(new Border { Child = handshakePanel, Classes = { "group" } });
        testsPanel.Children.Add(new Border { Child = relayPanel, Classes = { "group" } });
        testsPanel.Children.Add(new Border { Child = manualPanel, Classes = { "group" } });

        var leftGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        Grid.SetColumn(leftGrid, 0);
        leftGrid.Children.Add(devicesBorder);
        leftGrid.Children.Add(testsPanel);

        // Sağ: ağ yapılandırma
        var configGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("90,*,90,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
        };
        configGrid.Children.Add(Cell(Field("Cihaz IP"), 0, 0));
        configGrid.Children.Add(Cell(BoundTextBox("CfgDeviceIp", new Thickness(0, 0, 10, 4)), 0, 1));
        configGrid.Children.Add(Cell(Field("MAC"), 0, 2));
        configGrid.Children.Add(Cell(BoundTextBox("CfgMac", new Thickness(0, 0, 0, 4)), 0, 3));
        configGrid.Children.Add(Cell(Field("Cihaz Adı"), 1, 0));
        configGrid.Children.Add(Cell(BoundTextBox("CfgDeviceName", new Thickness(0, 0, 10, 4)), 1, 1));
        configGrid.Children.Add(Cell(Field("Cihaz ID"), 1, 2));
        configGrid.Children.Add(Cell(BoundTextBox("CfgDeviceId", new Thickness(0, 0, 0, 4)), 1, 3));
        configGrid.Children.Add(Cell(Field("Config Key"), 2, 0));
        configGrid.Children.Add(Cell(BoundTextBox("CfgKey", new Thickness(0, 0, 10, 4)), 2, 1));

        var udpCheck = new CheckBox { Content = "UDP ile (cross-subnet, yazarken MAC hedefli)" };
        udpCheck[!ToggleButton.IsCheckedProperty] = new Binding("UseUdpConfig");

        var configButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        configButtons.Children.Add(CommandButton("Ayarları Oku", "ReadConfigCommand", "CanConfigure"));
        configButtons.Children.Add(CommandButton("DHCP Yap", "SetDhcpCommand", "CanConfigure"));
        configButtons.Children.Add(CommandButton("Ayarları Sil", "ClearConfigCommand", "CanConfigure"));

        var statusText = new TextBlock { FontWeight = FontWeight.SemiBold };
        statusText[!TextBlock.TextProperty] = new Binding("ConfigStatus");
        statusText[!TextBlock.ForegroundProperty] = new Binding("ConfigStatusBrush");
        statusText[!Visual.IsVisibleProperty] = new Binding("ConfigStatus") { Converter = StringConverters.IsNotNullOrEmpty };

        var warningText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFFF8C00),
            TextWrapping = TextWrapping.Wrap
        };
        warningText[!TextBlock.TextProperty] = new Binding("ConfigWarning");
        warningText[!Visual.IsVisibleProperty] = new Binding("ConfigWarning") { Converter = StringConverters.IsNotNullOrEmpty };

        // Statik IP
        var staticGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("110,*,110,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
        };
        staticGrid.Children.Add(Cell(Field("IP Adresi"), 0, 0));
        staticGrid.Children.Add(Cell(BoundTextBox("StaticIp", new Thickness(0, 0, 10, 4)), 0, 1));
        staticGrid.Children.Add(Cell(Field("Alt Ağ Maskesi"), 0, 2));
        staticGrid.Children.Add(Cell(BoundTextBox("StaticMask", new Thickness(0, 0, 0, 4)), 0, 3));
        staticGrid.Children.Add(Cell(Field("Ağ Geçidi"), 1, 0));
        staticGrid.Children.Add(Cell(BoundTextBox("StaticGateway", new Thickness(0, 0, 10, 4)), 1, 1));
        staticGrid.Children.Add(Cell(Field("DNS 1"), 1, 2));
        staticGrid.Children.Add(Cell(BoundTextBox("StaticDns1", new Thickness(0, 0, 0, 4)), 1, 3));
        staticGrid.Children.Add(Cell(Field("DNS 2"), 2, 0));
        staticGrid.Children.Add(Cell(BoundTextBox("StaticDns2", new Thickness(0, 0, 10, 4)), 2, 1));

        var staticButton = CommandButton("Statik IP Ata", "ApplyStaticIpCommand", "CanConfigure");
        staticButton.HorizontalAlignment = HorizontalAlignment.Left;

        var staticPanel = new StackPanel { Spacing = 6 };
        staticPanel.Children.Add(GroupTitle("Statik IP Yapılandırma"));
        staticPanel.Children.Add(staticGrid);
        staticPanel.Children.Add(staticButton);

        var infoTitle = GroupTitle("Cihaz Bilgileri");
        infoTitle.Margin = new Thickness(0, 4, 0, 0);

        var infoBox = BoundTextBox("DeviceInfoText");
        infoBox.IsReadOnly = true;
        infoBox.AcceptsReturn = true;
        infoBox.MinHeight = 110;
        infoBox.FontFamily = new FontFamily("Consolas,Courier New,monospace");
        infoBox.FontSize = 12;

        var configTitle = GroupTitle("Ağ Yapılandırma");
        configTitle.FontSize = 15;

        var configPanel = new StackPanel { Spacing = 8 };
        configPanel.Children.Add(configTitle);
        configPanel.Children.Add(configGrid);
        configPanel.Children.Add(udpCheck);
        configPanel.Children.Add(configButtons);
        configPanel.Children.Add(statusText);
        configPanel.Children.Add(warningText);
        configPanel.Children.Add(new Border { Child = staticPanel, Classes = { "group" } });
        configPanel.Children.Add(infoTitle);
        configPanel.Children.Add(infoBox);

        var configBorder = new Border
        {
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = configPanel },
            Classes = { "group" }
        };
        Grid.SetColumn(configBorder, 2);

        var middleGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("380,8,*") };
        Grid.SetRow(middleGrid, 1);
        middleGrid.Children.Add(leftGrid);
        middleGrid.Children.Add(configBorder);

        // Alt: log
        var logTitle = GroupTitle("Log");
        logTitle.VerticalAlignment = VerticalAlignment.Center;
        logTitle.Margin = new Thickness(0);

        var closeButton = new Button { Content = "Kapat" };
        closeButton.Click += OnCloseClick;

        var logBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 6) };
        Grid.SetRow(logBar, 0);
        logBar.Children.Add(logTitle);
        logBar.Children.Add(CommandButton("Temizle", "ClearLogCommand"));
        logBar.Children.Add(closeButton);

        LogList = new ListBox { Name = "LogList", FontSize = 12 };
        Grid.SetRow(LogList, 1);
        LogList[!ItemsControl.ItemsSourceProperty] = new Binding("LogLines");

        var logGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,170") };
        logGrid.Children.Add(logBar);
        logGrid.Children.Add(LogList);

        var logBorder = new Border { Margin = new Thickness(0, 8, 0, 0), Child = logGrid, Classes = { "group" } };
        Grid.SetRow(logBorder, 2);

        var rootGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(12),
            MinWidth = 880,
            MinHeight = 640
        };
        rootGrid.Children.Add(topBorder);
        rootGrid.Children.Add(middleGrid);
        rootGrid.Children.Add(logBorder);

        RootScroll = new ScrollViewer
        {
            Name = "RootScroll",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = rootGrid
        };
        Content = RootScroll;

        var nameScope = new NameScope();
        nameScope.Register("RootScroll", RootScroll);
        nameScope.Register("DeviceList", DeviceList);
        nameScope.Register("LogList", LogList);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Sets the attached Grid row and column and returns the same control, so the call can sit
    /// directly inside Children.Add.
    /// </summary>
    private static T Cell<T>(T control, int row, int column) where T : Control
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        return control;
    }

    private static TextBlock Field(string text, Thickness? margin = null)
    {
        var block = new TextBlock { Text = text, Classes = { "field" } };
        if (margin is { } m)
            block.Margin = m;
        return block;
    }

    private static TextBlock BoundField(string textPath)
    {
        var block = new TextBlock { Classes = { "field" } };
        block[!TextBlock.TextProperty] = new Binding(textPath);
        return block;
    }

    private static TextBlock GroupTitle(string text) => new() { Text = text, Classes = { "groupTitle" } };

    /// <summary>
    /// A TextBox Text binding is two-way by default, so typing writes straight into the named
    /// view-model property.
    /// </summary>
    private static TextBox BoundTextBox(string textPath, Thickness? margin = null)
    {
        var box = new TextBox();
        box[!TextBox.TextProperty] = new Binding(textPath);
        if (margin is { } m)
            box.Margin = m;
        return box;
    }

    private static Button CommandButton(string content, string commandPath, string? isEnabledPath = null)
    {
        var button = new Button { Content = content };
        button[!Button.CommandProperty] = new Binding(commandPath);
        // A bound IsEnabled here sits alongside the command's CanExecute, which also sets whether
        // the button is enabled.
        if (isEnabledPath is not null)
            button[!InputElement.IsEnabledProperty] = new Binding(isEnabledPath);
        return button;
    }
}
