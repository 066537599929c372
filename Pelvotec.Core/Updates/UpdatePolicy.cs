namespace Pelvotec.Core.Updates;

public static class UpdatePolicy
{
    /// <param name="expectedAppId">The app this payload claims to manage: a renamed clone
    /// must take its own updates and never another install's.</param>
    /// <param name="lastAcceptedSequence">The highest feed sequence already accepted on this
    /// account, or null when there is none - no record yet, or a record that could not be
    /// read - which accepts the first feed seen. After that the record is what stops a
    /// replayed older release from counting as an update.</param>
    public static UpdateDecision Decide(SignedRelease release, string expectedAppId, Version? installed,
        long? lastAcceptedSequence)
    {
        // Ordinal comparison, so ids that differ only in case or culture rules are different apps.
        if (!string.Equals(release.AppId, expectedAppId, StringComparison.Ordinal))
            return UpdateDecision.RefusedWrongApp;
        // A sequence equal to the accepted one passes, so the same feed seen again is judged on
        // its version. Only a strictly lower sequence is refused.
        if (lastAcceptedSequence is { } accepted && release.Sequence < accepted)
            return UpdateDecision.RefusedOlderFeed;
        // With no installed version, any release from the right app and a fresh enough feed
        // installs.
        if (installed is null) return UpdateDecision.Install;

        var order = release.Version.CompareTo(installed);
        // An equal version counts as "nothing to do", not as a reinstall.
        return order == 0 ? UpdateDecision.UpToDate
            : order > 0 ? UpdateDecision.Install
            : UpdateDecision.RefusedDowngrade;
    }
}
