namespace Pelvotec.Core.Install;

/// <summary>
/// The one uninstall entry, identified by AppId under the per-user
/// uninstall root.
/// </summary>
public static class UninstallEntry
{
    /// <summary>
    /// The key sits under the current user's uninstall root, named by the identity's AppId.
    /// </summary>
    public static string KeyPath(AppIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + identity.AppId;
    }

    /// <summary>The product's display name.</summary>
    public static string DisplayName(AppIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        return identity == AppIdentity.Release
            ? "Pelvotec" : "Pelvotec Test";
    }

    /// <summary>
    /// The registry texts for a version-complete installation at
    /// <paramref name="installRoot"/>. The version is written with
    /// four components, and the root is checked so no unchecked path
    /// is written into shell-visible values.
    /// </summary>
    public static IReadOnlyList<(string Name, string Value)> Texts(
        AppIdentity identity, string installRoot, Version version)
    {
        ArgumentNullException.ThrowIfNull(version);
        // Checking first means an invalid root throws before any text is built.
        string root = InstallPath.CheckRoot(installRoot);
        string product = DisplayName(identity);
        return
        [
            ("DisplayName", product),
            ("DisplayIcon", root + @"\app\Pelvotec.exe,0"),
            ("DisplayVersion", version.ToString(4)),
            ("Publisher", "Pelvotec"),
            ("InstallLocation", root),
            ("UninstallString", UninstallCommand(installRoot)),
        ];
    }

    /// <summary>
    /// The uninstall command: the setup executable in the install
    /// root, quoted, followed by the uninstall switch.
    /// </summary>
    public static string UninstallCommand(string installRoot)
        => "\"" + InstallPath.CheckRoot(installRoot) + @"\"
            + "PelvotecSetup.exe"
            + "\" " + "--uninstall";

    /// <summary>
    /// Whether an uninstall entry belonging to this product exists.
    /// </summary>
    public static bool Exists(IInstallRegistry registry, AppIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(registry);
        return registry.ReadString(KeyPath(identity), "UninstallString")
            != null;
    }

    /// <summary>
    /// These flags tell Windows to hide modify and repair, leaving only uninstall.
    /// </summary>
    public static IReadOnlyList<(string Name, int Value)> Numbers { get; }
        =
    [
        ("NoModify", 1),
        ("NoRepair", 1),
    ];

    /// <summary>
    /// Texts are built in full before the first write, so a bad root or version writes nothing.
    /// </summary>
    public static void Write(
        IInstallRegistry registry, AppIdentity identity,
        string installRoot, Version version)
    {
        ArgumentNullException.ThrowIfNull(registry);
        IReadOnlyList<(string Name, string Value)> texts
            = Texts(identity, installRoot, version);
        string path = KeyPath(identity);
        foreach ((string name, string value) in texts)
            registry.Write(path, name, value);
        foreach ((string name, int value) in Numbers)
            registry.WriteNumber(path, name, value);
    }
}
