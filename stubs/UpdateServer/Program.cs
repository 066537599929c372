// Stand-in for the Pelvotec update server. On https://localhost:<port> it serves the one release it
// builds at start from its settings: the package, a zip laid out as AppInstaller reads it (app/ with
// the stand-in app, its apphost as app/Pelvotec.exe, app/version.txt; and PelvotecSetup.exe), and
// the feed that names it, signed through Pelvotec.Core's SigningMessages.
// Settings (command line, --name value): state (its folder), port, appId, version, sequence, commit,
// app (the stand-in app's build output), setup (the PelvotecSetup binary); keyOnly true makes the
// signing key and stops. The state folder keeps signing-key.pem, made on the first start, with
// update-public-key.txt beside it (the PelvotecUpdatePublicKey build value), and localhost.pem, the
// TLS certificate it makes at each start, for a setup run to trust through SSL_CERT_FILE.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Pelvotec.Core.Updates;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration;
var state = Directory.CreateDirectory(settings["state"] ?? "state").FullName;

using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var keyFile = Path.Combine(state, "signing-key.pem");
if (File.Exists(keyFile))
{
    key.ImportFromPem(File.ReadAllText(keyFile));
}
else
{
    File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
    File.WriteAllText(Path.Combine(state, "update-public-key.txt"), Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
}
if (settings["keyOnly"] == "true") return;

byte[] Sign(byte[] message)
    => key.SignData(message, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

var port = int.Parse(settings["port"] ?? "5443");
var version = settings["version"]!;
var appFolder = settings["app"]!;
using var zipped = new MemoryStream();
using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create, leaveOpen: true))
{
    // CreateEntryFromFile keeps the files' permissions, so the apphost stays executable.
    foreach (var file in Directory.EnumerateFiles(appFolder, "*", SearchOption.AllDirectories))
    {
        var name = Path.GetRelativePath(appFolder, file).Replace('\\', '/');
        zip.CreateEntryFromFile(file, "app/" + (name == "Pelvotec" ? "Pelvotec.exe" : name));
    }
    using (var writer = new StreamWriter(zip.CreateEntry("app/version.txt").Open())) writer.Write(version);
    zip.CreateEntryFromFile(settings["setup"]!, "PelvotecSetup.exe");
}
var package = zipped.ToArray();
var hash = SHA256.HashData(package);
var packagePath = $"/packages/{version}.zip";

var payload = JsonSerializer.SerializeToUtf8Bytes(new
{
    format = 1,
    appId = settings["appId"],
    version,
    commit = settings["commit"],
    sequence = long.Parse(settings["sequence"]!),
    package = new
    {
        url = $"https://localhost:{port}{packagePath}",
        size = package.LongLength,
        sha256 = Convert.ToHexStringLower(hash),
        signature = Convert.ToBase64String(Sign(SigningMessages.ForPackage(hash))),
    },
});
var feed = JsonSerializer.SerializeToUtf8Bytes(new
{
    payload = Convert.ToBase64String(payload),
    signature = Convert.ToBase64String(Sign(SigningMessages.ForFeed(payload))),
});

using var tlsKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var request = new CertificateRequest("CN=localhost", tlsKey, HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText(Path.Combine(state, "localhost.pem"), certificate.ExportCertificatePem());

builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.MapGet("/feed", () => Results.Bytes(feed, "application/json"));
app.MapGet(packagePath, () => Results.Bytes(package, "application/zip"));
app.Run();
