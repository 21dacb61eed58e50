/*
 * Headless Avalonia tests of start-up and the main window. Start drives App the way the desktop
 * lifetime does: a fake lifetime records the properties the app sets in Values and the methods it
 * calls in Calls, the Startup handler the app registered is invoked by hand, and pending UI jobs
 * are run. Saved settings carry over between Start calls within a test, which is how the tests
 * check what a second start does. Controls are found by name or by their visible texts and are
 * clicked through routed events.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using DralaTra.Services;
using DralaTra.ViewModels;
using DralaTra.Views;
using Xunit;
using static DralaTra.Tests.Helpers;

namespace DralaTra.Tests;

/// <summary>
/// The jobs of the windows: start and licence gate, language, header, default key, help.
/// </summary>
public class AppTests
{
    /// <summary>
    /// Starts the program as the desktop lifetime does and returns the lifetime's record.
    /// </summary>
    private static Fake Start()
    {
        // The out record is what the assertions read: Values holds assigned properties such as
        // MainWindow and the Startup handler, and Calls lists invoked members such as Shutdown.
        var lifetime = Fake.Create<IClassicDesktopStyleApplicationLifetime>(out var desktop);
        // No application builder runs here, so initialisation is called directly and the handler
        // the app stored under Startup is then raised with no command-line arguments.
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
        ((EventHandler<ControlledApplicationLifetimeStartupEventArgs>)desktop.Values["Startup"]!)(lifetime, new ControlledApplicationLifetimeStartupEventArgs(Array.Empty<string>()));
        // Runs the work posted during start-up, so the licence or main window exists before the
        // caller looks for it.
        Dispatcher.UIThread.RunJobs();
        return desktop;
    }

    private static void Click(Window window, string name)
    {
        window.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Click handlers may post work to the dispatcher; running the jobs lets their effects show
        // before the asserts.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void FirstStartShowsTheLicence_AcceptOpensTheMainWindow_NextStartSkipsIt()
    {
        FreshSettings();
        var desktop = Start();

        // On a first start with these settings, the licence window opens instead of the main
        // window.
        var licence = LastOpened<LicenseWindow>();
        Assert.Equal("Licence agreement", licence.Title);
        var text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "licenses", "en.txt"));
        Assert.Contains(text, Texts(licence));
        // Accept stays disabled until the agreement box is ticked.
        Assert.False(licence.FindControl<Button>("AcceptBtn")!.IsEnabled);
        licence.FindControl<CheckBox>("AcceptCheck")!.IsChecked = true;
        Assert.True(licence.FindControl<Button>("AcceptBtn")!.IsEnabled);
        Click(licence, "AcceptBtn");

        Assert.IsType<MainWindow>(desktop.Values["MainWindow"]);
        Assert.DoesNotContain("Shutdown", desktop.Calls);
        // Accepting stores both the licence version and the hash of the exact text shown.
        Assert.Equal(LicenseService.CurrentLicenseVersion, Settings().Settings.AcceptedLicenseVersion);
        Assert.Equal(LicenseService.ComputeHash(text), Settings().Settings.AcceptedLicenseHash);

        // With that acceptance saved, a second start opens MainWindow directly.
        var next = Start();
        Assert.False(licence.IsVisible);
        // Checks every window opened during the test run, so no licence window may be left
        // visible.
        Assert.DoesNotContain(TestAppBuilder.OpenedWindows, w => w is LicenseWindow && w.IsVisible);
        Assert.IsType<MainWindow>(next.Values["MainWindow"]);
    }

    [AvaloniaFact]
    public void DecliningOrClosingTheLicenceEndsTheProgram()
    {
        FreshSettings();
        var declined = Start();
        // Declining shuts the program down and never assigns a main window.
        Click(LastOpened<LicenseWindow>(), "DeclineBtn");
        Assert.Contains("Shutdown", declined.Calls);
        Assert.False(declined.Values.ContainsKey("MainWindow"));

        var closed = Start();
        // Closing the licence window without choosing counts the same as declining.
        LastOpened<LicenseWindow>().Close();
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Shutdown", closed.Calls);
        // Neither path records an accepted licence version.
        Assert.Null(Settings().Settings.AcceptedLicenseVersion);
    }

    [AvaloniaFact]
    public void ChoosingALanguageSwitchesEveryTextAndIsUsedOnTheNextStart()
    {
        // The third part, the file-dialog record, is not needed here.
        var (window, vm, _) = OpenMainWindowParts(FreshSettings());
        Assert.Equal(new[] { "en", "pl" }, vm.Languages);
        var english = Texts(window).ToList();
        Assert.Contains("Default key", english);

        // Changing the window's only ComboBox must reach SelectedLanguage, which switches every
        // text and saves the choice.
        window.GetLogicalDescendants().OfType<ComboBox>().Single().SelectedItem = "pl";

        var polish = Texts(window).ToList();
        Assert.Equal("Przygotowanie YubiKey", window.Title);
        Assert.Contains("Język:", polish);
        Assert.Contains("Klucz domyślny", polish);
        Assert.Contains("Generuj", polish);
        Assert.Contains("Wynik:", polish);
        Assert.Equal("pl", Settings().Settings.Language);

        // No fresh settings here, so this start uses the saved pl setting and shows the Polish
        // licence.
        Start();
        var licence = LastOpened<LicenseWindow>();
        Assert.Equal("Umowa licencyjna", licence.Title);
        Assert.Contains(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "licenses", "pl.txt")), Texts(licence));
        // Closed so that no licence window stays visible after the test.
        licence.Close();
    }

    [AvaloniaFact]
    public async Task HeaderShowsTheVersionAndAClockThatKeepsTime()
    {
        var (window, vm, _) = OpenMainWindowParts(FreshSettings());
        var version = typeof(App).Assembly.GetName().Version!.ToString(3);
        Assert.Contains(Texts(window), t => t.Contains(version));

        var first = vm.NowText;
        // NowText must parse as a date and time no more than five seconds from the test clock.
        Assert.True((DateTime.Now - DateTime.Parse(first)).Duration() < TimeSpan.FromSeconds(5));
        // Waits longer than the one-second timer interval and then runs the queued tick, so the
        // shown seconds must have changed.
        await Task.Delay(1500);
        Dispatcher.UIThread.RunJobs();
        Assert.NotEqual(first, vm.NowText);
        Assert.Contains(vm.NowText, Texts(window));
    }

    [AvaloniaFact]
    public void DefaultKeyButtonFillsTheFactoryManagementKey()
    {
        var (window, _, _) = OpenMainWindowParts(FreshSettings());
        // Finds the button by its English caption and runs its bound command directly.
        window.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Default key")).Command!.Execute(null);
        Dispatcher.UIThread.RunJobs();
        // Some TextBox in the window must now show the DefaultKey value.
        Assert.Contains(window.GetLogicalDescendants().OfType<TextBox>(), t => t.Text == DefaultKey);
    }

    [AvaloniaFact]
    public void HelpShowsTheLocalizedHelpText()
    {
        var settings = FreshSettings();
        // Set before the window opens, so it starts in Polish.
        settings.Settings.Language = "pl";
        var (_, vm, _) = OpenMainWindowParts(settings);
        vm.HelpCommand.Execute(null);

        var dialog = LastOpened<Window>();
        Assert.Equal("Pomoc", dialog.Title);
        Assert.Contains(vm.Localization.Translate("help_text"), Texts(dialog));
        // Checks that the dialog text is real Polish text and not the untranslated key.
        Assert.StartsWith("Generowanie", vm.Localization.Translate("help_text"));
        dialog.Close();
    }
}
