/*
 * Holds one outgoing message for a waiting period and sends it only if nobody cancels first. The
 * gate's atomic transitions decide whether commit or cancel wins. Calls go in this order: TryArm,
 * then CommitAfterHoldAsync or CommitAsync, with TryCancel possible in between. Reset must run
 * before arming again.
 */
namespace DalroLia.Core.Email;

/// <summary>
/// Sendekarenz: erst nach Ablauf der Wartezeit senden, Rückgängig bis zum letzten
/// möglichen Moment.
/// </summary>
public sealed class UndoSendSession
{
    private readonly IEmailSendService _send;
    private readonly TimeSpan _hold;
    private readonly UndoSendGate _gate = new();
    private ComposeMessageRequest? _request;

    public UndoSendSession(IEmailSendService send, TimeSpan? hold = null)
    {
        _send = send;
        // Without a value the hold is the gate's 10 seconds; zero or less skips the wait.
        _hold = hold ?? UndoSendGate.Hold;
    }

    public bool IsHolding => _gate.Phase == UndoSendPhase.Holding;

    public UndoSendPhase Phase => _gate.Phase;

    public bool TryArm(ComposeMessageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Arming fails unless the gate is Idle, so a second message cannot replace the held one
        // before Reset.
        if (!_gate.TryBeginHold())
        {
            return false;
        }

        _request = request;
        return true;
    }

    public async Task<bool> CommitAfterHoldAsync(CancellationToken cancellationToken = default)
    {
        if (_hold > TimeSpan.Zero)
        {
            // Cancelling the token makes the delay throw, so the gate stays Holding.
            await Task.Delay(_hold, cancellationToken).ConfigureAwait(false);
        }

        return await CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> CommitAsync(CancellationToken cancellationToken = default)
    {
        // Once this moves Holding to Committed, TryCancel fails; if cancel won first, nothing is
        // sent.
        if (!_gate.TryCommit() || _request is null)
        {
            return false;
        }

        // Exceptions from sending pass to the caller, and the gate stays Committed.
        await _send.SendAsync(_request, cancellationToken).ConfigureAwait(false);
        return true;
    }

    public bool TryCancel() => _gate.TryCancel();

    public void Reset()
    {
        _request = null;
        _gate.Reset();
    }
}
