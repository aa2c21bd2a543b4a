using System.Threading;

namespace DalroLia.Core.Email;

/// <summary>
/// Ablaufzustand beim Senden mit Rückgängig-Karenz — lock- und timerfrei über atomare Übergänge.
/// </summary>
public sealed class UndoSendGate
{
    /// <summary>Wie lange der Rückgängig-Balken bleibt (fest 10 Sekunden).</summary>
    public static readonly TimeSpan Hold = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Holds an UndoSendPhase as int so Interlocked can swap it atomically.
    /// </summary>
    private int _phase;

    /// <summary>
    /// A volatile read sees a phase written on another thread.
    /// </summary>
    public UndoSendPhase Phase => (UndoSendPhase)Volatile.Read(ref _phase);

    /// <summary>Geht nur aus <see cref="UndoSendPhase.Idle" />.</summary>
    public bool TryBeginHold() => Interlocked.CompareExchange(ref _phase, (int)UndoSendPhase.Holding, (int)UndoSendPhase.Idle)
        == (int)UndoSendPhase.Idle;

    /// <summary>Der Senden-Pfad gewinnt nur, wenn rückwärts noch keiner angefasst hat.</summary>
    public bool TryCommit() => Interlocked.CompareExchange(ref _phase, (int)UndoSendPhase.Committed, (int)UndoSendPhase.Holding)
        == (int)UndoSendPhase.Holding;

    /// <summary>Geht nur aus <see cref="UndoSendPhase.Holding" /> — nach dem Senden ist Rückgängig ausgesperrt.</summary>
    public bool TryCancel() => Interlocked.CompareExchange(ref _phase, (int)UndoSendPhase.Cancelled, (int)UndoSendPhase.Holding)
        == (int)UndoSendPhase.Holding;

    /// <summary>
    /// Unconditional write: it also ends a Holding or Committed phase without checking it.
    /// </summary>
    public void Reset() => Volatile.Write(ref _phase, (int)UndoSendPhase.Idle);
}
