/*
 * Screen sharing is driven end to end against the shared stub server. Offered registers an agent,
 * opens a session on the operator side, posts an offer, and builds a service whose host answer is
 * fixed. Each test calls CheckOnceAsync, then checks the returned outcome and the signals the
 * server recorded. Offered sets _session and Signals reads it, so Offered must run first.
 */
using Bramero.Agent.Core;

namespace Bramero.Agent.Tests;

/// <summary>Screen sharing as `bramero-agent run` joins it: the signed signaling, the process pipeline running the
/// stand-in capture host, the service; the technician's side is the stand-in server's operator side.</summary>
[Collection("stub")]
public sealed class ScreenShareTests(StubServer stub)
{
    /// <summary>
    /// A minimal SDP offering one receive-only video stream; the accepted-offer test expects the
    /// answer to repeat this m-line with a=sendonly.
    /// </summary>
    private const string Offer = "v=0\r\no=- 1 2 IN IP4 0.0.0.0\r\ns=-\r\nt=0 0\r\nm=video 9 UDP/TLS/RTP/SAVPF 96\r\na=mid:0\r\na=recvonly\r\n";
    /// <summary>
    /// Every poll and CheckOnceAsync call is cancelled after 60 seconds, so a stalled share fails
    /// the test instead of hanging it.
    /// </summary>
    private readonly CancellationToken _limit = new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;
    private string _session = "";

    private async Task<ScreenShareService> Offered(bool share, string sdp = Offer, int monitor = 0)
    {
        var agent = stub.Agent();
        await agent.Service.RegisterAsync("pc-screen");
        _session = (await stub.Operator("/stub/sessions", new { device_id = agent.State.Load().DeviceId, technician_name = "Ana" }))
            .GetProperty("session_id").GetString()!;
        await stub.Operator($"/stub/sessions/{_session}/signals", new { kind = "offer", sdp, monitor });
        return new ScreenShareService(new SignedScreenSignaling(agent.Client, agent.Keys, agent.State),
            new ProcessScreenPipeline(Path.Combine(AppContext.BaseDirectory, "ScreenHost")), new RedactingLog((_, _) => { }))
        {
            // The host's consent is answered at once with the test's choice, so no prompt blocks
            // the run.
            AskHost = (_, _) => Task.FromResult(new HostConsent(share, false)),
        };
    }

    /// <summary>
    /// Each signal becomes "kind reason"; a null reason leaves a trailing space, so an offer reads
    /// "offer ".
    /// </summary>
    private async Task<string[]> Signals() =>
        (await stub.List($"/stub/sessions/{_session}/signals"))
        .Select(s => s.GetProperty("kind").GetString() + " " + s.GetProperty("reason").GetString()).ToArray();

    /// <summary>
    /// Polls every 100 ms until an answer is recorded, so tests act on the stream only after it
    /// started.
    /// </summary>
    private async Task Streaming()
    {
        while (!(await Signals()).Contains("answer ")) await Task.Delay(100, _limit);
    }

    [Fact]
    public async Task AcceptedOffer_SendsTheAnswer_AndATechniciansByeStopsTheStream()
    {
        var share = await Offered(true);
        var outcome = share.CheckOnceAsync(_limit);
        await Streaming();
        // Index 1 assumes the offer is the first signal and the answer the second.
        var answer = (await stub.List($"/stub/sessions/{_session}/signals"))[1].GetProperty("sdp").GetString()!;
        Assert.Contains("m=video 9 UDP/TLS/RTP/SAVPF 96", answer);
        Assert.Contains("a=sendonly", answer);

        await stub.Operator($"/stub/sessions/{_session}/signals", new { kind = "bye", reason = "done" });

        Assert.Equal(ShareOutcome.StoppedByTechnician, await outcome);
    }

    [Fact]
    public async Task DeclinedOffer_SendsByeDeclinedByUser()
    {
        var share = await Offered(false);

        Assert.Equal(ShareOutcome.Declined, await share.CheckOnceAsync(_limit));
        Assert.Equal(["offer ", "bye declined_by_user"], await Signals());
    }

    [Fact]
    public async Task NonSdpOffer_SendsByeUnsupported()
    {
        var share = await Offered(true, sdp: "hola");

        // A non-SDP offer yields a null outcome rather than Declined.
        Assert.Null(await share.CheckOnceAsync(_limit));
        Assert.Equal(["offer ", "bye unsupported"], await Signals());
    }

    [Fact]
    public async Task MissingMonitor_HostExitsNoCapture_AndServerGetsDeclined()
    {
        // Monitor 1 is expected to be missing, which the server sees as a user decline.
        var share = await Offered(true, monitor: 1);

        Assert.Equal(ShareOutcome.Declined, await share.CheckOnceAsync(_limit));
        Assert.Equal(["offer ", "bye declined_by_user"], await Signals());
    }

    [Fact]
    public async Task SessionClosedDuringTheStream_StopsIt()
    {
        var share = await Offered(true);
        var outcome = share.CheckOnceAsync(_limit);
        await Streaming();

        await stub.Operator($"/stub/sessions/{_session}/close");

        Assert.Equal(ShareOutcome.SessionClosed, await outcome);
    }
}
