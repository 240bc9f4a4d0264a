namespace PelnoTro.Desktop.Tests;

/// <summary>Collects reports on the reporting thread, unlike Progress&lt;T&gt;, which posts them later.</summary>
internal sealed class SyncProgress<T>(List<T> reports) : IProgress<T>
{
    public void Report(T value)
    {
        lock (reports) reports.Add(value);
    }
}
