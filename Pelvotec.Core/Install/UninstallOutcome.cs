namespace Pelvotec.Core.Install;

/// <summary>
/// How an uninstall ended.
/// </summary>
public enum UninstallOutcome
{
    /// <summary>It went.</summary>
    Removed,

    /// <summary>The install folder could not be removed; nothing else was.</summary>
    FolderNotRemoved,

    /// <summary>
    /// The install folder or a folder above it is a link or a reparse point;
    /// nothing more was removed.
    /// </summary>
    LinkOnTheWay,

    /// <summary>
    /// The app could not be stopped, or another setup is still running.
    /// </summary>
    StillRunning,

    /// <summary>Another setup holds the setup lock.</summary>
    AnotherSetupRunning,
}
