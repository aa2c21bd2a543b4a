/*
 * Wraps GraphChatApi so each chat operation first gets an access token for a Microsoft 365 account
 * through TokenAsync. TokenAsync loads the account's credentials, asks the token provider for a
 * scope set, and throws GraphAuthException when the token's scp claim shows a required scope that
 * is not covered. Most calls use the base scope set: only attachment uploads ask for the files
 * set, and only AuthorizeAsync allows interactive sign-in. The signed-in user's profile is cached
 * per mail account id, and AuthorizeAsync drops that entry. SendMessageAsync reports upload
 * failures in a GraphSendOutcome instead of failing the message.
 */
using System.Collections.Concurrent;
using DalroLia.Core.Email;

namespace DalroLia.Core.Teams;

/// <summary>
/// <see cref="IMicrosoftGraphChatClient"/> over the existing email OAuth: access tokens are
/// obtained for an email account's own credentials and checked against the permissions the
/// Graph call actually needs.
/// </summary>
public sealed class MicrosoftGraphChatClient : IMicrosoftGraphChatClient
{
    private readonly GraphChatApi _api;
    private readonly IGraphTokenProvider _tokens;
    private readonly IMicrosoft365CredentialSource _credentials;
    /// <summary>
    /// Profile cache keyed by mail account id; nothing here expires an entry, and only
    /// AuthorizeAsync removes one.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, GraphMe> _me = new();

    public MicrosoftGraphChatClient(GraphChatApi api, IGraphTokenProvider tokens, IMicrosoft365CredentialSource credentials)
    {
        _api = api;
        _tokens = tokens;
        _credentials = credentials;
    }

    public async Task<GraphMe> GetMeAsync(TeamsM365Account account, CancellationToken ct = default)
    {
        // A cache hit returns without getting a token. Two concurrent first calls can both fetch
        // the profile, and the later write replaces the earlier one.
        if (_me.TryGetValue(account.MailAccountId, out var cached)) return cached;
        var token = await TokenAsync(account, GraphScopes.Base, ct).ConfigureAwait(false);
        var me = await _api.GetMeAsync(token, ct).ConfigureAwait(false);
        _me[account.MailAccountId] = me;
        return me;
    }

    public async Task<IReadOnlyList<GraphChatDto>> ListChatsAsync(TeamsM365Account account, CancellationToken ct = default)
    {
        // The token is requested before GetMeAsync. On a cold cache this method therefore goes
        // through TokenAsync twice, once here and once inside GetMeAsync.
        var token = await TokenAsync(account, GraphScopes.Base, ct).ConfigureAwait(false);
        var me = await GetMeAsync(account, ct).ConfigureAwait(false);
        return await _api.ListChatsAsync(token, me, 4, ct).ConfigureAwait(false);
    }

