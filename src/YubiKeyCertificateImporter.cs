/*
 * Imports an X.509 certificate file into a PIV slot on a single connected YubiKey, then looks for
 * a companion certificate for the other of slots 9A and 9D in the same folder and imports it too.
 * ImportCertificateAutoSlotAsync takes the slot from the file name or from a caller prompt and
 * hands each file to ImportCertificateAsync. That method loads the file, opens a session, verifies
 * the PIN and management key with interactive retries through OnInput, checks the slot's key
 * against the certificate, and writes it. Messages reach the host through OnLog, OnError and
 * OnUserMessage. Error also keeps the latest text in _lastErrorMessage, which the auto-slot method
 * copies into its result, and every user-facing text goes through GetLocalizedString's chain of
 * translation sources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Yubico.YubiKey;
using Yubico.YubiKey.Piv;
using DralaTra.Services;

namespace DralaTra;

public sealed class YubiKeyCertificateImporter
{
    /// <summary>
    /// Search order for FindSecondCertificate: every .txt file is checked before any .crt or .pem
    /// file, and the first name match in that order wins.
    /// </summary>
    private static readonly string[] CertificateExtensions = { ".txt", ".crt", ".pem" };
    /// <summary>
    /// PIV slot numbers used as targets; FindSecondCertificate pairs them, so any first slot other
    /// than 9A makes it look for a 9A partner.
    /// </summary>
    private const byte Slot9A = 0x9A;
    private const byte Slot9D = 0x9D;

    public string CurrentLanguage { get; set; } = "en";
    public event LogHandler? OnLog;
    public event ErrorHandler? OnError;
    public event Action<string>? OnPinAccepted;
    public event Action<string>? OnManagementKeyAccepted;
    /// <summary>
    /// Text of the most recent Error call. It is reset at the start of each auto-slot import and
    /// copied into that result, so callers see the specific cause rather than the generic message;
    /// ImportCertificateAsync alone does not reset it.
    /// </summary>
    private string? _lastErrorMessage;

    // Localization
    public ILocalizer? Localizer { get; set; }
    /// <summary>
    /// Second translation source, consulted only when Localizer is absent, throws, or yields blank
    /// or bracketed text.
    /// </summary>
    public Func<string, string>? T { get; set; }
    /// <summary>
    /// Maps a language code to key/text pairs; CurrentLanguage is tried first, then "en".
    /// </summary>
    public Dictionary<string, Dictionary<string, string>>? Translations { get; set; }
    /// <summary>
    /// Handler invoked when a user message needs to be shown in the UI.
    /// </summary>
    public UserMessageHandler? OnUserMessage { get; set; }
    /// <summary>
    /// Handler used to request secret or non-secret input from the user.
    /// </summary>
    public InputHandler? OnInput { get; set; }

    /// <summary>
    /// Inclusive bounds checked before a PIN reaches the device, so a 5- or 9-character PIN uses up
    /// a local round but no device retry.
    /// </summary>
    private const int PinMinLength = 6;
    private const int PinMaxLength = 8;
    /// <summary>
    /// Entering this value ends PIN verification at once, in any round, without further attempts.
    /// </summary>
    private const string DefaultPinValue = "123456";

    // Localization keys (defaults in code as safety; JSON should override)
    private const string ErrorTitleKey = "error_title";
    private const string PromptPinKey = "prompt_pin";
    private const string PromptMgmtKeyKey = "prompt_mgmt_key";
    private const string ImportErrorKey = "import_error";
    private const string DefaultPinErrorFriendlyKey = "default_pin_error_friendly";
    private const string PinInvalidKey = "pin_invalid";
    private const string PinVerifiedKey = "pin_verified";
    private const string PinIncorrectKey = "pin_incorrect";
    private const string RetriesRemainingKey = "retries_remaining";
    private const string PinVerificationFailedKey = "pin_verification_failed";
    private const string MaxPinAttemptsKey = "max_pin_attempts";
    private const string MgmtKeyInvalidKey = "mgmt_key_invalid";
    private const string MgmtKeyLengthMismatchKey = "mgmt_key_length_mismatch";
    private const string MgmtKeyIncorrectKey = "mgmt_key_incorrect";
    private const string MgmtKeyIncorrectUserKey = "mgmt_key_incorrect_user";
    private const string MgmtKeyVerificationFailedKey = "mgmt_key_verification_failed";
    private const string MaxMgmtKeyAttemptsKey = "max_mgmt_key_attempts";
    private const string ImportSlotErrorKey = "import_slot_error";
    private const string AutoImportSecondCertKey = "auto_import_second_cert";
    private const string AutoImportSecondCertSuccessKey = "auto_import_second_cert_success";
    private const string AutoImportSecondCertFailedKey = "auto_import_second_cert_failed";

    /// <summary>
    /// Each of the two imports opens its own session and verifies PIN and management key again.
    /// Both receive the original pin and managementKeyHex, so a PIN re-entered during the first
    /// import is not passed to the second one. The result carries the slots tried, a success flag
    /// for each, and the error text.
    /// </summary>
    public async Task<ImportCertificateAutoSlotResult> ImportCertificateAutoSlotAsync(string certificatePath, Func<string, Task<byte?>>? promptForSlot, string? pin, string? managementKeyHex)
    {
        // Needed because Error only ever writes this field; without the reset, a message from an
        // earlier call could surface as this call's Error.
        _lastErrorMessage = null; // Reset last error
        var result = new ImportCertificateAutoSlotResult();
        // Detect slot from filename
        var slot = DetectSlotFromFileName(certificatePath);
        if (slot == null)
        {
            // Prompt for the slot if it could not be inferred
            string prompt = GetLocalizedString(ImportSlotErrorKey, "Cannot determine the target slot from the file name. Please enter the slot (e.g., 9A, 9D):");
            // Without a promptForSlot the slot stays unknown, which is reported like a cancelled
            // prompt.
            slot = promptForSlot is null ? null : await promptForSlot(prompt);
            if (slot == null)
            {
                // Error also stores the prompt text in _lastErrorMessage and raises OnError.
                Error(prompt);
                result.Error = prompt;
                return result;
            }
        }
        result.PrimarySlot = slot.Value;
        var primaryResult = await ImportCertificateAsync(certificatePath, slot.Value, pin, managementKeyHex);
        result.PrimarySuccess = primaryResult == ImportCertificateResult.Success;
        if (!result.PrimarySuccess)
        {
            // The generic text is used only when no Error call happened during the import.
            result.Error = _lastErrorMessage ?? GetLocalizedString(ImportErrorKey, "Import error");
            return result;
        }
        // Try importing the second certificate automatically
        var secondPath = FindSecondCertificate(certificatePath, slot.Value);
        if (secondPath != null)
        {
            Log($"{GetLocalizedString(AutoImportSecondCertKey, "Automatically importing second certificate")}: {secondPath}");
            // The companion's slot is read from its own name, with 9A checked before 9D.
            var secondSlot = DetectSlotFromFileName(secondPath);
            if (secondSlot != null)
            {
                result.SecondarySlot = secondSlot.Value;
                var secondResult = await ImportCertificateAsync(secondPath, secondSlot.Value, pin, managementKeyHex);
                result.SecondarySuccess = secondResult == ImportCertificateResult.Success;
                if (!result.SecondarySuccess)
                {
                    string msg = GetLocalizedString(AutoImportSecondCertFailedKey, "Automatic import of the second certificate failed.");
                    // A failed companion import leaves PrimarySuccess true, so callers must check
                    // SecondarySuccess and Error separately to notice a partial import. The
                    // specific cause is taken before Error records the generic text.
                    result.Error = _lastErrorMessage ?? msg;
                    Error(msg);
                }
                else
                {
                    Log(GetLocalizedString(AutoImportSecondCertSuccessKey, "Second certificate imported successfully."));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Loads a certificate, handling .txt as either DER or PEM certificate blocks.
    /// </summary>
    private bool TryLoadCertificate(string certificatePath, out X509Certificate2? cert)
    {
        cert = null;
        if (!File.Exists(certificatePath))
        {
            Error(GetLocalizedString(ImportErrorKey, "Import error") + $": {certificatePath}");
            return false;
        }

        var fileInfo = new FileInfo(certificatePath);
        // A zero-length file gets its own message instead of reaching the parser.
        if (fileInfo.Length == 0)
        {
            Error(GetLocalizedString("empty_cert_file_error", "The certificate file is empty."));
            return false;
        }

        // FormatException comes from decoding a malformed PEM body on the .txt path. Exceptions of
        // other types escape to the catch-all in ImportCertificateAsync.
        try
        {
            cert = LoadCertificateWithExtensionHandling(certificatePath);
            Log($"{GetLocalizedString("loaded_certificate", "Loaded certificate")}: {cert.Subject}");
            return true;
        }
        catch (CryptographicException cexp)
        {
            Error(GetLocalizedString(ImportErrorKey, "Import error") + $": {cexp.Message}");
            return false;
        }
        catch (FormatException fex)
        {
            Error(GetLocalizedString(ImportErrorKey, "Import error") + $": {fex.Message}");
            return false;
        }
        catch (IOException ioex)
        {
            Error(GetLocalizedString(ImportErrorKey, "Import error") + $": {ioex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Exactly one device is required: zero gives Failure, and more than one gives
    /// MultipleYubiKeys, the only place that result is produced. On success the caller owns piv and
    /// must dispose it.
    /// </summary>
    private bool TryOpenSingleYubiKeySession(out PivSession? piv, out ImportCertificateResult failResult)
    {
        piv = null;
        failResult = ImportCertificateResult.Failure;

        // Materialized into a list so the count can be tested and the single device taken by
        // index.
        var devices = YubiKeyDevice.FindAll().ToList();
        if (devices.Count == 0)
        {
            Error(GetLocalizedString("no_yubikey_error", "No YubiKey detected. Please insert a device and try again."));
            return false;
        }

        if (devices.Count > 1)
        {
            Error(GetLocalizedString("multiple_yubikeys_error", "Multiple YubiKeys detected. Please leave only one connected."));
            failResult = ImportCertificateResult.MultipleYubiKeys;
            return false;
        }

        piv = new PivSession(devices[0]);
        return true;
    }

    /// <summary>
    /// Runs after authentication and before the write. A slot without a private key fails. An empty
    /// certificate slot skips the comparison and passes. Otherwise the public key in the slot's
    /// current certificate is compared with the new certificate's key. A comparison that throws
    /// counts as Mismatch and so returns KeyMismatch.
    /// </summary>
    private ImportCertificateResult ValidateSlotCertificateCompatibility(PivSession piv, byte slot, X509Certificate2 cert)
    {
        // HasPrivateKeyInSlot calls Error only when reading the metadata throws; a slot whose
        // metadata shows no key returns false without a message.
        if (!HasPrivateKeyInSlot(piv, slot))
        {
            return ImportCertificateResult.Failure;
        }

        var currentSlotCert = TryGetSlotCertificate(piv, slot);
        if (currentSlotCert is null)
        {
            Log($"{GetLocalizedString("no_cert_in_slot", "No certificate present in slot")} {slot:X2}, {GetLocalizedString("skipping_pubkey_check", "skipping public key check.")}");
            return ImportCertificateResult.Success;
        }

        var match = ComparePublicKeys(currentSlotCert, cert);
        if (match == PublicKeyMatchResult.UnsupportedType)
        {
            Error(GetLocalizedString("unsupported_key_type", "Unsupported or mismatched key type (only RSA and ECC supported)."));
            return ImportCertificateResult.Failure;
        }

        if (match == PublicKeyMatchResult.Mismatch)
        {
            Error(GetLocalizedString("import_key_mismatch_error", "The public key of the certificate does not match the key present in the slot."));
            return ImportCertificateResult.KeyMismatch;
        }

        return ImportCertificateResult.Success;
    }

    /// <summary>
    /// The steps run in fixed order: file load, single-device session, PIN, management key,
    /// compatibility check, then the write. Because the file is parsed before any device access, a
    /// bad file never uses up a PIN attempt. KeyMismatch and MultipleYubiKeys come only from the
    /// compatibility and session steps. Any exception, including one from the write, becomes
    /// Failure after an Error call.
    /// </summary>
    public async Task<ImportCertificateResult> ImportCertificateAsync(string certificatePath, byte slot, string? pin, string? managementKeyHex)
    {
        try
        {
            if (!TryLoadCertificate(certificatePath, out var cert) || cert is null)
            {
                return ImportCertificateResult.Failure;
            }

            if (!TryOpenSingleYubiKeySession(out var piv, out var sessionFailResult) || piv is null)
            {
                return sessionFailResult;
            }

            // Disposes the session on every return path, including the early failure returns
            // below.
            using (piv)
            {
                // VERIFY PIN
                if (!await VerifyPinInteractiveAsync(piv, pin))
                {
                    return ImportCertificateResult.Failure;
                }
    
                // VERIFY Management Key
                if (!await VerifyManagementKeyInteractiveAsync(piv, managementKeyHex))
                {
                    return ImportCertificateResult.Failure;
                }
    
                var compatibilityResult = ValidateSlotCertificateCompatibility(piv, slot, cert);
                if (compatibilityResult != ImportCertificateResult.Success)
                {
                    return compatibilityResult;
                }
    
                // Import the certificate.
                piv.ImportCertificate(slot, cert, compress: false);

                Log($"{GetLocalizedString("cert_imported_slot", "Certificate imported to slot")} {slot:X2}.");
                return ImportCertificateResult.Success;
            }
        }
        catch (Exception ex)
        {
            Error($"{GetLocalizedString(ImportErrorKey, "Import error")}: {ex.Message}");
            return ImportCertificateResult.Failure;
        }
    }

    /// <summary>
    /// Outcome of ImportCertificateAsync; ImportCertificateAutoSlotAsync treats every value other
    /// than Success as failure.
    /// </summary>
    public enum ImportCertificateResult
    {
        Success,
        MultipleYubiKeys,
        KeyMismatch,
        Failure
    }

    // --- Auto Slot Detection Methods ---
    private static byte? DetectSlotFromFileName(string fileName)
    {
        // Matches against the upper-cased name without extension, testing 9A first. The marker
        // needs nothing before it but must be followed by a word boundary, an underscore or the
        // end: "cert_9a" becomes "CERT_9A" and matches 9A, and "9A_AUTH" matches, but "9AB" does
        // not. The underscore alternative is needed because _ is a word character, so \b does not
        // fall between A and _.
        var name = Path.GetFileNameWithoutExtension(fileName).ToUpperInvariant();
        if (Regex.IsMatch(name, "9A(\\b|_|$)"))
            return Slot9A;
        if (Regex.IsMatch(name, "9D(\\b|_|$)"))
            return Slot9D;
        return null;
    }

    /// <summary>
    /// Looks in the first file's folder for another file whose name carries the other slot's
    /// marker, using the same pattern as DetectSlotFromFileName. Returns null when the path has no
    /// folder part or the folder does not exist.
    /// </summary>
    private static string? FindSecondCertificate(string firstCertPath, byte firstSlot)
    {
        var dir = Path.GetDirectoryName(firstCertPath);
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            return null;

        var otherSlot = firstSlot == Slot9A ? "9D" : "9A";
        foreach (var ext in CertificateExtensions)
        {
            var files = Directory.GetFiles(dir, "*" + ext);
            foreach (var file in files)
            {
                // Case-insensitive comparison so the input file is never picked as its own
                // companion, for example when its name mentions both markers.
                if (string.Equals(file, firstCertPath, StringComparison.OrdinalIgnoreCase))
                    continue;
                var name = Path.GetFileNameWithoutExtension(file).ToUpperInvariant();
                if (Regex.IsMatch(name, otherSlot + "(\\b|_|$)"))
                    return file;
            }
        }
        return null;
    }

    /// <summary>
    /// True only when the slot metadata reports an imported or generated key.
    /// </summary>
    private bool HasPrivateKeyInSlot(PivSession piv, byte slot)
    {
        try
        {
            var metadata = piv.GetMetadata(slot);
            return metadata.KeyStatus == PivKeyStatus.Imported || metadata.KeyStatus == PivKeyStatus.Generated;
        }
        catch (Exception ex)
        {
            Error(GetLocalizedString("no_private_key_error", "No private key present in the selected slot.") + " " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// These two exception types are read as an empty slot; other exceptions reach the catch-all in
    /// ImportCertificateAsync.
    /// </summary>
    private static X509Certificate2? TryGetSlotCertificate(PivSession piv, byte slot)
    {
        try
        {
            return piv.GetCertificate(slot);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private enum PublicKeyMatchResult
    {
        Match,
        Mismatch,
        UnsupportedType
    }

    /// <summary>
    /// RSA is tried first, comparing modulus and exponent bytes, then ECDSA, comparing the X and Y
    /// coordinates of the public point. If the two certificates have no key family in common, for
    /// example one RSA and one ECC, the result is UnsupportedType. Cryptographic or argument errors
    /// are reported and mapped to Mismatch.
    /// </summary>
    private PublicKeyMatchResult ComparePublicKeys(X509Certificate2 slotCert, X509Certificate2 cert)
    {
        try
        {
            using var slotRsa = slotCert.GetRSAPublicKey();
            using var certRsa = cert.GetRSAPublicKey();
            if (slotRsa is not null && certRsa is not null)
            {
                var slotParams = slotRsa.ExportParameters(false);
                var certParams = certRsa.ExportParameters(false);
                bool match = slotParams.Modulus is not null
                             && certParams.Modulus is not null
                             && slotParams.Exponent is not null
                             && certParams.Exponent is not null
                             && slotParams.Modulus.SequenceEqual(certParams.Modulus)
                             && slotParams.Exponent.SequenceEqual(certParams.Exponent);
                return match ? PublicKeyMatchResult.Match : PublicKeyMatchResult.Mismatch;
            }

            using var slotEcc = slotCert.GetECDsaPublicKey();
            using var certEcc = cert.GetECDsaPublicKey();
            if (slotEcc is not null && certEcc is not null)
            {
                var slotParams = slotEcc.ExportParameters(false);
                var certParams = certEcc.ExportParameters(false);
                bool match = slotParams.Q.X is not null
                             && certParams.Q.X is not null
                             && slotParams.Q.Y is not null
                             && certParams.Q.Y is not null
                             && slotParams.Q.X.SequenceEqual(certParams.Q.X)
                             && slotParams.Q.Y.SequenceEqual(certParams.Q.Y);
                return match ? PublicKeyMatchResult.Match : PublicKeyMatchResult.Mismatch;
            }

            return PublicKeyMatchResult.UnsupportedType;
        }
        catch (CryptographicException ex)
        {
            Error(GetLocalizedString("pubkey_compare_error", "Error comparing public keys") + $": {ex.Message}");
            return PublicKeyMatchResult.Mismatch;
        }
        catch (ArgumentException ex)
        {
            Error(GetLocalizedString("pubkey_compare_error", "Error comparing public keys") + $": {ex.Message}");
            return PublicKeyMatchResult.Mismatch;
        }
    }

    /// <summary>
    /// A null return, from a missing handler or a cancelled dialog, is treated as a cancel by
    /// VerifyPinInteractiveAsync. The previous error text is placed above the prompt so the reason
    /// for the repeat is shown.
    /// </summary>
    private async Task<string?> PromptForPinAsync(string? lastError)
    {
        if (OnInput is null)
        {
            Log("No input handler.");
            return null;
        }

        string prompt = string.IsNullOrWhiteSpace(lastError)
            ? GetLocalizedString(PromptPinKey, "Enter PIN (ASCII, 6-8 characters):")
            : lastError + Environment.NewLine + GetLocalizedString(PromptPinKey, "Enter PIN (ASCII, 6-8 characters):");
        return await OnInput(prompt, isSecret: true);
    }

    /// <summary>
    /// Maps an empty answer to null, so each retry point in VerifyManagementKeyInteractiveAsync
    /// ends the loop on either a cancel or empty input.
    /// </summary>
    private async Task<string?> PromptForNextManagementKeyAsync()
    {
        string? input = await PromptForManagementKeyAsync();
        return string.IsNullOrEmpty(input) ? null : input;
    }

    private async Task<string?> PromptForManagementKeyAsync()
    {
        if (OnInput is null)
            return null;

        return await OnInput(GetLocalizedString(PromptMgmtKeyKey, "Enter Management Key (hex):"), isSecret: true);
    }

    /// <summary>
    /// Sends the message both ways: Error records it and raises OnError, then the UI handler, if
    /// set, is awaited. The title has no code fallback, so a missing translation shows
    /// "[error_title]".
    /// </summary>
    private async Task ShowUserErrorAsync(string message)
    {
        Error(message);
        if (OnUserMessage is not null)
        {
            await OnUserMessage(message, GetLocalizedString(ErrorTitleKey, null));
        }
    }

    /// <summary>
    /// Checks that every char is 0x7F or below. An empty string passes, so callers must check the
    /// length separately.
    /// </summary>
    private static bool IsValidAscii(string input)
    {
        return input.All(c => c <= 0x7F );
    }

    /// <summary>
    /// Allows three rounds. The first uses initialPin without prompting; later rounds prompt, and
    /// an empty or cancelled answer returns false at once. A malformed PIN uses up a round without
    /// reaching the device. For example, a null initialPin fails the format check in round 0, so
    /// the user is prompted twice.
    /// </summary>
    private async Task<bool> VerifyPinInteractiveAsync(PivSession piv, string? initialPin)
    {
        string? pin = initialPin;
        string? lastError = null;
        int attempts = 0;

        while (attempts < 3)
        {
            if (attempts > 0)
            {
                pin = await PromptForPinAsync(lastError);
                if (string.IsNullOrEmpty(pin))
                {
                    Log("User cancelled or entered empty PIN.");
                    return false;
                }
                lastError = null;
            }

            // Checked before format validation, so the default value never reaches TryVerifyPin.
            if (pin == DefaultPinValue)
            {
                await ShowUserErrorAsync(GetLocalizedString(DefaultPinErrorFriendlyKey, null));
                return false;
            }

            if (string.IsNullOrEmpty(pin) || pin.Length < PinMinLength || pin.Length > PinMaxLength || !IsValidAscii(pin))
            {
                lastError = GetLocalizedString(PinInvalidKey, "PIN must be 6-8 ASCII characters.");
                await ShowUserErrorAsync(lastError);
            }
            else
            {
                try
                {
                    // ASCII encoding loses nothing here because IsValidAscii has passed. The
                    // device's retriesRemaining count is shown in the next prompt.
                    if (piv.TryVerifyPin(Encoding.ASCII.GetBytes(pin), out int? retriesRemaining))
                    {
                        Log(GetLocalizedString(PinVerifiedKey, "PIN verified successfully."));
                        // Listeners receive the plain PIN text.
                        OnPinAccepted?.Invoke(pin);
                        return true;
                    }
                    lastError = $"{GetLocalizedString(PinIncorrectKey, "PIN incorrect.")} {GetLocalizedString(RetriesRemainingKey, "Retries remaining")}: {retriesRemaining}";
                    await ShowUserErrorAsync(lastError);
                }
                catch (Exception vex)
                {
                    lastError = $"{GetLocalizedString(PinVerificationFailedKey, "PIN verification failed:")} {vex.Message}";
                    await ShowUserErrorAsync(lastError);
                }
            }

            attempts++;
        }

        await ShowUserErrorAsync(GetLocalizedString(MaxPinAttemptsKey, "Maximum PIN verification attempts reached. Exiting."));
        return false;
    }

    /// <summary>
    /// The first round uses initialHex. Each failure shows a message and prompts for a new key, and
    /// an empty or cancelled answer returns false. A round fails on malformed hex, a byte length
    /// that does not fit the device's management key algorithm, a rejected key, or an exception.
    /// The 999-round cap is reached only if the user keeps supplying keys.
    /// </summary>
    private async Task<bool> VerifyManagementKeyInteractiveAsync(PivSession piv, string? initialHex)
    {
        string? hex = initialHex;
        int attempts = 0;
        while (attempts < 999)
        {
            var normalized = NormalizeHex(hex);
            if (normalized is null)
            {
                string err = GetLocalizedString(MgmtKeyInvalidKey, "Invalid management key format. Must be 32 hex (AES128), 48 hex (TDES/AES192), or 64 hex (AES256).");
                await ShowUserErrorAsync(err);
                var another = await PromptForNextManagementKeyAsync();
                if (another is null)
                    return false;
                hex = another;
                attempts++;
                continue;
            }

            try
            {
                var keyBytes = HexToBytes(normalized);
                var algorithm = piv.ManagementKeyAlgorithm;
                // For example, Aes192 expects 24 bytes; a 32-hex-character entry gives 16 bytes,
                // and the message reads "Expected Aes192 (24 bytes / 48 hex chars)."
                int expected = GetExpectedManagementKeyLength(algorithm);
                if (keyBytes.Length != expected)
                {
                    string msg = string.Format(GetLocalizedString(MgmtKeyLengthMismatchKey, "Management key length mismatch. Expected {0} ({1} bytes / {2} hex chars)."), algorithm, expected, expected * 2);
                    await ShowUserErrorAsync(msg);
                    var another = await PromptForNextManagementKeyAsync();
                    if (another is null)
                        return false;
                    hex = another;
                    attempts++;
                    continue;
                }

                // Mutual authentication also checks that the device holds the same key.
                bool ok = piv.TryAuthenticateManagementKey(keyBytes, mutualAuthentication: true);
                if (!ok)
                {
                    // A rejected key is reported through Error and through the UI under separate
                    // keys, instead of via ShowUserErrorAsync, so the log text and the user text
                    // can differ.
                    Error(GetLocalizedString(MgmtKeyIncorrectKey, "Incorrect Management Key."));
                    if (OnUserMessage is not null)
                    {
                        await OnUserMessage(GetLocalizedString(MgmtKeyIncorrectUserKey, "Incorrect Management Key."), GetLocalizedString(ErrorTitleKey, null));
                    }
                    var another = await PromptForNextManagementKeyAsync();
                    if (another is null)
                        return false;
                    hex = another;
                    attempts++;
                    continue;
                }
                
                // Auth OK
                OnManagementKeyAccepted?.Invoke(normalized);
                return true;
            }
            catch (Exception ex)
            {
                string friendly = $"{GetLocalizedString(MgmtKeyVerificationFailedKey, "Management Key verification failed:")} {ex.Message}";
                await ShowUserErrorAsync(friendly);
                var another = await PromptForNextManagementKeyAsync();
                if (another is null)
                    return false;
                hex = another;
                attempts++;
                continue;
            }
        }

        await ShowUserErrorAsync(GetLocalizedString(MaxMgmtKeyAttemptsKey, "Maximum Management Key verification attempts reached. Exiting."));
        return false;
    }

    /// <summary>
    /// Byte length per algorithm; any other value falls back to 24, the same as Triple DES.
    /// </summary>
    private static int GetExpectedManagementKeyLength(PivAlgorithm algorithm)
    {
        return algorithm switch
        {
            PivAlgorithm.TripleDes => 24,   // TDES
            PivAlgorithm.Aes128 => 16,      // AES128
            PivAlgorithm.Aes192 => 24,      // AES192
            PivAlgorithm.Aes256 => 32,      // AES256
            _ => 24
        };
    }

    /// <summary>
    /// Removes all whitespace and upper-cases the rest, so " 01 02 0a " becomes "01020A". Null,
    /// blank, odd-length or non-hex input returns null.
    /// </summary>
    private static string? NormalizeHex(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        var t = Regex.Replace(input.Trim(), "\\s+", "").ToUpperInvariant();
        if (t.Length % 2 != 0)
            return null;

        if (!Regex.IsMatch(t, "\\A[0-9A-F]+\\z"))
            return null;

        return t;
    }

    /// <summary>
    /// Expects even-length hex as produced by NormalizeHex; "01020A" gives the bytes 0x01, 0x02 and
    /// 0x0A.
    /// </summary>
    private static byte[] HexToBytes(string hex)
    {
        return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
    }

    // Certificate loading helper
    private static X509Certificate2 LoadCertificateWithExtensionHandling(string path)
    {
        // The extension is compared lower-cased, so ".TXT" also takes the text path. For .txt the
        // raw bytes are tried first. If they fail to parse, the text between the first BEGIN
        // marker and the first END marker is decoded, so only the first PEM block counts.
        var extension = Path.GetExtension(path).ToLowerInvariant();

        if (extension == ".txt")
        {
            var fileBytes = File.ReadAllBytes(path);
            try
            {
                return new X509Certificate2(fileBytes);
            }
            catch (CryptographicException)
            {
                var content = File.ReadAllText(path);

                // Fall back to a PEM certificate block.
                var startIndex = content.IndexOf("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal);
                var endIndex = content.IndexOf("-----END CERTIFICATE-----", StringComparison.Ordinal);
                if (startIndex >= 0 && endIndex > startIndex)
                {
                    string base64 = content.Substring(startIndex + "-----BEGIN CERTIFICATE-----".Length,
                        endIndex - (startIndex + "-----BEGIN CERTIFICATE-----".Length)).Replace("\r", string.Empty).Replace("\n", string.Empty).Trim();
                    var pemBytes = Convert.FromBase64String(base64);
                    return new X509Certificate2(pemBytes);
                }

                // TryLoadCertificate reports this as an import error.
                throw new CryptographicException("The .txt file does not contain a valid certificate in DER or PEM format.");
            }
        }

        // Fallback for .crt/.pem or other types recognized by X509Certificate2.
        var certBytes = File.ReadAllBytes(path);
        return new X509Certificate2(certBytes);
    }

    /// <summary>
    /// Bracketed text is the form GetLocalizedString returns for a missing key, so a source that
    /// returns it is treated as having no translation.
    /// </summary>
    private static bool IsBracketed(string s)
    {
        return s.StartsWith("[", StringComparison.Ordinal) && s.EndsWith("]", StringComparison.Ordinal);
    }

    /// <summary>
    /// Sources are tried in order: Localizer, T, Translations for CurrentLanguage then "en", then
    /// the fallback. For example, if Localizer returns "[prompt_pin]", T is null, and Translations
    /// lacks the key for "de" but has it for "en", the English text is returned. Unlike the first
    /// two sources, dictionary values are returned even when blank or bracketed.
    /// </summary>
    private string GetLocalizedString(string key, string? fallbackIfMissing = null)
    {
        // 1) Prefer ILocalizer.Translate when available; bracketed results are ignored
        if (Localizer != null)
        {
            try
            {
                string t = Localizer.Translate(key);
                if (!string.IsNullOrWhiteSpace(t) && !IsBracketed(t))
                    return t;
            }
            catch (Exception ex)
            {
                // A source that throws is logged, and the next source is tried.
                Log($"[i18n] Localizer.Translate failed for key '{key}': {ex.Message}");
            }
        }

        // 2) Fallback function T.
        if (T != null)
        {
            try
            {
                string t = T(key);
                if (!string.IsNullOrWhiteSpace(t) && !IsBracketed(t))
                    return t;
            }
            catch (Exception ex)
            {
                Log($"[i18n] T(key) failed for key '{key}': {ex.Message}");
            }
        }

        // 3) In-memory dictionary
        if (Translations != null)
        {
            if (!string.IsNullOrWhiteSpace(CurrentLanguage) && Translations.TryGetValue(CurrentLanguage, out var dict) &&
                dict.TryGetValue(key, out var val))
                return val;
            if (Translations.TryGetValue("en", out var english) && english.TryGetValue(key, out var eng))
                return eng;
        }

        // 4) Final fallback: the fallback text, or the key in brackets if there is none
        return string.IsNullOrWhiteSpace(fallbackIfMissing) ? $"[{key}]" : fallbackIfMissing;
    }

    private void Log(string message)
    {
        OnLog?.Invoke(message);
    }

    /// <summary>
    /// Every reported error passes through here, which keeps _lastErrorMessage on the latest
    /// failure.
    /// </summary>
    private void Error(string message)
    {
        _lastErrorMessage = message;
        OnError?.Invoke(message);
    }

    public delegate void LogHandler(string message);

    public delegate void ErrorHandler(string message);

    /// <summary>
    /// A null or empty return means cancel; both the PIN loop and the management key loop then
    /// stop.
    /// </summary>
    public delegate Task<string?> InputHandler(string prompt, bool isSecret);

    /// <summary>
    /// Awaited, so the import pauses until the host's task completes.
    /// </summary>
    public delegate Task UserMessageHandler(string message, string title);
}
