using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Xunit;
using Yubico.YubiKey;
using static DralaTra.Tests.Device;
using static DralaTra.Tests.Helpers;
using Result = DralaTra.YubiKeyProvisioner.ProvisioningResult;

namespace DralaTra.Tests;

/// <summary>
/// Generate, against the YubiKey stand-in.
/// </summary>
public class GenerateTests
{
    [AvaloniaFact]
    public async Task GenerateButton_ProvisionsTheKeyAndSavesTheSixFiles()
    {
        // The working folder must be empty again once the ZIP has been written.
        var work = InWorkFolder();
        var zip = Path.Combine(NewFolder(), "anna.zip");
        var (_, vm, files) = OpenMainWindowParts(FreshSettings());

        // Drives Generate through the view model, with the file-dialog record answering with this
        // ZIP path.
        await GenerateThroughWindow(vm, files, zip);

        Assert.Contains("Provisioning finished successfully.", vm.LogsText);
        Assert.Contains("PIN verified.", vm.LogsText);
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal(OutputFiles.Order(), archive.Entries.Select(e => e.FullName).Order());
        Assert.Empty(Directory.GetFiles(work));

        // For both slots, the request must have the expected subject and the same public key as
        // that slot's attestation certificate, which shows that the request was made with the key
        // generated on the device.
        foreach (var slot in new[] { "9a", "9d" })
        {
            var csr = Csr(zip, slot);
            Assert.Equal(new X500DistinguishedName("CN=Anna Nowak,OU=Users-YK,O=Example Telecom Ltd.,C=PL").RawData, csr.SubjectName.RawData);
            using var archive = ZipFile.OpenRead(zip);
            using var reader = new StreamReader(archive.GetEntry($"Anna_Nowak_user-{slot}-ATTESTATION.pem")!.Open());
            var attestation = X509Certificate2.CreateFromPem(reader.ReadToEnd());
            Assert.Equal(attestation.PublicKey.EncodedKeyValue.RawData, csr.PublicKey.EncodedKeyValue.RawData);
        }

        // The user name is saved for the next start.
        Assert.Equal("Anna Nowak", Settings().Settings.LastUserName);
        var yubiKey = YubiKeyDevice.FindAll().Single();
        // A successful run leaves the configuration locked; unlocking with LockCode for this
        // serial lets later tests lock it again.
        Assert.True(yubiKey.ConfigurationLocked);
        yubiKey.UnlockConfiguration(LockCode(yubiKey.SerialNumber!.Value));
    }

    [AvaloniaFact]
    public async Task FactoryPinAndInvalidUserName_StopTheRunBeforeThePinIsVerified()
    {
        InWorkFolder();
        var log = new List<string>();
        // The factory PIN 123456 is refused outright.
        Assert.Equal(Result.Failure, await Hooked(new YubiKeyProvisioner(), log).RunProvisioningAsync("Anna Nowak", "123456", DefaultKey, true));
        Assert.Contains(log, l => l.StartsWith("! The factory default PIN 123456 cannot be used."));

        // A dot is not allowed in the user name.
        Assert.Equal(Result.Failure, await Hooked(new YubiKeyProvisioner(), log).RunProvisioningAsync("Anna.Nowak", Pin, DefaultKey, true));
        Assert.Contains("The user name may contain only letters, digits, spaces, underscores and hyphens.", log);
        Assert.DoesNotContain("PIN verified.", log);
        // Both refusals come before the PIN is verified and before any prompt appears.
        Assert.DoesNotContain(log, l => l.StartsWith("?"));
    }

