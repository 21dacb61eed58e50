// Stand-in for the YubiKey device: the card's applications, answering the APDUs that the
// Yubico SDK sends for device info and configuration, PIN and management-key checks, RSA-2048
// key generation, signing, attestation and certificate storage. State lives in memory only.
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace YubiKeyStandIn;

public sealed class VirtualCard
{
    private const ushort Ok = 0x9000, SecurityNotSatisfied = 0x6982, AuthBlocked = 0x6983,
        WrongData = 0x6A80, FileNotFound = 0x6A82, RefNotFound = 0x6A88, InsNotSupported = 0x6D00;
    private const ushort AvailableCapabilities = 0x023B;
    private static readonly byte[] ManagementAid = Convert.FromHexString("A000000527471117");
    private static readonly byte[] PivAid = Convert.FromHexString("A000000308");
    private static readonly byte[] Firmware = { 5, 7, 2 };

    private sealed record SlotKey(RSA Key, byte Origin, byte PinPolicy);

    private readonly string _pin;
    private static readonly byte[] DefaultManagementKey = Convert.FromHexString("010203040506070801020304050607080102030405060708");
    private readonly byte[] _managementKey = DefaultManagementKey;
    private readonly Dictionary<byte, SlotKey> _keys = new();
    private readonly Dictionary<int, byte[]> _objects = new();
    private readonly RSA _attestationKey = RSA.Create(2048);
    private readonly X509Certificate2 _attestationCert;
    private int _pinRetries = 3;
    private ushort _usbEnabled = AvailableCapabilities;
    private byte[]? _lockCode;

    // Session state, cleared on every reset.
    private string? _application;
    private bool _pinVerified, _managementAuthenticated;
    private byte[]? _witness;
    private readonly List<byte> _chain = new();
    private byte[] _pending = Array.Empty<byte>();

