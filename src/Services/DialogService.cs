using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DralaTra.Services;

/// <summary>
/// Modal dialogs shown over the owner window.
/// </summary>
public sealed class DialogService
{
    private readonly Window _owner;

    public DialogService(Window owner)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
    }

    /// <summary>
    /// Shows the message with an OK button and completes when the dialog closes.
    /// </summary>
    public async Task ShowMessageAsync(string message, string title)
    {
        var win = new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var ok = new Button { Content = "OK", IsDefault = true, IsCancel = true, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) => win.Close();

        var panel = new StackPanel { Margin = new Avalonia.Thickness(12), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(ok);
        win.Content = panel;

        await win.ShowDialog(_owner);
    }
}
