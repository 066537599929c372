using System.Text;
using Pelvotec.Core.Storage;

namespace Pelvotec.Core.InstallSource;

/// <summary>
/// The install-source code, saved when the mark is read. Written as UTF-8 without a BOM.
/// </summary>
public sealed class PendingInstallSource
{
    /// <summary>
    /// Throws rather than replacing characters it cannot encode; safe codes are ASCII, so one byte
    /// per character.
    /// </summary>
    private static readonly UTF8Encoding Strict = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    private readonly ILocalFile _file;

    public PendingInstallSource(ILocalFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        _file = file;
    }

    /// <summary>
    /// Replaces the code. False without touching anything when the code is not safe, or false
    /// when the file refused the write.
    /// </summary>
    public bool Save(string code)
        => InstallSourceCode.IsSafe(code)
        && _file.Replace(Strict.GetBytes(code));
}
