using System.Security.Cryptography;

namespace Pelvotec.Core.Updates;

public sealed class UpdatePublicKey
{
    // The bytes Import* re-checks, rather than an ECDsa instance: an ECDsa is IDisposable and
    // can be disposed - even from another thread, giving no happens-before - so a cached one
    // could hand a later check a dead key and make every verification throw instead.
    readonly byte[] _subjectPublicKeyInfo;

    UpdatePublicKey(byte[] subjectPublicKeyInfo) => _subjectPublicKeyInfo = subjectPublicKeyInfo;

    /// <summary>Parses a base64 SubjectPublicKeyInfo; null unless it is exactly one named
    /// P-256 key and nothing more.</summary>
    public static UpdatePublicKey? TryParse(string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64)) return null;
        try
        {
            var bytes = Convert.FromBase64String(base64.Trim());
            // ImportSubjectPublicKeyInfo reports how far it read, so bytes appended after a
            // valid key are refused here rather than read past.
            using var probe = ECDsa.Create();
            // Throws CryptographicException on bad DER, which becomes null below.
            probe.ImportSubjectPublicKeyInfo(bytes, out var bytesRead);
            // For example, 91 valid key bytes followed by one extra byte gives bytesRead 91
            // against a length of 92, so the input is refused.
            if (bytesRead != bytes.Length || !IsP256(probe)) return null;
            return new UpdatePublicKey(bytes);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return null; }
    }

    /// <summary>
    /// A signature of the wrong length is "false" rather than an exception: an update
    /// server's answer is exactly as trusted as any other bytes from the network.
    /// </summary>
    public bool Verify(ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        if (signature.Length != 64) return false;
        // A new instance is made for each call, so no key object outlives a single verification.
        using var key = ECDsa.Create();
        // These bytes were fully consumed and checked as P-256 in TryParse, so the bytesRead check
        // is not repeated.
        key.ImportSubjectPublicKeyInfo(_subjectPublicKeyInfo, out _);
        // IEEE P1363 format is a raw 64-byte r||s value rather than DER, which matches the length
        // check above.
        return key.VerifyData(message, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    // Named P-256 is the only curve the updater accepts.
    internal static bool IsP256(ECDsa key)
    {
        var curve = key.ExportParameters(includePrivateParameters: false).Curve;
        // This OID is the named P-256 curve. Explicit curve parameters are refused even when they
        // describe the same curve.
        return curve.IsNamed && curve.Oid.Value == "1.2.840.10045.3.1.7";
    }
}
