using System.Text;
using System.Linq;
using System.Text.Json;

namespace DalroLia.Core.Teams;

/// <summary>
/// Delegated Microsoft Graph permission sets the in-app Teams client requests.
///
/// Graph identifies a scope by its fully qualified URL
/// (<c>https://graph.microsoft.com/Chat.ReadWrite</c>) when requesting a token and reports the
/// granted ones by the short name in the token's <c>scp</c> claim.
/// </summary>
public static class GraphScopes
{
    /// <summary>Graph resource prefix every request scope carries.</summary>
    public const string GraphResource = "https://graph.microsoft.com/";

    /// <summary>Sign-in + profile — required for every other call.</summary>
    public const string UserRead = "User.Read";

    /// <summary>Read/send/update/delete <em>own</em> chat messages, create chats with known members,
    /// resend to existing 1:1 chats, read the user's photo.
    /// Deliberately <c>Chat.ReadWrite</c> and not <c>Chats.*</c> or <c>ChatMessage.*.All</c>: those
    /// need admin consent in most tenants, which would make sign-in a hard stop for users that were
    /// never going to hit those code paths.</summary>
    public const string ChatReadWrite = "Chat.ReadWrite";

    /// <summary>Upload and share files (delegated <c>Files.ReadWrite</c> is "my files only"), which
    /// Graph's hostedContents endpoint cannot take directly.</summary>
    public const string FilesReadWrite = "Files.ReadWrite";

    /// <summary>Download message attachments. <c>Files.ReadWrite</c> deliberately cannot follow the
    /// share URL a received attachment carries, and a replied-to chat message arrives without a
    /// content URL at all — both need a tenant-wide read.</summary>
    public const string FilesReadAll = "Files.Read.All";

    /// <summary>Send an email on the user's behalf — required by the email tab's "Als E-Mail senden".</summary>
    public const string MailReadWrite = "Mail.ReadWrite";

    /// <summary>Create calendar events on the signed-in user's own calendar — used by the
    /// department roundup's "Ausstellungen im Kalender vormerken".</summary>
    public const string CalendarsReadWrite = "Calendars.ReadWrite";

    /// <summary>Resource URLs Graph must be asked for.</summary>
    public static readonly IReadOnlyList<string> Base =
        new[] { GraphResource + UserRead, GraphResource + ChatReadWrite };

    /// <summary>
    /// Base plus Files.ReadWrite. It is requested only when a message carries files, so sending
    /// plain text never triggers this consent.
    /// </summary>
    public static readonly IReadOnlyList<string> WithFiles =
        new[] { GraphResource + UserRead, GraphResource + ChatReadWrite, GraphResource + FilesReadWrite };

    /// <summary>
    /// This set does not include Chat.ReadWrite, so a token checked against it does not cover the
    /// chat calls.
    /// </summary>
    public static readonly IReadOnlyList<string> WithCalendar =
        new[] { GraphResource + UserRead, GraphResource + CalendarsReadWrite };

    // ------------------------------------------------------------------ granted-set analysis

    /// <summary>
    /// Broader grants that stand in for a narrower required scope. Encoded explicitly: the naming
    /// is not a usable rule (<c>Calendars.ReadWrite</c> covers <c>.Read</c>, <c>Files.ReadWrite</c>
    /// does not cover <c>.Read.All</c>, and the two chat/mail write scopes behave differently).
    /// </summary>
    private static readonly Dictionary<string, string[]> Implied = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Chat.ReadWrite"] = new[] { "Chat.Read", "Chat.ReadBasic", "Chat.Create", "ChatMessage.Send", "ChatMessage.Read", "ChatMember.ReadWrite", "ChatMember.Read" },
        ["Chat.ReadWrite.All"] = new[] { "Chat.ReadWrite", "Chat.Read", "Chat.ReadBasic" },
        ["Chat.Read"] = new[] { "Chat.ReadBasic", "ChatMessage.Read" },
        ["Files.ReadWrite"] = new[] { "Files.Read" },
        ["Files.ReadWrite.All"] = new[] { "Files.ReadWrite", "Files.Read", "Files.Read.All" },
        ["Files.Read.All"] = new[] { "Files.Read" },
        ["Mail.ReadWrite"] = new[] { "Mail.Read" },
        ["Mail.ReadWrite.All"] = new[] { "Mail.ReadWrite", "Mail.Read" },
        ["Calendars.ReadWrite"] = new[] { "Calendars.Read" },
    };

    /// <summary>Whether <paramref name="granted"/> covers <paramref name="required"/>.</summary>
    public static bool Satisfies(IEnumerable<string> granted, string required)
    {
        // Both sides are reduced to short names, so a requirement given as a full URL still
        // matches the short entries from the scp claim.
        var req = ShortName(required);
        foreach (var g in granted)
        {
            var shortName = ShortName(g);
            if (string.Equals(shortName, req, StringComparison.OrdinalIgnoreCase)) return true;
            // Implications are looked up one level deep and never chained. For example,
            // Chat.ReadWrite.All lists Chat.ReadWrite but not ChatMessage.Send, so a grant of only
            // Chat.ReadWrite.All does not satisfy ChatMessage.Send.
            if (Implied.TryGetValue(shortName, out var covered)
                && covered.Contains(req, StringComparer.OrdinalIgnoreCase))
                return true;
        }
        // An empty granted set always ends here with false.
        return false;
    }

    /// <summary>Scopes Graph actually granted in a token. Reads only the <c>scp</c> claim — the
    /// token's audience is Graph itself, so the rest of the payload is transport freight here.</summary>
    public static IReadOnlyList<string> ReadGrantedScopes(string? accessToken)
    {
        // An empty result means "grants unknown", not "nothing granted". TokenAsync skips the
        // permission check in that case.
        if (string.IsNullOrWhiteSpace(accessToken)) return Array.Empty<string>();
        var parts = accessToken.Split('.');
        // A JWT is header.payload.signature. With fewer than two segments there is no payload to
        // read.
        if (parts.Length < 2) return Array.Empty<string>();
        try
        {
            // The payload is base64url. Mapping '-' to '+' and '_' to '/' turns it into the
            // standard alphabet Convert.FromBase64String accepts.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores the stripped padding to a multiple of 4. A length of 10 gets 2 '=' (giving
            // 12). A length of 12 gets (4 - 0) % 4 = 0, so nothing is added.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            // scp is one space-separated string. If it is missing or not a string, the result is
            // empty. Repeated spaces yield no empty entries.
            return doc.RootElement.TryGetProperty("scp", out var scp) && scp.ValueKind == JsonValueKind.String
                ? scp.GetString()!.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                : Array.Empty<string>();
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {   // malformed or opaque token — analysis is best-effort
            // Only format and JSON errors are absorbed here; any other exception still propagates.
            return Array.Empty<string>();
        }
    }

    /// <summary>Strips the <c>https://graph.microsoft.com/</c> resource prefix a requested scope
    /// carries, leaving the short name used in the token's <c>scp</c> claim and in messages.</summary>
    public static string ShortName(string scope)
    {
        var i = scope.LastIndexOf('/');
        return i < 0 ? scope : scope[(i + 1)..];
    }
}