    public VirtualCard(int serial, string pin)
    {
        Serial = serial;
        _pin = pin;
        var request = new CertificateRequest("CN=Stand-in PIV Attestation", _attestationKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        _attestationCert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
        _objects[0x5FFF01] = Tlv(0x53, Tlv(0x70, _attestationCert.RawData), Tlv(0x71, new byte[] { 0 }), Tlv(0xFE));
    }

    public int Serial { get; }

    public void Reset()
    {
        _application = null;
        _pinVerified = _managementAuthenticated = false;
        _witness = null;
        _chain.Clear();
        _pending = Array.Empty<byte>();
    }

    public byte[] Process(byte[] apdu)
    {
        byte cla = apdu[0], ins = apdu[1], p1 = apdu[2], p2 = apdu[3];
        var data = CommandData(apdu);

        if (ins == 0xC0)
            return NextChunk();

        // Command chaining: CLA bit 0x10 marks a part that more parts follow.
        if ((cla & 0x10) != 0)
        {
            _chain.AddRange(data);
            return Sw(Ok);
        }
        if (_chain.Count > 0)
        {
            _chain.AddRange(data);
            data = _chain.ToArray();
            _chain.Clear();
        }

        try
        {
            if (ins == 0xA4 && p1 == 0x04)
                return Select(data);
            return _application switch
            {
                "management" => Management(ins, data),
                "piv" => Piv(ins, p1, p2, data),
                _ => Sw(InsNotSupported)
            };
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or KeyNotFoundException)
        {
            return Sw(WrongData);
        }
    }

    private byte[] Select(byte[] aid)
    {
        if (aid.AsSpan().StartsWith(ManagementAid))
        {
            _application = "management";
            return Respond(System.Text.Encoding.ASCII.GetBytes("5.7.2"));
        }
        if (aid.AsSpan().StartsWith(PivAid))
        {
            _application = "piv";
            return Sw(Ok);
        }
        _application = null;
        return Sw(FileNotFound);
    }

    // ===== Management application =====
    private byte[] Management(byte ins, byte[] data)
    {
        switch (ins)
        {
            case 0x1D:
                var info = Concat(
                    Tlv(0x01, U16(AvailableCapabilities)),
                    Tlv(0x02, BitConverter.GetBytes(Serial).Reverse().ToArray()),
                    Tlv(0x03, U16(_usbEnabled)),
                    Tlv(0x04, new byte[] { 0x01 }),
                    Tlv(0x05, Firmware),
                    Tlv(0x0A, new byte[] { (byte)(_lockCode is null ? 0 : 1) }),
                    Tlv(0x0D, U16(AvailableCapabilities)),
                    Tlv(0x0E, U16(AvailableCapabilities)));
                return Respond(Concat(new[] { (byte)info.Length }, info));
            case 0x1C:
                return SetDeviceInfo(ParseTlvs(data.AsSpan(1, data[0])));
            default:
                return Sw(InsNotSupported);
        }
    }

    private byte[] SetDeviceInfo(Dictionary<int, byte[]> tlvs)
    {
        // While locked, every change needs the current lock code.
        if (_lockCode is not null && (!tlvs.TryGetValue(0x0B, out var current) || !current.SequenceEqual(_lockCode)))
            return Sw(SecurityNotSatisfied);

        if (tlvs.TryGetValue(0x03, out var usb))
        {
            var enabled = (ushort)(usb[0] << 8 | usb[1]);
            if ((enabled & AvailableCapabilities) == 0)
                return Sw(WrongData);
            _usbEnabled = enabled;
        }
        if (tlvs.TryGetValue(0x0A, out var code))
        {
            if (code.Length != 16)
                return Sw(WrongData);
            _lockCode = code.All(b => b == 0) ? null : code;
        }
        return Sw(Ok);
    }

    // ===== PIV application =====
    private byte[] Piv(byte ins, byte p1, byte p2, byte[] data) => ins switch
    {
        0xF7 => Metadata(p2),
        0x20 => VerifyPin(data),
        0x87 when p2 == 0x9B => AuthenticateManagementKey(p1, ParseTlvs(data)[0x7C]),
        0x87 => Sign(p1, p2, ParseTlvs(ParseTlvs(data)[0x7C])),
        0x47 => Generate(p2, ParseTlvs(ParseTlvs(data)[0xAC])),
        0xF9 => Attest(p1),
        0xCB => GetData(ObjectTag(data)),
        0xDB => PutData(data),
        _ => Sw(InsNotSupported)
    };

    private byte[] Metadata(byte slot)
    {
        if (slot == 0x9B)
        {
            bool isDefault = _managementKey.SequenceEqual(DefaultManagementKey);
            return Respond(Concat(Tlv(0x01, new byte[] { 0x0A }), Tlv(0x02, new byte[] { 0x00, 0x01 }), Tlv(0x05, new byte[] { (byte)(isDefault ? 1 : 0) })));
        }
        if (!_keys.TryGetValue(slot, out var key))
            return Sw(RefNotFound);
        // Touch policy is always reported as 01 here, because Generate ignores any requested touch
        // policy; a real YubiKey stores the touch policy given at generation and reports it in the
        // metadata.
        return Respond(Concat(
            Tlv(0x01, new byte[] { 0x07 }),
            Tlv(0x02, new byte[] { key.PinPolicy, 0x01 }),
            Tlv(0x03, new byte[] { key.Origin }),
            Tlv(0x04, PublicKeyEncoding(key.Key))));
    }

    private byte[] VerifyPin(byte[] data)
    {
        if (_pinRetries == 0)
            return Sw(AuthBlocked);
        if (data.Length == 0)
            return Sw(_pinVerified ? Ok : (ushort)(0x63C0 | _pinRetries));

        var entered = System.Text.Encoding.ASCII.GetString(data).TrimEnd('\xFF');
        if (entered == _pin)
        {
            _pinRetries = 3;
            _pinVerified = true;
            return Sw(Ok);
        }
        _pinVerified = false;
        _pinRetries--;
        return Sw((ushort)(0x63C0 | _pinRetries));
    }

    /// <summary>
    /// Mutual authentication with the AES-192 management key: the card sends E(witness), the host
    /// returns the witness with its own challenge, and the card answers E(challenge).
    /// </summary>
    private byte[] AuthenticateManagementKey(byte algorithm, byte[] template)
    {
        if (algorithm != 0x0A)
            return Sw(WrongData);
        using var aes = Aes.Create();
        aes.Key = _managementKey;
        var fields = ParseTlvs(template);

        if (fields.TryGetValue(0x80, out var witness) && witness.Length == 0)
        {
            _witness = RandomNumberGenerator.GetBytes(16);
            _managementAuthenticated = false;
            return Respond(Tlv(0x7C, Tlv(0x80, aes.EncryptEcb(_witness, PaddingMode.None))));
        }

        var expected = _witness;
        _witness = null;
        if (expected is null || witness is null || !witness.SequenceEqual(expected) || !fields.TryGetValue(0x81, out var challenge))
            return Sw(SecurityNotSatisfied);
        _managementAuthenticated = true;
        return Respond(Tlv(0x7C, Tlv(0x82, aes.EncryptEcb(challenge, PaddingMode.None))));
    }

    private byte[] Sign(byte algorithm, byte slot, Dictionary<int, byte[]> fields)
    {
        if (!_keys.TryGetValue(slot, out var key))
            return Sw(RefNotFound);
        if (algorithm != 0x07 || !fields.TryGetValue(0x81, out var block) || block.Length != 256)
            return Sw(WrongData);
        // PIN policy 03 (always) is treated like once here: a PIN verified earlier in the session
        // still allows signing. A real YubiKey requires a fresh PIN verification before each use
        // of such a key.
        if (key.PinPolicy != 0x01 && !_pinVerified)
            return Sw(SecurityNotSatisfied);

        // Raw RSA private-key operation over the block the host padded.
        var p = key.Key.ExportParameters(true);
        var n = new BigInteger(p.Modulus, isUnsigned: true, isBigEndian: true);
        var m = new BigInteger(block, isUnsigned: true, isBigEndian: true);
        if (m >= n)
            return Sw(WrongData);
        var s = BigInteger.ModPow(m, new BigInteger(p.D, isUnsigned: true, isBigEndian: true), n);
        var signature = new byte[256];
        var raw = s.ToByteArray(isUnsigned: true, isBigEndian: true);
        raw.CopyTo(signature, 256 - raw.Length);
        return Respond(Tlv(0x7C, Tlv(0x82, signature)));
    }

    private byte[] Generate(byte slot, Dictionary<int, byte[]> template)
    {
        if (!_managementAuthenticated)
            return Sw(SecurityNotSatisfied);
        // Only algorithm 07 (RSA-2048) in slots 9A, 9C, 9D and 9E is accepted here. A real YubiKey
        // also generates RSA-1024 and elliptic-curve keys and accepts the retired slots 82 to 95.
        if (slot is not (0x9A or 0x9C or 0x9D or 0x9E) || template[0x80][0] != 0x07)
            return Sw(WrongData);

        // A slot's own PIN policy applies where the host asks for the default.
        byte pinPolicy = template.TryGetValue(0xAA, out var policy) && policy[0] != 0
            ? policy[0]
            : slot switch { 0x9C => (byte)0x03, 0x9E => (byte)0x01, _ => (byte)0x02 };
        var key = RSA.Create(2048);
        _keys[slot] = new SlotKey(key, 0x01, pinPolicy);
        return Respond(Tlv(0x7F49, PublicKeyEncoding(key)));
    }

    private byte[] Attest(byte slot)
    {
        if (!_keys.TryGetValue(slot, out var key))
            return Sw(RefNotFound);
        // The attestation certificate here holds only a subject and the slot key, signed by a key
        // created for this card object. A real YubiKey adds extensions for firmware version,
        // serial number and policies, and its signer chains to a Yubico attestation root.
        var request = new CertificateRequest($"CN=YubiKey PIV Attestation {slot:X2}", key.Key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.Create(_attestationCert, _attestationCert.NotBefore, _attestationCert.NotAfter, RandomNumberGenerator.GetBytes(16));
        return Respond(cert.RawData);
    }

    private byte[] GetData(int tag) => _objects.TryGetValue(tag, out var value) ? Respond(value) : Sw(FileNotFound);

    private byte[] PutData(byte[] data)
    {
        if (!_managementAuthenticated)
            return Sw(SecurityNotSatisfied);
        _objects[ObjectTag(data)] = data[5..];
        return Sw(Ok);
    }

    // ===== Encoding helpers =====
    private static int ObjectTag(byte[] data) => data[0] == 0x5C && data[1] == 3 ? data[2] << 16 | data[3] << 8 | data[4] : throw new ArgumentException("object tag");

    private static byte[] PublicKeyEncoding(RSA key)
    {
        var p = key.ExportParameters(false);
        return Concat(Tlv(0x81, p.Modulus!), Tlv(0x82, p.Exponent!));
    }

    private static byte[] CommandData(byte[] apdu)
    {
        if (apdu.Length <= 5)
            return Array.Empty<byte>();
        if (apdu[4] == 0 && apdu.Length > 7)
            return apdu.AsSpan(7, apdu[5] << 8 | apdu[6]).ToArray();
        return apdu.AsSpan(5, apdu[4]).ToArray();
    }

    /// <summary>
    /// Answers with up to 256 bytes; a longer answer is continued by GET RESPONSE after 61xx.
    /// </summary>
    private byte[] Respond(byte[] data)
    {
        _pending = data;
        return NextChunk();
    }

    private byte[] NextChunk()
    {
        var part = _pending.Take(256).ToArray();
        _pending = _pending.Skip(part.Length).ToArray();
        ushort sw = _pending.Length == 0 ? Ok : (ushort)(0x6100 | Math.Min(_pending.Length, 0xFF) & 0xFF);
        return Concat(part, Sw(sw));
    }

    private static byte[] Sw(ushort sw) => new[] { (byte)(sw >> 8), (byte)sw };

    private static byte[] U16(ushort value) => new[] { (byte)(value >> 8), (byte)value };

    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    private static byte[] Tlv(int tag, params byte[][] parts)
    {
        var value = Concat(parts);
        var head = new List<byte>();
        if (tag > 0xFF)
            head.Add((byte)(tag >> 8));
        head.Add((byte)tag);
        if (value.Length >= 0x100)
            head.AddRange(new byte[] { 0x82, (byte)(value.Length >> 8), (byte)value.Length });
        else if (value.Length >= 0x80)
            head.AddRange(new byte[] { 0x81, (byte)value.Length });
        else
            head.Add((byte)value.Length);
        return Concat(head.ToArray(), value);
    }

    private static Dictionary<int, byte[]> ParseTlvs(ReadOnlySpan<byte> data)
    {
        var result = new Dictionary<int, byte[]>();
        int i = 0;
        while (i < data.Length)
        {
            int tag = data[i++];
            if ((tag & 0x1F) == 0x1F)
                tag = tag << 8 | data[i++];
            int length = data[i++];
            if (length == 0x81)
                length = data[i++];
            else if (length == 0x82)
            {
                length = data[i] << 8 | data[i + 1];
                i += 2;
            }
            result[tag] = data.Slice(i, length).ToArray();
            i += length;
        }
        return result;
    }
}
