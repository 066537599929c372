namespace Pelvotec.Core.Install;

public static class SetupCommand
{
    /// <summary>What a setup run asks of the app it starts when it is
    /// done. By default the app opens; the switch means "do not".</summary>
    public static bool RestartsApp(IReadOnlyList<string> args)
    {
        if (args == null)
            throw new ArgumentNullException(nameof(args));
        return !args.Contains("--no-restart");
    }

    public static SetupMode ModeFor(IReadOnlyList<string> args)
    {
        if (args == null)
            throw new ArgumentNullException(nameof(args));
        // Uninstall must be the only argument; mixed with anything else the run is refused.
        if (args.Contains("--uninstall"))
            return args.Count == 1 ? SetupMode.Uninstall
                : SetupMode.Refuse;
        if (args.Contains("--update")) return SetupMode.Update;
        // --no-restart is accepted only with --update; on its own it is refused.
        return args.Contains("--no-restart")
            ? SetupMode.Refuse : SetupMode.Install;
    }
}
