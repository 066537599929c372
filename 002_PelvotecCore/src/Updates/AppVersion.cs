namespace Pelvotec.Core.Updates;

/// <summary>
/// Holds no members.
/// </summary>
public static class AppVersion
{
}
