using System.Text;

namespace Pelvotec.Core.InstallSource;

/// <summary>
/// The mark of the web: Windows records where a downloaded file came from in an alternate data
/// stream named Zone.Identifier. What we pull out is TAKEN, not believed – anyone can write this
/// stream – which is why the code goes through the same shape check as everywhere else, and why
/// "src" is only ever read off a URL on the site itself.
/// </summary>
public static class DownloadMark
{
    // Above this it is not our file.
    private const int MaxBytes = 16 * 1024;

    /// <summary>
    /// The stream's raw bytes, or null when there is no such stream, it can't be read, or it is
    /// larger than MaxBytes.
    /// </summary>
    public static byte[]? ReadFor(string? exePath)
    {
        if (string.IsNullOrEmpty(exePath))
        {
            return null;
        }
        try
        {
            using var stream = new FileStream(exePath + ":Zone.Identifier",
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // One byte past the limit, so an oversized stream is seen as too large instead of cut
            // off at exactly MaxBytes.
            var buffer = new byte[MaxBytes + 1];
            var length = 0;
            int read;
            // Read may return fewer bytes than asked; loop until the buffer is full or the stream
            // ends.
            while (length < buffer.Length && (read = stream.Read(buffer, length, buffer.Length - length)) > 0)
            {
                length += read;
            }
            // Only the bytes actually read are returned; a stream that filled the extra byte is
            // refused whole.
            return length <= MaxBytes ? buffer[..length] : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                     or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The install source in the mark, or null when there isn't a safe one.
    /// </summary>
    public static string? SourceCode(byte[]? mark, Uri site)
    {
        ArgumentNullException.ThrowIfNull(site);
        // Same limit as ReadFor, since callers may pass bytes from elsewhere.
        if (mark == null || mark.Length > MaxBytes)
        {
            return null;
        }
        string? host = null;
        string? referrer = null;
        var inTransfer = false;
        foreach (var line in Decode(mark).Split('\n'))
        {
            var text = line.Trim();
            // A section header switches state; only keys under [ZoneTransfer] count, and any later
            // section ends it.
            if (text.StartsWith('['))
            {
                inTransfer = text.Equals("[ZoneTransfer]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            var cut = text.IndexOf('=');
            // A line starting with '=' has no name and is skipped.
            if (!inTransfer || cut <= 0)
            {
                continue;
            }
            var name = text[..cut].Trim();
            var value = text[(cut + 1)..].Trim();
            // The first HostUrl and ReferrerUrl win; later duplicates are ignored.
            if (name.Equals("HostUrl", StringComparison.OrdinalIgnoreCase)) { host ??= value; }
            else if (name.Equals("ReferrerUrl", StringComparison.OrdinalIgnoreCase)) { referrer ??= value; }
        }
        // HostUrl is tried first; the referrer is used only when the host URL yields no code.
        return FromUrl(host, site) ?? FromUrl(referrer, site);
    }

    private static string Decode(byte[] mark)
    {
        // Reads UTF-8 by default, but a byte order mark for another encoding switches to it.
        using var reader = new StreamReader(new MemoryStream(mark), new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    private static string? FromUrl(string? text, Uri site)
    {
        if (string.IsNullOrEmpty(text) || !Uri.TryCreate(text, UriKind.Absolute, out var link))
        {
            return null;
        }
        // The SITE and nothing else: https, no user info, the same port and the same host.
        // A look-alike host does not pass it though its ?src= did have a shape.
        if (link.Scheme != Uri.UriSchemeHttps || link.UserInfo.Length > 0
            || link.Port != site.Port || !string.Equals(Host(link), Host(site), StringComparison.Ordinal))
        {
            return null;
        }
        // Only the first src parameter is considered, even if it fails the shape check.
        foreach (var pair in link.Query.TrimStart('?').Split('&'))
        {
            var cut = pair.IndexOf('=');
            if (Unescape(cut < 0 ? pair : pair[..cut]) != "src")
            {
                continue;
            }
            // "src" with no '=' gives an empty code, which IsSafe refuses.
            var code = cut < 0 ? "" : Unescape(pair[(cut + 1)..]);
            return InstallSourceCode.IsSafe(code) ? code : null;
        }
        return null;
    }

    // Hosts are compared in their IDN form, without a trailing dot, in lower case.
    private static string Host(Uri uri) => uri.IdnHost.TrimEnd('.').ToLowerInvariant();

    /// <summary>
    /// Form encoding: '+' means a space, so it is turned into one before percent-decoding.
    /// </summary>
    private static string Unescape(string part) => Uri.UnescapeDataString(part.Replace('+', ' '));
}
