namespace Pelvotec.Core.Install;

/// <summary>
/// Composes the command that removes a running setup's own file and the
/// folder holding it once the setup has exited.
///
/// This composes the command only; starting it is left to the caller.
/// </summary>
public static class SelfCleanup
{
    /// <summary>
    /// The cmd.exe arguments that wait a few seconds, then delete the file
    /// and remove its folder; null when either path contains something the
    /// command line cannot carry safely, or the file is not directly in the
    /// folder.
    /// </summary>
    /// <remarks>
    /// Ping counts the wait and needs no console input. The folder is
    /// removed with rmdir and no /s, so a folder that still holds anything
    /// after the delete is left in place.
    /// </remarks>
    public static string? CmdArguments(string file, string folder)
    {
        // The file must sit directly in the folder; "C:\T\x\a.exe" with folder "C:\T" is refused.
        if (!IsPlain(file) || !IsPlain(folder)
            || !file.StartsWith(folder + '\\', StringComparison.OrdinalIgnoreCase)
            || file[(folder.Length + 1)..].Contains('\\'))
        {
            return null;
        }

        // The outer quotes wrap the whole /c command; del /f also removes a read-only file.
        return "/d /v:off /c \"ping -n 3 127.0.0.1 >nul & del /f /q \""
            + file + "\" & rmdir \"" + folder + "\"\"";
    }

    private static bool IsPlain(string path)
    {
        // Only a drive-letter path of a few plain characters passes, so no quote, percent,
        // ampersand or caret can reach cmd; a second colon is refused past the drive letter.
        if (string.IsNullOrEmpty(path) || path.Length < 4
            || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\'
            || !path.All(c => char.IsLetterOrDigit(c) || c is ' ' or '(' or ')' or '-'
                or '.' or ':' or '\\' or '_' or '~')
            || path.IndexOf(':', 2) >= 0)
        {
            return false;
        }

        // Relative steps have no place in a folder this is deleting, and
        // the separators alone never stop a ".." being one.
        return !path.Split('\\').Any(part => part is ".." or ".");
    }
}
