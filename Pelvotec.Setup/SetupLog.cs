namespace Pelvotec.Setup;

internal sealed class SetupLog
{
    private readonly string _path;

    public SetupLog(string path) => _path = path;

    public void Write(string line)
    {
        try
        {
            // Opens, appends and closes for each line, so lines written before a crash stay on
            // disk. Timestamps are UTC round-trip format.
            File.AppendAllText(_path, $"{DateTimeOffset.UtcNow:O} {line}\r\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The setup proceeds; writing here has no part in it.
        }
    }
}
