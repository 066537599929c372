using System.Runtime.InteropServices;
using Pelvotec.Core;
using Pelvotec.Core.Install;
using Pelvotec.Core.Updates;

namespace Pelvotec.Setup;

/// <summary>
/// What setup writes per user so the OS knows the app is there: its uninstall entry, and its Start-menu shortcut once. Every write
/// is allowed to fail, and to fail on its own: the install is its files.
/// </summary>
internal static class InstallRegistration {
    /// <summary>Writes the uninstall entry, and the Start-menu shortcut unless one already exists.</summary>
    /// <param name="identity">The build.</param>
    /// <param name="installer">The install, already laid down in its app folder.</param>
    /// <param name="isUpdate">Whether a build of this channel was here before.</param>
    /// <param name="log">The setup log.</param>
    public static void Run(AppIdentity identity, AppInstaller installer, bool isUpdate, SetupLog log) {
        // Nothing is registered for an install whose exe or version cannot be found, so no entry
        // points at absent files.
        if (!File.Exists(installer.AppExe) || installer.InstalledVersion() is not { } version) {
            return;
        }

        CurrentUserRegistry registry = new();
        // Starts true so that if the lookup throws, setup assumes an entry was there and does not
        // add a shortcut it cannot justify.
        bool hadEntry = true;

        try {
            // Read before the write, since afterwards the entry always exists and this would
            // always be true.
            hadEntry = UninstallEntry.Exists(registry, identity);
            UninstallEntry.Write(registry, identity, installer.Root, version);
            log.Write("apps entry " + version.ToString(4) + " written");
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException) {
            log.Write("apps entry not written: " + ex.GetType().Name);
        }

        // Only the uninstall entry is rewritten on every run; the shortcut is made at most once,
        // so one the user deleted stays gone.
        if (!StartMenu.ShouldWrite(isUpdate, hadEntry)) {
            return;
        }

        try {
            // The per-user Start-menu Programs folder; it can be empty when the shell has no such
            // folder.
            string? menuFolder = Environment.GetFolderPath(Environment.SpecialFolder.Programs);

            if (string.IsNullOrEmpty(menuFolder)) {
                log.Write("start menu shortcut not made: no Start menu folder");

                return;
            }

            // The app folder is given as the shortcut's working directory.
            StartMenuShortcut.Save(StartMenu.ShortcutPath(identity, menuFolder), installer.AppExe, installer.AppFolder);
            log.Write("start menu shortcut made");
        } catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException
            or ArgumentException or InvalidCastException or NotSupportedException) {
            log.Write("start menu shortcut not made: " + ex.GetType().Name);
        }
    }
}
