/*
 * Shared test plumbing: a headless Avalonia app that records every window it opens, a
 * DispatchProxy fake that works for any interface, and helpers that build settings, a
 * storage-provider double and the main window joined to its view model. The module initializer
 * points XDG_CONFIG_HOME at a fresh temporary folder before any test runs. Tests run one at a time
 * because they share the settings folder, the OpenedWindows list and the locale folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DralaTra.Services;
using DralaTra.ViewModels;
using DralaTra.Views;
using Xunit;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(DralaTra.Tests.TestAppBuilder))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DralaTra.Tests;

public static class TestAppBuilder
{
    /// <summary>
    /// This list is never cleared, so LastOpened picks the last visible window of the requested
    /// type.
    /// </summary>
    public static readonly List<Window> OpenedWindows = new();

    // Settings go to a temporary folder, never to the user's own.
    [ModuleInitializer]
    internal static void UseTemporarySettingsFolder()
        => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);

    public static AppBuilder BuildAvaloniaApp()
    {
        // Registered once as a class handler, so every Window shown in any test is recorded here.
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => OpenedWindows.Add(window));
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

/// <summary>
/// A test double for any interface: properties and event handlers are kept in Values, every call
/// is named in Calls, and OnCall answers the methods.
/// </summary>
public class Fake : DispatchProxy
{
    /// <summary>
    /// Keys are member names with the get_, set_ or add_ prefix removed, so "Path" serves get_Path.
    /// </summary>
    public Dictionary<string, object?> Values { get; } = new();
    public List<string> Calls { get; } = new();
    public Func<string, object?[], object?>? OnCall { get; set; }

    public static T Create<T>(out Fake fake) where T : class
    {
        var proxy = Create<T, Fake>();
        // Create<T, Fake> returns an instance derived from Fake that implements T, so the cast
        // through object recovers the Fake.
        fake = (Fake)(object)proxy;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        var name = method!.Name;
        Calls.Add(name);
        // Setters and event subscriptions both store their argument, so a second handler replaces
        // the first; remove_ falls through to OnCall.
        if (name.StartsWith("set_") || name.StartsWith("add_"))
            Values[name[4..]] = args![0];
        else if (name.StartsWith("get_") && Values.TryGetValue(name[4..], out var value))
            return value;
        else if (OnCall?.Invoke(name, args ?? Array.Empty<object?>()) is { } answer)
            return answer;
        // The fallback for anything unanswered is a default instance for value types (an int gives
        // 0) and null for reference types and void.
        return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }
}

public static class Helpers
{
    public const string Pin = "24681357";
    public const string DefaultKey = "010203040506070801020304050607080102030405060708";

    /// <summary>
    /// On Linux, ApplicationData follows XDG_CONFIG_HOME, so this resolves inside the temporary
    /// folder.
    /// </summary>
    public static string SettingsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Juki_Orange");

    public static SettingsService FreshSettings()
    {
        // The whole folder is removed so that the next service starts from defaults.
        if (Directory.Exists(SettingsFolder))
            Directory.Delete(SettingsFolder, true);
        return Settings();
    }

    /// <summary>
    /// Each call builds a new service that reads the file again, which is how tests check what Save
    /// wrote.
    /// </summary>
    public static SettingsService Settings() => new("Juki_Orange", "settings.json");

    public static string NewFolder() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// A file dialog double: both pickers answer the path in Values["Answer"] (null is cancel).
    /// </summary>
    public static IStorageProvider Storage(out Fake files)
    {
        var provider = Fake.Create<IStorageProvider>(out files);
        // The out parameter cannot be used inside the local function or the lambda, so it is
        // copied into a local first.
        var fake = files;
        IStorageFile? Answer()
        {
            // A missing or non-string Answer means cancel.
            if (fake.Values.GetValueOrDefault("Answer") is not string path)
                return null;
            var file = Fake.Create<IStorageFile>(out var f);
            f.Values["Path"] = new Uri(path);
            return file;
        }
        files.OnCall = (name, args) =>
        {
            // The picker options are recorded under the method name, where ServiceTests reads them
            // back.
            fake.Values[name] = args[0];
            // The save picker answers one file or null; any other call, such as the open picker,
            // gets a list of zero or one files.
            return name == "SaveFilePickerAsync"
                ? Task.FromResult(Answer())
                : Task.FromResult<IReadOnlyList<IStorageFile>>(Answer() is { } file ? new[] { file } : Array.Empty<IStorageFile>());
        };
        return provider;
    }

    public record MainWindowParts(MainWindow Window, MainWindowViewModel Vm, Fake Files);

    /// <summary>
    /// The main window with its view model, joined as App joins them, with a file dialog double.
    /// </summary>
    public static MainWindowParts OpenMainWindowParts(SettingsService settings)
    {
        var window = new MainWindow();
        // The language comes from the settings that are passed in, so a test must set the language
        // before opening the window.
        var vm = new MainWindowViewModel(new LocalizationService(settings.Settings.Language), settings, new DialogService(window), new FileDialogService(Storage(out var files)));
        window.DataContext = vm;
        window.Show();
        return new MainWindowParts(window, vm, files);
    }

    public static T LastOpened<T>() where T : Window
    {
        // Queued dispatcher jobs are run first so that windows they open are already shown and
        // recorded.
        Dispatcher.UIThread.RunJobs();
        return TestAppBuilder.OpenedWindows.OfType<T>().Last(w => w.IsVisible);
    }

    /// <summary>
    /// Collects the text of TextBlocks and the string Content of content controls; non-string
    /// content is skipped.
    /// </summary>
    public static IEnumerable<string> Texts(Control root)
        => root.GetLogicalDescendants().Select(c => c switch
        {
            TextBlock t => t.Text,
            ContentControl { Content: string content } => content,
            _ => null
        }).OfType<string>();
}
