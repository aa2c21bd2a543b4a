/*
 * Sends one bulk-mail message per call, choosing Graph or SMTP for each account. SendAsync reads
 * the account's credentials and asks GraphBulkMailSender.Supports whether Graph fits them and the
 * attachments. Graph is used only when the account is marked ready; otherwise
 * TransportBulkMailSender sends. Readiness is probed once per account and cached. PrepareAsync
 * overwrites that cache with the result of the consent step, so calling it before a run decides
 * the route up front.
 */
using System.Collections.Concurrent;
using DalroLia.Core.Email;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Bulk;

/// <summary>
/// Wählt je Konto den Versandweg einer Serienmail: Microsoft-Konten mit freigegebenem Mail.Send über Graph,
/// alle anderen (und Graph ohne Freigabe oder mit zu großen Anlagen) über SMTP.
/// </summary>
public sealed class BulkMailSender : IBulkMailSender
{
    private readonly TransportBulkMailSender _transport;
    private readonly GraphBulkMailSender _graph;
    private readonly IEmailCredentialStore _credentials;
    /// <summary>
    /// Graph readiness per account. A missing entry means the account has not been probed yet; an
    /// entry stays until PrepareAsync overwrites it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, bool> _graphReady = new();

    public BulkMailSender(TransportBulkMailSender transport, GraphBulkMailSender graph, IEmailCredentialStore credentials)
    {
        _transport = transport;
        _graph = graph;
        _credentials = credentials;
    }

    public async Task SendAsync(Account account, string to, string subject, string html,
        IReadOnlyList<ComposeAttachment> attachments, CancellationToken cancellationToken = default)
    {
        var creds = await _credentials.TryGetAsync(account.Id, cancellationToken).ConfigureAwait(false);
        if (creds is not null && GraphBulkMailSender.Supports(creds, attachments))
        {
            if (!_graphReady.TryGetValue(account.Id, out var ready))
            {
                ready = await _graph.CanSendSilentlyAsync(creds, cancellationToken).ConfigureAwait(false);
                _graphReady[account.Id] = ready;
            }

            if (ready)
            {
                await _graph.SendAsync(account, creds, to, subject, html, attachments, cancellationToken).ConfigureAwait(false);
                return;
            }
        }

        // Reached when there are no credentials, when Graph is unsupported for these attachments,
        // or when the account is not ready.
        await _transport.SendAsync(account, to, subject, html, attachments, cancellationToken).ConfigureAwait(false);
    }

    public async Task PrepareAsync(Account account, CancellationToken cancellationToken = default)
    {
        var creds = await _credentials.TryGetAsync(account.Id, cancellationToken).ConfigureAwait(false);
        // An empty attachment list checks only the account, so the attachment size cannot decide
        // the result here.
        if (creds is not null && GraphBulkMailSender.Supports(creds, Array.Empty<ComposeAttachment>()))
        {
            _graphReady[account.Id] = await _graph.EnsureConsentAsync(creds, cancellationToken).ConfigureAwait(false);
        }
    }
}
