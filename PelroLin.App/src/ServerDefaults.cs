namespace PelroLin.App;

// The PIREP server URL is baked into the app.
public static class ServerDefaults
{
    /// <summary>
    /// A const is copied into callers at build time, so changing it means rebuilding them.
    /// </summary>
    public const string Url = "https://pirep-server.example";
}
