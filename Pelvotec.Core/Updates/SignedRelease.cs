// Pelvotec update feed: the signed record of which release a channel currently points to.
// A record is an exact byte payload plus a signature over those bytes, so the message that
// is verified and the bytes that are parsed are the same bytes - whitespace and key order
// can no more change which release a record names than they can its signature.

namespace Pelvotec.Core.Updates;

/// <summary>
/// The release a channel currently points to, as carried by a signed update feed.
/// Every field here arrived from the network and is attacker-chosen until its signature
/// has been checked.
/// </summary>
public sealed record SignedRelease(
    string AppId,
    Version Version,
    string Commit,
    long Sequence,
    Uri PackageUrl,
    long PackageSize,
    byte[] PackageSha256,
    byte[] PackageSignature);

/// <summary>
/// A parsed feed: either one signed, well-formed release or an error, never both.
/// Values rather than exceptions, because "no update" is a normal outcome and the caller
/// must not need a catch to reach it.
/// </summary>
public sealed record FeedResult(SignedRelease? Release, FeedError? Error, string? Field = null)
{
    /// <summary>
    /// Ok never sets an error and Fail never sets a release, which keeps the record to exactly one
    /// of the two.
    /// </summary>
    public static FeedResult Ok(SignedRelease release) => new(release, null);
    /// <summary>
    /// The field names the JSON property that failed, such as "package.url", and is null for errors
    /// that concern the feed as a whole.
    /// </summary>
    public static FeedResult Fail(FeedError error, string? field = null) => new(null, error, field);
}
