/*
 * Shows a small text-entry window and returns what the user typed, or null when they cancel or
 * close it. The window is built in code from a prompt, a text box and OK/Cancel buttons. The
 * buttons or the window closing complete a TaskCompletionSource, and the method returns that
 * task's result rather than relying on the dialog's own return.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System.Threading.Tasks;
using System;
using Avalonia;

namespace DralaTra.Services;

public static class DialogServiceExtensions
{
    public static async Task<string?> InputAsync(
    this DialogService dialogs,
    string title,
    string prompt,
    bool isSecret)
    {
        // There is an owner only under a classic desktop lifetime with a main window; without one
        // the window is centred on screen and shown modelessly.
        var owner = (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

        var win = new Window
        {
            Title = string.IsNullOrWhiteSpace(title) ? "Input" : title,
            Width = 420,
            Height = 180,
            CanResize = false,
            WindowStartupLocation = owner is not null
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen
        };

        var panel = new StackPanel { Margin = new Avalonia.Thickness(12), Spacing = 10 };

        panel.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(prompt) ? "Enter value:" : prompt,
            TextWrapping = TextWrapping.Wrap
        });

        var tb = new TextBox();
        if (isSecret)
        {
            tb.PasswordChar = '•';
            tb.Watermark = "Enter your PIN or password";
        }
        panel.Children.Add(tb);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80 };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80 };

        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        panel.Children.Add(buttons);
        win.Content = panel;

        // Continuations run asynchronously so the awaiting caller does not resume inside the Click
        // handler before win.Close() runs.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);

        ok.Click += (_, _) => { tcs.TrySetResult(tb.Text); win.Close(); };
        cancel.Click += (_, _) => { tcs.TrySetResult(null); win.Close(); };

        // Covers closing from the title bar; after OK or Cancel the task is already complete and
        // nothing changes.
        win.Closed += (_, _) =>
        {
            if (!tcs.Task.IsCompleted)
                tcs.TrySetResult(null);
        };

        win.Opened += (_, _) => { tb.Focus(); };

        if (owner is not null)
            await win.ShowDialog(owner);
        else
            win.Show();

        // Awaited even after ShowDialog, because on the modeless path Show returns before the user
        // answers.
        return await tcs.Task;
    }
}
