using Pelvotec.Core.Storage;

namespace Pelvotec.Core.InstallSource;

/// <summary>
/// Reads the mark for one install attempt, once.
/// </summary>
public static class InstallSourceCapture
{
    public static string GateFile(string localAppData, AppIdentity identity)
        => Path.Combine(UserStorage.Folder(localAppData), "install-source-" + identity.Name + ".checked");

    public static string PendingFile(string localAppData, AppIdentity identity)
        => Path.Combine(UserStorage.Folder(localAppData), "install-source-" + identity.Name + ".pending");

    /// <summary>
    /// True when a code was read from the mark and saved. False when there is no local folder,
    /// the mark was already checked, it held no safe code, saving failed, or anything threw.
    /// </summary>
    public static bool TryCaptureAtInstall(string localAppData, AppIdentity identity,
                                           Func<byte[]?> readMark, Uri site)
    {
        // Capture must never break the install, so every failure becomes false.
        try
        {
            if (string.IsNullOrEmpty(localAppData))
            {
                return false;
            }
            // Gate file holds at most 64 bytes, pending file at most 1024.
            return CaptureIfFirstInstall(
                new LocalFile(GateFile(localAppData, identity), 64),
                readMark,
                site,
                new PendingInstallSource(new LocalFile(PendingFile(localAppData, identity), 1024)));
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The decision, broken out so its tests don't need NTFS.
    /// </summary>
    public static bool CaptureIfFirstInstall(ILocalFile gate, Func<byte[]?> readMark, Uri site,
                                             PendingInstallSource pending)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(readMark);
        ArgumentNullException.ThrowIfNull(pending);
        // Creating the gate first makes a second attempt skip the mark even when the first found
        // no code or failed to save.
        if (!gate.CreateNew("1"u8.ToArray()))
        {
            return false; // read once, at the first install attempt
        }
        // The mark is read only after the gate is claimed, so it is read at most once per install.
        var code = DownloadMark.SourceCode(readMark(), site);
        return code != null && pending.Save(code);
    }
}
