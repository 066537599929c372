// Stand-in for the Pelvotec app, the program PelvotecSetup installs and starts. While it runs it
// holds the app's single-instance mutex, so setup sees it running; it appends one line to app.log
// in the install root (the folder above its own): the time, its pid, the version in the
// version.txt beside it, and its arguments; it exits after PELVOTEC_APP_SECONDS seconds (30).
using System.Reflection;
using Pelvotec.Core;

// The app id is stamped into the build as PelvotecSetup's is.
var appId = Assembly.GetEntryAssembly()!.GetCustomAttributes<AssemblyMetadataAttribute>()
    .FirstOrDefault(a => a.Key == "PelvotecAppId")?.Value ?? AppIdentity.Test.AppId;
using var running = new Mutex(true, SingleInstance.LockName(appId));

var folder = AppContext.BaseDirectory;
var versionFile = Path.Combine(folder, "version.txt");
var version = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "unknown";
File.AppendAllText(Path.Combine(folder, "..", "app.log"),
    $"{DateTimeOffset.UtcNow:O} pid {Environment.ProcessId} version {version} args [{string.Join(' ', args)}]\n");

var seconds = int.TryParse(Environment.GetEnvironmentVariable("PELVOTEC_APP_SECONDS"), out var s) ? s : 30;
Thread.Sleep(TimeSpan.FromSeconds(seconds));
