/*
 * Keeps at most one reusable connection per string key and runs all work on a key one caller at a
 * time through that slot's semaphore. UseAsync finds or creates the slot under the dictionary lock
 * and waits on the slot's gate. It then drops a connection that fails the health check or has been
 * idle too long, connects lazily, and runs the caller's work on the connection. Cancellation, or
 * an exception the fault predicate accepts, disposes the connection so the next caller reconnects.
 * Dispose drops every connection and makes later UseAsync calls throw.
 */
namespace DalroLia.Infrastructure.Email;

/// <summary>
/// Hält je Schlüssel (Konto + Server + Geheimnis) höchstens eine Verbindung offen und reicht sie der Reihe nach
/// weiter. Ungesunde, zu lange ungenutzte oder durch einen Verbindungsfehler gestörte Verbindungen werden verworfen
/// und beim nächsten Gebrauch neu aufgebaut.
/// </summary>
public sealed class ConnectionPool<T> : IDisposable where T : class, IDisposable
{
    private readonly Func<T, bool> _isHealthy;
    private readonly Func<Exception, bool> _isFault;
    private readonly TimeSpan _idleTimeout;
    /// <summary>
    /// Ordinal comparison, so keys that differ only in case get separate slots.
    /// </summary>
    private readonly Dictionary<string, Slot> _slots = new(StringComparer.Ordinal);
    private bool _disposed;

    public ConnectionPool(Func<T, bool> isHealthy, Func<Exception, bool> isFault, TimeSpan idleTimeout)
    {
        _isHealthy = isHealthy;
        _isFault = isFault;
        _idleTimeout = idleTimeout;
    }

    public async Task<TResult> UseAsync<TResult>(
        string key, Func<CancellationToken, Task<T>> connect, Func<T, CancellationToken, Task<TResult>> work,
        CancellationToken cancellationToken)
    {
        Slot slot;
        // The lock guards only the dictionary. The slow connect and work steps run outside it,
        // under the per-slot gate.
        lock (_slots)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_slots.TryGetValue(key, out slot!))
            {
                slot = new Slot();
                _slots[key] = slot;
            }
        }

        await slot.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Idle time counts from the end of the last use. For example, with a 5-minute timeout,
            // a connection last used 6 minutes ago is disposed and replaced.
            if (slot.Connection is { } stale
                && (!_isHealthy(stale) || DateTimeOffset.UtcNow - slot.LastUsed > _idleTimeout))
            {
                slot.Drop();
            }

            // If connect throws, Connection stays null and the exception propagates. The gate is
            // still released in the outer finally.
            slot.Connection ??= await connect(cancellationToken).ConfigureAwait(false);
            try
            {
                return await work(slot.Connection, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException || _isFault(ex))
            {
                // Eine abgebrochene oder gestörte Sitzung ist in unbekanntem Zustand: nicht wiederverwenden.
                slot.Drop();
                throw;
            }
            finally
            {
                // Set after both success and failure, so a failed call also restarts the idle
                // clock.
                slot.LastUsed = DateTimeOffset.UtcNow;
            }
        }
        finally
        {
            slot.Gate.Release();
        }
    }

    public void Dispose()
    {
        lock (_slots)
        {
            _disposed = true;
            foreach (var slot in _slots.Values)
            {
                slot.Drop();
            }

            _slots.Clear();
        }
    }

    private sealed class Slot
    {
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public T? Connection { get; set; }
        public DateTimeOffset LastUsed { get; set; } = DateTimeOffset.UtcNow;

        /// <summary>
        /// An ObjectDisposedException from disposal is swallowed, and the reference is cleared in
        /// every case.
        /// </summary>
        public void Drop()
        {
            try
            {
                Connection?.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }

            Connection = null;
        }
    }
}
