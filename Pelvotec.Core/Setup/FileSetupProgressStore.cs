using Pelvotec.Core.Storage;

namespace Pelvotec.Core.Setup;

public sealed class FileSetupProgressStore
{
    /// <summary>The setup-progress file for
    /// <paramref name="localAppData"/> as seen by
    /// <paramref name="identity"/>.</summary>
    public static string PathFor(
        string localAppData, AppIdentity identity)
    {
        // Release and test builds keep separate progress files, so neither sees the other's setup
        // state.
        ArgumentNullException.ThrowIfNull(identity);
        return Path.Combine(
            UserStorage.Folder(localAppData),
            identity == AppIdentity.Release
                ? "setup" : "setup-test");
    }

    /// <summary>
    /// Removes the progress file so the next setup offers a fresh
    /// install instead of an "install or repair" choice.
    /// </summary>
    public static bool ForgetForReinstall(
        string localAppData, AppIdentity identity)
    {
        // A failure here is cosmetic and must not abort setup.
        try { File.Delete(PathFor(localAppData, identity)); }
        catch (DirectoryNotFoundException) { }
        catch (Exception e)
            when (e is IOException
                || e is UnauthorizedAccessException
                || e is ArgumentException)
        {
            // False tells the caller the old file may remain; setup carries on either way.
            return false;
        }
        return true;
    }
}
