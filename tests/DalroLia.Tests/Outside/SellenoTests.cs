/*
 * Drives the today client, board builder, resource opener and browser-ticket client against an
 * in-process HTTP handler that holds a scripted day and records the tickets and requests it
 * receives. The first test sends one day of JSON through the client, deserializes it with
 * snake_case options and builds the board. It then opens the due task and expects a single task
 * ticket and a launch URL built from it. The second test points both clients at a plain-http
 * address and expects each to refuse before any request reaches the handler.
 */
using System.Text.Json;
using DalroLia.Core.Selleno;
using DalroLia.Infrastructure.Selleno;
using DalroLia.Stubs;
using Xunit;

namespace DalroLia.Tests.Outside;

/// <summary>Selleno's today board and a resource opened through a browser ticket, against the Selleno stand-in.</summary>
public sealed class SellenoTests
{
    private const string Base = "https://schule.selleno.test";
    /// <summary>
    /// The same token is set on the handler and passed to every call, so requests that carry it are
    /// accepted.
    /// </summary>
    private const string Token = "shp_live_4kT9wQ2mZx";
    /// <summary>
    /// Given to the handler, to SellenoTodayClient and to SellenoBoard.Build, so the scripted day,
    /// the requested day and the board's day all match.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 3, 10);

    /// <summary>How SellenoSyncService reads the today answer (snake_case).</summary>
    private static readonly JsonSerializerOptions SnakeCase = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// xUnit builds a new class instance for each fact, so each test gets its own handler and
    /// recorded tickets and requests never carry over.
    /// </summary>
    private readonly SellenoStandIn _selleno = new() { Token = Token, Today = Today };

    [Fact]
    public async Task TodaysTasksTimetableAndGrades_FillTheBoard_AndATaskOpensThroughABrowserTicket()
    {
        // Scripts one school day with one lesson, one task due today and two grades; the grade
        // texts keep their decimal comma as raw strings.
        _selleno.SetDay(Today, """
            {
              "api_version": "1", "date": "2026-03-10", "is_school_day": true,
              "user": { "type": "student", "display_name": "Mia Berg", "class_name": "7b" },
              "lessons": [ { "id": "l-1", "period": "1", "start": "08:00", "end": "08:45", "subject": "Mathematik", "room": "R12", "state": "next", "date": "2026-03-10" } ],
              "tasks_due_today": { "count": 1, "items": [ { "id": "t-17", "title": "Bruchrechnen Blatt 3", "subject": "Mathematik", "due": "2026-03-10", "link": "https://schule.selleno.test/app/tasks/17/" } ] },
              "grades": { "subjects": [ { "id": "g-1", "name": "Deutsch", "current_grade": "2", "source": "calculated" }, { "id": "g-2", "name": "Englisch", "current_grade": "2,5", "source": "calculated" } ] }
            }
            """);

        // TodayUri with a null second argument builds the today endpoint from Base, and the
        // request goes through the handler carrying the token.
        var answer = await new SellenoTodayClient(new HttpClient(_selleno), Today).GetAsync(SellenoLinks.TodayUri(Base, null), Token);
        // Failure is used as the assertion message, so a failed call reports its reason.
        Assert.True(answer.Ok, answer.Failure.ToString());
        // Body is read with the same snake_case options the sync service uses, so keys such as
        // is_school_day and tasks_due_today bind to the snapshot.
        var board = SellenoBoard.Build(JsonSerializer.Deserialize<SellenoTodaySnapshot>(answer.Body!, SnakeCase)!, Today);

        // Sections are found by key, and Assert.Single fails unless the section has exactly one
        // row.
        Assert.Equal("Mathematik", Assert.Single(board.Sections.Single(s => s.Key == "lessons").Rows).Subject);
        var task = Assert.Single(board.Sections.Single(s => s.Key == "tasks-due").Rows);
        Assert.Equal("Bruchrechnen Blatt 3", task.Title);
        // Both grades come through in scripted order with their text unchanged.
        Assert.Equal(["2", "2,5"], board.Sections.Single(s => s.Key == "grades").Rows.Select(r => r.GradeText));

        var open = new SellenoResourceOpen();
        // The ticket client is disposed right after the open, and the assertions below read only
        // what the handler and the opener recorded.
        using (var tickets = new SellenoBrowserTicketClient(Base, _selleno))
            Assert.True(await open.OpenResourceAsync(task.Resource, tickets, Token));
        var ticket = Assert.Single(_selleno.Tickets);
        // The task row's resource becomes a ticket of kind task for the scripted item id.
        Assert.Equal(("task", "t-17"), (ticket.Resource, ticket.Id));
        Assert.Equal($"{Base}/app/launch/?ticket={ticket.Ticket}", open.WebViewUrl);
    }

    [Fact]
    public async Task AnAddressWithoutHttps_IsRefused_AndNeverSent()
    {
        var plain = await new SellenoTodayClient(new HttpClient(_selleno), Today)
            .GetAsync(new Uri("http://schule.selleno.test/app/api/v1/today/"), Token);
        Assert.Equal(SellenoHttpFailure.NotHttps, plain.Failure);
        Assert.StartsWith("Nur eine https-Adresse", SellenoHttpText.Format(plain, Token));

        using var tickets = new SellenoBrowserTicketClient("http://schule.selleno.test", _selleno);
        var ticket = await tickets.RequestTaskAsync("t-17", Token);
        // The ticket client refuses when the request is made, not when it is constructed, and
        // returns Ok false with its own message.
        Assert.Equal((false, "Nur eine https-Adresse für das Selleno-Ticket."), (ticket.Ok, ticket.Message));
        // Requests is empty, so neither the today client nor the ticket client reached the
        // handler.
        Assert.Empty(_selleno.Requests);
    }
}
