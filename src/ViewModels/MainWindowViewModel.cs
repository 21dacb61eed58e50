/*
 * Backs the main window: the view binds the user name, PIN, management key, delete-old-keys flag
 * and log text to observable properties, and reads translated labels through the string indexer. A
 * one-second dispatcher timer keeps NowText current, and choosing a language saves it to settings
 * at once. Generate and Import each build a new worker object for the run, send its prompts and
 * messages to the dialog services and its log and error events into LogsText, and copy any PIN or
 * management key it accepts back into the fields. A corrected value therefore stays in the form
 * for the next run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DralaTra.Services;

namespace DralaTra.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The PIV factory default management key.
    /// </summary>
    private const string DefaultManagementKey = "010203040506070801020304050607080102030405060708";

    private readonly SettingsService _settings;
    private readonly DialogService _dialogs;
    private readonly FileDialogService _files;

    /// <summary>
    /// Refreshed every second by the timer set up in the constructor.
    /// </summary>
    [ObservableProperty] private string _nowText = string.Empty;
    /// <summary>
    /// Starts from the last saved user name; Generate passes an empty string while it is null.
    /// </summary>
    [ObservableProperty] private string? _userName;
    /// <summary>
    /// Typed by the user, filled by SetDefaultKey, or overwritten when a run accepts a corrected
    /// key.
    /// </summary>
    [ObservableProperty] private string _managementKey = string.Empty;
    [ObservableProperty] private string _pin = string.Empty;
    [ObservableProperty] private bool _deleteOldKeys;
    [ObservableProperty] private string _logsText = string.Empty;

    public MainWindowViewModel(LocalizationService localization, SettingsService settings, DialogService dialogs, FileDialogService files)
    {
        Localization = localization;
        _settings = settings;
        _dialogs = dialogs;
        _files = files;
        // Sorted with the default string order, so language codes en and pl are listed as en, pl.
        Languages = localization.GetLanguages().OrderBy(l => l).ToList();
        // Assigning the field rather than the generated property sets the start value without
        // raising PropertyChanged during construction.
        _userName = settings.Settings.LastUserName;

        // Fills the clock at once instead of leaving it empty until the first tick.
        UpdateNow();
        // The callback returns true, so the timer keeps running; its handle is discarded and
        // nothing here ever stops it.
        DispatcherTimer.Run(() => { UpdateNow(); return true; }, TimeSpan.FromSeconds(1));
    }

    public LocalizationService Localization { get; }

    /// <summary>
    /// Translated text for the view's [key] bindings.
    /// </summary>
    public string this[string key] => Localization.Translate(key);

    public IReadOnlyList<string> Languages { get; }

    public string SelectedLanguage
    {
        get => Localization.CurrentLanguage;
        set
        {
            // A null value or a language the service refuses leaves the settings untouched and
            // raises no notification.
            if (value is null || !Localization.SetLanguage(value))
                return;
            // Saves the language the service now reports, not the raw value passed in.
            _settings.Settings.Language = Localization.CurrentLanguage;
            _settings.Save();
            OnPropertyChanged();
        }
    }

    public string VersionText => "v" + typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString(3);

    /// <summary>
    /// Local time with 24-hour clock and seconds, so the text changes on every tick.
    /// </summary>
    private void UpdateNow() => NowText = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Each message ends with Environment.NewLine, so a single message leaves LogsText equal to the
    /// message plus one newline.
    /// </summary>
    private void AppendLog(string message) => LogsText += message + Environment.NewLine;

    /// <summary>
    /// Every input dialog uses the translated "title" text as its caption.
    /// </summary>
    private Task<string?> AskAsync(string prompt, bool isSecret) => _dialogs.InputAsync(this["title"], prompt, isSecret);

    [RelayCommand]
    private void SetDefaultKey() => ManagementKey = DefaultManagementKey;

    [RelayCommand]
    private Task Help() => _dialogs.ShowMessageAsync(this["help_text"], this["help"]);

    [RelayCommand]
    private async Task GenerateAsync()
    {
        // Saved before the run starts, so the name is remembered even when provisioning fails.
        _settings.Settings.LastUserName = UserName;
        _settings.Save();

        var provisioner = new YubiKeyProvisioner
        {
            Localizer = Localization,
            CurrentLanguage = Localization.CurrentLanguage,
            OnInput = AskAsync,
            OnUserMessage = _dialogs.ShowMessageAsync,
            OnSaveFileDialogAsync = _files.SaveFileAsync
        };
        provisioner.OnLog += AppendLog;
        provisioner.OnError += AppendLog;
        // These handlers copy the values the run accepted after re-prompting back into the form
        // fields.
        provisioner.OnPinAccepted += pin => Pin = pin;
        provisioner.OnManagementKeyAccepted += key => ManagementKey = key;

        // Uses the field values at the moment of the click; a null user name is passed as an empty
        // string.
        var result = await provisioner.RunProvisioningAsync(UserName ?? string.Empty, Pin, ManagementKey, DeleteOldKeys);
        // Every result other than Success and PartialSuccess logs the failure text.
        AppendLog(this[result switch
        {
            YubiKeyProvisioner.ProvisioningResult.Success => "result_success",
            YubiKeyProvisioner.ProvisioningResult.PartialSuccess => "result_partial",
            _ => "result_failure"
        }]);
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        var path = await _files.PickCertificateFileAsync();
        // A null or empty path means the picker was cancelled; no importer is created.
        if (string.IsNullOrEmpty(path))
        {
            AppendLog(this["import_cancelled"]);
            return;
        }

        var importer = new YubiKeyCertificateImporter
        {
            Localizer = Localization,
            CurrentLanguage = Localization.CurrentLanguage,
            OnInput = AskAsync,
            OnUserMessage = _dialogs.ShowMessageAsync
        };
        importer.OnLog += AppendLog;
        importer.OnError += AppendLog;
        importer.OnPinAccepted += pin => Pin = pin;
        importer.OnManagementKeyAccepted += key => ManagementKey = key;

        // PromptForSlotAsync is handed over for the case where the importer cannot determine the
        // slot itself.
        var result = await importer.ImportCertificateAutoSlotAsync(path, PromptForSlotAsync, Pin, ManagementKey);
        // Logs a line only for a slot that has a value, written as two hex digits, e.g. 0x9D as
        // "9D".
        void LogSlot(byte? slot, bool success)
        {
            if (slot is byte value)
                AppendLog(Localization.Format("import_slot_result", value.ToString("X2"), this[success ? "import_ok" : "import_failed"]));
        }
        LogSlot(result.PrimarySlot, result.PrimarySuccess);
        LogSlot(result.SecondarySlot, result.SecondarySuccess);
        // The error line, if any, follows both slot lines.
        if (result.Error is not null)
            AppendLog(this["import_error"] + ": " + result.Error);
    }

    /// <summary>
    /// Asks for the target slot; only 9A and 9D are read, anything else is null.
    /// </summary>
    private async Task<byte?> PromptForSlotAsync(string prompt)
    {
        var answer = await AskAsync(prompt, false);
        // Trimmed and upper-cased, so " 9d " selects 0x9D; a cancelled dialog gives null, which
        // the discard arm matches, so the result is null.
        return answer?.Trim().ToUpperInvariant() switch
        {
            "9A" => 0x9A,
            "9D" => 0x9D,
            _ => null
        };
    }
}
