using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Xunit;
using Yubico.YubiKey;
using Yubico.YubiKey.Piv;
using Yubico.YubiKey.Piv.Commands;
using static DralaTra.Tests.Device;
using static DralaTra.Tests.Helpers;
using Result = DralaTra.YubiKeyCertificateImporter.ImportCertificateResult;

namespace DralaTra.Tests;

/// <summary>
/// Import, against the YubiKey stand-in.
/// </summary>
public class ImportTests
{
    /// <summary>
    /// Generates through the window and signs both requests with a test CA into one folder.
    /// </summary>
    private static async Task<(string Folder, X509Certificate2 Ca)> GenerateAndSign(Helpers.MainWindowParts parts)
    {
        // Gives Generate a working folder before it runs.
        InWorkFolder();
        var zip = Path.Combine(NewFolder(), "anna.zip");
        await GenerateThroughWindow(parts.Vm, parts.Files, zip);
        // Generate replaces the keys only; certificates of earlier tests are emptied, as on a key
        // that never had any.
        using (var piv = new PivSession(YubiKeyDevice.FindAll().Single()))
        {
            Assert.True(piv.TryAuthenticateManagementKey(Convert.FromHexString(DefaultKey)));
            // Writes an empty 0x53 template, the same outer tag the card uses for its stored
            // objects.
            foreach (var tag in new[] { 0x5FC105, 0x5FC10B })
                piv.Connection.SendCommand(new PutDataCommand(tag, new byte[] { 0x53, 0x00 }));
        }
        var folder = NewFolder();
        var ca = TestCa();
        // Names end in _9a and _9d, the suffix the importer reads to choose the slot.
        foreach (var slot in new[] { "9a", "9d" })
            File.WriteAllText(Path.Combine(folder, $"Anna_Nowak_{slot}.crt"), Sign(Csr(zip, slot), ca).ExportCertificatePem());
        return (folder, ca);
    }

    private static byte[] SlotCertificate(byte slot)
    {
        using var piv = new PivSession(YubiKeyDevice.FindAll().Single());
        // Reads the certificate back from the slot through a new PIV session.
        return piv.GetCertificate(slot).RawData;
    }

    private static byte[] FileCertificate(string path) => X509Certificate2.CreateFromPem(File.ReadAllText(path)).RawData;

    [AvaloniaFact]
    public async Task ImportButton_PutsBothSignedCertificatesIntoTheirSlots()
    {
        var parts = OpenMainWindowParts(FreshSettings());
        var (folder, _) = await GenerateAndSign(parts);
        // The path the file-dialog record returns; choosing only the 9a file must import both
        // certificates, so the 9d file next to it is found from it.
        parts.Files.Values["Answer"] = Path.Combine(folder, "Anna_Nowak_9a.crt");

        // The timeout makes a hang fail the test instead of blocking it.
        await parts.Vm.ImportCommand.ExecuteAsync(null).WaitAsync(TimeSpan.FromMinutes(1));

        Assert.Contains("Certificate import to slot 9A: success", parts.Vm.LogsText);
        Assert.Contains("Certificate import to slot 9D: success", parts.Vm.LogsText);
        Assert.Equal(FileCertificate(Path.Combine(folder, "Anna_Nowak_9a.crt")), SlotCertificate(0x9A));
        Assert.Equal(FileCertificate(Path.Combine(folder, "Anna_Nowak_9d.crt")), SlotCertificate(0x9D));
    }

    [AvaloniaFact]
    public async Task ImportButton_TakesNoFileOnCancel_AndAsksThroughTheInputDialogForAMissingSlot()
    {
        var parts = OpenMainWindowParts(FreshSettings());
        // Before any Answer is set, the picker returns no path, so only the cancel line is logged.
        await parts.Vm.ImportCommand.ExecuteAsync(null);
        Assert.Equal("No certificate file selected." + Environment.NewLine, parts.Vm.LogsText);

        // A name with no slot, in a new empty folder, so the file does not exist.
        parts.Files.Values["Answer"] = Path.Combine(NewFolder(), "anna.crt");
        // Typing "9d" picks a slot and then fails on the missing file; "9X" is not one of 9A or
        // 9D, so no slot is chosen.
        foreach (var (typed, line) in new[] { ("9d", "Certificate import to slot 9D: failed"), ("9X", "Import error: Cannot determine the target slot") })
        {
            // Not awaited yet, because the command waits on the input dialog that the next lines
            // fill in and confirm.
            var import = parts.Vm.ImportCommand.ExecuteAsync(null);
            var dialog = LastOpened<Window>();
            dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = typed;
            // The test relies on the first button in the dialog confirming the input.
            dialog.GetLogicalDescendants().OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await import.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Contains(line, parts.Vm.LogsText);
        }
    }

