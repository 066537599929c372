namespace Pelvotec.Core;

/// <summary>The name a running app holds, so that only one copy runs and setup can see it.</summary>
public static class SingleInstance
{
    /// <summary>Per app id and per session, like the setup lock, but never its name.</summary>
    public static string LockName(string appId) => "Local\\" + appId + ".running";
}
