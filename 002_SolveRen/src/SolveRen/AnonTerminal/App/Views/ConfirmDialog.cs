using Avalonia.Controls;

namespace SolveRen.AnonTerminal.App.Views;

/// <summary>Evet/hayır onay penceresi. (İskelet — [readers] tamamlar.)</summary>
public static class ConfirmDialog
{
    public static Task<bool> ShowAsync(Window? owner, string title, string message, string yes, string no) => Task.FromResult(false);
}
