/*
 * Shows the license text with an accept checkbox and two buttons, closing with true on accept or
 * false on decline, including via the window's close button. _resultSet is shared by the button
 * handlers and the Closing handler so a close they start isn't intercepted again.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DralaTra.Services;

namespace DralaTra.Views;

public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
        AcceptCheck.IsCheckedChanged += OnAcceptCheckIsCheckedChanged;
        // IsCheckedChanged reports only later changes, so the starting state is synced here.
        AcceptBtn.IsEnabled = AcceptCheck.IsChecked == true;
        AcceptBtn.Click += OnAccept;
        DeclineBtn.Click += OnDecline;

        // Treat the X button as decline: a plain Close() here would make ShowDialog return
        // null, the same as never interacting at all, which would look like a dead end.
        Closing += (_, e) =>
        {
            if (_resultSet)
                return;

            e.Cancel = true;
            // The flag is set before Close so the re-entrant Closing call passes through.
            _resultSet = true;
            Close(false);
        };
    }

    /// <summary>
    /// this() runs first, so the controls and handlers exist before texts are set.
    /// </summary>
    public LicenseWindow(LocalizationService loc, string licenseText) : this()
    {
        Title = loc.Translate("license_title");
        TitleBlock.Text = loc.Translate("license_title");
        BodyBlock.Text = licenseText ?? string.Empty;
        AcceptCheck.Content = loc.Translate("license_checkbox");
        AcceptBtn.Content = loc.Translate("license_accept_button");
        DeclineBtn.Content = loc.Translate("license_decline_button");
    }

    private void OnAcceptCheckIsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        AcceptBtn.IsEnabled = AcceptCheck.IsChecked == true;
    }


    private void OnAccept(object? sender, RoutedEventArgs e)
    {
        _resultSet = true;
        Close(true);
    }

    private void OnDecline(object? sender, RoutedEventArgs e)
    {
        _resultSet = true;
        Close(false);
    }

    private bool _resultSet;
}
