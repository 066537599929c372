/*
 * Codes that checking a downloaded package, deciding whether to install an update, and an update
 * run's end can report.
 */
namespace Pelvotec.Core.Updates;

public enum PackageError { WrongSize, HashMismatch, BadSignature }
public enum UpdateDecision { Install, UpToDate, RefusedWrongApp, RefusedDowngrade, RefusedOlderFeed }
public enum UpdateOutcome
{
    Installed, UpToDate, FeedUnreachable, FeedRefused, ReleaseRefused,
    DownloadFailed, PackageRefused, InstallFailed, Ready, Failed
}
