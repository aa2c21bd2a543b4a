/*
 * Starts the automation runner from the app's container with a demo thread snoozed until a minute
 * ago. It waits at most thirty seconds for SnoozeWoke, which must carry exactly that thread. It
 * then checks that the briefing's first-launch flag can be consumed once per day.
 */
using DalroLia.Core.Automation;
using DalroLia.Core.Email;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DalroLia.App.Tests.Jobs;

/// <summary>The background parts the start runs, taken from App's container as the start takes them.</summary>
public sealed class StartBackgroundTests
{
    [Fact]
    public async Task AutomationRunner_WakesADueSnoozedThread_AndTheMorningBriefingIsDueOncePerDay()
    {
        using var app = await AppRun.StartAsync();
        var account = await DemoAccount.AddAndSyncAsync(app.Services);
        var thread = (await app.Services.GetRequiredService<IEmailInboxService>().GetThreadsAsync(account.Id))[0];
        // A wake time one minute in the past makes the snooze already due when the runner starts.
        await app.Services.GetRequiredService<ISnoozeService>().SnoozeAsync(thread.Id, DateTimeOffset.UtcNow.AddMinutes(-1));

        var runner = app.Services.GetRequiredService<AutomationRunner>();
        // TrySetResult tolerates the event firing more than once, so a repeat wake cannot throw
        // inside the runner.
        var woke = new TaskCompletionSource<IReadOnlyList<NewMailInfo>>();
        runner.SnoozeWoke += (_, mails) => woke.TrySetResult(mails);
        runner.Start();
        // The delay bounds the wait, so a runner that never raises the event ends the test instead
        // of hanging it.
        var done = await Task.WhenAny(woke.Task, Task.Delay(TimeSpan.FromSeconds(30)));
        // The runner is disposed before the asserts, so it is stopped even when the wait timed
        // out.
        await runner.DisposeAsync();
        Assert.Same(woke.Task, done);
        Assert.Equal(thread.Id, Assert.Single(woke.Task.Result).ThreadId);

        var briefing = app.Services.GetRequiredService<IBriefingService>();
        Assert.True(await briefing.ConsumeFirstLaunchAsync(DateTimeOffset.Now));
        // A second call on the same day gives false, and a call one day later gives true again.
        Assert.False(await briefing.ConsumeFirstLaunchAsync(DateTimeOffset.Now));
        Assert.True(await briefing.ConsumeFirstLaunchAsync(DateTimeOffset.Now.AddDays(1)));
    }
}
