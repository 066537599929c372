/*
 * Builds zip packages and feeds signed the way the update server signs them, with one P-256 key
 * made per test run, so tests can run UpdateFeed.Parse and PackageVerifier on them. It also holds
 * an HTTP handler that serves fixed bytes by path, and a base class that gives each test its own
 * temp folder.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Pelvotec.Core;
using Pelvotec.Core.Updates;

namespace Pelvotec.Tests;

/// <summary>Packages and feeds signed the way an update server signs them, through SigningMessages.</summary>
internal static class Releases
{
    static readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// The public half as base64 SubjectPublicKeyInfo, the same text the server writes to
    /// update-public-key.txt.
    /// </summary>
    public static readonly UpdatePublicKey Key =
        UpdatePublicKey.TryParse(Convert.ToBase64String(Signer.ExportSubjectPublicKeyInfo()))!;

    /// <summary>
    /// IEEE P1363 format gives r and s side by side, 64 bytes for P-256, not DER, just as the
    /// server signs.
    /// </summary>
    public static byte[] Sign(byte[] message)
        => Signer.SignData(message, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    public static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var bytes = new MemoryStream();
        // The inner using disposes the archive before ToArray, because the zip's central directory
        // is written only on dispose.
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }
        return bytes.ToArray();
    }

    /// <summary>
    /// Each entry's text names the version, so tests can tell which package's files are installed.
    /// </summary>
    public static byte[] Package(string version)
        => Zip(("app/Pelvotec.exe", "app " + version), ("app/version.txt", version), ("PelvotecSetup.exe", "setup " + version));

    /// <summary>
    /// The fields the server's feed carries: size is the package's length and sha256 is lower-case
    /// hex. The package signature covers ForPackage of that hash.
    /// </summary>
    public static Dictionary<string, object> Payload(byte[] package, string version, long sequence = 1)
    {
        var hash = SHA256.HashData(package);
        return new()
        {
            ["format"] = 1,
            ["appId"] = AppIdentity.Test.AppId,
            ["version"] = version,
            ["commit"] = new string('a', 40),
            ["sequence"] = sequence,
            ["package"] = new Dictionary<string, object>
            {
                ["url"] = "https://updates.test/package.zip",
                ["size"] = package.Length,
                ["sha256"] = Convert.ToHexStringLower(hash),
                ["signature"] = Convert.ToBase64String(Sign(SigningMessages.ForPackage(hash))),
            },
        };
    }

    /// <summary>
    /// message lets a test sign other bytes than ForFeed builds, giving a feed whose signature does
    /// not verify.
    /// </summary>
    public static byte[] Feed(object payload, Func<byte[], byte[]>? message = null)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            payload = Convert.ToBase64String(bytes),
            signature = Convert.ToBase64String(Sign((message ?? (b => SigningMessages.ForFeed(b)))(bytes))),
        });
    }

    public static SignedRelease Release(byte[] package, string version)
        => UpdateFeed.Parse(Feed(Payload(package, version)), Key).Release!;

    /// <summary>The package written to a file and verified, as the runner hands it to the installer.</summary>
    public static VerifiedPackage Verified(string folder, byte[] package, string version)
    {
        // A fresh name, so several packages can share one folder.
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
        File.WriteAllBytes(path, package);
        // The caller owns the result and must dispose it to close the file.
        return PackageVerifier.Verify(path, Release(package, version), Key).Package!;
    }
}

/// <summary>Answers each request with the bytes served at its path.</summary>
internal sealed class Served(Dictionary<string, byte[]> files) : HttpMessageHandler
{
    /// <summary>
    /// Matches only the path, so the host and query are ignored; an unknown path gets 404.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        => Task.FromResult(files.TryGetValue(request.RequestUri!.AbsolutePath, out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
}

/// <summary>A temporary folder that goes with the test.</summary>
public abstract class TempFolder : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, deleted with
    /// everything in it on Dispose.
    /// </summary>
    protected readonly string Temp = Directory.CreateTempSubdirectory("pelvotec-tests-").FullName;

    public void Dispose() => Directory.Delete(Temp, recursive: true);
}
