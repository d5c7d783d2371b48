/*
 * Manages the device's identity with the agent API: enrollment with approval polling or direct
 * registration, signed heartbeats, and key rotation. Keys are kept in an IKeyStore with Current
 * and Next slots, and identity fields in an IStateStore. WipeLocal clears both together whenever
 * the identity becomes unusable. A linked agent results from EnrollAsync followed by
 * WaitForApprovalAsync, or from RegisterAsync alone. RunAsync then calls HeartbeatOnceAsync in a
 * loop. RotateAsync stages a new key in Next and Commit promotes it, while
 * RecoverPendingRotationAsync settles a Next key left behind by an interrupted rotation.
 */
using Bramero.Agent.Client;
using Bramero.Agent.Protocol;

namespace Bramero.Agent.Core;

/// <summary>
/// Result of WaitForApprovalAsync. DeviceId is set only for Approved. For rejected, expired or
/// timed-out enrollments it is null and the local identity has already been wiped.
/// </summary>
public sealed record ApprovalOutcome(
    EnrollmentState State,      // Approved | Rejected | Expired
    string? DeviceId);

public sealed class AgentService
{
    private readonly BrameroAgentClient _client;
    private readonly IKeyStore _keys;
    private readonly IStateStore _state;
    private readonly IAgentLog _log;
    private readonly string _agentVersion;
    private readonly TimeProvider _time;

