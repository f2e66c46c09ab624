namespace PelroLin.Tracker.Core;

/// <summary>A source of simulator data.</summary>
public interface ISimulatorAdapter
{
    string Name { get; }
    /// <summary>
    /// Implementations should stop yielding once the token is cancelled.
    /// </summary>
    IAsyncEnumerable<SimSample> StreamAsync(CancellationToken cancellationToken);
}
