namespace Pelvotec.Core.Install;

/// <summary>
/// Takes one folder and everything in it away, without following links: a
/// link is removed as a link, never what it points to. A file to keep is left
/// where it is, together with the folders that hold it.
/// </summary>
public static class FolderRemoval
{
    /// <summary>
    /// Removes every file and folder of one install folder. A file that is
    /// held open by a program that is still running stops this with an
    /// exception; what was removed before it stays removed.
    /// </summary>
    /// <param name="folder">The install folder. A missing one removes nothing.</param>
    /// <param name="keep">A file to leave in place, with the folders that hold it; null for none.</param>
    /// <exception cref="UnauthorizedAccessException">A file or folder could not be removed.</exception>
    /// <exception cref="IOException">The same.</exception>
    public static void Delete(string folder, string? keep = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);

        var info = new DirectoryInfo(folder);
        // Checked before Exists, because Exists follows the link and would send a link to a real
        // folder into recursion.
        if (IsLink(info))
        {
            // A link is removed as a link, never recursed into.
            RemoveLink(info);
            return;
        }

        if (!info.Exists) return;

        DeleteInside(info, keep is null ? null : Path.GetFullPath(keep));
    }

    /// <summary>Removes whatever is inside one folder, then the folder itself unless it holds the kept file.</summary>
    /// <returns>True when the kept file is in this folder or under it.</returns>
    private static bool DeleteInside(DirectoryInfo folder, string? keep)
    {
        bool keptHere = false;
        foreach (FileSystemInfo item in folder.EnumerateFileSystemInfos())
        {
            // Matched against a full path, so keep must already be normalised the same way as
            // FullName.
            if (keep is not null && string.Equals(item.FullName, keep, StringComparison.OrdinalIgnoreCase))
            {
                keptHere = true;
                continue;
            }

            if (IsLink(item))
            {
                RemoveLink(item);
                continue;
            }

            if (item is DirectoryInfo directory)
            {
                // Or-assigned, so a kept file deep down keeps every folder above it.
                keptHere |= DeleteInside(directory, keep);
                continue;
            }

            if (item.Attributes.HasFlag(FileAttributes.ReadOnly))
            {
                // A read-only file would otherwise make Delete throw UnauthorizedAccessException.
                item.Attributes &= ~FileAttributes.ReadOnly;
            }

            item.Delete();
        }

        // A folder holding the kept file stays.
        if (!keptHere) folder.Delete();
        return keptHere;
    }

    /// <summary>
    /// Whether an entry is a link rather than the folder or file it points
    /// to. LinkTarget is read whether or not the target exists, so a link to
    /// something missing is still seen as a link.
    /// </summary>
    private static bool IsLink(FileSystemInfo entry) => entry.LinkTarget is not null
        || (entry.Exists && entry.Attributes.HasFlag(FileAttributes.ReparsePoint));

    /// <summary>Deletes a link as a link, never what it points to.</summary>
    private static void RemoveLink(FileSystemInfo link)
    {
        // Non-recursive delete removes the link entry itself without entering the target.
        if (link is DirectoryInfo) Directory.Delete(link.FullName, recursive: false);
        else File.Delete(link.FullName);
    }
}
