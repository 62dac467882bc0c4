/*
 * Builds a fixed-width yes/no dialog in code and returns the answer as a Task<bool>. The dialog is
 * modal when an owner window can be found and modeless otherwise.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;

namespace SolveRen.AnonTerminal.App.Views;

/// <summary>Evet/hayır onay penceresi.</summary>
public class ConfirmDialog : Window
{
    /// <summary>
    /// Set only by the yes button. Closing through No, Esc or the title bar leaves it false, and
    /// that value is what the modeless path reports.
    /// </summary>
    private bool _result;

    private ConfirmDialog(string title, string message, string yes, string no)
    {
        Title = title;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var yesButton = new Button { Name = "YesButton", Content = yes, IsDefault = true };
        // Close(true) supplies the ShowDialog result, and _result carries the same answer for the
        // modeless path.
        yesButton.Click += (_, _) => { _result = true; Close(true); };
        var noButton = new Button { Name = "NoButton", Content = no, IsCancel = true };
        noButton.Click += (_, _) => Close(false);

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 20,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 14 },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 10,
                    Children = { noButton, yesButton },
                },
            },
        };
    }

    /// <summary>Onay ister; owner yoksa etkin pencere sahip olur, o da yoksa pencere modsuz açılır.</summary>
    public static Task<bool> ShowAsync(Window? owner, string title, string message, string yes, string no)
    {
        // Without an explicit owner, the first active window of the classic desktop lifetime is
        // used. Under any other lifetime the owner stays null.
        owner ??= (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?
            .Windows.FirstOrDefault(w => w.IsActive);
        var dialog = new ConfirmDialog(title, message, yes, no);
        // A modal dialog closed without a value completes with false, the default for bool.
        if (owner is not null)
            return dialog.ShowDialog<bool>(owner);

        var closed = new TaskCompletionSource<bool>();
        // Completes once, when the window closes, with whatever _result holds at that moment.
        dialog.Closed += (_, _) => closed.TrySetResult(dialog._result);
        dialog.Show();
        return closed.Task;
    }
}
