namespace Pelvotec.Core;

/// <summary>
/// Which build this is: the released app or the test one. The two install, register and keep
/// their files side by side, each under its own names.
/// </summary>
public sealed class AppIdentity
{
    public static readonly AppIdentity Release = new("Pelvotec.Desktop", "release", "Pelvotec");
    public static readonly AppIdentity Test = new("Pelvotec.Desktop.Test", "test", "Pelvotec Test");

    private AppIdentity(string appId, string name, string installFolder)
    {
        AppId = appId;
        Name = name;
        InstallFolder = installFolder;
    }

    /// <summary>The id stamped into the build; it names mutexes, a registry key and files, so it
    /// holds no slash or backslash.</summary>
    public string AppId { get; }

    /// <summary>A short word for file names.</summary>
    public string Name { get; }

    /// <summary>The folder under Programs, and the start-at-login entry's name.</summary>
    public string InstallFolder { get; }

    /// <summary>The identity whose AppId this is; null for anything else.</summary>
    public static AppIdentity? FromAppId(string? appId)
        => appId == Release.AppId ? Release : appId == Test.AppId ? Test : null;
}
