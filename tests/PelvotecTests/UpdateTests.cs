/*
 * Tests drive the update pipeline from end to end, with the feed and package served from memory
 * through a fake HTTP handler. They also test each stage on its own: feed parsing, the update
 * policy, package verification, installing with rollback, recovery after an interrupted folder
 * switch, and version parsing. Releases builds packages, payloads, signed feeds and verified
 * packages with a test key. TempFolder supplies the Temp directory that the installs write into.
 */
using System.Security.Cryptography;
using Pelvotec.Core;
using Pelvotec.Core.Updates;

namespace Pelvotec.Tests;

public sealed class UpdateTests : TempFolder
{
    [Fact]
    public async Task RunnerInstallsThenFindsItUpToDateThenInstallsANewerRelease()
    {
        // Entries are keyed by request path, and Serve replaces both of them together. The same
        // runner therefore sees a new release on its next run.
        var served = new Dictionary<string, byte[]>();
        void Serve(string version, long sequence)
        {
            served["/package.zip"] = Releases.Package(version);
            // The payload is built from the package bytes, so the feed and the package must always
            // be swapped as a pair.
            served["/feed"] = Releases.Feed(Releases.Payload(served["/package.zip"], version, sequence));
        }
        var installer = new AppInstaller(Path.Combine(Temp, "Programs", "Pelvotec Test"));
        using var http = new HttpClient(new Served(served));
        // The feed URI's path, /feed, matches the dictionary key. The package is fetched from
        // /package.zip as the payload points to it.
        var runner = new UpdateRunner(http, Releases.Key, AppIdentity.Test.AppId, new Uri("https://updates.test/feed"), installer);

        Serve("1.0.0.0", 1);
        var report = await runner.RunAsync(CancellationToken.None);
        Assert.Equal((UpdateOutcome.Installed, ""), (report.Outcome, report.Detail));
        Assert.Equal(new Version(1, 0, 0, 0), installer.InstalledVersion());
        Assert.Equal("app 1.0.0.0", File.ReadAllText(installer.AppExe));
        // The setup executable is installed next to the app, and the downloaded zip is removed
        // once the install is done.
        Assert.Equal("setup 1.0.0.0", File.ReadAllText(Path.Combine(installer.Root, "PelvotecSetup.exe")));
        Assert.False(File.Exists(Path.Combine(installer.Root, "download.zip")));

        // Serving the same release again installs nothing.
        Assert.Equal(UpdateOutcome.UpToDate, (await runner.RunAsync(CancellationToken.None)).Outcome);

        Serve("1.1.0.0", 2);
        Assert.Equal(UpdateOutcome.Installed, (await runner.RunAsync(CancellationToken.None)).Outcome);
        Assert.Equal("app 1.1.0.0", File.ReadAllText(installer.AppExe));
        Assert.Equal("setup 1.1.0.0", File.ReadAllText(Path.Combine(installer.Root, "PelvotecSetup.exe")));

        // The older feed replayed is refused, and what is installed stays.
        Serve("1.2.0.0", 1);
        Assert.Equal(UpdateOutcome.ReleaseRefused, (await runner.RunAsync(CancellationToken.None)).Outcome);
        Assert.Equal(new Version(1, 1, 0, 0), installer.InstalledVersion());
    }

    [Fact]
    public void FeedParseRefusesWhatIsNotOneSignedWellFormedRelease()
    {
        var package = Releases.Package("1.0.0.0");
        // Joining Error and Field and then trimming yields only the error name when no field is
        // given. An accepted feed gives an empty string.
        string Refusal(byte[] feed) => UpdateFeed.Parse(feed, Releases.Key) is var r ? $"{r.Error} {r.Field}".Trim() : "";
        // Each case starts from a valid payload and changes one key, so any refusal comes from
        // that one change.
        string With(Action<Dictionary<string, object>> change)
        {
            var payload = Releases.Payload(package, "1.0.0.0");
            change(payload);
            return Refusal(Releases.Feed(payload));
        }

        // These zero bytes are refused for size rather than reported as NotJson, which shows that
        // size is checked before any parsing.
        Assert.Equal("TooLarge", Refusal(new byte[64 * 1024 + 1]));
        // Well-formed JSON holding only a payload field is still reported as NotJson.
        Assert.Equal("NotJson", Refusal("{\"payload\":\"e30=\"}"u8.ToArray()));
        // A signature made for a package never verifies as a feed's.
        Assert.Equal("BadSignature", Refusal(Releases.Feed(Releases.Payload(package, "1.0.0.0"), b => SigningMessages.ForPackage(b))));
        Assert.Equal("UnsupportedFormat", With(p => p["format"] = 2));
        // A version with three groups is refused, and the result names the field.
        Assert.Equal("BadField version", With(p => p["version"] = "1.0.0"));
        // Nested fields are named by their path, and a plain http package URL is refused.
        Assert.Equal("BadField package.url",
            With(p => ((Dictionary<string, object>)p["package"])["url"] = "http://updates.test/package.zip"));
        // The untouched payload passes, which proves the helper builds a valid feed on its own.
        Assert.Equal("", With(_ => { }));
    }

