using System.Globalization;

namespace Pelvotec.Core.Updates;

/// <summary>
/// The version text the feed and an installed app carry.
/// </summary>
public static class AppVersion
{
    /// <summary>Exactly four dot-separated groups of ASCII digits, each within int; null for
    /// anything else, so every version read prints with ToString(4).</summary>
    public static Version? TryParse(string? text)
    {
        var parts = text?.Split('.');
        if (parts is not { Length: 4 }) return null;
        var numbers = new int[4];
        for (var i = 0; i < 4; i++)
        {
            // NumberStyles.None takes ASCII digits only: no sign, space or separator.
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return null;
        }
        return new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
    }
}
