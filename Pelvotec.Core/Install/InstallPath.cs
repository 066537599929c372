namespace Pelvotec.Core.Install;

/// <summary>
/// The installation folder's root verification.
/// </summary>
internal static class InstallPath
{
    /// <summary>The root with no trailing separator, or an exception.</summary>
    /// <remarks>
    /// Written into command strings: a quote or a per-cent sign would
    /// change the parsed path, so a root carrying either never reaches
    /// those strings. Relative paths and empty, "." or ".." parts are
    /// refused likewise.
    /// </remarks>
    public static string CheckRoot(string installRoot)
    {
        ArgumentException.ThrowIfNullOrEmpty(installRoot);
        // Trailing backslashes are trimmed, so C:\Apps\ and C:\Apps give the same root.
        string root = installRoot.TrimEnd('\\');
        if (root.Contains('"') || root.Contains('%') || root.Contains('/')
            || root.Length < 4 || !char.IsAsciiLetter(root[0]) || root[1] != ':'
            || root[2] != '\\'
            || root.Split('\\').Any(p => p is "" or "." or ".."))
            throw new ArgumentException(
                "The install folder must be a full Windows path with no"
                + " quote or percent sign.",
                nameof(installRoot));
        return root;
    }
}