    public async Task<GraphPage<GraphChatMessageDto>> ListMessagesAsync(TeamsM365Account account, string chatId, string? nextLink, CancellationToken ct = default)
    {
        var token = await TokenAsync(account, GraphScopes.Base, ct).ConfigureAwait(false);
        var me = await GetMeAsync(account, ct).ConfigureAwait(false);
        // A null next link is passed on as an empty string.
        return await _api.ListMessagesAsync(token, nextLink ?? string.Empty, chatId, me, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<GraphChatMessageDto>> ListMessagesModifiedSinceAsync(TeamsM365Account account, string chatId, DateTimeOffset since, CancellationToken ct = default)
    {
        var token = await TokenAsync(account, GraphScopes.Base, ct).ConfigureAwait(false);
        var me = await GetMeAsync(account, ct).ConfigureAwait(false);
        return await _api.ListMessagesModifiedSinceAsync(token, chatId, me, since, 3, ct).ConfigureAwait(false);
    }

    public async Task<string> CreateChatAsync(TeamsM365Account account, IReadOnlyList<string> memberAddresses, string? topic, CancellationToken ct = default)
    {
        var token = await TokenAsync(account, GraphScopes.Base, ct).ConfigureAwait(false);
        var me = await GetMeAsync(account, ct).ConfigureAwait(false);
        return await _api.CreateChatAsync(token, me, memberAddresses, topic, ct).ConfigureAwait(false);
    }

    public async Task<GraphSendOutcome> SendMessageAsync(TeamsM365Account account, string chatId, string text, bool html, IReadOnlyList<TeamsLocalAttachment> files, GraphReplyReference? reply = null, CancellationToken ct = default)
    {
        // No Files.ReadWrite needed for plain text; that consent is only asked for when files go out.
        var token = await TokenAsync(account, GraphScopes.Base, ct).ConfigureAwait(false);
        var outgoing = new List<GraphOutgoingAttachment>();
        var skipped = new List<string>();
        TeamsAccountIssue? issue = null;
        // The files scope set is requested only when there are files, so a text-only send never
        // asks for Files.ReadWrite consent.
        if (files.Count > 0)
        {
            string? filesToken = null;
            // If this fails, issue is set and filesToken stays null, so the loop below puts every
            // file into skipped without trying an upload.
            try { filesToken = await TokenAsync(account, GraphScopes.WithFiles, ct).ConfigureAwait(false); }
            catch (GraphAuthException ex)
            {
                issue = MicrosoftGraphChatClient.ToIssue(account, ex, new[] { GraphScopes.FilesReadWrite });
                // No token means no upload either way — one log line, not one per file.
                Diagnostics.AppLog.Warning("Teams", $"Anhänge nicht gesendet ({account.Address}): {ex.Message}");
            }
            foreach (var file in files)
            {
                // With no files token, each file is skipped by name and the message is still sent.
                if (filesToken is null) { skipped.Add(file.FileName); continue; }
                try
                {
                    // await using disposes the stream after each upload, including when the upload
                    // throws.
                    await using var stream = Email.SharedFile.OpenRead(file.LocalPath);
                    var uploaded = await _api.UploadFileAsync(filesToken, file.FileName, stream, ct).ConfigureAwait(false);
                    outgoing.Add(new GraphOutgoingAttachment { Id = uploaded.AttachmentId, Name = uploaded.Name, ContentUrl = uploaded.ShareUrl });
                }
                catch (GraphAuthException ex)
                {
                    // Files.ReadWrite missing on this grant: send without the attachment rather
                    // than losing the message, and say so once with the real reason.
                    issue ??= ToIssue(account, ex, new[] { GraphScopes.FilesReadWrite });
                    // The file is left out, but the loop goes on with the remaining files. Because
                    // of ??=, only the first failure becomes the issue.
                    skipped.Add(file.FileName);
                    Diagnostics.AppLog.Warning("Teams", $"Upload {file.FileName}: {ex.Message}");
                }
                catch (Exception ex) when (ex is GraphApiException or IOException or UnauthorizedAccessException)
                {
                    skipped.Add(file.FileName);
                    // Graph HTTP errors and local file errors are also reported as
                    // MissingPermission, with the file name put in front of the message.
                    issue ??= new TeamsAccountIssue { Address = account.Address, Failure = GraphAuthFailure.MissingPermission, Message = $"{file.FileName}: {ex.Message}" };
                    Diagnostics.AppLog.Warning("Teams", $"Upload {file.FileName}: {ex.Message}");
                }
            }
        }

        // Attachments and replies need the rich send: that is how Teams formats and identifies them.
        var html2 = html || outgoing.Count > 0 || reply is not null;
        // Rich content is forced when any upload succeeded or a reply is given. For example, html
        // false plus one uploaded file gives TeamsHtml.FromPlain(text) followed by one attachment
        // tag.
        var content = html2 ? TeamsHtml.FromPlain(text) : text;

        // Tags are added only for uploads that succeeded; a skipped file leaves no tag in the
        // content.
        if (outgoing.Count > 0)
            content += string.Concat(outgoing.Select(a => TeamsHtml.AttachmentTag(a.Id)));

        string messageId;
        if (reply is null)
        {
            messageId = await _api.SendMessageAsync(token, chatId, content, html2, outgoing, ct).ConfigureAwait(false);
        }
        else
        {
            messageId = await SendReplyAsync(token, chatId, content, outgoing, reply, text, ct).ConfigureAwait(false);
        }

        // Upload problems never throw from here; the caller reads SkippedAttachments and
        // AttachmentIssue to tell the user.
        return new GraphSendOutcome { MessageId = messageId, SkippedAttachments = skipped, AttachmentIssue = issue };
    }

    private async Task<string> SendReplyAsync(string token, string chatId, string content, List<GraphOutgoingAttachment> files, GraphReplyReference reply, string plainText, CancellationToken ct)
    {
        // The quote travels as an attachment embedded in the message itself, so recipients render
        // it as a native quote block; it leads the attachment list.
        var quote = GraphChatApi.BuildReplyAttachment(reply, Guid.NewGuid().ToString());
        // The quote comes first in the list, matching its tag, which is put in front of the
        // content below.
        var attachments = new List<GraphOutgoingAttachment> { quote };
        attachments.AddRange(files);
        try
        {
            // Sent as HTML no matter what html value the caller gave, because the content carries
            // attachment tags.
            return await _api.SendMessageAsync(token, chatId, TeamsHtml.AttachmentTag(quote.Id) + content, true, attachments, ct).ConfigureAwait(false);
        }
        catch (GraphApiException ex) when (ex.StatusCode == 400)
        {
            // The quote attachment was rejected: send the quote as text rather than lose it.
            Diagnostics.AppLog.Warning("Teams", $"Zitat-Anhang abgelehnt ({ex.Message}) — sende Zitat als Text.");
            // Retry on a 400 only. The quote attachment is dropped, the uploaded files stay
            // attached, and the quote becomes an HTML block built from the sender name and
            // preview. Any other status propagates to the caller.
            return await _api.SendMessageAsync(token, chatId,
                TeamsHtml.QuoteBlock(reply.SenderName, reply.Preview) + content, true, files, ct).ConfigureAwait(false);
        }
    }

    public async Task EditMessageAsync(TeamsM365Account account, string chatId, string messageId, string text, bool html, GraphReplyReference? reply = null, CancellationToken ct = default)
    {
        var token = await TokenAsync(account, GraphScopes.Base, ct).ConfigureAwait(false);
        if (reply is null)
        {
            // Without a reply, the html flag alone decides between converted HTML and raw text.
            await _api.EditMessageAsync(token, chatId, messageId, html ? TeamsHtml.FromPlain(text) : text, html, null, ct).ConfigureAwait(false);
            return;
        }

        // The quote carries over: an edit that dropped it would silently un-quote the message.
        var quote = GraphChatApi.BuildReplyAttachment(reply, Guid.NewGuid().ToString());
        // With a reply, the edit is always HTML and carries a newly built quote attachment with a
        // fresh id, whatever html value was passed.
        await _api.EditMessageAsync(token, chatId, messageId,
            TeamsHtml.AttachmentTag(quote.Id) + TeamsHtml.FromPlain(text), html: true,
            new[] { quote }, ct).ConfigureAwait(false);
    }

    public async Task SetReactionAsync(TeamsM365Account account, string chatId, string messageId, string emoji, bool set, CancellationToken ct = default)
    {
        var token = await TokenAsync(account, GraphScopes.Base, ct).ConfigureAwait(false);
        await _api.ReactAsync(token, chatId, messageId, emoji, set, ct).ConfigureAwait(false);
    }

    public async Task DeleteMessageAsync(TeamsM365Account account, string chatId, string messageId, CancellationToken ct = default)
    {
        var token = await TokenAsync(account, GraphScopes.Base, ct).ConfigureAwait(false);
        var me = await GetMeAsync(account, ct).ConfigureAwait(false);
        // Soft delete needs the signed-in user's id, taken from the cached profile.
        await _api.SoftDeleteMessageAsync(token, me.Id, chatId, messageId, ct).ConfigureAwait(false);
    }

    public async Task<byte[]> DownloadAttachmentAsync(TeamsM365Account account, GraphAttachmentDto attachment, CancellationToken ct = default)
    {
        var token = await TokenAsync(account, GraphScopes.Base, ct).ConfigureAwait(false);
        return await _api.DownloadAttachmentAsync(token, attachment, ct).ConfigureAwait(false);
    }

    public async Task AuthorizeAsync(TeamsM365Account account, bool includeFiles, CancellationToken ct = default)
    {
        // Interactive, deliberately: this is the one place the user asked to sign in and expects
        // to be asked.
        await TokenAsync(account, includeFiles ? GraphScopes.WithFiles : GraphScopes.Base, ct, allowInteractive: true).ConfigureAwait(false);
        // The cached profile is cleared after an interactive sign-in, so the next GetMeAsync
        // reloads it under the new grant.
        _me.TryRemove(account.MailAccountId, out _);
    }

    /// <summary>Readable diagnosis for a token/consent failure.</summary>
    public static TeamsAccountIssue ToIssue(TeamsM365Account account, GraphAuthException ex, IReadOnlyList<string>? scopes = null)
        => new()
        {
            Address = account.Address,
            Failure = ex.Failure,
            Scopes = scopes?.Select(GraphScopes.ShortName).ToList() ?? ex.Scopes,
            Message = ex.Message,
        };

    /// <summary>
    /// Every Graph call in this class passes through here. Getting a token can throw
    /// GraphAuthException either from this method or from the token provider.
    /// </summary>
    private async Task<string> TokenAsync(TeamsM365Account account, IReadOnlyList<string> scopes, CancellationToken ct, bool allowInteractive = false)
    {
        // Missing credentials are reported as SignInRequired and list every requested scope.
        var creds = await _credentials.GetCredentialsAsync(account, ct).ConfigureAwait(false)
                    ?? throw new GraphAuthException(GraphAuthFailure.SignInRequired, scopes, $"Keine Zugangsdaten für {account.Address}.");
        // allowInteractive is false unless AuthorizeAsync sets it, so background calls never
        // prompt the user.
        var token = await _tokens.GetGraphTokenAsync(creds, scopes, allowInteractive, ct).ConfigureAwait(false);

        // Check what Graph actually granted against what the call needs.
        var granted = GraphScopes.ReadGrantedScopes(token);
        // An empty list covers an opaque or malformed token as well as one with no scp claim. In
        // that case the check is skipped and the token is returned as is.
        if (granted.Count > 0)
        {
            // Example: granted User.Read and Chat.ReadWrite.All while requesting WithFiles.
            // Chat.ReadWrite is covered through the implied map, but Files.ReadWrite is not, so
            // the exception names only Files.ReadWrite.
            var missing = scopes.Where(s => !GraphScopes.Satisfies(granted, s)).ToList();
            if (missing.Count > 0)
                throw new GraphAuthException(GraphAuthFailure.MissingPermission, missing,
                    $"Fehlende delegierte Graph-Berechtigung: {string.Join(", ", missing.Select(GraphScopes.ShortName))}.");
        }

        // When this point is reached, every requested scope was either covered by the grant or
        // could not be checked.
        return token;
    }
}
