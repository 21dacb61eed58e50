/*
 * Exercises the services directly, without any window: locale lookups and their fallbacks, the
 * licence hash and acceptance, settings persistence and the save dialog's filter handling. Locale
 * tests write a temporary locale file next to the test binaries and delete it afterwards. Settings
 * tests start from FreshSettings and read back through a new Settings() instance, so each
 * assertion checks what actually reached the file. The dialog test reads the options handed to the
 * picker back out of the Storage double.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using DralaTra.Services;
using Xunit;
using static DralaTra.Tests.Helpers;

namespace DralaTra.Tests;

/// <summary>
/// The rules under the window jobs: texts and their fallbacks, licence acceptance, settings, file
/// dialog filters.
/// </summary>
public class ServiceTests
{
    /// <summary>
    /// Resolved from the test output folder, so the locale files must be copied there;
    /// WithExtraLocale writes its file into this same folder.
    /// </summary>
    private static readonly string Locales = Path.Combine(AppContext.BaseDirectory, "Resources", "locales");

    /// <summary>
    /// Runs the action with an extra locale "xx" that has no licence file of its own.
    /// </summary>
    private static void WithExtraLocale(string json, Action<LocalizationService> action)
    {
        var file = Path.Combine(Locales, "xx.json");
        File.WriteAllText(file, json);
        try
        {
            // The service is built only after the file exists; the SetLanguage test shows that a
            // language with no file ends up as en.
            action(new LocalizationService("xx"));
        }
        finally
        {
            // The delete sits in finally so that a failing assertion inside the action still
            // removes xx.json before later tests run.
            File.Delete(file);
        }
    }

    [Fact]
    public void Localization_FallsBackToEnglish_BracketsUnknownKeys_FlattensNestedAndArrayKeys()
    {
        // Nested objects are expected to flatten to dotted keys and array items to [index] keys,
        // and the number 3 to read back as the text "3".
        WithExtraLocale("""{ "help": "Hilfe", "menu": { "open": "Offnen" }, "tips": ["eins", "zwei"], "count": 3 }""", loc =>
        {
            Assert.Equal("xx", loc.CurrentLanguage);
            Assert.Equal("Hilfe", loc.Translate("help"));
            Assert.Equal("Offnen", loc.Translate("menu.open"));
            Assert.Equal("zwei", loc.Translate("tips[1]"));
            Assert.Equal("3", loc.Translate("count"));
            // "generate" is absent from xx, so the English text is expected; a key missing from
            // every locale comes back wrapped in brackets.
            Assert.Equal("Generate", loc.Translate("generate"));
            Assert.Equal("[no_such_key]", loc.Translate("no_such_key"));
            // The byte 0x9A is expected to appear as the hex digits 9A in the English slot_empty
            // template.
            Assert.Equal("Slot 9A is empty.", loc.Format("slot_empty", (byte)0x9A));
        });
    }

    [Fact]
    public void Localization_SetLanguageRaisesLanguageChangedOnlyOnARealChange()
    {
        var loc = new LocalizationService("en");
        int raised = 0;
        loc.LanguageChanged += (_, _) => raised++;

        // Choosing the current language again returns true, and an unavailable one returns false;
        // neither raises the event.
        Assert.True(loc.SetLanguage("en"));
        Assert.False(loc.SetLanguage("de"));
        Assert.Equal(0, raised);

        // Language codes match without regard to case, and the stored code is lower case: "PL"
        // becomes "pl".
        Assert.True(loc.SetLanguage("PL"));
        Assert.Equal(1, raised);
        Assert.Equal("pl", loc.CurrentLanguage);
        Assert.Equal("Generuj", loc.Translate("generate"));
        Assert.Equal("en", new LocalizationService("de").CurrentLanguage);
    }

    [Fact]
    public void Licence_VersionIsEnoughAndHashCountsWithoutIt_LineEndingsDoNotChangeTheHash()
    {
        var settings = FreshSettings();
        var licence = new LicenseService(new LocalizationService("en"), settings);
        // CRLF and LF are expected to hash alike, and so are texts that differ only by a trailing
        // newline; a newline replaced by a space must still give a different hash.
        var hash = LicenseService.ComputeHash("a\r\nb\n");
        Assert.Equal(hash, LicenseService.ComputeHash("a\nb"));
        Assert.NotEqual(hash, LicenseService.ComputeHash("a b"));

        Assert.False(licence.IsAccepted(hash));
        settings.Settings.AcceptedLicenseHash = hash;
        // The hash comparison ignores case.
        Assert.True(licence.IsAccepted(hash.ToLowerInvariant()));
        // A matching hash alone does not mark the version as accepted.
        Assert.False(licence.IsVersionAccepted());

        // Once the version is marked, any hash is accepted. Passing null keeps the stored hash,
        // and a fresh read shows that both values were saved.
        licence.MarkAcceptedVersionAndHash(null);
        Assert.True(licence.IsAccepted("other"));
        Assert.Equal(hash, Settings().Settings.AcceptedLicenseHash);
        Assert.Equal(LicenseService.CurrentLicenseVersion, Settings().Settings.AcceptedLicenseVersion);
    }

    [Fact]
    public void Licence_FallsBackToTheEnglishTextForALanguageWithoutOne()
    {
        WithExtraLocale("{}", loc =>
        {
            var (content, hash, path) = new LicenseService(loc, FreshSettings()).LoadLicenseForCurrentLanguage();
            // There is no xx.txt, so the English licence is loaded, and the returned hash is
            // computed from the returned text.
            Assert.Equal("en.txt", Path.GetFileName(path));
            Assert.Equal(LicenseService.ComputeHash(content), hash);
        });
    }

    [Fact]
    public void Settings_RoundTrip_AndUnreadableFilesGiveDefaults()
    {
        var settings = FreshSettings();
        settings.Settings.Language = "pl";
        settings.Settings.LastUserName = "Anna Nowak";
        settings.Save();
        Assert.Equal("Anna Nowak", Settings().Settings.LastUserName);
        Assert.Equal("pl", Settings().Settings.Language);
        // Saving must leave no .tmp file beside the settings file.
        Assert.False(File.Exists(settings.FullPath + ".tmp"));

        // Both malformed JSON and a literal null must load as defaults: language en and no user
        // name.
        foreach (var content in new[] { "{ not json", "null" })
        {
            File.WriteAllText(settings.FullPath, content);
            Assert.Equal("en", Settings().Settings.Language);
            Assert.Null(Settings().Settings.LastUserName);
        }
    }

    [Fact]
    public async Task FileDialog_ReadsOneNamePatternFilter_AndWidensAnythingElseToAllFiles()
    {
        var dialogs = new FileDialogService(Storage(out var files));
        files.Values["Answer"] = "/tmp/out.zip";

        Assert.Equal("/tmp/out.zip", await dialogs.SaveFileAsync("x.zip", "Save", "ZIP Archive (*.zip)|*.zip"));
        var options = (FilePickerSaveOptions)files.Values["SaveFilePickerAsync"]!;
        // A single name|pattern pair becomes one choice, and the default extension is the pattern
        // without its "*." prefix.
        Assert.Equal("zip", options.DefaultExtension);
        Assert.Equal("ZIP Archive (*.zip)", options.FileTypeChoices!.Single().Name);
        Assert.Equal(new[] { "*.zip" }, options.FileTypeChoices!.Single().Patterns);

        // An empty suggested name becomes "output", and a filter with no usable pattern widens to
        // *.* with no default extension.
        await dialogs.SaveFileAsync("", "", "Certs|;");
        options = (FilePickerSaveOptions)files.Values["SaveFilePickerAsync"]!;
        Assert.Equal("output", options.SuggestedFileName);
        Assert.Equal(new[] { "*.*" }, options.FileTypeChoices!.Single().Patterns);
        Assert.Null(options.DefaultExtension);

        // More than one pair is also widened, to a single All Files choice.
        await dialogs.SaveFileAsync("x", "Save", "A|*.a|B|*.b");
        options = (FilePickerSaveOptions)files.Values["SaveFilePickerAsync"]!;
        Assert.Equal("All Files", options.FileTypeChoices!.Single().Name);

        // A null Answer stands for a cancelled dialog, which yields null even when no filter is
        // given.
        files.Values["Answer"] = null;
        Assert.Null(await dialogs.SaveFileAsync("x", "Save", null));
    }
}
