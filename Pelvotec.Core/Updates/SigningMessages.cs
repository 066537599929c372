namespace Pelvotec.Core.Updates;

/// <summary>
/// The exact bytes an update signature covers, one method per kind of message. Each puts a fixed
/// label of its own kind ahead of the content, so a signature made for one kind never verifies
/// as another. It is one shared class rather than a detail of each endpoint because the signer
/// and the verifier must build the same bytes: a difference of one byte fails every update.
/// </summary>
public static class SigningMessages
{
    static readonly byte[] FeedLabel = "Pelvotec update feed v1\n"u8.ToArray();
    static readonly byte[] PackageLabel = "Pelvotec update package v1\n"u8.ToArray();

    /// <summary>The message for a feed: its payload's own bytes.</summary>
    public static byte[] ForFeed(ReadOnlySpan<byte> payload) => [.. FeedLabel, .. payload];

    /// <summary>The message for a package: the SHA-256 of its bytes.</summary>
    public static byte[] ForPackage(ReadOnlySpan<byte> sha256) => [.. PackageLabel, .. sha256];
}
