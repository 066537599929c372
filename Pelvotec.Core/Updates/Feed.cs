/*
 * Codes for feed rejections, install failures and what setup does next.
 */
namespace Pelvotec.Core.Updates;

public enum FeedError { TooLarge, NotJson, BadSignature, UnsupportedFormat, BadField }
public enum InstallError { UnsafeEntry, MissingApp, PackageDoesNotMatchFeed }
public enum SetupTurn
{
    Run,
    Leave,
    LaunchOnly,
}
