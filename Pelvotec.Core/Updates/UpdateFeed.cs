using System.Text.Json;

namespace Pelvotec.Core.Updates;

public static class UpdateFeed
{
    internal const int MaxLength = 64 * 1024;
    const long MaxPackageSize = 1L << 30;

    /// <summary>
    /// Verifies and parses a feed. The message verified is the payload's own bytes; the
    /// release is then read from a second parse of exactly those bytes, so there is no
    /// representation that was verified and a different one that is acted on.
    /// </summary>
    public static FeedResult Parse(ReadOnlySpan<byte> feed, UpdatePublicKey key)
    {
        // Checked before any parsing, so an oversized feed costs no JSON work. The limit is 64 *
        // 1024 = 65536 bytes.
        if (feed.Length > MaxLength) return FeedResult.Fail(FeedError.TooLarge);

        byte[] message, signature;
        try
        {
            // This outer parse only extracts the two base64 strings; nothing inside the payload is
            // read until the signature has checked out.
            using var document = JsonDocument.Parse(feed.ToArray());
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return FeedResult.Fail(FeedError.NotJson);
            // A missing property, a non-string value and bad base64 all report NotJson, the same
            // as malformed JSON.
            if (!TryBase64(root, "payload", out message) || !TryBase64(root, "signature", out signature))
                return FeedResult.Fail(FeedError.NotJson);
        }
        catch (JsonException)
        {
            return FeedResult.Fail(FeedError.NotJson);
        }

        // Verified before anything about the release is read. SigningMessages owns these
        // bytes; see it for why this is not a private detail of each endpoint.
        if (!key.Verify(SigningMessages.ForFeed(message), signature))
            return FeedResult.Fail(FeedError.BadSignature);

        try
        {
            // This parses the verified bytes themselves, not a re-serialization of the outer
            // document, so the release read is the one that was signed.
            using var document = JsonDocument.Parse(message);
            return ReadRelease(document.RootElement);
        }
        catch (JsonException)
        {
            // A signed payload that is not JSON fails closed rather than throwing.
            return FeedResult.Fail(FeedError.NotJson);
        }
    }

    static FeedResult ReadRelease(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return FeedResult.Fail(FeedError.NotJson);

        // Only format 1 is read. A number that is not an Int32, such as 1.5, also counts as
        // unsupported.
        if (!root.TryGetProperty("format", out var format) || format.ValueKind != JsonValueKind.Number
            || !format.TryGetInt32(out var formatVersion) || formatVersion != 1)
            return FeedResult.Fail(FeedError.UnsupportedFormat);

        // Bounded to 1..128 characters; an empty id could never equal a real app id.
        if (!TryString(root, "appId", out var appId) || appId.Length is 0 or > 128)
            return FeedResult.Fail(FeedError.BadField, "appId");
        if (!TryString(root, "version", out var versionText) || AppVersion.TryParse(versionText) is not { } version)
            return FeedResult.Fail(FeedError.BadField, "version");
        if (!TryString(root, "commit", out var commit) || !IsLowerHex(commit, 40))
            return FeedResult.Fail(FeedError.BadField, "commit");
        // Sequence must be at least 1. UpdatePolicy compares it against the last accepted value.
        if (!root.TryGetProperty("sequence", out var sequence) || sequence.ValueKind != JsonValueKind.Number
            || !sequence.TryGetInt64(out var sequenceValue) || sequenceValue < 1)
            return FeedResult.Fail(FeedError.BadField, "sequence");

        if (!root.TryGetProperty("package", out var package) || package.ValueKind != JsonValueKind.Object)
            return FeedResult.Fail(FeedError.BadField, "package");
        // Only absolute https URLs are accepted for the package.
        if (!TryString(package, "url", out var urlText) || !Uri.TryCreate(urlText, UriKind.Absolute, out var url)
            || url.Scheme != Uri.UriSchemeHttps)
            return FeedResult.Fail(FeedError.BadField, "package.url");
        // Zero and anything above 1 GiB (1L << 30 = 1073741824 bytes) are refused.
        if (!package.TryGetProperty("size", out var size) || size.ValueKind != JsonValueKind.Number
            || !size.TryGetInt64(out var sizeValue) || sizeValue is <= 0 or > MaxPackageSize)
            return FeedResult.Fail(FeedError.BadField, "package.size");
        if (!TryString(package, "sha256", out var hashText) || !IsLowerHex(hashText, 64))
            return FeedResult.Fail(FeedError.BadField, "package.sha256");
        // 64 bytes is the fixed r||s length of a P-256 signature, the same length Verify requires.
        if (!TryBase64(package, "signature", out var packageSignature) || packageSignature.Length != 64)
            return FeedResult.Fail(FeedError.BadField, "package.signature");

        // The hash is already checked as 64 lowercase hex characters, so FromHexString cannot
        // throw and yields 32 bytes.
        return FeedResult.Ok(new SignedRelease(appId, version, commit, sequenceValue, url, sizeValue,
            Convert.FromHexString(hashText), packageSignature));
    }

    static bool TryString(JsonElement parent, string name, out string value)
    {
        value = "";
        if (!parent.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String) return false;
        // GetString returns null only for a JSON null, which the ValueKind check above has already
        // excluded.
        value = element.GetString() ?? "";
        return true;
    }

    static bool TryBase64(JsonElement parent, string name, out byte[] value)
    {
        value = [];
        if (!TryString(parent, name, out var text)) return false;
        try { value = Convert.FromBase64String(text); return true; }
        catch (FormatException) { return false; }
    }

    // Lower case only: Convert.FromHexString accepts both cases, and one writer's output
    // must not be a form a second writer could produce that the reader also accepts.
    static bool IsLowerHex(string text, int length) =>
        text.Length == length && text.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');
}