    public AgentService(BrameroAgentClient client, IKeyStore keys, IStateStore state,
                        IAgentLog log, string agentVersion, TimeProvider? time = null)
    {
        _client = client; _keys = keys; _state = state; _log = log;
        _agentVersion = agentVersion;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Needs both a stored DeviceId and a Current key, so it stays false after EnrollAsync alone
    /// until approval fills in DeviceId.
    /// </summary>
    public bool IsLinked => _state.Load().DeviceId is not null && _keys.Exists(KeySlot.Current);

    /// <summary>Generar el par de claves local; la clave privada no sale nunca de
    /// este proceso. El estado solo se persiste tras la respuesta del servidor.</summary>
    public async Task<EnrollResult> EnrollAsync(string code, string hostname, CancellationToken ct = default)
    {
        // Any previous identity, including a staged Next key, is discarded first. If the server
        // call below throws, the agent is left unlinked with nothing stored.
        WipeLocal();
        using var key = DeviceKey.Generate();
        var result = await _client.EnrollAsync(code, key, hostname, _agentVersion, ct);

        // Key and state are written only after the server accepts. The state carries EnrollmentId
        // but no DeviceId yet.
        _keys.Save(KeySlot.Current, key);
        _state.Save(new AgentState
        {
            EnrollmentId = result.EnrollmentId,
            Fingerprint = result.Fingerprint,
            KeyCreatedAt = _time.GetUtcNow(),
        });
        _log.Info($"enroll: claimed enrollment={result.EnrollmentId} fingerprint={result.Fingerprint}");
        return result;
    }

    /// <summary>Registro directo sin aprobación; guarda device_id + fingerprint.</summary>
    public async Task RegisterAsync(string hostname, CancellationToken ct = default)
    {
        WipeLocal();
        using var key = DeviceKey.Generate();
        // Unlike enrollment, the server returns the device id at once, so the saved state is
        // immediately linked.
        var (deviceId, fingerprint) = await _client.RegisterAsync(key, hostname, _agentVersion, ct);

        _keys.Save(KeySlot.Current, key);
        _state.Save(new AgentState
        {
            DeviceId = deviceId,
            Fingerprint = fingerprint,
            KeyCreatedAt = _time.GetUtcNow(),
        });
        _log.Info($"register: device={deviceId} fingerprint={fingerprint}");
    }

    /// <summary>Polling hasta aprobación, rechazo, expiración o timeout,
    /// con el intervalo indicado.</summary>
    public async Task<ApprovalOutcome> WaitForApprovalAsync(TimeSpan pollInterval, TimeSpan timeout,
                                                            CancellationToken ct = default)
    {
        var state = _state.Load();
        if (state.EnrollmentId is null) throw new InvalidOperationException("No pending enrollment.");
        var deadline = _time.GetUtcNow() + timeout;

        while (true)
        {
            EnrollStatus status;
            // The key is reloaded on every pass and disposed at the end of that iteration by the
            // using declaration.
            using var key = _keys.Load(KeySlot.Current);
            try
            {
                status = await _client.EnrollStatusAsync(state.EnrollmentId, key, ct);
            }
            catch (AgentApiException ex) when (RetryPolicy.Classify(ex.Code) == FailureAction.Backoff)
            {
                // Errors that RetryPolicy classifies as Backoff keep polling until the deadline.
                // Reaching the deadline is reported as Expired and wipes the pending enrollment.
                _log.Warn($"enroll-status: {ex.Code}, reintentando");
                if (_time.GetUtcNow() >= deadline)
                {
                    WipeLocal();
                    return new ApprovalOutcome(EnrollmentState.Expired, null);
                }
                await Task.Delay(pollInterval, _time, ct);
                continue;
            }
            catch (AgentApiException ex) when (ex.Code == AgentErrorCode.UnknownEnrollment)
            {
                // The server no longer knows this enrollment, so the local key and pending state
                // are useless.
                WipeLocal();
                return new ApprovalOutcome(EnrollmentState.Expired, null);
            }

            switch (status.State)
            {
                case EnrollmentState.Approved:
                    // Only here does the state gain DeviceId, which lets IsLinked and
                    // RequireLinked succeed.
                    _state.Save(state with { DeviceId = status.DeviceId });
                    _log.Info($"enroll-status: approved device={status.DeviceId}");
                    return new ApprovalOutcome(status.State, status.DeviceId);
                case EnrollmentState.Rejected or EnrollmentState.Expired:
                    _log.Warn($"enroll-status: {status.State}; identidad local borrada");
                    WipeLocal();
                    return new ApprovalOutcome(status.State, null);
                default:
                    // Pending or any other state: the local timeout is treated like server expiry.
                    // With a 60 s timeout and a 10 s interval, roughly six polls run before this
                    // check returns Expired.
                    if (_time.GetUtcNow() >= deadline)
                    {
                        WipeLocal();
                        return new ApprovalOutcome(EnrollmentState.Expired, null);
                    }
                    await Task.Delay(pollInterval, _time, ct);
                    // break leaves only the switch, so the while loop polls again.
                    break;
            }
        }
    }

    /// <summary>Un ciclo de heartbeat firmado con la clave actual.</summary>
    public async Task<HeartbeatResult> HeartbeatOnceAsync(CancellationToken ct = default)
    {
        var state = RequireLinked();

        using var key = _keys.Load(KeySlot.Current);
        try
        {
            return await _client.HeartbeatAsync(state.DeviceId!, key, _agentVersion, ct);
        }
        catch (AgentApiException ex) when (ex.Code == AgentErrorCode.DeviceRevoked)
        {
            // A revoked identity cannot be reused, so it is wiped before rethrowing. RunAsync
            // receives the same exception and picks its stop reason through RetryPolicy.
            _log.Warn("heartbeat: device_revoked; identidad local borrada");
            WipeLocal();
            throw;
        }
    }

    /// <summary>Cadencia y reintentos: bucle de heartbeat hasta cancelación o
    /// código terminal (revocado, revinculación o error fatal).</summary>
    public async Task<StopReason> RunAsync(CancellationToken ct)
    {
        // Consecutive failures feed the backoff and are reset by any successful heartbeat.
        var consecutiveFailures = 0;
        while (!ct.IsCancellationRequested)
        {
            TimeSpan delay;
            try
            {
                var outcome = await HeartbeatOnceAsync(ct);
                if (consecutiveFailures > 0) _log.Info("heartbeat: conexión recuperada");
                consecutiveFailures = 0;
                // The interval reported by the server sets the wait before the next heartbeat.
                delay = RetryPolicy.HeartbeatDelay(outcome.HeartbeatIntervalSeconds);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return StopReason.Cancelled; }
            catch (AgentApiException ex)
            {
                // The failure class decides between stopping with a reason and waiting to retry.
                // Exceptions of other types are not caught here and escape RunAsync.
                var action = RetryPolicy.Classify(ex.Code);
                switch (action)
                {
                    case FailureAction.WipeAndStop: return StopReason.Revoked;
                    case FailureAction.Relink:
                        _log.Error($"heartbeat: {ex.Code}; vuelve a vincular el equipo");
                        return StopReason.Relink;
                    case FailureAction.Stop:
                        _log.Error($"heartbeat: {ex.Code}");
                        return StopReason.Fatal;
                    case FailureAction.WaitRateLimit:
                        delay = RetryPolicy.RateLimitWait; // no suma al backoff
                        break;
                    default:
                        // Post-increment passes the count before this failure, so the first
                        // failure uses Backoff(0), the second Backoff(1), and so on.
                        delay = RetryPolicy.Backoff(consecutiveFailures++);
                        break;
                }
                _log.Warn($"heartbeat: {ex.Code}; siguiente intento en {delay.TotalSeconds:0} s");
            }

            // Cancellation during the wait returns at once instead of sleeping out the delay.
            try { await Task.Delay(delay, _time, ct); }
            catch (OperationCanceledException) { return StopReason.Cancelled; }
        }
        return StopReason.Cancelled;
    }

    /// <summary>Rotación clave-sobre-clave. Si el servidor responde con error
    /// tras haber podido activar la clave nueva, un heartbeat firmado con ella
    /// decide si la rotación quedó hecha; si no, la clave nueva se descarta.</summary>
    public async Task<string> RotateAsync(CancellationToken ct = default)
    {
        var state = RequireLinked();

        using var current = _keys.Load(KeySlot.Current);
        using var next = DeviceKey.Generate();
        // The new key is stored in Next before the server call, so a crash mid-rotation leaves it
        // on disk for RecoverPendingRotationAsync.
        _keys.Save(KeySlot.Next, next);

        try
        {
            var fingerprint = await _client.RotateKeyAsync(state.DeviceId!, current, next, ct);
            Commit(state, fingerprint);
            return fingerprint;
        }
        catch (AgentApiException ex) when (ex.Code == AgentErrorCode.DeviceRevoked)
        {
            WipeLocal();
            throw;
        }
        catch (AgentApiException ex) when (ex.Code is AgentErrorCode.ServerError or AgentErrorCode.ServiceUnavailable)
        {
            // If this heartbeat succeeds, the rotation is committed. If it fails with an API
            // error, the staged key is dropped and that second error, not the original one, is
            // rethrown.
            try
            {
                await _client.HeartbeatAsync(state.DeviceId!, next, _agentVersion, ct);
                Commit(state, next.Fingerprint);
                _log.Warn("rotate-key: respuesta perdida, la clave nueva está activa");
                return next.Fingerprint;
            }
            catch (AgentApiException)
            {
                _keys.Delete(KeySlot.Next);
                throw;
            }
        }
        catch
        {
            // Any other failure, cancellation included, discards the staged key and leaves Current
            // untouched.
            _keys.Delete(KeySlot.Next);
            throw;
        }
    }

    /// <summary>Recuperación tras un cierre inesperado: solo corre con la clave pendiente todavía en
    /// disco. Un heartbeat aceptado con ella la confirma como actual; un
    /// signature_mismatch indica que el servidor no la activó y se descarta.</summary>
    public async Task RecoverPendingRotationAsync(CancellationToken ct = default)
    {
        // Nothing to do unless a staged key exists and the device is linked.
        if (!_keys.Exists(KeySlot.Next)) return;
        var state = _state.Load();
        if (state.DeviceId is null) return;

        using var next = _keys.Load(KeySlot.Next);
        try
        {
            await _client.HeartbeatAsync(state.DeviceId, next, _agentVersion, ct);
            Commit(_state.Load(), next.Fingerprint);
        }
        catch (AgentApiException ex) when (ex.Code == AgentErrorCode.InvalidSignature)
        {
            // Only InvalidSignature discards the key. Other errors propagate and leave Next in
            // place for a later attempt.
            _keys.Delete(KeySlot.Next);
        }
    }

    public void WipeLocal()
    {
        // Clears both key slots and the state, so IsLinked becomes false afterwards.
        _keys.Delete(KeySlot.Next);
        _keys.Delete(KeySlot.Current);
        _state.Delete();
    }

    /// <summary>
    /// Promotes the staged key in the store, then saves the given state with the new fingerprint
    /// and a fresh KeyCreatedAt. DeviceId and EnrollmentId are carried over unchanged.
    /// </summary>
    private void Commit(AgentState state, string fp)
    {
        _keys.Promote();
        _state.Save(state with
        {
            Fingerprint = fp,
            KeyCreatedAt = _time.GetUtcNow(),
        });
        _log.Info($"rotate-key: rotated fingerprint={fp}");
    }

    private AgentState RequireLinked()
    {
        var state = _state.Load();
        // Both a DeviceId and a Current key are required. Otherwise the caller gets an
        // InvalidOperationException.
        if (state.DeviceId is null || !_keys.Exists(KeySlot.Current))
            throw new InvalidOperationException("El equipo no está vinculado.");
        return state;
    }
}
