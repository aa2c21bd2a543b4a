/*
 * Runs three single-instance cases, where Explain builds a message that KeepProcessAlive takes by
 * ref. A second start ends when its peer showed itself and stays alive otherwise.
 */
using DalroLia.App.Services;
using Xunit;

namespace DalroLia.App.Tests.Start;

public sealed class SingleInstanceDecisionTests
{
    [Fact]
    public void SecondStart_EndsWhenTheRunningInstanceShowsItself_OtherwiseOpensItsOwnWindowWithoutReceiving()
    {
        // With the first two flags false and the peer shown, the process is not kept alive.
        var shown = SingleInstanceDecision.Explain(false, false, peerShown: true);
        Assert.False(SingleInstanceDecision.KeepProcessAlive(false, false, peerShown: true, ref shown));

        var silent = SingleInstanceDecision.Explain(false, false, peerShown: false);
        Assert.True(SingleInstanceDecision.KeepProcessAlive(false, false, peerShown: false, ref silent));
        Assert.Contains("ohne Empfang", silent);

        // The first flag true with abandoned true keeps the process alive even though no peer was
        // shown.
        var owner = SingleInstanceDecision.Explain(true, abandoned: true, peerShown: false);
        Assert.True(SingleInstanceDecision.KeepProcessAlive(true, true, false, ref owner));
        Assert.Contains("Empfang", owner);
    }
}
