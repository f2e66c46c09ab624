/*
 * Opens a URL in its own window: on Windows it first starts msedge in app mode with a set size and
 * a per-name profile folder, and if that is not possible or the start throws, it hands the URL to
 * the shell. Failures go to the log callback instead of being thrown.
 */
using System.Diagnostics;

namespace PelroLin.App;

// Opens the crew site as its own app window instead of a browser tab: Microsoft Edge
// in --app mode if available, else the default browser.
public sealed class WindowLauncher
{
    private readonly string _profileFolder;
    private readonly Action<string> _log;

    public WindowLauncher(string profileFolder, Action<string> log)
    {
        _profileFolder = profileFolder;
        _log = log;
    }

    /// <summary>
    /// Returns the Edge process only when that path runs; the shell fallback returns null even when
    /// it succeeds.
    /// </summary>
    public Process? Open(string url, int width, int height, string profileName)
    {
        if (OperatingSystem.IsWindows() && TryOpenEdgeApp(url, width, height, profileName, out var process))
        {
            return process;
        }

        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _log($"Could not open the browser: {ex.Message}. Open {url} manually.");
        }

        return null;
    }

    private bool TryOpenEdgeApp(string url, int width, int height, string profileName, out Process? process)
    {
        process = null;
        try
        {
            var profile = Path.Combine(_profileFolder, profileName);
            // Each profileName gets its own folder under the profile root, created if missing, so
            // differently named windows use separate Edge profiles.
            Directory.CreateDirectory(profile);

            var startInfo = new ProcessStartInfo
            {
                FileName = "msedge",
                UseShellExecute = true,
            };
            startInfo.ArgumentList.Add($"--app={url}");
            startInfo.ArgumentList.Add($"--window-size={width},{height}");
            startInfo.ArgumentList.Add($"--user-data-dir={profile}");
            startInfo.ArgumentList.Add("--no-first-run");
            startInfo.ArgumentList.Add("--no-default-browser-check");
            startInfo.ArgumentList.Add("--disable-features=Translate");

            process = Process.Start(startInfo);
            // Process.Start can return null here, yet this still counts as success, so no browser
            // fallback runs.
            return true;
        }
        catch (Exception ex)
        {
            _log($"Edge not found ({ex.Message}), opening in the default browser.");
            return false;
        }
    }
}
