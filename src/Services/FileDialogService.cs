/*
 * Wraps an Avalonia storage provider to ask the user for one file to open or a place to save,
 * returning a local file-system path or null. The open picker uses a fixed set of certificate
 * patterns. The save picker turns a single 'Name|pattern;pattern' filter string into picker file
 * types and a default extension through BuildFileTypes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace DralaTra.Services;

// Avalonia file dialogs wrapper
public sealed class FileDialogService
{
    private readonly IStorageProvider _storage;

    public FileDialogService(IStorageProvider storage)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
    }

    // Pick certificate input file and return local path or null.
    public async Task<string?> PickCertificateFileAsync()
    {
        var opts = new FilePickerOpenOptions
        {
            Title = "Select certificate file",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Certificate Files")
                {
                    Patterns = new[] { "*.txt", "*.cer", "*.pem", "*.crt", "*.der" }
                },
                new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } }
            }
        };

        var files = await _storage.OpenFilePickerAsync(opts);
        // Only the first selected file is used; an empty or null result, as after cancelling, ends
        // as null, as does a file that has no local path.
        var file = files?.FirstOrDefault();
        return file?.TryGetLocalPath();
    }

    // Show Save File dialog and return local path or null.
    public async Task<string?> SaveFileAsync(string suggestedName, string title, string? filter)
    {
        var (fileTypes, defaultExt) = BuildFileTypes(filter);

        var opts = new FilePickerSaveOptions
        {
            Title = string.IsNullOrWhiteSpace(title) ? "Save file" : title,
            SuggestedFileName = string.IsNullOrWhiteSpace(suggestedName) ? "output" : suggestedName,
            FileTypeChoices = fileTypes,
            DefaultExtension = defaultExt,
            ShowOverwritePrompt = true
        };

        var file = await _storage.SaveFilePickerAsync(opts);
        return file?.TryGetLocalPath();
    }

    /// <summary>
    /// Parses a filter of the form 'Name|pattern;pattern'. Example: 'PEM files|*.pem;*.crt' gives
    /// one type named 'PEM files' with both patterns and the default extension 'pem'.
    /// </summary>
    private static (IReadOnlyList<FilePickerFileType> Types, string? DefaultExt) BuildFileTypes(string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return (new List<FilePickerFileType> { new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } } }, null);
        }

        var parts = filter.Split('|');
        // Any number of '|' separators other than one, e.g. 'A|*.a|B|*.b', falls back to All Files
        // with no default extension.
        if (parts.Length != 2)
        {
            return (new List<FilePickerFileType> { new FilePickerFileType("All Files") { Patterns = new[] { "*.*" } } }, null);
        }

        var name = string.IsNullOrWhiteSpace(parts[0]) ? "Files" : parts[0].Trim();
        var rawPatterns = parts[1].Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToArray();

        // A filter such as 'Name|' or 'Name| ; ' leaves no patterns, so the single type matches
        // everything.
        if (rawPatterns.Length == 0)
            rawPatterns = new[] { "*.*" };

        string? ext = null;
        var first = rawPatterns.FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(first))
        {
            // Strips leading stars and then dots: '*.pem' becomes 'pem', while '*.*' becomes '*'
            // and is rejected below, leaving no default extension.
            var e = first.TrimStart('*').TrimStart('.');
            if (!string.IsNullOrWhiteSpace(e) && e != "*")
                ext = e;
        }

        var types = new List<FilePickerFileType>
        {
            new FilePickerFileType(name) { Patterns = rawPatterns }
        };

        return (types, ext);
    }
}
