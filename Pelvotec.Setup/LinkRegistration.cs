using Pelvotec.Core;
using Pelvotec.Core.Referrals;
using Pelvotec.Core.Updates;

namespace Pelvotec.Setup;

/// <summary>
/// Setup's share of the invite protocol: the one write that lets a shared link find the app. The channel's other write,
/// the referring handle, belongs to the app, written where the handle is read.
/// </summary>
internal static class LinkRegistration {
    /// <summary>Registers the app's invite scheme once it is laid down this far.</summary>
    /// <param name="identity">The build.</param>
    /// <param name="installer">The install about to be adopted.</param>
    /// <param name="log">The setup log.</param>
    public static void Run(AppIdentity identity, AppInstaller installer, SetupLog log) {
        // Without the exe the scheme would point at nothing, so registration waits until it is in
        // place.
        if (!File.Exists(installer.AppExe)) {
            return;
        }

        try {
            // A failure here is logged and swallowed, leaving the install itself untouched.
            LinkScheme.Register(new CurrentUserRegistry(), identity, installer.AppExe);
            log.Write($"link scheme {InviteLink.SchemeFor(identity)} registered");
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException) {
            log.Write("link scheme not registered: " + ex.GetType().Name);
        }
    }
}
