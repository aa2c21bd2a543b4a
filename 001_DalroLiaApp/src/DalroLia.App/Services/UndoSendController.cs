using DalroLia.Core.Diagnostics;
using DalroLia.Core.Email;

namespace DalroLia.App.Services;

/// <summary>
/// Senden mit Rückgängig für die ganze App: hält eine Nachricht die Karenzzeit lang zurück
/// (<see cref="UndoSendSession"/>), sendet sie danach und löscht den dafür gespeicherten Entwurf.
/// Wird zurückgenommen, bleibt der Entwurf zum Weiterschreiben.
/// </summary>
public sealed class UndoSendController
{
    private readonly IEmailDraftService _drafts;
    private readonly UndoSendSession _session;
    private CancellationTokenSource? _hold;

    public UndoSendController(IEmailSendService send, IEmailDraftService drafts)
    {
        _drafts = drafts;
        _session = new UndoSendSession(send);
    }

    /// <summary>Meldet jeden Wechsel: Halten begonnen, gesendet, fehlgeschlagen, zurückgenommen.</summary>
    public event EventHandler? Changed;

    /// <summary>Eine Nachricht wartet gerade auf das Ende der Karenz.</summary>
    public bool IsHolding => _session.IsHolding;

    /// <summary>Konto der zuletzt gehaltenen Nachricht.</summary>
    public Guid? AccountId { get; private set; }

    /// <summary>Entwurf der gehaltenen Nachricht; null, sobald sie gesendet und der Entwurf gelöscht ist.</summary>
    public Guid? DraftId { get; private set; }

    /// <summary>Fehlertext des letzten Sendeversuchs; null, wenn er gelang.</summary>
    public string? Error { get; private set; }

    /// <summary>Hält die Nachricht zurück und sendet sie nach der Karenz. False, wenn schon eine wartet.</summary>
    public bool TryArm(ComposeMessageRequest request, Guid draftId)
    {
        if (!_session.TryArm(request))
        {
            return false;
        }

        AccountId = request.AccountId;
        DraftId = draftId;
        Error = null;
        var hold = new CancellationTokenSource();
        _hold = hold;
        Changed?.Invoke(this, EventArgs.Empty);
        _ = SendAfterHoldAsync(draftId, hold.Token);
        return true;
    }

    /// <summary>Nimmt die wartende Nachricht zurück. False, wenn sie schon gesendet wird.</summary>
    public bool Cancel()
    {
        if (!_session.TryCancel())
        {
            return false;
        }

        _hold?.Cancel();
        _session.Reset();
        AppLog.Info("E-Mail", "Senden rückgängig gemacht.");
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private async Task SendAfterHoldAsync(Guid draftId, CancellationToken cancellationToken)
    {
        try
        {
            if (!await _session.CommitAfterHoldAsync(cancellationToken).ConfigureAwait(false))
            {
                return;
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            AppLog.Error("E-Mail", "Senden fehlgeschlagen.", ex);
            _session.Reset();
            Changed?.Invoke(this, EventArgs.Empty);
            return;
        }

        try
        {
            await _drafts.DeleteAsync(draftId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Warning("E-Mail", "Entwurf nach dem Senden nicht gelöscht: " + ex.Message);
        }

        DraftId = null;
        _session.Reset();
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
