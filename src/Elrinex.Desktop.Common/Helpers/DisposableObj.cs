namespace Elrinex.Desktop.Common.Helpers;

/// <summary>
/// Base for classes that release resources once: derived classes override <see cref="Disposing"/>.
/// A finalizer of a derived class calls <c>Dispose(false)</c>, so <see cref="Disposing"/> must release only
/// what is safe to release from a finalizer when it holds native handles.
/// </summary>
public abstract class DisposableObj : IDisposable
{
    private bool _disposed;

    public void Dispose()
    {
        Dispose(true);
        // Cleanup has run, so a derived class's finalizer need not run.
        GC.SuppressFinalize(this);
    }

    protected void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before Disposing runs, so a re-entrant or second call returns early,
        // even if Disposing throws.
        _disposed = true;
        Disposing();
    }

    /// <summary>
    /// Releases the resources of the derived class; called once, from <see cref="Dispose()"/> or a finalizer.
    /// </summary>
    protected virtual void Disposing()
    {
    }
}
