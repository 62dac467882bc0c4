using Avalonia.Controls;

namespace SolveRen.AnonTerminal.App.Views;

/// <summary>Okuyucu listesi, kapı saatleri ve okuyucu ekle/düzenle/sil (ReaderListViewModel görünümü).</summary>
public partial class ReaderListWindow : Window
{
    public ReaderListWindow()
    {
        InitializeComponent();
    }
}
