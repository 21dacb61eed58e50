/*
 * On desktop startup, reads settings, builds localization from the stored language, and runs a
 * license gate before creating the main window, its dialog and file dialog services, and its view
 * model. While this runs, the shutdown mode is switched to explicit, so the temporary windows
 * opening and closing do not end the app, and it is restored afterwards. The gate passes if the
 * version is already accepted or a license hash is stored. Otherwise it shows the license dialog
 * over an invisible owner window and records the hash on acceptance. Declining, or any exception
 * during startup, shuts the app down.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using DralaTra.Services;
using DralaTra.ViewModels;
using DralaTra.Views;

namespace DralaTra;

public class App : Application
{
    private const string AppName = "Juki_Orange";
    private const string SettingsFileName = "settings.json";
    
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Startup += async (_, _) =>
            {
                await StartAsync(desktop);
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var settings = new SettingsService(AppName, SettingsFileName);
        var localization = new LocalizationService(settings.Settings.Language);

        var previousShutdownMode = desktop.ShutdownMode;
        // No main window exists yet, so without explicit mode closing the owner or license window
        // could end the application.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

        try
        {
            if (!await ShowLicenseGateAsync(localization, settings))
            {
                desktop.Shutdown();
                return;
            }

            var window = new MainWindow();
            var fileDialogService = new FileDialogService(window.StorageProvider);
            var dialogService = new DialogService(window);
            var viewModel = new MainWindowViewModel(localization, settings, dialogService, fileDialogService);
            window.DataContext = viewModel;
            desktop.MainWindow = window;
            window.Show();
            window.Activate();
        }
        catch (Exception)
        {
            desktop.Shutdown();
            return;
        }
        finally
        {
            // Runs on every path, including after Shutdown, so the normal mode applies once the
            // main window is in place.
            desktop.ShutdownMode = previousShutdownMode;
        }
    }

    private static async Task<bool> ShowLicenseGateAsync(LocalizationService localization, SettingsService settings)
    {
        var licenseService = new LicenseService(localization, settings);
        if (licenseService.IsVersionAccepted())
        {
            return true;
        }

        // Any non-blank stored hash counts as acceptance, and the version marker is refreshed with
        // it without loading the license text.
        if (!string.IsNullOrWhiteSpace(settings.Settings.AcceptedLicenseHash))
        {
            licenseService.MarkAcceptedVersionAndHash(settings.Settings.AcceptedLicenseHash);
            return true;
        }

        var (content, hash, _) = licenseService.LoadLicenseForCurrentLanguage();
        if (string.Equals(settings.Settings.AcceptedLicenseHash, hash, StringComparison.OrdinalIgnoreCase))
        {
            licenseService.MarkAcceptedVersionAndHash(hash);
            return true;
        }

        // A hidden 1x1 window serves as the dialog's parent, because ShowDialog needs an owner and
        // the main window is not created yet.
        var owner = new Window
        {
            ShowInTaskbar = false,
            Opacity = 0,
            Width = 1,
            Height = 1,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };

        owner.Show();
        try
        {
            var licenseWindow = new LicenseWindow(localization, content);
            // Only a true result continues; any other outcome ends startup.
            var accepted = await licenseWindow.ShowDialog<bool>(owner);
            if (!accepted)
            {
                return false;
            }

            licenseService.MarkAcceptedVersionAndHash(hash);
            return true;
        }
        finally
        {
            // Closed whether the dialog was accepted, declined or threw.
            owner.Close();
        }
    }
}
