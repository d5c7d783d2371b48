/*
 * Exercises AgentService against the shared StubServer: enrollment with operator approval,
 * rejection or an unreachable server, direct registration, the run loop stopping on revocation,
 * and key rotation with its recovery. Each test takes a fresh agent from stub.Agent(), and
 * operator actions reach the server through stub.Operator calls on /stub paths. The order inside a
 * test matters: the agent enrolls or registers before the operator acts, and only then does the
 * test wait on the service. The "stub" collection keeps these tests from running in parallel with
 * the other tests that share the server.
 */
using Bramero.Agent.Client;
using Bramero.Agent.Core;
using Bramero.Agent.Protocol;

namespace Bramero.Agent.Tests;

[Collection("stub")]
public sealed class AgentServiceTests(StubServer stub)
{
    /// <summary>
    /// A short poll interval keeps the approval waits quick; the deadline passed next to it bounds
    /// each wait.
    /// </summary>
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(50);

    [Fact]
    public async Task Enroll_ApprovedByOperator_GivesDeviceAndHeartbeats()
    {
        var agent = stub.Agent();
        var enrolled = await agent.Service.EnrollAsync(await stub.Code(), "pc-1");
        await stub.Operator($"/stub/enrollments/{enrolled.EnrollmentId}/approve");

        // The approval is already recorded when the wait starts, so it can end on an early poll;
        // the 10-second deadline only guards against a hang.
        var outcome = await agent.Service.WaitForApprovalAsync(Poll, TimeSpan.FromSeconds(10));

        Assert.Equal(EnrollmentState.Approved, outcome.State);
        Assert.NotNull(outcome.DeviceId);
        Assert.True(agent.Service.IsLinked);
        // The heartbeat's reply carries the protocol's default interval, which shows the new
        // device is accepted.
        Assert.Equal(BrameroProtocol.DefaultHeartbeatIntervalSeconds, (await agent.Service.HeartbeatOnceAsync()).HeartbeatIntervalSeconds);
    }

    [Fact]
    public async Task Enroll_Rejected_WipesLocalIdentity()
    {
        var agent = stub.Agent();
        var enrolled = await agent.Service.EnrollAsync(await stub.Code(), "pc-2");
        await stub.Operator($"/stub/enrollments/{enrolled.EnrollmentId}/reject");

        var outcome = await agent.Service.WaitForApprovalAsync(Poll, TimeSpan.FromSeconds(10));

        // Rejection gives no device id and erases both the local key and the saved enrollment id.
        Assert.Equal(new ApprovalOutcome(EnrollmentState.Rejected, null), outcome);
        Assert.False(agent.Keys.Exists(KeySlot.Current));
        Assert.Null(agent.State.Load().EnrollmentId);
    }

    [Fact]
    public async Task Enroll_ServerUnreachable_ExpiresAtTheDeadline()
    {
        var agent = stub.Agent();
        await agent.Service.EnrollAsync(await stub.Code(), "pc-9");
        // A second service shares the enrolled agent's key store and state but points at port 1 on
        // localhost, so every poll fails in transport.
        var offline = new AgentService(new BrameroAgentClient(stub.Http, new Uri("https://localhost:1")),
                                       agent.Keys, agent.State, new RedactingLog((_, _) => { }), "1.0.0");

        // The 300 ms deadline must end the wait with Expired; the outer 30-second WaitAsync fails
        // the test rather than letting it hang if transport retries ran past the deadline.
        var outcome = await offline.WaitForApprovalAsync(Poll, TimeSpan.FromMilliseconds(300)).WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(new ApprovalOutcome(EnrollmentState.Expired, null), outcome);
        // Expiry wipes the key the enrollment created, the same as rejection.
        Assert.False(agent.Keys.Exists(KeySlot.Current));
    }

    [Fact]
    public async Task Enroll_WrongOrUsedCode_IsInvalidOrExpiredCode()
    {
        var agent = stub.Agent();
        var code = await stub.Code();
        await agent.Service.EnrollAsync(code, "pc-3");

        var wrong = await Assert.ThrowsAsync<AgentApiException>(() => agent.Service.EnrollAsync("ZZZZ-ZZZZ", "pc-3"));
        // The used code is sent in lowercase, so its refusal shows a claimed code is rejected
        // after normalization, not merely for its case; the exception also carries status 400 and
        // the action name.
        var used = await Assert.ThrowsAsync<AgentApiException>(() => agent.Service.EnrollAsync(code.ToLowerInvariant(), "pc-3"));

        Assert.Equal(AgentErrorCode.InvalidOrExpiredCode, wrong.Code);
        Assert.Equal(AgentErrorCode.InvalidOrExpiredCode, used.Code);
        Assert.Equal(400, used.HttpStatus);
        Assert.Equal("enroll", used.Action);
    }

