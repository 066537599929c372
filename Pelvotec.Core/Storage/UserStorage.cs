/*
 * Returns the Pelvotec subfolder of the given local application-data root, refusing null or empty.
 */
namespace Pelvotec.Core.Storage;

public static class UserStorage
{
    public static string Folder(string localAppData)
    {
        ArgumentException.ThrowIfNullOrEmpty(localAppData);
        return Path.Combine(localAppData, "Pelvotec");
    }
}
