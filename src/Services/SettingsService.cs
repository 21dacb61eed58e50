/*
 * Keeps application settings as one JSON file under the user's application-data folder. The file
 * is loaded into Settings on construction and written back by Save. Load falls back to default
 * settings when the file is absent, unreadable or not valid JSON. Save writes through a temporary
 * file, and both methods swallow file-system errors instead of throwing.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DralaTra.Services;

public sealed class SettingsService
{
    public sealed class AppSettings
    {
        public string Language { get; set; } = "en";
        public string? LastUserName { get; set; }
        public string? AcceptedLicenseHash { get; set; }
        public string? AcceptedLicenseVersion { get; set; }
    }

    private readonly string _filePath;

    public AppSettings Settings { get; private set; } = new();

    public string FullPath => _filePath;

    public SettingsService(string appName, string fileName)
    {
        if (string.IsNullOrWhiteSpace(appName))
            throw new ArgumentException("App name cannot be null or empty.", nameof(appName));

        if (string.IsNullOrWhiteSpace(fileName))
            throw new ArgumentException("File name cannot be null or empty.", nameof(fileName));

        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var dir = Path.Combine(appData, appName);
        // The folder is created here outside any try block, so the constructor throws if it cannot
        // be created, unlike Load and Save.
        Directory.CreateDirectory(dir);

        _filePath = Path.Combine(dir, fileName);
        Load();
    }

    public void Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                Settings = new AppSettings();
                return;
            }

            var json = File.ReadAllText(_filePath);
            var loaded = JsonSerializer.Deserialize<AppSettings>(json);
            // A file containing just 'null' deserializes to null, which is also replaced by
            // defaults.
            Settings = loaded ?? new AppSettings();
        }
        catch (IOException)
        {
            Settings = new AppSettings();
        }
        catch (UnauthorizedAccessException)
        {
            Settings = new AppSettings();
        }
        catch (JsonException)
        {
            Settings = new AppSettings();
        }
    }

    public void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true });

            var dir = Path.GetDirectoryName(_filePath);
            if (string.IsNullOrWhiteSpace(dir))
                return;

            Directory.CreateDirectory(dir);

            var tmp = _filePath + ".tmp";
            File.WriteAllText(tmp, json);

            if (File.Exists(_filePath))
            {
                try
                {
                    File.Replace(tmp, _filePath, null);
                    return;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            // Reached when there is no existing file or File.Replace failed; the copy overwrites
            // the target and the temporary file is removed afterwards.
            File.Copy(tmp, _filePath, overwrite: true);
            File.Delete(tmp);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
