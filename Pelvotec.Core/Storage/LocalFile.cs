/*
 * Writes a whole byte array to one file, capped at a fixed size, by writing a uniquely named
 * temporary file beside it and moving that into place; Replace overwrites, CreateNew fails if the
 * file exists.
 */
namespace Pelvotec.Core.Storage;

public sealed class LocalFile : ILocalFile
{
    readonly string _path;
    readonly long _maxBytes;

    public LocalFile(string path, long maxBytes)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBytes, 1);
        // Resolved once, so later current-directory changes do not move the target.
        _path = Path.GetFullPath(path);
        _maxBytes = maxBytes;
    }

    public bool Replace(byte[] content) => Write(content, overwrite: true);
    public bool CreateNew(byte[] content) => Write(content, overwrite: false);

    bool Write(byte[] content, bool overwrite)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (content.Length > _maxBytes) return false;

        string temp = $"{_path}.{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllBytes(temp, content);
            // With overwrite false an existing target makes Move throw IOException, so CreateNew
            // returns false and the temp file is removed.
            File.Move(temp, _path, overwrite);
            return true;
        }
        catch (Exception e)
            when (e is IOException || e is UnauthorizedAccessException)
        {
            TryDelete(temp);
            return false;
        }
    }

    static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e)
            when (e is IOException || e is UnauthorizedAccessException)
        {
        }
    }
}