    [AvaloniaFact]
    public async Task ACertificateForAnotherKey_LoadsFromPemText_ButIsRefusedAndTheSlotKept()
    {
        var (folder, ca) = await GenerateAndSign(OpenMainWindowParts(FreshSettings()));
        var log = new List<string>();
        var first = Path.Combine(folder, "Anna_Nowak_9a.crt");
        // The first import into 9A succeeds and sets the reference certificate.
        Assert.Equal(Result.Success, await Hooked(new YubiKeyCertificateImporter(), log).ImportCertificateAsync(first, 0x9A, Pin, DefaultKey));

        var other = new CertificateRequest("CN=Other", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var text = Path.Combine(NewFolder(), "other_9a.txt");
        // The PEM block comes after a line of plain text in a .txt file named for 9a, so loading
        // must find the block inside the text.
        File.WriteAllText(text, "signed for us:\n" + Sign(other, ca).ExportCertificatePem());

        // The certificate loads but belongs to another key, so it is refused.
        Assert.Equal(Result.KeyMismatch, await Hooked(new YubiKeyCertificateImporter(), log).ImportCertificateAsync(text, 0x9A, Pin, DefaultKey));
        Assert.Contains("Loaded certificate: CN=Other", log);
        Assert.Contains("The public key of the certificate does not match the key in the slot.", log);
        // The refused import leaves the earlier certificate in 9A.
        Assert.Equal(FileCertificate(first), SlotCertificate(0x9A));
    }

    [AvaloniaFact]
    public async Task ASlotWithoutAKey_IsRefused()
    {
        var log = new List<string>();
        var file = Path.Combine(NewFolder(), "self.crt");
        var request = new CertificateRequest("CN=Self", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        File.WriteAllText(file, request.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1)).ExportCertificatePem());

        // No test generates a key in 9C, so the slot is empty.
        Assert.Equal(Result.Failure, await Hooked(new YubiKeyCertificateImporter(), log).ImportCertificateAsync(file, 0x9C, Pin, DefaultKey));
        Assert.Contains(log, l => l.StartsWith("No private key present in the selected slot."));
    }

    [Fact]
    public async Task EmptyOrMissingFiles_FailWithTheirMessages()
    {
        var empty = Path.Combine(NewFolder(), "empty_9a.crt");
        File.WriteAllText(empty, "");
        var missing = Path.Combine(NewFolder(), "missing_9a.crt");

        // No slot prompt is passed; the empty file is reported as the error.
        var result = await Hooked(new YubiKeyCertificateImporter(), new List<string>()).ImportCertificateAutoSlotAsync(empty, null, Pin, DefaultKey);
        Assert.False(result.PrimarySuccess);
        Assert.Equal("The certificate file is empty.", result.Error);

        result = await Hooked(new YubiKeyCertificateImporter(), new List<string>()).ImportCertificateAutoSlotAsync(missing, null, Pin, DefaultKey);
        // The slot still comes from the _9a suffix, and the error ends with the missing path.
        Assert.Equal((byte)0x9A, result.PrimarySlot);
        Assert.Equal("Import error: " + missing, result.Error);
    }

    [Fact]
    public async Task AFileNameWithoutASlot_AsksForTheSlot()
    {
        string? asked = null;
        // The prompt returns null, so no slot is chosen and the prompt text itself becomes the
        // error.
        var result = await Hooked(new YubiKeyCertificateImporter(), new List<string>())
            .ImportCertificateAutoSlotAsync(Path.Combine(NewFolder(), "anna.crt"), prompt => { asked = prompt; return Task.FromResult<byte?>(null); }, Pin, DefaultKey);

        Assert.Equal("Cannot determine the target slot from the file name. Enter the slot (9A or 9D):", asked);
        Assert.Equal(asked, result.Error);
        Assert.Null(result.PrimarySlot);

        // Passing no prompt callback at all gives the same error.
        result = await Hooked(new YubiKeyCertificateImporter(), new List<string>())
            .ImportCertificateAutoSlotAsync(Path.Combine(NewFolder(), "anna.crt"), null, Pin, DefaultKey);
        Assert.Equal(asked, result.Error);
    }
}