    [Fact]
    public void PolicyRefusesAnotherAppAnOlderFeedAndADowngrade()
    {
        var release = Releases.Release(Releases.Package("2.0.0.0"), "2.0.0.0") with { Sequence = 5 };
        var appId = AppIdentity.Test.AppId;

        // The release belongs to a different app id, and this is refused even with no installed
        // version and no sequence seen yet.
        Assert.Equal(UpdateDecision.RefusedWrongApp, UpdatePolicy.Decide(release, AppIdentity.Release.AppId, null, null));
        // Feed sequence 5 is below the last seen 6.
        Assert.Equal(UpdateDecision.RefusedOlderFeed, UpdatePolicy.Decide(release, appId, null, 6));
        Assert.Equal(UpdateDecision.RefusedDowngrade, UpdatePolicy.Decide(release, appId, new Version(2, 0, 0, 1), 5));
    }

    [Fact]
    public void VerifierRefusesWrongSizeThenHashThenSignature()
    {
        var package = Releases.Package("1.0.0.0");
        var release = Releases.Release(package, "1.0.0.0");
        var path = Path.Combine(Temp, "download.zip");
        // Check writes the bytes to disk for each case and disposes the opened package if
        // verification returned one.
        PackageError? Check(byte[] bytes, SignedRelease checkedAgainst)
        {
            File.WriteAllBytes(path, bytes);
            var result = PackageVerifier.Verify(path, checkedAgainst, Releases.Key);
            result.Package?.Dispose();
            return result.Error;
        }

        // One extra byte also breaks the hash, yet WrongSize is reported, so size is checked
        // first.
        Assert.Equal(PackageError.WrongSize, Check([.. package, 0], release));
        var tampered = package.ToArray();
        // Flipping one bit of the last byte keeps the size and changes the hash.
        tampered[^1] ^= 1;
        Assert.Equal(PackageError.HashMismatch, Check(tampered, release));
        // Signed as a feed rather than as a package.
        var misSigned = release with { PackageSignature = Releases.Sign(SigningMessages.ForFeed(SHA256.HashData(package))) };
        Assert.Equal(PackageError.BadSignature, Check(package, misSigned));
        Assert.Null(Check(package, release));
    }

    [Theory]
    [InlineData("app/../outside.txt", InstallError.UnsafeEntry)]
    [InlineData("C:/outside.txt", InstallError.UnsafeEntry)]
    [InlineData("extra.txt", InstallError.UnsafeEntry)]
    [InlineData(null, InstallError.MissingApp)]
    [InlineData("app/version.txt", InstallError.PackageDoesNotMatchFeed)]
    public void InstallerRefusesABadPackageAndKeepsWhatIsInstalled(string? entry, InstallError expected)
    {
        var installer = new AppInstaller(Path.Combine(Temp, "root"));
        using (var good = Releases.Verified(Temp, Releases.Package("1.0.0.0"), "1.0.0.0"))
            Assert.Null(installer.Install(good));

        (string, string)[] entries = entry switch
        {
            null => [("app/version.txt", "2.0.0.0")],
            "app/version.txt" => [("app/Pelvotec.exe", "app 2"), ("app/version.txt", "2.0.0.1")],
            _ => [("app/Pelvotec.exe", "app 2"), ("app/version.txt", "2.0.0.0"), (entry, "x")],
        };
        using (var bad = Releases.Verified(Temp, Releases.Zip(entries), "2.0.0.0"))
            Assert.Equal(expected, installer.Install(bad));

        Assert.Equal(new Version(1, 0, 0, 0), installer.InstalledVersion());
        Assert.Equal("app 1.0.0.0", File.ReadAllText(installer.AppExe));
        // Only app and PelvotecSetup.exe remain in the root, with no staging or backup folder left
        // behind.
        Assert.Equal(["app", "PelvotecSetup.exe"], Directory.EnumerateFileSystemEntries(installer.Root).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void InstallerRecoversASwitchCutShort()
    {
        var installer = new AppInstaller(Path.Combine(Temp, "root"));
        // Recovery on a root with nothing installed yet must not throw.
        installer.RecoverInterruptedSwitch();
        using (var good = Releases.Verified(Temp, Releases.Package("1.0.0.0"), "1.0.0.0"))
            Assert.Null(installer.Install(good));
        // This leaves the state of a switch that stopped after the live folder was moved aside and
        // a staging folder was created.
        Directory.Move(installer.AppFolder, installer.AppFolder + ".old");
        Directory.CreateDirectory(installer.AppFolder + ".staging");
        Assert.Null(installer.InstalledVersion());

        // Recovery moves the .old folder back to app and removes the staging folder.
        installer.RecoverInterruptedSwitch();

        Assert.Equal(new Version(1, 0, 0, 0), installer.InstalledVersion());
        Assert.Equal(["app", "PelvotecSetup.exe"], Directory.EnumerateFileSystemEntries(installer.Root).Select(Path.GetFileName).Order());
    }

    /// <summary>
    /// Four groups of ASCII digits are accepted, each up to 2147483647. An overflowing group, a
    /// sign, a non-ASCII digit, three groups and null are all refused.
    /// </summary>
    [Theory]
    [InlineData("1.2.3.4", true)]
    [InlineData("0.0.0.2147483647", true)]
    [InlineData("1.2.3", false)]
    [InlineData("1.2.3.2147483648", false)]
    [InlineData("1.2.+3.4", false)]
    [InlineData("1.2.3.٤", false)]
    [InlineData(null, false)]
    public void AppVersionTakesExactlyFourGroupsOfDigits(string? text, bool parses)
    {
        var version = AppVersion.TryParse(text);
        Assert.Equal(parses, version is not null);
        // Formatting with four groups gives back the exact input text.
        if (version is not null) Assert.Equal(text, version.ToString(4));
    }
}