    [Fact]
    public async Task Register_ThenHeartbeat()
    {
        var agent = stub.Agent();
        // Registration links directly, without a code or approval, and the device id it stores
        // begins with dev_.
        await agent.Service.RegisterAsync("pc-4");

        await agent.Service.HeartbeatOnceAsync();

        Assert.StartsWith("dev_", agent.State.Load().DeviceId);
    }

    [Fact]
    public async Task Run_AfterRevocation_StopsRevokedAndWipes()
    {
        var agent = stub.Agent();
        await agent.Service.RegisterAsync("pc-5");
        // The device is revoked before RunAsync starts, so the loop must return Revoked on its
        // own; the 20-second token only caps the test.
        await stub.Operator($"/stub/devices/{agent.State.Load().DeviceId}/revoke");

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        Assert.Equal(StopReason.Revoked, await agent.Service.RunAsync(cts.Token));
        Assert.False(agent.Service.IsLinked);
        Assert.False(agent.Keys.Exists(KeySlot.Current));
    }

    [Fact]
    public async Task Rotate_ChangesFingerprint_AndRetiresTheOldKey()
    {
        var agent = stub.Agent();
        await agent.Service.RegisterAsync("pc-6");
        var deviceId = agent.State.Load().DeviceId!;
        // The old key stays loaded so a heartbeat can be signed with it after the rotation.
        using var old = agent.Keys.Load(KeySlot.Current);

        var fingerprint = await agent.Service.RotateAsync();

        Assert.NotEqual(old.Fingerprint, fingerprint);
        Assert.Equal(fingerprint, agent.State.Load().Fingerprint);
        await agent.Service.HeartbeatOnceAsync();
        // The service's own heartbeat succeeds with the new key, while one signed with the retired
        // key is refused with InvalidSignature, so the server no longer accepts the old key.
        var refused = await Assert.ThrowsAsync<AgentApiException>(() => agent.Client.HeartbeatAsync(deviceId, old, "1.0.0"));
        Assert.Equal(AgentErrorCode.InvalidSignature, refused.Code);
    }

    [Fact]
    public async Task Rotate_ServerErrorAfterActivation_KeepsTheNewKey()
    {
        var agent = stub.Agent();
        await agent.Service.RegisterAsync("pc-7");
        using var old = agent.Keys.Load(KeySlot.Current);
        // Fault injection: the server takes the rotation and then answers server_error, so the
        // reply alone does not tell the agent the new key was accepted.
        await stub.Operator("/stub/faults", new { action = "rotate-key", error = "server_error", after = true });

        var fingerprint = await agent.Service.RotateAsync();

        Assert.NotEqual(old.Fingerprint, fingerprint);
        using var current = agent.Keys.Load(KeySlot.Current);
        Assert.Equal(fingerprint, current.Fingerprint);
        // Despite the error, the new key ends up in Current, Next is empty, and the following
        // heartbeat succeeds with it.
        Assert.False(agent.Keys.Exists(KeySlot.Next));
        await agent.Service.HeartbeatOnceAsync();
    }

    [Fact]
    public async Task RecoverPendingRotation_KeepsATakenKey_DropsAnUntakenOne()
    {
        var agent = stub.Agent();
        await agent.Service.RegisterAsync("pc-8");
        var deviceId = agent.State.Load().DeviceId!;
        // A key saved to Next but never sent to the server imitates a rotation interrupted before
        // its request.
        using var untaken = DeviceKey.Generate();
        agent.Keys.Save(KeySlot.Next, untaken);

        // Recovery drops the untaken Next key and keeps Current, which the heartbeat then
        // confirms.
        await agent.Service.RecoverPendingRotationAsync();

        Assert.False(agent.Keys.Exists(KeySlot.Next));
        await agent.Service.HeartbeatOnceAsync();

        using var current = agent.Keys.Load(KeySlot.Current);
        using var taken = DeviceKey.Generate();
        // This time the server is told of the new key before it is saved to Next, imitating a
        // rotation cut off after the server took it; recovery must promote it and record its
        // fingerprint.
        await agent.Client.RotateKeyAsync(deviceId, current, taken);
        agent.Keys.Save(KeySlot.Next, taken);

        await agent.Service.RecoverPendingRotationAsync();

        using var promoted = agent.Keys.Load(KeySlot.Current);
        Assert.Equal(taken.Fingerprint, promoted.Fingerprint);
        Assert.Equal(taken.Fingerprint, agent.State.Load().Fingerprint);
    }
}
