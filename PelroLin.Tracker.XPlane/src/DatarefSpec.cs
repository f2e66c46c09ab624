/*
 * Pairs a short key with an X-Plane dataref path, a required flag and optional indices.
 */
namespace PelroLin.Tracker.XPlane;

public sealed record DatarefSpec(string Key, string Name, bool Required, int[]? Indices = null);
