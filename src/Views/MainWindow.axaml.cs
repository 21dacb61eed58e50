/*
 * Keeps the window's bindings in step with the current language by re-assigning its DataContext
 * whenever the view model's localization raises LanguageChanged.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DralaTra.ViewModels;

namespace DralaTra.Views;

public partial class MainWindow : Window
{
    private MainWindowViewModel? _vm;

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detach from the previous view model so it no longer drives this window.
        if (_vm != null)
            _vm.Localization.LanguageChanged -= OnVmLanguageChanged;

        _vm = DataContext as MainWindowViewModel;

        if (_vm == null) return;

        // Removing before adding ensures the handler is attached only once.
        _vm.Localization.LanguageChanged -= OnVmLanguageChanged;
        _vm.Localization.LanguageChanged += OnVmLanguageChanged;
    }

    private void OnVmLanguageChanged(object? sender, EventArgs e)
    {
        var ctx = DataContext;
        // Null then back makes bindings re-read their values; each assignment also re-runs
        // OnDataContextChanged, which detaches and re-attaches the handler.
        DataContext = null;
        DataContext = ctx;
    }
}
