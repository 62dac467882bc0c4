using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolveRen.AnonTerminal.App.ViewModels;

/// <summary>Kiosk ekranının durum çubuğu. (İskelet — [kiosk] tamamlar.)</summary>
public partial class StatusBarViewModel : ObservableObject
{
    [ObservableProperty] private string _title = "SolveRen Anons Terminal";
    [ObservableProperty] private IBrush _mainServerBackground = Brushes.Transparent;
    [ObservableProperty] private IBrush _mainServerIndicator = Brushes.Gray;
    [ObservableProperty] private IBrush _localServerBackground = Brushes.Transparent;
    [ObservableProperty] private IBrush _localServerIndicator = Brushes.Gray;
    [ObservableProperty] private string _subtitle = "";
    [ObservableProperty] private string _terminalLabel = "Terminal";
    [ObservableProperty] private string _terminalCode = "";
    [ObservableProperty] private string _ipAddress = "";
    [ObservableProperty] private string _versionText = "";
}
