/*
 * Creates and reads Windows shell link files through COM, with source-generated interop instead of
 * runtime COM. Save creates the shell's link object, sets its path, working folder and icon from
 * the target, and writes it to the shortcut path, throwing on the first failed HRESULT. TargetOf
 * loads an existing link and reads back the path it stores, turning every failure into null; the
 * uninstall in Program passes it in as one of its steps.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace Pelvotec.Setup;

// The Start menu link, written and read through the shell's own link object.
internal static partial class StartMenuShortcut
{
    /// <summary>
    /// The interface identifier matches the Guid on IShellLinkW below, so the pointer
    /// CoCreateInstance returns can be wrapped and cast to that interface.
    /// </summary>
    private static readonly Guid ShellLinkClass = new("00021401-0000-0000-C000-000000000046");
    private static readonly Guid ShellLinkInterface = new("000214F9-0000-0000-C000-000000000046");

    public static void Save(string shortcut, string target, string workingFolder)
    {
        // Makes the shortcut's parent folder first so the save has a folder to write into.
        Directory.CreateDirectory(Path.GetDirectoryName(shortcut)!);

        Check(CoCreateInstance(in ShellLinkClass, 0, 1 /* CLSCTX_INPROC_SERVER */,
            in ShellLinkInterface, out var pointer));

        try
        {
            // Casting this wrapper to IPersistFile further down asks the same COM object for that
            // second interface.
            var link = (IShellLinkW)new StrategyBasedComWrappers()
                .GetOrCreateObjectForComInstance(pointer, CreateObjectFlags.None);

            Check(link.SetPath(target));
            Check(link.SetWorkingDirectory(workingFolder));
            Check(link.SetIconLocation(target, 0));
            // A remember value of 1 makes the saved file the link's current file; if this or any
            // earlier call fails, Check throws and the finally still releases the pointer.
            Check(((IPersistFile)link).Save(shortcut, remember: 1));
        }
        finally
        {
            Marshal.Release(pointer);
        }
    }

    // The link's target, or null where it cannot be read.
    public static string? TargetOf(string shortcut)
    {
        try
        {
            return ReadTarget(shortcut);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? ReadTarget(string shortcut)
    {
        // Reads the target the link stores, without resolving the link.
        if (CoCreateInstance(in ShellLinkClass, 0, 1, in ShellLinkInterface, out var pointer) < 0)
            return null;

        // 2048 bytes hold the 1024 UTF-16 characters that GetPath is told the buffer can take.
        var buffer = Marshal.AllocHGlobal(2048);
        try
        {
            var link = (IShellLinkW)new StrategyBasedComWrappers()
                .GetOrCreateObjectForComInstance(pointer, CreateObjectFlags.None);

            const uint STGM_READ = 0x00000000;
            if (((IPersistFile)link).Load(shortcut, STGM_READ) < 0)
                return null;

            // Only a result of exactly 0 counts, so a positive success code also yields null
            // rather than whatever the buffer happens to contain.
            if (link.GetPath(buffer, 1024, 0, 0) != 0)
                return null;

            return Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
            Marshal.Release(pointer);
        }
    }

    /// <summary>
    /// Negative HRESULTs are failures; zero and positive codes pass as success.
    /// </summary>
    private static void Check(int result)
    {
        if (result < 0) Marshal.ThrowExceptionForHR(result);
    }

    [LibraryImport("ole32.dll")]
    private static partial int CoCreateInstance(
        in Guid classId, nint outer, uint context, in Guid interfaceId, out nint instance);
}

[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
[Guid("0000010B-0000-0000-C000-000000000046")]
internal partial interface IPersistFile
{
    /// <summary>
    /// A generated COM interface lays out its methods in declaration order after IUnknown, so
    /// GetClassID stays first as the inherited slot, and unused methods keep Load and Save in their
    /// places.
    /// </summary>
    [PreserveSig] int GetClassID(out Guid classId);
    [PreserveSig] int IsDirty();
    [PreserveSig] int Load([MarshalAs(UnmanagedType.LPWStr)] string file, uint mode);
    [PreserveSig] int Save([MarshalAs(UnmanagedType.LPWStr)] string file, int remember);
    [PreserveSig] int SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string file);
    [PreserveSig] int GetCurFile(out nint file);
}

[GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
[Guid("000214F9-0000-0000-C000-000000000046")]
internal partial interface IShellLinkW
{
    /// <summary>
    /// Every method is declared, used or not, so that GetPath, SetPath and the others land in their
    /// own slots.
    /// </summary>
    [PreserveSig] int GetPath(nint file, int length, nint findData, uint flags);
    [PreserveSig] int GetIDList(out nint list);
    [PreserveSig] int SetIDList(nint list);
    [PreserveSig] int GetDescription(nint name, int length);
    [PreserveSig] int SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
    [PreserveSig] int GetWorkingDirectory(nint folder, int length);
    [PreserveSig] int SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string folder);
    [PreserveSig] int GetArguments(nint arguments, int length);
    [PreserveSig] int SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
    [PreserveSig] int GetHotkey(out ushort hotkey);
    [PreserveSig] int SetHotkey(ushort hotkey);
    [PreserveSig] int GetShowCmd(out int show);
    [PreserveSig] int SetShowCmd(int show);
    [PreserveSig] int GetIconLocation(nint path, int length, out int index);
    [PreserveSig] int SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
    [PreserveSig] int SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
    [PreserveSig] int Resolve(nint window, uint flags);
    [PreserveSig] int SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
}
