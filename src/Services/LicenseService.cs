/*
 * Tracks whether the user has accepted the licence by storing an accepted version and a hash of
 * the licence text in settings, and loads the licence text for the current language.
 * LoadLicenseForCurrentLanguage supplies the content and its hash. MarkAccepted saves the current
 * version together with that hash, and IsAccepted checks them on later runs.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DralaTra.Services;

public sealed class LicenseService
{
    private readonly LocalizationService _loc;
    private readonly SettingsService _settings;

    public const string CurrentLicenseVersion = "1";

    public LicenseService(LocalizationService loc, SettingsService settings)
    {
        _loc = loc ?? throw new ArgumentNullException(nameof(loc));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public bool IsVersionAccepted()
        => string.Equals(_settings.Settings.AcceptedLicenseVersion, CurrentLicenseVersion, StringComparison.Ordinal);

    public void MarkAcceptedVersionAndHash(string? hash)
    {
        _settings.Settings.AcceptedLicenseVersion = CurrentLicenseVersion;

        if (!string.IsNullOrWhiteSpace(hash))
            _settings.Settings.AcceptedLicenseHash = hash;

        _settings.Save();
    }

    /// <summary>
    /// A matching stored version wins regardless of hash. Otherwise the stored hash must equal the
    /// given one, ignoring case, so a null stored hash matches only a null argument.
    /// </summary>
    public bool IsAccepted(string? hash)
    {
        if (IsVersionAccepted())
            return true;

        return string.Equals(_settings.Settings.AcceptedLicenseHash, hash, StringComparison.OrdinalIgnoreCase);
    }

    public void MarkAccepted(string? hash)
    {
        MarkAcceptedVersionAndHash(hash);
    }

    public (string Content, string Hash, string Path) LoadLicenseForCurrentLanguage()
    {
        var baseDir = AppContext.BaseDirectory;
        var lang = _loc.CurrentLanguage ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        // Tried in order: the current language, then English, then Polish; the first file that
        // exists is used.
        var candidates = new[]
        {
            Path.Combine(baseDir, "Resources", "licenses", $"{lang}.txt"),
            Path.Combine(baseDir, "Resources", "licenses", "en.txt"),
            Path.Combine(baseDir, "Resources", "licenses", "pl.txt")
        };

        var path = candidates.FirstOrDefault(File.Exists)
                   ?? throw new FileNotFoundException("No license file found under Resources/licenses.");

        var content = File.ReadAllText(path, Encoding.UTF8);
        var hash = ComputeHash(content);
        return (content, hash, path);
    }
    
    public static string ComputeHash(string text)
    {
        // Line endings are unified and outer whitespace trimmed first, so the same text saved with
        // CRLF or LF gives the same upper-case hex SHA-256.
        var normalized = NormalizeLicenseText(text);

        using var sha = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(normalized);
        return Convert.ToHexString(sha.ComputeHash(bytes));
    }

    private static string NormalizeLicenseText(string text)
        => (text ?? string.Empty)
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Trim();

}
