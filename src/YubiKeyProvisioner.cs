/*
 * Provisions one YubiKey for PIV use. RunProvisioningAsync requires exactly one device with
 * firmware major version 5 or higher and validates the user name. It then verifies the PIN and
 * management key and checks the PIV slots, adjusts the USB capabilities, and generates RSA-2048
 * keys with CSRs and attestation certificates for slots 9A and 9D. Finally it zips those files and
 * locks the device configuration with a code derived from the serial number. The accepted PIN and
 * management key sit in two fields that MyKeyCollector hands to the SDK whenever a PIV session
 * asks for them, and the finally block of each run clears them. All user interaction goes through
 * settable delegates and events, and every user-facing text is looked up through
 * GetLocalizedString's chain of translation sources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Yubico.YubiKey;
using Yubico.YubiKey.Piv;
using Yubico.YubiKey.Piv.Commands;
using Yubico.YubiKey.Scp;
using DralaTra.Services;
using Yubico.YubiKey.Cryptography;

namespace DralaTra
{
    /// <summary>
    /// Every RunProvisioningAsync call overwrites and then clears the instance fields _pin and
    /// _managementKey, and other methods read those fields through MyKeyCollector, so one instance
    /// carries the state of one run at a time.
    /// </summary>
    public class YubiKeyProvisioner
    {
        // ===== Public UI hooks (GUI only) =====
        public delegate Task UserMessageHandler(string message, string title);
        /// <summary>
        /// Awaited with a message and a localized title whenever a user-visible error occurs; when
        /// it is null, errors still reach OnError, but no dialog is shown.
        /// </summary>
        public UserMessageHandler? OnUserMessage { get; set; }

        // ===== Public events & delegates =====
        public delegate void LogHandler(string message);
        /// <summary>
        /// Log forwards every progress line here; without a subscriber the messages are simply
        /// dropped.
        /// </summary>
        public event LogHandler? OnLog;

        public delegate void ErrorHandler(string message);
        /// <summary>
        /// Error forwards failure texts here, including the multi-line occupied-slot report and
        /// translated credential errors.
        /// </summary>
        public event ErrorHandler? OnError;

        /// <summary>
        /// The prompt may already contain the previous error text on its own line; PIN and
        /// management key prompts always pass isSecret as true.
        /// </summary>
        public delegate Task<string?> InputHandler(string prompt, bool isSecret);
        /// <summary>
        /// Returning null cancels the PIN or management key retry loop; for the PIN, an empty
        /// string also cancels.
        /// </summary>
        public InputHandler? OnInput { get; set; }

        // ===== i18n: VM and dictionary hooks =====
        public Services.ILocalizer? Localizer { get; set; }
        /// <summary>
        /// Consulted only after Localizer; blank results and results wrapped in square brackets are
        /// ignored, and the next source is tried.
        /// </summary>
        public Func<string, string>? T { get; set; }
        /// <summary>
        /// Outer key is a language code, inner key a resource key; used only when Localizer and T
        /// yield nothing usable.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>>? Translations { get; set; }
        /// <summary>
        /// Selects the inner Translations dictionary that is tried before the "en" one.
        /// </summary>
        public string CurrentLanguage { get; set; } = "en";

        // Save file dialog abstraction
        public Func<string, string, string, Task<string?>>? OnSaveFileDialogAsync { get; set; }

        // ===== Public enums =====
        public enum ProvisioningResult
        {
            /// <summary>
            /// Returned when keys, CSRs and attestation were produced and the configuration lock
            /// was applied in this run.
            /// </summary>
            Success = 0,
            /// <summary>
            /// Returned for any early stop, including cancelled prompts, wrong credentials,
            /// occupied slots and exceptions caught by RunProvisioningAsync.
            /// </summary>
            Failure = 1,
            /// <summary>
            /// Returned only when the device configuration was already locked, so this run could
            /// not apply its own lock code.
            /// </summary>
            PartialSuccess = 2
        }

        // ===== Public events for cache update =====
        public event Action<string>? OnPinAccepted;
        /// <summary>
        /// OnManagementKeyAccepted receives the normalized upper-case hex without whitespace, while
        /// OnPinAccepted (above) receives the PIN text exactly as it was accepted by the device.
        /// </summary>
        public event Action<string>? OnManagementKeyAccepted;

        /// <summary>
        /// Returns true both when it locks the configuration now and when the device reports it is
        /// already locked; only the second case sets partialSuccess. Any other exception returns
        /// false, which makes RunProvisioningAsync report Failure.
        /// </summary>
        private bool TryLockConfiguration(IYubiKeyDevice yk, out bool partialSuccess)
        {
            partialSuccess = false;

            try
            {
                // Uses the same derivation as ConfigureDevice's unlock, so a later run can unlock
                // this device; a device with no serial number is treated as serial 0.
                var lockCode = ComputeLockCode(yk.SerialNumber.GetValueOrDefault());

                if (yk.ConfigurationLocked is false)
                {
                    yk.LockConfiguration(lockCode);
                    return true;
                }

                Log(GetLocalizedString("already_locked"));
                partialSuccess = true;
                return true;
            }
            catch (Exception ex)
            {
                // An exception whose message reads like an already-locked device is treated the
                // same as a configuration that was reported locked before the call.
                if (ex.Message.Contains("already locked", StringComparison.OrdinalIgnoreCase) ||
                    ex.Message.Contains("Command not allowed (no current elementary file)", StringComparison.OrdinalIgnoreCase))
                {
                    Log(GetLocalizedString("already_locked"));
                    partialSuccess = true;
                    return true;
                }

                Error(GetLocalizedString("lock_code_failed") + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The order of checks is fixed: the PIN must verify before the management key is tried,
        /// and slot inspection runs only after both succeed. The session is disposed on return, so
        /// later steps open their own sessions.
        /// </summary>
        private async Task<bool> VerifyCredentialsAndSlotsAsync(
            IYubiKeyDevice yk,
            string pin,
            string managementKeyHex,
            bool forceOverwrite)
        {
            using var piv = new PivSession(yk);
            // Must be set before any operation that may trigger an SDK credential request, because
            // MyKeyCollector is what answers with the stored PIN or management key.
            piv.KeyCollector = MyKeyCollector;

            if (!await VerifyPinAsync(piv, pin))
                return false;

            if (!await VerifyManagementKeyAsync(piv, managementKeyHex))
                return false;

            if (!await CheckAndHandleSlotsAsync(piv, forceOverwrite))
                return false;

            return true;
        }

        /// <summary>
        /// Keys and CSRs come first because the attestation step reports on the keys just generated
        /// in slots 9A and 9D. Both steps share one session and the same collector.
        /// </summary>
        private void GenerateProvisioningArtifacts(IYubiKeyDevice yk, string userName)
        {
            using (var piv = new PivSession(yk))
            {
                piv.KeyCollector = MyKeyCollector;

                GenerateKeysAndCSRs(piv, userName);
                ExportAttestationCertificates(piv, userName);
            }

        }
        /// <summary>
        /// Main orchestration entrypoint for GUI or headless UI usage.
        /// </summary>
        public async Task<ProvisioningResult> RunProvisioningAsync(
            string userName,
            string pin,
            string managementKeyHex,
            bool forceOverwrite,
            string? zipFilePath = null)
        {
            // Stored so MyKeyCollector can answer PIN requests; VerifyPinAsync replaces it with a
            // re-entered PIN once that PIN is accepted.
            _pin = pin;
            _managementKey = null; // Will be set during VerifyManagementKeyAsync

            try
            {
                // Detect hardware
                var yk = DetectYubiKey();
                // A null result covers both no device and more than one device; DetectYubiKey has
                // already reported which.
                if (yk is null)
                    return ProvisioningResult.Failure;

                // Firmware check
                if (!CheckFirmwareVersion(yk, 5))
                    return ProvisioningResult.Failure;

                // Input validation
                if (!ValidateParameters(userName))
                    return ProvisioningResult.Failure;

                // Verify PIN, management key, and PIV slots
                if (!await VerifyCredentialsAndSlotsAsync(yk, _pin, managementKeyHex, forceOverwrite))
                    return ProvisioningResult.Failure;

                // Configure device
                ConfigureDevice(yk);

                // Re-detect after config (serial should remain the same)
                yk = DetectYubiKey();
                // Changing USB capabilities can make the device re-enumerate, so a fresh handle is
                // looked up. Null means it did not come back as the only attached key.
                if (yk is null)
                    return ProvisioningResult.Failure;

                // Generate keys, CSRs, attestation
                GenerateProvisioningArtifacts(yk, userName);

                // Package output + cleanup
                await PackageAndCleanupAsync(userName, zipFilePath);

                bool partialSuccess;
                // The lock is applied only after the output has been packaged, so a locking
                // failure still leaves the generated files in place.
                if (!TryLockConfiguration(yk, out partialSuccess))
                    return ProvisioningResult.Failure;

                // This completion line is logged as a fixed English text and does not pass through
                // GetLocalizedString.
                Log("Provisioning complete!");
                return partialSuccess ? ProvisioningResult.PartialSuccess
                                      : ProvisioningResult.Success;
            }
            catch (Exception exCritical)
            {
                // Any exception that escapes a step ends here, for example a failed key
                // generation, a file error, or a missing save dialog handler. Files written before
                // the failure are not removed.
                Error(GetLocalizedString("critical_error") + ": " + exCritical.Message);
                return ProvisioningResult.Failure;
            }
            finally
            {
                // SECURITY: Zero out sensitive data after use
                if (_managementKey != null)
                {
                    // Zeroes the same array that VerifyManagementKeyAsync stored, so the key bytes
                    // do not linger in memory; the PIN string can only be released, not wiped.
                    Array.Clear(_managementKey, 0, _managementKey.Length);
                    _managementKey = null;
                }
                _pin = null;
            }
        }

        // ===== Key resource keys (reduced magic strings) =====
        private const string ErrorTitleKey = "error_title";
        private const string PromptPinKey = "prompt_pin";
        private const string PromptMgmtKeyKey = "prompt_mgmt_key";
        /// <summary>
        /// Passed unchanged to OnSaveFileDialogAsync in the "description|pattern" form.
        /// </summary>
        private const string ZipDialogFilter = "ZIP Archive (*.zip)|*.zip";
        /// <summary>
        /// VerifyPinAsync stops at once when this PIN is supplied or entered, without offering a
        /// new prompt.
        /// </summary>
        private const string DefaultPinValue = "123456";
        /// <summary>
        /// These three values fill the OU, O and C parts of every CSR subject built by
        /// BuildSubjectDn.
        /// </summary>
        private const string SubjectOu = "Users-YK";
        private const string SubjectOrg = "Example Telecom Ltd.";
        private const string SubjectCountry = "PL";

        // Additional resource keys
        private const string DefaultPinErrorFriendlyKey = "default_pin_error_friendly";
        private const string PinInvalidKey = "pin_invalid";
        private const string PinIncorrectKey = "pin_incorrect";
        private const string RetriesRemainingKey = "retries_remaining";
        private const string PinVerificationFailedKey = "pin_verification_failed";
        private const string PinLockedKey = "pin_locked";
        private const string MgmtKeyInvalidKey = "mgmt_key_invalid";
        private const string MgmtKeyLengthMismatchKey = "mgmt_key_length_mismatch";
        private const string MgmtKeyIncorrectKey = "mgmt_key_incorrect";
        private const string MgmtKeyIncorrectUserKey = "mgmt_key_incorrect_user";
        private const string MgmtKeyVerificationFailedKey = "mgmt_key_verification_failed";
        /// <summary>
        /// Shown once a retry loop's attempt counter reaches 999.
        /// </summary>
        private const string MaxMgmtKeyAttemptsKey = "max_mgmt_key_attempts";

        // ===== Private constants =====
        private static readonly Dictionary<byte, (string slotHex, string desc)> SlotDefinitions =
            new Dictionary<byte, (string, string)>
            {
                { 0x9a, ("9A", "Authentication") },
                { 0x9c, ("9C", "Digital Signature") },
                { 0x9d, ("9D", "Key Management") },
                { 0x9e, ("9E", "Card Authentication") }
            };

        /// <summary>
        /// A slot counts as occupied when either a certificate or a generated or imported private
        /// key is found.
        /// </summary>
        private sealed class SlotCheckResult
        {
            public bool HasCertificate { get; init; }
            public bool HasPrivateKey { get; init; }
            public bool IsOccupied => HasCertificate || HasPrivateKey;
        }

        /// <summary>
        /// These three exception types are thrown only by the key generation step; none is caught
        /// locally, so each ends the run through RunProvisioningAsync's catch as Failure.
        /// </summary>
        private sealed class ManagementKeyAuthenticationException : InvalidOperationException
        {
            public ManagementKeyAuthenticationException(string message) : base(message) { }
        }
        private sealed class KeyGenerationFailedException : InvalidOperationException
        {
            public KeyGenerationFailedException(string message) : base(message) { }
        }
        private sealed class UnsupportedPublicKeyTypeException : InvalidOperationException
        {
            public UnsupportedPublicKeyTypeException(string message) : base(message) { }
        }

        // ===== PIN / Management Key =====
        private string? _pin;
        /// <summary>
        /// Set only after the device has accepted the key with mutual authentication; it is read by
        /// key generation and MyKeyCollector and cleared when the run ends.
        /// </summary>
        private byte[]? _managementKey;

        /// <summary>
        /// Returns the translated string for the provided key, falling back to English or the key itself.
        /// Prefer Localizer (before T) so language switching is reliable.
        /// </summary>
        private string GetLocalizedString(string key, string? fallbackIfMissing = null)
        {
            // Helper to detect suspicious “bracketed” values like "[key]"
            static bool IsBracketedKey(string @in) =>
                @in.StartsWith("[", StringComparison.Ordinal) && @in.EndsWith("]", StringComparison.Ordinal);

            // 1) Localizer first (singleton source of truth for VM)
            if (Localizer != null)
            {
                // A throwing localizer is logged and skipped rather than stopping the lookup, so a
                // broken source falls through to the next one.
                try
                {
                    var viaLocalizer = Localizer.Translate(key);
                    // A result shaped like "[key]" is treated as missing, just like the final
                    // fallback of this method. For example, if Localizer returns "[pin_invalid]"
                    // and T is null, the lookup continues to the dictionaries.
                    if (!string.IsNullOrWhiteSpace(viaLocalizer) && !IsBracketedKey(viaLocalizer))
                        return viaLocalizer;
                }
                catch (Exception ex)
                {
                    // Log does not call GetLocalizedString, so a failing lookup cannot recurse
                    // while it is being logged.
                    Log($"[i18n] Localizer.Translate failed for key '{key}': {ex.Message}");
                }
            }

            // 2) VM delegate next
            if (T != null)
            {
                try
                {
                    // Same rules as the Localizer step: exceptions, blanks and bracketed results
                    // all move on to the dictionaries.
                    var viaT = T(key);
                    if (!string.IsNullOrWhiteSpace(viaT) && !IsBracketedKey(viaT))
                        return viaT;
                }
                catch (Exception ex)
                {
                    Log($"[i18n] T(key) failed for key '{key}': {ex.Message}");
                }
            }

            // 3) Local dictionary fallback (current language)
            if (Translations != null &&
                !string.IsNullOrWhiteSpace(CurrentLanguage) &&
                Translations.TryGetValue(CurrentLanguage, out var lang) &&
                lang.TryGetValue(key, out var value))
            {
                // Dictionary values are returned as stored, without the blank or bracket checks
                // applied to Localizer and T.
                return value;
            }

            // 4) Local dictionary fallback (English)
            if (Translations != null &&
                Translations.TryGetValue("en", out var en) &&
                en.TryGetValue(key, out var enValue))
            {
                // Used when the current language lacks the key or CurrentLanguage is blank; with
                // CurrentLanguage "pl" and no Polish entry, the "en" text is returned.
                return enValue;
            }

            // 5) Use caller-provided fallback if available
            if (!string.IsNullOrWhiteSpace(fallbackIfMissing))
                return fallbackIfMissing;

            // 6) Final fallback: show the key itself (helps identify missing resources)
            return $"[{key}]";
        }
        // ===== Detect YubiKey =====
        private IYubiKeyDevice? DetectYubiKey()
        {
            // Every attached key is enumerated, and exactly one is required so that later steps
            // act on an unambiguous device.
            var yubikeys = YubiKeyDevice.FindAll().ToList();
            if (yubikeys.Count == 0)
            {
                Error(GetLocalizedString("no_yubikey_error"));
                return null;
            }
            if (yubikeys.Count > 1)
            {
                Error(GetLocalizedString("multiple_yubikeys_error"));
                return null;
            }
            var yk = yubikeys[0];
            // The serial is nullable; a device that reports none is logged with an empty value.
            Log($"YubiKey serial: {yk.SerialNumber}");
            return yk;
        }

        // ===== Check Firmware =====
        private bool CheckFirmwareVersion(IYubiKeyDevice yk, int minMajor)
        {
            // Only the major version is compared: firmware 4.3 fails against minMajor 5, while 5.0
            // and anything newer pass.
            if (yk.FirmwareVersion.Major < minMajor)
            {
                Error(GetLocalizedString("firmware_too_old"));
                return false;
            }
            Log("YubiKey firmware version OK.");
            return true;
        }

        // ===== Verify PIN =====
        private async Task<string?> PromptForPinAsync(string? lastError)
        {
            // Without an input handler there is no way to re-prompt, and VerifyPinAsync treats the
            // null result as a cancel.
            if (OnInput is null)
            {
                Log("No input handler.");
                return null;
            }

            // The previous error, such as the retries-remaining message, is placed above the
            // prompt so the user sees why they are asked again.
            var prompt = string.IsNullOrWhiteSpace(lastError)
                ? GetLocalizedString(PromptPinKey)
                : lastError + Environment.NewLine + GetLocalizedString(PromptPinKey);
            return await OnInput(prompt, isSecret: true);
        }

        // Validate PIN against YubiKey requirements
        // YubiKey policy: PIN length 6-8 bytes, ASCII characters only (no Unicode)
        private static bool IsPinFormatValid(string? pin)
        {
            // Null or empty PINs are rejected here, before the length check needs the string.
            if (string.IsNullOrEmpty(pin))
                return false;
            // Length is counted in characters, which equals the byte count because the next check
            // admits only ASCII.
            if (pin.Length < 6 || pin.Length > 8)
                return false;
            // Any character above 127 fails, so the ASCII encoding used when verifying and in
            // MyKeyCollector never loses characters.
            return pin.All(c => c <= 127);
        }

        /// <summary>
        /// Prints "?" when the device did not report a retry count.
        /// </summary>
        private static string FormatRetries(int? retriesRemaining)
            => retriesRemaining.HasValue ? retriesRemaining.Value.ToString() : "?";

        private string BuildPinIncorrectMessage(int? retriesRemaining)
        {
            var retry = FormatRetries(retriesRemaining);
            // With exactly one retry left, a last-attempt warning is appended; for example, 3
            // retries give only the incorrect-PIN text with ": 3".
            if (retriesRemaining == 1)
                return GetLocalizedString(PinIncorrectKey) + $" {GetLocalizedString(RetriesRemainingKey)}: {retry}. " +
                       GetLocalizedString("pin_last_attempt_warning");
            return GetLocalizedString(PinIncorrectKey) + " " + GetLocalizedString(RetriesRemainingKey) + ": " + retry;
        }

        /// <summary>
        /// Every user-facing error goes to both the log-level error event and, if present, the
        /// message box hook.
        /// </summary>
        private async Task ShowUserErrorAsync(string message)
        {
            Error(message);
            if (OnUserMessage is not null)
                await OnUserMessage(message, GetLocalizedString(ErrorTitleKey));
        }

        /// <summary>
        /// Loops until the PIN verifies, the PIN locks, an unexpected error occurs, or the user
        /// cancels. The first pass uses the supplied PIN; after a format error or a wrong PIN,
        /// lastError is set and the next pass prompts for a new one. The default PIN stops the loop
        /// without a prompt.
        /// </summary>
        private async Task<bool> VerifyPinAsync(PivSession piv, string pin)
        {
            string currentPin = pin;
            string? lastError = null;

            while (true)
            {
                if (!string.IsNullOrWhiteSpace(lastError))
                {
                    // A null or empty answer from the prompt, which includes having no OnInput
                    // handler, ends verification.
                    var newPin = await PromptForPinAsync(lastError);
                    if (string.IsNullOrEmpty(newPin))
                    {
                        Log("User cancelled or entered empty PIN.");
                        return false;
                    }
                    currentPin = newPin;
                    lastError = null;
                }

                // Reject the default PIN
                if (currentPin == DefaultPinValue)
                {
                    await ShowUserErrorAsync(GetLocalizedString(DefaultPinErrorFriendlyKey));
                    return false;
                }

                // Validate the PIN format
                if (!IsPinFormatValid(currentPin))
                {
                    // A malformed PIN is never sent to the device, so it does not use up a retry.
                    lastError = GetLocalizedString(PinInvalidKey);
                    await ShowUserErrorAsync(lastError);
                    continue;
                }

                try
                {
                    // The ASCII conversion is exact here because IsPinFormatValid has already
                    // limited the PIN to ASCII.
                    if (piv.TryVerifyPin(Encoding.ASCII.GetBytes(currentPin), out int? retriesRemaining))
                    {
                        Log(GetLocalizedString("pin_verified"));
                        // Keeps the PIN that was actually accepted, which may differ from the one
                        // passed in, for later credential requests through MyKeyCollector.
                        _pin = currentPin;
                        OnPinAccepted?.Invoke(currentPin);
                        return true;
                    }

                    // Zero retries means the PIN is now blocked, so prompting again would be
                    // pointless.
                    if (retriesRemaining == 0)
                    {
                        var lockedMessage = GetLocalizedString(PinLockedKey) + " (" + GetLocalizedString(RetriesRemainingKey) + ": 0)";
                        await ShowUserErrorAsync(lockedMessage);
                        return false;
                    }

                    // Any other failed attempt re-prompts on the next pass, with the remaining
                    // retry count in the prompt.
                    lastError = BuildPinIncorrectMessage(retriesRemaining);
                    await ShowUserErrorAsync(lastError);
                }
                catch (System.Security.SecurityException ex)
                    when (ex.Message.Contains("no retries remaining", StringComparison.OrdinalIgnoreCase) ||
                          ex.Message.Contains("blocked", StringComparison.OrdinalIgnoreCase))
                {
                    await ShowUserErrorAsync(GetLocalizedString(PinLockedKey));
                    return false;
                }
                catch (Exception ex)
                {
                    var message = GetLocalizedString(PinVerificationFailedKey) + " " + ex.Message;
                    await ShowUserErrorAsync(message);
                    return false;
                }
            }
        }
        // ===== Verify Management Key =====
        private static string NormalizeHex(string? input)
        {
            // Whitespace is removed anywhere in the input and letters are uppercased, so " 01 02
            // 0a " becomes "01020A".
            if (input == null) return string.Empty;
            var trimmed = input.Trim();
            var compact = Regex.Replace(trimmed, @"\s+", "");
            return compact.ToUpperInvariant();
        }

        private static string BuildSubjectDn(string commonName)
        {
            return $"CN={commonName},OU={SubjectOu},O={SubjectOrg},C={SubjectCountry}";
        }

        /// <summary>
        /// Matches only upper-case digits, which works because NormalizeHex uppercases first; an
        /// odd length such as "ABC" fails.
        /// </summary>
        private static bool IsValidHexEvenLength(string? hex)
        {
            return !string.IsNullOrWhiteSpace(hex)
                   && (hex!.Length % 2 == 0)
                   && Regex.IsMatch(hex, @"\A[0-9A-F]+\z");
        }

        /// <summary>
        /// Expects validated even-length hex: "0A1B" becomes the two bytes 0x0A and 0x1B.
        /// </summary>
        private static byte[] HexToBytes(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2)
                .Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16))
                .ToArray();
        }

        /// <summary>
        /// Byte lengths per management key algorithm; any algorithm not listed expects 24 bytes.
        /// </summary>
        private static int GetExpectedManagementKeyLength(PivAlgorithm algorithm)
        {
            return algorithm switch
            {
                PivAlgorithm.TripleDes => 24,
                PivAlgorithm.Aes128 => 16,
                PivAlgorithm.Aes192 => 24,
                PivAlgorithm.Aes256 => 32,
                _ => 24
            };
        }

        /// <summary>
        /// Unlike the PIN prompt, no previous error text is added, and a missing handler simply
        /// returns null.
        /// </summary>
        private async Task<string?> PromptForManagementKeyAsync()
        {
            if (OnInput is null) return null;
            return await OnInput(GetLocalizedString(PromptMgmtKeyKey), isSecret: true);
        }

        /// <summary>
        /// Retries until the device accepts the key or the user cancels. Bad hex, a wrong length
        /// and a rejected key each show an error, count one attempt and re-prompt, while a null
        /// prompt result returns false at once. One counter is shared across all failure kinds, and
        /// 999 attempts is the bound.
        /// </summary>
        private async Task<bool> VerifyManagementKeyAsync(PivSession piv, string? hex)
        {
            int attempts = 0;
            while (attempts < 999)
            {
                // Normalized again on every pass because hex is replaced by each newly entered
                // value.
                var normalized = NormalizeHex(hex);

                if (!IsValidHexEvenLength(normalized))
                {
                    Error(GetLocalizedString(MgmtKeyInvalidKey));
                    if (++attempts >= 999)
                    {
                        Error(GetLocalizedString(MaxMgmtKeyAttemptsKey));
                        if (OnUserMessage is not null)
                            await OnUserMessage(GetLocalizedString(MgmtKeyInvalidKey), GetLocalizedString(ErrorTitleKey));
                        return false;
                    }
                    var enteredKey = await PromptForManagementKeyAsync();
                    if (enteredKey is null) return false;
                    hex = enteredKey;
                    continue;
                }

                try
                {
                    var managementKeyBytes = HexToBytes(normalized);

                    // The expected length follows the algorithm the device reports for its current
                    // management key, not the length of the input.
                    var alg = piv.ManagementKeyAlgorithm;
                    int expectedLen = GetExpectedManagementKeyLength(alg);

                    if (managementKeyBytes.Length != expectedLen)
                    {
                        // The format arguments are the algorithm name, the byte length and the hex
                        // length: for Aes192 the text receives 24 and 48.
                        var msg = string.Format(
                            GetLocalizedString(MgmtKeyLengthMismatchKey),
                            alg.ToString(), expectedLen, expectedLen * 2);
                        Error(msg);
                        if (OnUserMessage is not null)
                            await OnUserMessage(msg, GetLocalizedString(ErrorTitleKey));

                        if (++attempts >= 999)
                        {
                            Error(GetLocalizedString(MaxMgmtKeyAttemptsKey));
                            return false;
                        }
                        var enteredKey = await PromptForManagementKeyAsync();
                        if (enteredKey is null) return false;
                        hex = enteredKey;
                        continue;
                    }

                    // With mutual authentication the device must also prove it holds the key, and
                    // a wrong key yields false here instead of an exception.
                    if (!piv.TryAuthenticateManagementKey(managementKeyBytes.AsMemory(), mutualAuthentication: true))
                    {
                        Error(GetLocalizedString(MgmtKeyIncorrectKey));
                        if (OnUserMessage is not null)
                            await OnUserMessage(GetLocalizedString(MgmtKeyIncorrectUserKey), GetLocalizedString(ErrorTitleKey));

                        if (++attempts >= 999)
                        {
                            Error(GetLocalizedString(MaxMgmtKeyAttemptsKey));
                            return false;
                        }
                        var enteredKey = await PromptForManagementKeyAsync();
                        if (enteredKey is null) return false;
                        hex = enteredKey;
                        continue;
                    }

                    // Keeps this exact array, which RunProvisioningAsync zeroes in its finally
                    // block, for key generation and MyKeyCollector.
                    _managementKey = managementKeyBytes;
                    Log(GetLocalizedString("mgmt_key_verified"));
                    // Subscribers receive the cleaned-up hex rather than the raw input.
                    OnManagementKeyAccepted?.Invoke(normalized);
                    return true;
                }
                catch (FormatException exHex)
                {
                    var msg = GetLocalizedString(MgmtKeyVerificationFailedKey) + " " + exHex.Message;
                    Error(msg);
                    if (OnUserMessage is not null)
                        await OnUserMessage(msg, GetLocalizedString(ErrorTitleKey));

                    var enteredKey = await PromptForManagementKeyAsync();
                    if (enteredKey is null) return false;
                    hex = enteredKey;
                    attempts++;
                }
                catch (Exception exAuth)
                {
                    var msg = GetLocalizedString(MgmtKeyVerificationFailedKey) + " " + exAuth.Message;
                    Error(msg);
                    if (OnUserMessage is not null)
                        await OnUserMessage(msg, GetLocalizedString(ErrorTitleKey));

                    return false;
                }
            }

            // Reached when the while condition ends the loop, which happens after the
            // parse-failure branch raises the counter to 999.
            Error(GetLocalizedString(MaxMgmtKeyAttemptsKey));
            return false;
        }

        // ===== Validate input parameters =====
        private bool ValidateParameters(string userName)
        {
            // An empty or whitespace-only name is reported separately from a name with disallowed
            // characters.
            if (string.IsNullOrWhiteSpace(userName))
            {
                Error(GetLocalizedString("user_name_required"));
                return false;
            }
            // Allows ASCII letters, digits, spaces, underscores and hyphens; the later sanitizers
            // work from the same character set.
            if (!IsValidUserName(userName))
            {
                Error(GetLocalizedString("user_name_invalid"));
                return false;
            }

            Log(GetLocalizedString("parameters_validated"));
            return true;
        }

        // ===== Check & Handle PIV slots =====
        private SlotCheckResult CheckSingleSlot(PivSession piv, byte slotNum)
        {
            // Both flags start false, so a check that throws leaves that part of the slot counted
            // as empty.
            var certExists = false;
            var keyExists = false;

            // A failed certificate read is only logged and does not stop the slot check.
            try { certExists = piv.GetCertificate(slotNum) is not null; }
            catch (Exception ex) { Log($"[slot {slotNum:X2}] certificate check failed: {ex.Message}"); }

            try
            {
                // A slot with no key reports a status other than Generated or Imported, so it
                // stays counted as key-free.
                var metadata = piv.GetMetadata(slotNum);
                // A slot reports its key's origin: a generated or an imported key counts as present.
                keyExists = metadata.KeyStatus == PivKeyStatus.Generated ||
                            metadata.KeyStatus == PivKeyStatus.Imported;
            }
            catch (Exception ex) { Log($"[slot {slotNum:X2}] metadata check failed: {ex.Message}"); }

            // Both findings are kept separate; callers use only the combined IsOccupied.
            return new SlotCheckResult { HasCertificate = certExists, HasPrivateKey = keyExists };
        }

        /// <summary>
        /// Each line's description comes from a resource key built from the slot text: "9A" looks
        /// up "slot_purpose_9a".
        /// </summary>
        private string BuildOccupiedSlotsMessage(IEnumerable<(string slotHex, string desc)> occupiedSlots)
        {
            var sb = new StringBuilder();
            sb.AppendLine(GetLocalizedString("slot_force_user_intro"));
            foreach (var occ in occupiedSlots)
            {
                sb.AppendLine($"- {occ.slotHex}: {GetLocalizedString("slot_purpose_" + occ.slotHex.ToLowerInvariant())}");
            }
            sb.AppendLine();
            sb.AppendLine(GetLocalizedString("slot_force_user_action"));
            return sb.ToString();
        }

        private async Task<bool> CheckAndHandleSlotsAsync(PivSession piv, bool force)
        {
            // Checks all four slots in SlotDefinitions, not only the two that are later filled
            // with keys.
            Log(GetLocalizedString("checking_piv_slots"));
            var occupied = new List<(string slotHex, string desc)>();
            bool allEmpty = true;

            foreach (var slot in SlotDefinitions.Keys)
            {
                var check = CheckSingleSlot(piv, slot);
                var info = SlotDefinitions[slot];

                if (check.IsOccupied)
                {
                    // The format argument is the slot byte itself, so the resource text decides
                    // how it is displayed.
                    Log(string.Format(GetLocalizedString("slot_occupied"), slot));
                    // With force on, occupied slots are only logged as to be overwritten and never
                    // block provisioning.
                    if (force)
                        Log(string.Format(GetLocalizedString("slot_overwrite"), slot));
                    else
                    {
                        occupied.Add((info.slotHex, info.desc));
                        allEmpty = false;
                    }
                }
                else
                {
                    Log(string.Format(GetLocalizedString("slot_empty"), slot));
                }
            }

            // Proceeds when nothing blocking was found, either because every slot was empty or
            // because force allowed the occupied ones.
            if (allEmpty || occupied.Count == 0)
                return true;

            // Lists every blocking slot in one message, then refuses to continue until the user
            // clears the slots or enables force.
            var userMessage = BuildOccupiedSlotsMessage(occupied);
            Error(userMessage);

            if (OnUserMessage is not null)
                await OnUserMessage(userMessage, GetLocalizedString(ErrorTitleKey));

            return false;
        }
        // ===== Configure device =====
        private bool TryUnlockConfiguration(IYubiKeyDevice yk, byte[] lockCode)
        {
            if (!yk.ConfigurationLocked)
                return true;

            try
            {
                yk.UnlockConfiguration(lockCode);
                return true;
            }
            catch (Exception ex)
            {
                Log(GetLocalizedString("skip_device_config"));
                Log("[config] unlock failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Starts from the enabled set and changes only features the device offers. For example,
        /// enabled Otp|Piv with all three available gives Piv|Fido2, while a device without OTP
        /// keeps its other bits unchanged.
        /// </summary>
        private static YubiKeyCapabilities BuildDesiredUsbCapabilities(IYubiKeyDevice yk)
        {
            var availCaps = yk.AvailableUsbCapabilities;
            var enabledCaps = yk.EnabledUsbCapabilities;

            // Start from the currently enabled capabilities.
            var desired = enabledCaps;

            // Enable PIV when the device advertises support for it.
            if ((availCaps & YubiKeyCapabilities.Piv) != 0)
                desired |= YubiKeyCapabilities.Piv;

            // Enable FIDO2 when it is available.
            if ((availCaps & YubiKeyCapabilities.Fido2) != 0)
                desired |= YubiKeyCapabilities.Fido2;

            // Disable OTP when the device supports it.
            if ((availCaps & YubiKeyCapabilities.Otp) != 0)
                desired &= ~YubiKeyCapabilities.Otp;

            return desired;
        }

        /// <summary>
        /// After capabilities are written, the device disappears and reappears on USB, so the fixed
        /// wait happens before the reappearance polling starts.
        /// </summary>
        private bool TryApplyUsbCapabilities(IYubiKeyDevice yk, YubiKeyCapabilities capabilities)
        {
            try
            {
                yk.SetEnabledUsbCapabilities(capabilities);
                Thread.Sleep(5000);
                return true;
            }
            catch (Exception ex)
            {
                Error(GetLocalizedString("set_usb_failed") + ": " + ex.Message);
                Log(GetLocalizedString("skip_usb_config"));
                return false;
            }
        }

        /// <summary>
        /// Polls by serial up to maxAttempts times, about ten seconds with the defaults. A device
        /// counts as ready only once a PIV session can be opened on it, not just when it is listed.
        /// </summary>
        private bool WaitForDeviceReady(int serial, int maxAttempts = 10, int delayMs = 1000)
        {
            for (int i = 0; i < maxAttempts; i++)
            {
                var dev = YubiKeyDevice.FindAll()
                          .FirstOrDefault(d => d.SerialNumber == serial);

                if (dev is not null)
                {
                    try
                    {
                        // The session is opened only to prove the PIV interface answers, and it is
                        // disposed immediately.
                        using var pivPing = new PivSession(dev);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log(
                            $"[reenumeration] smart card not ready yet (attempt {(i + 1)}/{maxAttempts}): {ex.Message}");
                    }
                }

                Thread.Sleep(delayMs);
            }

            return false;
        }

        /// <summary>
        /// Every failure here returns early without failing provisioning; errors and skip notices
        /// are logged, and RunProvisioningAsync carries on to key generation.
        /// </summary>
        private void ConfigureDevice(IYubiKeyDevice yk)
        {
            Log(GetLocalizedString("configuring_device"));

            int serial = yk.SerialNumber.GetValueOrDefault();
            var lockCode = ComputeLockCode(serial);

            if (!TryUnlockConfiguration(yk, lockCode))
                return;

            var desiredCapabilities = BuildDesiredUsbCapabilities(yk);
            // An empty set would turn off every USB interface, so nothing is written in that case.
            if (desiredCapabilities == YubiKeyCapabilities.None)
            {
                // Nothing to change or available.
                Log(GetLocalizedString("no_usb_caps"));
                return;
            }

            if (!TryApplyUsbCapabilities(yk, desiredCapabilities))
                return;

            if (!WaitForDeviceReady(serial))
            {
                Error(GetLocalizedString("reboot_failed"));
                Log(GetLocalizedString("skip_reenumeration"));
                return;
            }

            Log(GetLocalizedString("device_config_complete"));
        }

        /// <summary>
        /// Deterministic, so the same serial always yields the same lock code. The serial plus one
        /// is written in decimal and hashed with SHA-256, for example serial 12345678 becomes
        /// "12345679". The hash is turned into 64 lowercase hex characters, the 32 characters
        /// starting at index 3 are taken, and they are parsed as 16 bytes.
        /// </summary>
        private static byte[] ComputeLockCode(int serial)
        {
            // In the default unchecked context, a serial of int.MaxValue wraps to int.MinValue
            // here.
            int newSerial = serial + 1;
            var serialStr = newSerial.ToString();
            using var sha = SHA256.Create();
            var hashHex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(serialStr))).Replace("-", "").ToLower();
            string lockHex = hashHex.Substring(3, 32);
            // 32 hex characters parse into exactly 16 bytes, two characters per byte.
            return Enumerable.Range(0, 16).Select(i => Convert.ToByte(lockHex.Substring(i * 2, 2), 16)).ToArray();
        }
        // ===== Generate Keys and CSRs =====
        private void GenerateKeysAndCSRs(PivSession piv, string userName)
        {
            // For each slot, generates a key and writes its public key to a temp file, reads that
            // file back, and builds a CSR that the device signs. The PEM CSR is written to the
            // current working directory as "<name>_user-9a.p10" or "<name>_user-9d.p10", and the
            // temp files are deleted in finally even when a step throws.
            Log(GetLocalizedString("generating_keys_csrs"));

            var slots = new[]
            {
                (slot: (byte)0x9a, slotStr: "9a", slotDesc: "Authentication"),
                (slot: (byte)0x9d, slotStr: "9d", slotDesc: "Key Management")
            };

            // The two sanitizers differ: for input "a b.c", the DN gets "a bc", because other
            // characters are dropped and spaces kept, while the file name gets "a_b_c".
            var sanitizedUserName = SanitizeForDN(userName);
            var sanitizedFileName = SanitizeForFileName(userName);

            foreach (var (slot, slotStr, slotDesc) in slots)
            {
                var tmpPub = Path.GetTempFileName();
                var tmpCsr = Path.GetTempFileName();
                try
                {
                    Log(string.Format(GetLocalizedString("generating_key_slot"), slotStr, slotDesc));

                    GenerateRsa2048KeyAndExportPublic(piv, slot, tmpPub);
                    Log(GetLocalizedString("key_generated"));

                    // Prepare for sign callback
                    piv.KeyCollector = MyKeyCollector;
                    // The public key is read back from the PEM file written by
                    // GenerateRsa2048KeyAndExportPublic, which is how the two methods hand over
                    // the key.
                    var pubPem = File.ReadAllText(tmpPub);

                    using var rsaPub = RSA.Create();
                    rsaPub.ImportFromPem(pubPem);

                    var dn = BuildSubjectDn(sanitizedUserName);
                    // The request uses only the public key; the private key never leaves the
                    // device, and signing is delegated to signGen.
                    var csrReq = new CertificateRequest(dn, rsaPub, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    var signGen = new YubiKeySignatureGenerator(piv, slot, rsaPub);

                    // CreateSigningRequest calls signGen.SignData on the encoded request, which
                    // makes the device sign with the slot's new key.
                    byte[] csrDer = csrReq.CreateSigningRequest(signGen);
                    string csrPem = ConvertDerToPem(csrDer, "CERTIFICATE REQUEST");

                    File.WriteAllText(tmpCsr, csrPem, Encoding.ASCII);
                    Log(string.Format(GetLocalizedString("csr_created_slot"), slotStr));

                    var finalCsrFile = $"{sanitizedFileName}_user-{slotStr}.p10";
                    // A relative name, so the file lands in the process's current directory and
                    // replaces any file of the same name.
                    File.Copy(tmpCsr, finalCsrFile, overwrite: true);
                }
                finally
                {
                    if (File.Exists(tmpPub)) File.Delete(tmpPub);
                    if (File.Exists(tmpCsr)) File.Delete(tmpCsr);
                }
            }

            Log(GetLocalizedString("keygen_csr_complete"));
        }

        // ===== Export Attestation =====
        private void ExportAttestationCertificates(PivSession piv, string userName)
        {
            // Writes, for each slot, the attestation statement for the slot key and the device
            // attestation certificate that issued it. Both use the same file names that
            // BuildOutputFileList later collects.
            Log(GetLocalizedString("exporting_attestation"));

            var slots = new[]
            {
                (slot: (byte)0x9a, slotStr: "9a"),
                (slot: (byte)0x9d, slotStr: "9d")
            };

            foreach (var (slot, slotStr) in slots)
            {
                var tmpAtt = Path.GetTempFileName();
                var tmpInt = Path.GetTempFileName();
                try
                {
                    // The statement covers the key generated in this slot during this run.
                    var statement = piv.CreateAttestationStatement(slot);
                    var attPem = ConvertDerToPem(statement.RawData, "CERTIFICATE");
                    File.WriteAllText(tmpAtt, attPem, Encoding.ASCII);

                    // The same device attestation certificate is read and written again for each
                    // slot, so each slot's files form a complete pair.
                    var yubiCert = piv.GetAttestationCertificate();
                    var intPem = ConvertDerToPem(yubiCert.RawData, "CERTIFICATE");
                    File.WriteAllText(tmpInt, intPem, Encoding.ASCII);

                    var sanitizedFileName = SanitizeForFileName(userName);
                    var attFile = $"{sanitizedFileName}_user-{slotStr}-ATTESTATION.pem";
                    var intFile = $"{sanitizedFileName}_user-{slotStr}-ATTESTATION-INTERMEDIATE.pem";

                    File.Copy(tmpAtt, attFile, overwrite: true);
                    File.Copy(tmpInt, intFile, overwrite: true);

                    Log(string.Format(GetLocalizedString("attestation_exported_slot"), slotStr));
                }
                finally
                {
                    if (File.Exists(tmpAtt)) File.Delete(tmpAtt);
                    if (File.Exists(tmpInt)) File.Delete(tmpInt);
                }
            }
        }

        // ===== Helper: Convert DER to PEM =====
        private static string ConvertDerToPem(byte[] derData, string type)
        {
            var base64 = Convert.ToBase64String(derData);
            var sb = new StringBuilder();
            sb.AppendLine($"-----BEGIN {type}-----");
            for (int i = 0; i < base64.Length; i += 64)
            {
                sb.AppendLine(base64.Substring(i, Math.Min(64, base64.Length - i)));
            }
            sb.AppendLine($"-----END {type}-----");
            return sb.ToString();
        }

        // ===== KeyCollector callback =====
        private bool MyKeyCollector(KeyEntryData keyEntryData)
        {
            // PIN
            if (keyEntryData.Request == KeyEntryRequest.VerifyPivPin ||
                keyEntryData.Request == KeyEntryRequest.ChangePivPin)
            {
                // Throwing inside the callback makes the SDK operation that asked for the PIN fail
                // with this exception.
                if (_pin is null) throw new InvalidOperationException("PIN not set.");
                // Encoded the same way as in VerifyPinAsync, which keeps the bytes identical to
                // the PIN the device accepted.
                keyEntryData.SubmitValue(Encoding.ASCII.GetBytes(_pin));
                return true;
            }

            // Management key
            if (keyEntryData.Request == KeyEntryRequest.AuthenticatePivManagementKey)
            {
                if (_managementKey is null) throw new InvalidOperationException("Management key not set.");
                // Submits the stored array itself, the same one zeroed at the end of the run.
                keyEntryData.SubmitValue(_managementKey);
                return true;
            }

            // Any other kind of request is declined by returning false.
            return false;
        }

        // ===== Key generation =====
        private void GenerateRsa2048KeyAndExportPublic(PivSession pivSession, byte slotNumber, string outputFile)
        {
            // Requires VerifyManagementKeyAsync to have succeeded earlier in this run.
            if (_managementKey == null) throw new InvalidOperationException("Management key not set.");
            // The generate command is sent directly on the connection, so the session is
            // authenticated with the stored key right before it.
            if (!pivSession.TryAuthenticateManagementKey(_managementKey.AsMemory(), mutualAuthentication: true))
                throw new ManagementKeyAuthenticationException("Management key authentication failed.");

            // Default PIN and touch policies leave it to the device whether signing with this key
            // needs the PIN, which the collector would then supply.
            var genCmd = new GenerateKeyPairCommand(
                slotNumber,
                PivAlgorithm.Rsa2048,
                PivPinPolicy.Default,
                PivTouchPolicy.Default
            );
            var genResp = pivSession.Connection.SendCommand(genCmd);

            // A non-success status means the slot received no usable key, and the run ends through
            // the exception.
            if (genResp.Status != ResponseStatus.Success)
                throw new KeyGenerationFailedException("Key generation failed: " + genResp.StatusMessage);

            // An RSA-2048 request should return an RSA key; anything else stops the run rather
            // than producing a wrong CSR.
            if (genResp.GetData() is not PivRsaPublicKey pivRsaPub)
                throw new UnsupportedPublicKeyTypeException("Expected RSA public key but got a different type.");

            // Copies modulus and exponent out of the response, because the .NET RSA object needs
            // plain byte arrays.
            var ykRsaPublic = RSAPublicKey.CreateFromParameters(new RSAParameters
            {
                Modulus = pivRsaPub.Modulus.ToArray(),
                Exponent = pivRsaPub.PublicExponent.ToArray()
            });

            using var dotNetRsa = RSA.Create();
            dotNetRsa.ImportParameters(ykRsaPublic.Parameters);

            // Written as SubjectPublicKeyInfo PEM, which is the format RSA.ImportFromPem reads in
            // GenerateKeysAndCSRs.
            var pubPem = ExportPublicKeyToPem(dotNetRsa);
            File.WriteAllText(outputFile, pubPem, Encoding.ASCII);
        }

        /// <summary>
        /// Uses the same 64-character line wrapping as ConvertDerToPem, with the "PUBLIC KEY"
        /// label.
        /// </summary>
        private static string ExportPublicKeyToPem(RSA rsa)
        {
            var base64 = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
            var sb = new StringBuilder();
            sb.AppendLine("-----BEGIN PUBLIC KEY-----");
            for (int i = 0; i < base64.Length; i += 64)
            {
                sb.AppendLine(base64.Substring(i, Math.Min(64, base64.Length - i)));
            }
            sb.AppendLine("-----END PUBLIC KEY-----");
            return sb.ToString();
        }

        /// <summary>
        /// Gives callers access to the same lookup chain used internally.
        /// </summary>
        public string ProvisionerTranslate(string key) => GetLocalizedString(key);

        /// <summary>
        /// Names must match those written by GenerateKeysAndCSRs and ExportAttestationCertificates;
        /// the argument must already be file-name sanitized.
        /// </summary>
        private string[] BuildOutputFileList(string sanitizedUserName)
        {
            return new[]
            {
                $"{sanitizedUserName}_user-9a.p10",
                $"{sanitizedUserName}_user-9a-ATTESTATION.pem",
                $"{sanitizedUserName}_user-9a-ATTESTATION-INTERMEDIATE.pem",
                $"{sanitizedUserName}_user-9d.p10",
                $"{sanitizedUserName}_user-9d-ATTESTATION.pem",
                $"{sanitizedUserName}_user-9d-ATTESTATION-INTERMEDIATE.pem"
            };
        }

        /// <summary>
        /// An explicit path skips the dialog. Otherwise a missing dialog handler throws, and a null
        /// or empty choice means the user cancelled.
        /// </summary>
        private async Task<string?> ResolveZipFilePathAsync(string sanitizedUserName, string? zipFilePath)
        {
            if (!string.IsNullOrEmpty(zipFilePath))
                return zipFilePath;

            var defaultFileName = $"{sanitizedUserName}_yubikey_provisioning.zip";

            if (OnSaveFileDialogAsync is null)
                throw new InvalidOperationException("No SaveFileDialog handler provided.");

            var chosenFile = await OnSaveFileDialogAsync(
                defaultFileName,
                GetLocalizedString("choose_zip_location"),
                ZipDialogFilter
            );

            if (string.IsNullOrEmpty(chosenFile))
            {
                Log(GetLocalizedString("zip_save_cancelled"));
                return null;
            }

            return chosenFile;
        }

        /// <summary>
        /// A GUID name keeps concurrent or leftover staging folders from colliding.
        /// </summary>
        private static string CreateTempDirectory()
        {
            string tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempDir);
            return tempDir;
        }

        /// <summary>
        /// Files that do not exist are skipped without a message, so a partial set is staged as it
        /// is.
        /// </summary>
        private static void StageFilesToTempDirectory(IEnumerable<string> filesToZip, string tempDir)
        {
            foreach (var file in filesToZip)
            {
                if (File.Exists(file))
                    File.Copy(file, Path.Combine(tempDir, file), overwrite: true);
            }
        }

        private void CreateZipFromTempDirectory(IEnumerable<string> filesToZip, string tempDir, string zipFilePath)
        {
            // ZipArchiveMode.Create through ZipFile.Open refuses an existing file, so any earlier
            // archive is deleted first.
            if (File.Exists(zipFilePath))
            {
                File.Delete(zipFilePath);
                Log(GetLocalizedString("zip_overwritten"));
            }

            using (var za = ZipFile.Open(zipFilePath, ZipArchiveMode.Create))
            {
                foreach (var file in filesToZip)
                {
                    string sourcePath = Path.Combine(tempDir, file);
                    // Entries use the bare file name, so the archive is flat.
                    if (File.Exists(sourcePath))
                        za.CreateEntryFromFile(sourcePath, file);
                }
                Log(string.Format(GetLocalizedString("packed_files"), zipFilePath));
            }
        }

        /// <summary>
        /// Deletion failures are logged per file, and the loop goes on with the rest.
        /// </summary>
        private void CleanupGeneratedFiles(IEnumerable<string> filesToZip)
        {
            foreach (var file in filesToZip)
            {
                try
                {
                    if (File.Exists(file))
                        File.Delete(file);
                }
                catch (Exception ex)
                {
                    Log(string.Format(GetLocalizedString("delete_file_failed"), file, ex.Message));
                }
            }
        }

        /// <summary>
        /// A failure here is only logged, so it cannot hide an exception from the staging or
        /// zipping steps.
        /// </summary>
        private void CleanupTempDirectory(string tempDir)
        {
            try
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, recursive: true);
            }
            catch (Exception ex)
            {
                Log(string.Format(GetLocalizedString("delete_tempdir_failed"), ex.Message));
            }
        }

        /// <summary>
        /// Resolves the target path, stages the six expected files in a temp folder, writes the
        /// zip, and deletes the originals. If the user cancels the save, it returns early without
        /// touching the generated files, and the run still goes on to locking.
        /// </summary>
        private async Task PackageAndCleanupAsync(string userName, string? zipFilePath)
        {
            var sanitizedUserName = SanitizeForFileName(userName);
            var filesToZip = BuildOutputFileList(sanitizedUserName);

            // May throw when no path was given and no dialog handler is set; that exception
            // reaches RunProvisioningAsync's catch.
            zipFilePath = await ResolveZipFilePathAsync(sanitizedUserName, zipFilePath);
            if (string.IsNullOrEmpty(zipFilePath))
            {
                // We intentionally do not cleanup outputs if zipping is cancelled.
                return;
            }
            var tempFilesDir = CreateTempDirectory();

            try
            {
                StageFilesToTempDirectory(filesToZip, tempFilesDir);
                CreateZipFromTempDirectory(filesToZip, tempFilesDir, zipFilePath);
                // Only a written zip lets the generated CSR and attestation files go; a failed zip
                // leaves them in the working directory so they are not lost.
                CleanupGeneratedFiles(filesToZip);
            }
            finally
            {
                // The staging folder is removed whether or not zipping succeeded.
                CleanupTempDirectory(tempFilesDir);
            }

            // Logged after any completed zip, whether or not each original file could be deleted.
            Log(GetLocalizedString("intermediate_deleted"));
        }

        /// <summary>
        /// The + requires at least one character, and anything outside letters, digits, space,
        /// underscore and hyphen fails.
        /// </summary>
        private static bool IsValidUserName(string userName)
        {
            return Regex.IsMatch(userName, @"^[a-zA-Z0-9 _-]+$");
        }

        /// <summary>
        /// Replaces each disallowed character, including spaces, with an underscore, so the length
        /// is unchanged.
        /// </summary>
        private static string SanitizeForFileName(string input)
        {
            return Regex.Replace(input, @"[^a-zA-Z0-9_-]", "_");
        }

        /// <summary>
        /// Drops disallowed characters entirely, so commas and equals signs cannot split the
        /// subject string into extra DN parts.
        /// </summary>
        private static string SanitizeForDN(string input)
        {
            return Regex.Replace(input, @"[^a-zA-Z0-9 _-]", "");
        }

        /// <summary>
        /// Both helpers are silent no-ops when nobody subscribed.
        /// </summary>
        private void Log(string message) => OnLog?.Invoke(message);
        private void Error(string message) => OnError?.Invoke(message);

        // ==========================================================
        // YubiKeySignatureGenerator
        // ==========================================================
        public sealed class YubiKeySignatureGenerator : X509SignatureGenerator
        {
            /// <summary>
            /// The session belongs to the caller and stays open for the whole CSR build; this class
            /// never disposes it.
            /// </summary>
            private readonly PivSession _pivSession;
            private readonly byte _slotNumber;
            private readonly RSA _rsaPublic;
            /// <summary>
            /// A software RSA generator over the same public key, used only for the key info and
            /// the algorithm identifier, never for signing.
            /// </summary>
            private readonly X509SignatureGenerator _defaultGenerator;

            /// <summary>
            /// Null arguments are rejected at once, so a missing session cannot fail later in the
            /// middle of signing.
            /// </summary>
            public YubiKeySignatureGenerator(PivSession pivSession, byte slotNumber, RSA rsaPublic)
            {
                _pivSession = pivSession ?? throw new ArgumentNullException(nameof(pivSession));
                _slotNumber = slotNumber;
                _rsaPublic = rsaPublic ?? throw new ArgumentNullException(nameof(rsaPublic));

                // Fallback generator
                _defaultGenerator =
                    X509SignatureGenerator.CreateForRSA(rsaPublic, RSASignaturePadding.Pkcs1);
            }

            /// <summary>
            /// The public key info and the algorithm identifier come from the software generator,
            /// so the CSR describes the same RSA key and PKCS#1 signature scheme that the device
            /// signs with.
            /// </summary>
            protected override System.Security.Cryptography.X509Certificates.PublicKey BuildPublicKey() => _defaultGenerator.PublicKey;

            public override byte[] GetSignatureAlgorithmIdentifier(HashAlgorithmName hashAlgorithm)
                => _defaultGenerator.GetSignatureAlgorithmIdentifier(hashAlgorithm);

            /// <summary>
            /// Hashes in software, builds the full PKCS#1 v1.5 block, and asks the device for a raw
            /// RSA operation on it; any hash other than the four listed is rejected.
            /// </summary>
            public override byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm)
            {
                // Hash the input data with the specified algorithm
                byte[] hash;
                if (hashAlgorithm == HashAlgorithmName.SHA256)
                    hash = SHA256.HashData(data);
                else if (hashAlgorithm == HashAlgorithmName.SHA1)
                    hash = SHA1.HashData(data);
                else if (hashAlgorithm == HashAlgorithmName.SHA384)
                    hash = SHA384.HashData(data);
                else if (hashAlgorithm == HashAlgorithmName.SHA512)
                    hash = SHA512.HashData(data);
                else
                    throw new ArgumentException("Unsupported hash algorithm: " + hashAlgorithm.Name);

                // Apply PKCS#1 v1.5 padding (EMSA-PKCS1-v1_5) since the YubiKey expects
                // a raw RSA signature - the YubiKey does not perform any padding itself.
                // Without this, the signature is mathematically invalid per RFC 8017.
                var paddedData = ApplyPkcs1Padding(hash, hashAlgorithm, _rsaPublic.KeySize);

                // The padded block is exactly the modulus size, 256 bytes for RSA-2048, and the
                // device returns a signature of the same length.
                return _pivSession.Sign(_slotNumber, paddedData.AsMemory());
            }

            /// <summary>
            /// Apply PKCS#1 v1.5 padding to a hash per RFC 8017 Section 9.2.
            /// Format: 0x00 || 0x01 || PS || 0x00 || DigestInfo || hash
            /// </summary>
            private static byte[] ApplyPkcs1Padding(byte[] hash, HashAlgorithmName hashAlgorithm, int keySizeBits)
            {
                // DigestInfo DER prefix for each hash algorithm (RFC 8017 Section 9.2)
                var digestInfoPrefix = GetDigestInfoPrefix(hashAlgorithm);

                // DigestInfo = prefix || hash
                var digestInfo = new byte[digestInfoPrefix.Length + hash.Length];
                // DigestInfo is the prefix followed by the hash; for SHA-256 that is 19 + 32 = 51
                // bytes.
                Buffer.BlockCopy(digestInfoPrefix, 0, digestInfo, 0, digestInfoPrefix.Length);
                Buffer.BlockCopy(hash, 0, digestInfo, digestInfoPrefix.Length, hash.Length);

                // Key size in bytes - size of the RSA modulus
                var keySizeBytes = keySizeBits / 8;

                // The three fixed bytes are the leading 0x00, the 0x01 and the separator 0x00. For
                // RSA-2048 with SHA-256: 256 - 51 - 3 = 202 filler bytes.
                var padLength = keySizeBytes - digestInfo.Length - 3; // 0x00 || 0x01 || ... || 0x00 || DigestInfo

                // PKCS#1 v1.5 requires at least eight filler bytes, so a key too small for the
                // digest is refused.
                if (padLength < 8)
                    throw new CryptographicException("Intended encoded message length too short.");

                // A new array is already zero-filled; the explicit leading zero just mirrors the
                // block layout.
                var paddedMessage = new byte[keySizeBytes];
                paddedMessage[0] = 0x00;
                paddedMessage[1] = 0x01;

                // Fill PS with 0xFF bytes
                for (int i = 2; i < 2 + padLength; i++)
                    paddedMessage[i] = 0xFF;

                // The separator sits just after the filler: at index 204 for the 202-byte example,
                // with DigestInfo filling indices 205 to 255.
                paddedMessage[2 + padLength] = 0x00;

                // Copy DigestInfo after padding
                Buffer.BlockCopy(digestInfo, 0, paddedMessage, 3 + padLength, digestInfo.Length);

                return paddedMessage;
            }

            /// <summary>
            /// DER prefix for DigestInfo structure per RFC 8017 Section 9.2.
            /// </summary>
            private static byte[] GetDigestInfoPrefix(HashAlgorithmName hashAlgorithm)
            {
                if (hashAlgorithm == HashAlgorithmName.SHA256)
                {
                    // SEQUENCE(2) { SEQUENCE(3) { OID(2.16.840.1.101.3.4.2.1) }, OCTET STRING(32) }
                    return new byte[] { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };
                }
                if (hashAlgorithm == HashAlgorithmName.SHA1)
                {
                    // SEQUENCE(2) { SEQUENCE(3) { OID(1.3.14.3.2.26) }, OCTET STRING(20) }
                    return new byte[] { 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2b, 0x0e, 0x03, 0x02, 0x1a, 0x05, 0x00, 0x04, 0x14 };
                }
                if (hashAlgorithm == HashAlgorithmName.SHA384)
                {
                    // SEQUENCE(2) { SEQUENCE(3) { OID(2.16.840.1.101.3.4.2.2) }, OCTET STRING(48) }
                    return new byte[] { 0x30, 0x41, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00, 0x04, 0x30 };
                }
                if (hashAlgorithm == HashAlgorithmName.SHA512)
                {
                    // SEQUENCE(2) { SEQUENCE(3) { OID(2.16.840.1.101.3.4.2.3) }, OCTET STRING(64) }
                    return new byte[] { 0x30, 0x51, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00, 0x04, 0x40 };
                }
                // Only reachable if called directly, because SignData already rejects every other
                // hash before padding.
                throw new ArgumentException("Unsupported hash algorithm: " + hashAlgorithm.Name);
            }
        }
    }
}