    [AvaloniaFact]
    public async Task WrongPinAndWrongManagementKey_PromptAgain()
    {
        InWorkFolder();
        var log = new List<string>();
        // Answers any prompt that mentions PIN with the valid Pin, and every other prompt with
        // DefaultKey.
        var provisioner = Hooked(new YubiKeyProvisioner(), log, prompt => prompt.Contains("PIN") ? Pin : DefaultKey);
        string? pin = null, key = null;
        provisioner.OnPinAccepted += p => pin = p;
        provisioner.OnManagementKeyAccepted += k => key = k;

        // Starts with a wrong eight-character PIN and a well-formed but wrong 48-hex-digit key, so
        // both must be asked for again.
        var result = await provisioner.RunProvisioningAsync("Anna Nowak", "11111111", new string('1', 48), true, Path.Combine(NewFolder(), "a.zip"));

        Assert.Equal(Result.Success, result);
        // One wrong try out of the card's three leaves 2 retries; the prompt text follows in the
        // same log entry after a newline.
        Assert.Contains($"? Incorrect PIN. Retries remaining: 2{Environment.NewLine}Enter PIN (ASCII, 6-8 characters):", log);
        Assert.Contains("! The management key is incorrect. Enter it again.", log);
        Assert.Contains("? Enter management key (hex):", log);
        // The accepted values are reported through the events the view model uses to update its
        // fields.
        Assert.Equal(Pin, pin);
        Assert.Equal(DefaultKey, key);
    }

    [AvaloniaFact]
    public async Task OccupiedSlots_StopARunUnlessDeleteOldKeysIsTicked()
    {
        InWorkFolder();
        var log = new List<string>();
        // The first run fills 9A and 9D; PartialSuccess also passes this check.
        Assert.NotEqual(Result.Failure, await Hooked(new YubiKeyProvisioner(), log).RunProvisioningAsync("Anna Nowak", Pin, DefaultKey, true, Path.Combine(NewFolder(), "a.zip")));
        log.Clear();

        // Without delete-old-keys, the second run must stop on the keys the first run left behind.
        Assert.Equal(Result.Failure, await Hooked(new YubiKeyProvisioner(), log).RunProvisioningAsync("Anna Nowak", Pin, DefaultKey, false));

        var message = log.Single(l => l.StartsWith("!"));
        Assert.Contains("- 9A: Authentication", message);
        Assert.Contains("- 9D: Key management", message);
        // 9C was never filled, so it must not be listed, and no new key may be generated.
        Assert.DoesNotContain("9C", message);
        Assert.DoesNotContain("Key generated.", log);
    }

    [AvaloniaFact]
    public async Task CancelledSave_LeavesTheFilesInTheWorkingFolder()
    {
        var work = InWorkFolder();
        var log = new List<string>();
        var provisioner = Hooked(new YubiKeyProvisioner(), log);
        // A save dialog that returns null counts as cancelled.
        provisioner.OnSaveFileDialogAsync = (_, _, _) => Task.FromResult<string?>(null);

        // Cancelling the save still gives Success.
        Assert.Equal(Result.Success, await provisioner.RunProvisioningAsync("Anna Nowak", Pin, DefaultKey, true));

        Assert.Contains("Saving the ZIP file was cancelled; the files stay in the working folder.", log);
        Assert.Equal(OutputFiles.Order(), Directory.GetFiles(work).Select(Path.GetFileName).Order());
    }

    [AvaloniaFact]
    public async Task AZipThatCannotBeWritten_FailsAndLeavesTheFilesInTheWorkingFolder()
    {
        var work = InWorkFolder();
        var log = new List<string>();
        // The "missing" folder is never created, so writing the ZIP fails.
        var zip = Path.Combine(NewFolder(), "missing", "a.zip");

        // That failure gives the Failure result and logs a critical error, and the six files stay
        // in the working folder.
        Assert.Equal(Result.Failure, await Hooked(new YubiKeyProvisioner(), log).RunProvisioningAsync("Anna Nowak", Pin, DefaultKey, true, zip));

        Assert.Contains(log, l => l.StartsWith("Critical error: "));
        Assert.Equal(OutputFiles.Order(), Directory.GetFiles(work).Select(Path.GetFileName).Order());
    }
}
