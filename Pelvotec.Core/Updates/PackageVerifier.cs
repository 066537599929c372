using System.Security.Cryptography;

namespace Pelvotec.Core.Updates;

/// <summary>A checked download: either a verified package or the error, never both.</summary>
public sealed record PackageResult(VerifiedPackage? Package, PackageError? Error);

/// <summary>
/// A download that passed every check, held open so that nothing can write it while it is
/// installed. Only the verifier makes one; Dispose closes the file.
/// </summary>
public sealed class VerifiedPackage : IDisposable
{
    internal VerifiedPackage(FileStream file, SignedRelease release)
    {
        File = file;
        Release = release;
    }

    internal FileStream File { get; }

    /// <summary>The release the package was checked against.</summary>
    public SignedRelease Release { get; }

    public void Dispose() => File.Dispose();
}

public static class PackageVerifier
{
    /// <summary>
    /// Checks a download against the signed release, in PackageError's order: its length, its
    /// SHA-256, then the release's package signature. IO errors propagate.
    /// </summary>
    public static PackageResult Verify(string path, SignedRelease release, UpdatePublicKey key)
    {
        ArgumentNullException.ThrowIfNull(release);
        ArgumentNullException.ThrowIfNull(key);
        // Others may read it, but nothing writes it from the check until the package is disposed.
        FileStream? file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (file.Length != release.PackageSize) return new PackageResult(null, PackageError.WrongSize);
            var hash = SHA256.HashData(file);
            if (!CryptographicOperations.FixedTimeEquals(hash, release.PackageSha256))
                return new PackageResult(null, PackageError.HashMismatch);
            if (!key.Verify(SigningMessages.ForPackage(hash), release.PackageSignature))
                return new PackageResult(null, PackageError.BadSignature);

            file.Position = 0;
            var package = new VerifiedPackage(file, release);
            file = null;
            return new PackageResult(package, null);
        }
        finally
        {
            file?.Dispose();
        }
    }
}
