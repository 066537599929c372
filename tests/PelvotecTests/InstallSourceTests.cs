/*
 * Tests capturing the install source at the first install. Each identity gets its own pending and
 * gate files, and a second capture never reads the download mark again. Other tests check the
 * source code taken from a mark's HostUrl, or else its ReferrerUrl. It is accepted only over
 * https, on the site's host and default port, with no user part, and in the code's shape.
 */
using System.Text;
using Pelvotec.Core;
using Pelvotec.Core.InstallSource;

namespace Pelvotec.Tests;

public sealed class InstallSourceTests : TempFolder
{
    static readonly Uri Site = new("https://updates.test/feed");

    /// <summary>
    /// Builds a download mark's text: a ZoneTransfer section with CRLF line ends and an empty
    /// referrer unless one is given.
    /// </summary>
    static byte[] Mark(string host, string referrer = "")
        => Encoding.UTF8.GetBytes($"[ZoneTransfer]\r\nZoneId=3\r\nReferrerUrl={referrer}\r\nHostUrl={host}\r\n");

    [Fact]
    public void CaptureReadsTheMarkOnceAtTheFirstInstall()
    {
        var reads = 0;
        // The counter shows that the second capture returns without calling read.
        Func<byte[]?> read = () => { reads++; return Mark("https://updates.test/download?src=spring-25"); };

        Assert.True(InstallSourceCapture.TryCaptureAtInstall(Temp, AppIdentity.Test, read, Site));
        Assert.Equal("spring-25", File.ReadAllText(InstallSourceCapture.PendingFile(Temp, AppIdentity.Test)));
        Assert.False(InstallSourceCapture.TryCaptureAtInstall(Temp, AppIdentity.Test, read, Site));
        Assert.Equal(1, reads);
        // The other identity keeps files of its own.
        Assert.False(InstallSourceCapture.TryCaptureAtInstall(Temp, AppIdentity.Release, () => null, Site));
        Assert.True(File.Exists(InstallSourceCapture.GateFile(Temp, AppIdentity.Release)));
    }

    /// <summary>
    /// Host case and a trailing dot do not matter and %2D decodes to a dash, while http, port 8443,
    /// a longer host, a user part and a plus sign in the code each give null.
    /// </summary>
    [Theory]
    [InlineData("https://updates.test/d?a=1&src=ok_1", "", "ok_1")]
    [InlineData("https://UPDATES.test./d?src=a%2Db", "", "a-b")]
    [InlineData("https://updates.test/d", "https://updates.test/r?src=from-referrer", "from-referrer")]
    [InlineData("http://updates.test/d?src=ok", "", null)]
    [InlineData("https://updates.test:8443/d?src=ok", "", null)]
    [InlineData("https://updates.test.evil/d?src=ok", "", null)]
    [InlineData("https://user@updates.test/d?src=ok", "", null)]
    [InlineData("https://updates.test/d?src=bad+code", "", null)]
    public void SourceCodeIsTakenOnlyFromTheSiteAndOnlyInItsShape(string host, string referrer, string? code)
        => Assert.Equal(code, DownloadMark.SourceCode(Mark(host, referrer), Site));

    /// <summary>
    /// Same HostUrl, but under another section and with LF line ends, so nothing is read.
    /// </summary>
    [Fact]
    public void SourceCodeReadsOnlyTheZoneTransferSection()
        => Assert.Null(DownloadMark.SourceCode("[Other]\nHostUrl=https://updates.test/d?src=ok\n"u8.ToArray(), Site));
}
