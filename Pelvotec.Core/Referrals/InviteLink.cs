namespace Pelvotec.Core.Referrals;

/// <summary>
/// The custom URL scheme for invite links.
/// </summary>
public static class InviteLink
{
    /// <summary>Each product registers its own custom URL scheme, so a
    /// test build's <c>pelvotec-test://</c> link lands in the test
    /// build rather than the live one.</summary>
    public static string SchemeFor(AppIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // Any identity other than Release gets the test scheme.
        return identity == AppIdentity.Release
            ? "pelvotec" : "pelvotec-test";
    }
}
