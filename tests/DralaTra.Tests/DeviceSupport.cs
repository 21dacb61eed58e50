using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using DralaTra.Services;
using DralaTra.ViewModels;
using Xunit;
using static DralaTra.Tests.Helpers;

namespace DralaTra.Tests;

/// <summary>
/// Helpers for the tests that run against the YubiKey stand-in (pcscd, vpcd, PIN 24681357).
/// </summary>
public static class Device
{
    public static readonly string[] OutputFiles =
    {
        "Anna_Nowak_user-9a.p10", "Anna_Nowak_user-9a-ATTESTATION.pem", "Anna_Nowak_user-9a-ATTESTATION-INTERMEDIATE.pem",
        "Anna_Nowak_user-9d.p10", "Anna_Nowak_user-9d-ATTESTATION.pem", "Anna_Nowak_user-9d-ATTESTATION-INTERMEDIATE.pem"
    };

    /// <summary>
    /// The provisioner writes its files to the working folder; each test gets its own.
    /// </summary>
    public static string InWorkFolder() => Environment.CurrentDirectory = NewFolder();

    /// <summary>
    /// Hooks that write every line, prompt and message to the log; prompts are answered by answer.
    /// </summary>
    public static T Hooked<T>(T target, List<string> log, Func<string, string?>? answer = null) where T : class
    {
        if (target is YubiKeyProvisioner provisioner)
        {
            provisioner.Localizer = new LocalizationService("en");
            provisioner.OnLog += log.Add;
            provisioner.OnError += log.Add;
            provisioner.OnInput = (prompt, _) => { log.Add("? " + prompt); return Task.FromResult(answer?.Invoke(prompt)); };
            provisioner.OnUserMessage = (message, _) => { log.Add("! " + message); return Task.CompletedTask; };
        }
        else if (target is YubiKeyCertificateImporter importer)
        {
            importer.Localizer = new LocalizationService("en");
            importer.OnLog += log.Add;
            importer.OnError += log.Add;
            importer.OnInput = (prompt, _) => { log.Add("? " + prompt); return Task.FromResult(answer?.Invoke(prompt)); };
            importer.OnUserMessage = (message, _) => { log.Add("! " + message); return Task.CompletedTask; };
        }
        return target;
    }

    /// <summary>
    /// Fills the main window's boxes for Anna Nowak and presses Generate; the save dialog answers zip.
    /// </summary>
    public static async Task GenerateThroughWindow(MainWindowViewModel vm, Fake files, string zip)
    {
        files.Values["Answer"] = zip;
        vm.UserName = "Anna Nowak";
        vm.Pin = Pin;
        vm.SetDefaultKeyCommand.Execute(null);
        vm.DeleteOldKeys = true;
        await vm.GenerateCommand.ExecuteAsync(null).WaitAsync(TimeSpan.FromMinutes(2));
    }

    public static CertificateRequest Csr(string zip, string slot)
    {
        using var archive = ZipFile.OpenRead(zip);
        using var reader = new StreamReader(archive.GetEntry($"Anna_Nowak_user-{slot}.p10")!.Open());
        // The default load options check the request's signature against its own public key.
        return CertificateRequest.LoadSigningRequestPem(reader.ReadToEnd(), HashAlgorithmName.SHA256);
    }

    public static X509Certificate2 TestCa()
    {
        var request = new CertificateRequest("CN=Test CA", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    public static X509Certificate2 Sign(CertificateRequest request, X509Certificate2 ca)
        => request.Create(ca.SubjectName, X509SignatureGenerator.CreateForRSA(ca.GetRSAPrivateKey()!, RSASignaturePadding.Pkcs1),
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(300), RandomNumberGenerator.GetBytes(8));

    /// <summary>
    /// The configuration lock code the program derives from a serial number.
    /// </summary>
    public static byte[] LockCode(int serial)
    {
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((serial + 1).ToString()))).ToLowerInvariant();
        return Convert.FromHexString(hex.Substring(3, 32));
    }
}
