namespace Pelvotec.Core.InstallSource;

/// <summary>
/// An install source's code as the website hands it over. A code without the shape is never
/// saved.
/// </summary>
public static class InstallSourceCode
{
    /// <summary>
    /// Matches the 64-character limit stated on IsSafe; changing it changes what the site may send.
    /// </summary>
    private const int Limit = 64;

    /// <summary>True when the code is 1 to 64 characters of ASCII letters, digits, '-' or '_'.</summary>
    public static bool IsSafe(string? code) => code is { Length: > 0 and <= Limit } && code.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
