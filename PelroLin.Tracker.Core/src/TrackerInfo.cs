namespace PelroLin.Tracker.Core;

/// <summary>Single source of the tracker version — bump here on each release.</summary>
public static class TrackerInfo
{
    /// <summary>
    /// A const is copied into callers at compile time, so rebuild dependents after changing it.
    /// </summary>
    public const string Version = "1.0.0";
}
