using System.Linq;
using Bramero.Agent.Client;

namespace Bramero.Agent.Core;

/// <summary>
/// Respuesta del usuario a una solicitud de visualización: si comparte la pantalla
/// y qué permisos de la sesión concede.
/// </summary>
public sealed record HostConsent(bool Share, bool Control, bool Clipboard = false, bool Files = false);

/// <summary>
/// Vigilancia de sesiones de pantalla y negociación de consentimiento.
/// La captura la realiza el <see cref="IScreenPipeline"/> recibido.
/// </summary>
public sealed class ScreenShareService
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// AskHost gets 5 s less than this, i.e. 80 s. The full 85 s later bounds the wait for the
    /// host's answer.
    /// </summary>
    public static readonly TimeSpan ConsentTimeout = TimeSpan.FromSeconds(85);
    /// <summary>Duración máxima de una transmisión, en segundos.</summary>
    public const int MaxSeconds = 600;
    /// <summary>
    /// Length counts chars, not UTF-8 bytes.
    /// </summary>
    public const int MaxOfferBytes = 16 * 1024;
    /// <summary>
    /// When no answer came, this host exit code is reported as declined_by_user rather than
    /// capture_failed.
    /// </summary>
    public const int ExitNoCapture = 4;

    private readonly IScreenSignaling _signaling;
    private readonly IScreenPipeline _pipeline;
    private readonly TimeProvider _time;
    private readonly IAgentLog _log;
    private readonly Dictionary<string, long> _cursor = new();
    private IScreenRun? _current;
    /// <summary>
    /// Volatile because StopCurrent is called from the user's shortcut, outside the share flow.
    /// </summary>
    private volatile bool _userStopped;

    public ScreenShareService(IScreenSignaling signaling, IScreenPipeline pipeline, IAgentLog log, TimeProvider? time = null)
    {
        _signaling = signaling;
        _pipeline = pipeline;
        _log = log;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Consentimiento explícito del usuario, con los permisos concretos que pide la sesión.
    /// </summary>
    public Func<ScreenSession, CancellationToken, Task<HostConsent>>? AskHost { get; set; }

    /// <summary>Detiene la transmisión en curso de forma inmediata (atajo de teclado del usuario).</summary>
    public void StopCurrent()
    {
        _userStopped = true;
        _current?.Stop();
    }

    /// <summary>Estado legible para el usuario.</summary>
    public event Action<string>? Status;

    /// <summary>Si hay una transmisión activa y quién la pidió (para que el usuario lo sepa de un vistazo).</summary>
    public event Action<bool, string>? Streaming;

    public async Task RunAsync(CancellationToken ct)
    {
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await CheckOnceAsync(ct);
                // Only Backoff and WaitRateLimit failures are retried. Any other exception ends
                // RunAsync.
                attempt = 0;
                await Task.Delay(PollInterval, _time, ct);
            }
            catch (AgentApiException ex) when (RetryPolicy.Classify(ex.Code) is FailureAction.Backoff or FailureAction.WaitRateLimit)
            {
                var wait = ex.Code == AgentErrorCode.RateLimited
                    ? RetryPolicy.RateLimitWait
                    : RetryPolicy.Backoff(attempt++);
                _log.Warn($"screen: {ex.Action} {ex.Code}, reintento en {wait.TotalSeconds:0} s");
                await Task.Delay(wait, _time, ct);
            }
        }
    }

    /// <summary>Una pasada de vigilancia. Devuelve el resultado si hubo una oferta con la que resolver.</summary>
    public async Task<ShareOutcome?> CheckOnceAsync(CancellationToken ct)
    {
        foreach (var session in await _signaling.SessionsAsync(ct))
        {
            // A session with no cursor yet starts from 0.
            var after = _cursor.GetValueOrDefault(session.SessionId);
            var signals = await _signaling.PollAsync(session.SessionId, after, ct);
            if (signals.Count == 0) continue;
            // The cursor moves before the offer is checked, so a rejected or superseded offer is
            // never seen again.
            _cursor[session.SessionId] = signals[^1].Id;

            // Solo cuenta la oferta más reciente y solo si no se avisó de su cierre después:
            // las antiguas ya no tienen técnico detrás de la sesión.
            int lastOffer = -1;
            for (var i = signals.Count - 1; i >= 0; i--)
                if (signals[i].Kind == "offer") { lastOffer = i; break; }
            if (lastOffer < 0 || signals.Skip(lastOffer + 1).Any(m => m.Kind == "bye")) continue;

            var offer = signals[lastOffer];
            // Se rechaza lo que no parece una oferta SDP o excede el tamaño admitido.
            if (string.IsNullOrEmpty(offer.Sdp) || offer.Sdp.Length > MaxOfferBytes ||
                !offer.Sdp.StartsWith("v=0", StringComparison.Ordinal))
            {
                _log.Warn("screen: oferta no válida en sesión " + session.SessionId);
                await Bye(session.SessionId, "unsupported", ct);
                continue;
            }
            // Only the first session with a usable offer is served. The rest wait for the next
            // pass.
            return await ShareAsync(session, offer.Sdp, offer.Monitor, ct);
        }
        return null;
    }

    private async Task<ShareOutcome> ShareAsync(ScreenSession s, string offerSdp, int monitor, CancellationToken ct)
    {
        // Only the sanitized name reaches logs, the status line and the host's arguments.
        var who = SanitizeName(s.TechnicianName);
        _log.Info($"screen: solicitud de visualización en sesión {s.SessionId} (técnico: {who})");
        Status?.Invoke("El técnico «" + who + "» solicita ver tu pantalla. Responde en esta ventana.");
        if (s.RemoteControl)
            _log.Info("screen: la sesión incluye permiso de control remoto; se pedirá consentimiento aparte");

        // Without AskHost there is no prompt, and the session's requested permissions are used as
        // they are.
        bool control = s.RemoteControl, clipboard = s.Clipboard, files = s.Files;
        if (AskHost is not null)
        {
            // El consentimiento no puede prolongar la sesión más allá de lo que el servidor aún admite.
            using var askCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            askCts.CancelAfter(ConsentTimeout - TimeSpan.FromSeconds(5));
            HostConsent consent;
            try
            {
                consent = await AskHost(s, askCts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A consent timeout counts as a refusal. Cancellation by the caller propagates
                // instead.
                consent = new HostConsent(false, false);
            }
            if (!consent.Share)
            {
                _log.Info("screen: el usuario rechazó compartir la pantalla");
                await Bye(s.SessionId, "declined_by_user", ct);
                return ShareOutcome.Declined;
            }
            // Each permission needs both the session's request and the user's consent.
            control = s.RemoteControl && consent.Control;
            clipboard = s.Clipboard && consent.Clipboard;
            files = s.Files && consent.Files;
        }

        // This is reset per run, so an earlier user stop does not label this one.
        _userStopped = false;
        using var run = _pipeline.Start(offerSdp, who, MaxSeconds, control, clipboard, files, monitor);
        _current = run;
        try
        {
            // Se espera la respuesta, la salida del proceso o el fin del plazo, lo que ocurra antes.
            var consentDeadline = Task.Delay(ConsentTimeout, _time, ct);
            var first = await Task.WhenAny(run.Answer, run.Exited, consentDeadline);
            // Cancellation wins over whichever task finished first.
            ct.ThrowIfCancellationRequested();

            // A null answer, meaning the host closed its output, falls through to the no-answer
            // branch.
            if (run.Answer.IsCompletedSuccessfully && run.Answer.Result is { } answerSdp)
            {
                await _signaling.SendAsync(s.SessionId, "answer",
                    new Dictionary<string, string> { ["type"] = "answer", ["sdp"] = answerSdp }, ct);
                _log.Info("screen: transmisión activa en sesión " + s.SessionId);
                Status?.Invoke("TRANSMISIÓN ACTIVA. Pulsa Ctrl+C para detenerla al instante.");
                Streaming?.Invoke(true, who);
                while (true)
                {
                    var tick = Task.Delay(PollInterval, _time, ct);
                    await Task.WhenAny(run.Exited, tick);
                    ct.ThrowIfCancellationRequested();
                    if (run.Exited.IsCompleted) break;

                    // Se mira el canal mientras dura la transmisión; un fallo transitorio
                    // de lectura no la detiene.
                    IReadOnlyList<ScreenSignal> live;
                    try
                    {
                        // The poll reuses the same cursor CheckOnceAsync advanced, so signals seen
                        // here are not seen again on the next pass.
                        live = await _signaling.PollAsync(s.SessionId, _cursor.GetValueOrDefault(s.SessionId), ct);
                    }
                    catch (AgentApiException ex) when (ex.Code == AgentErrorCode.SessionClosed)
                    {
                        run.Stop();
                        _log.Info("screen: la sesión ya no está autorizada; transmisión detenida");
                        return ShareOutcome.SessionClosed;
                    }
                    catch (AgentApiException ex) when (RetryPolicy.Classify(ex.Code) == FailureAction.Backoff)
                    {
                        // Transient poll errors wait for the next tick. Other codes propagate, and
                        // disposing run stops the host.
                        continue;
                    }
                    if (live.Count > 0) _cursor[s.SessionId] = live[^1].Id;
                    // A new offer also ends this run. Only one offer is served per session at a
                    // time.
                    if (live.Any(m => m.Kind == "bye" || m.Kind == "offer"))
                    {
                        run.Stop();
                        _log.Info("screen: el técnico cerró la visualización");
                        return ShareOutcome.StoppedByTechnician;
                    }
                }
                var exit = await run.Exited;
                // Exit 0 or a user stop is reported as stopped_by_user. Any other exit code is
                // reported as capture_failed.
                await Bye(s.SessionId, exit == 0 || _userStopped ? "stopped_by_user" : "capture_failed", ct);
                _log.Info($"screen: transmisión terminada (salida {exit})");
                return exit == 0 || _userStopped ? ShareOutcome.StoppedByTechnician : ShareOutcome.Failed;
            }

            // No se llegó a contestar: el host se detiene y el servidor cierra la sesión con causa propia.
            run.Stop();
            // -1 means the host had not exited when the wait ended.
            var code = run.Exited.IsCompleted ? run.Exited.Result : -1;
            var reason = ReferenceEquals(first, consentDeadline) || code == ExitNoCapture
                ? "declined_by_user" : "capture_failed";
            _log.Info($"screen: sin respuesta (salida {code}) → {reason}");
            await Bye(s.SessionId, reason, ct);
            return reason == "declined_by_user" ? ShareOutcome.Declined : ShareOutcome.Failed;
        }
        catch (OperationCanceledException)
        {
            run.Stop();
            // CancellationToken.None lets the bye still go out after the caller cancelled.
            await Bye(s.SessionId, "stopped_by_user", CancellationToken.None);
            throw;
        }
        finally { _current = null; Streaming?.Invoke(false, who); Status?.Invoke("Pantalla no compartida."); }
    }

    /// <summary>
    /// Only AgentApiException is swallowed, so a failed bye never masks the share outcome.
    /// </summary>
    private async Task Bye(string sessionId, string reason, CancellationToken ct)
    {
        try
        {
            await _signaling.SendAsync(sessionId, "bye",
                new Dictionary<string, string> { ["reason"] = reason }, ct);
        }
        catch (AgentApiException ex)
        {
            _log.Warn($"screen: bye no enviado ({ex.Code})");
        }
    }

    /// <summary>
    /// Lo que lee el usuario en el aviso del sistema: solo letras, dígitos y separadores
    /// habituales, sin espacios sobrantes y con tope. Un nombre con saltos de línea o de
    /// control permitiría confundir al usuario sobre quién solicita ver su pantalla.
    /// </summary>
    public static string SanitizeName(string? s)
    {
        // The 60-char limit applies before Trim, so the result can be shorter. "Tech\nSupport"
        // becomes "TechSupport", and an empty result falls back to "técnico".
        var cleaned = new string((s ?? "").Where(c => char.IsLetterOrDigit(c)
            || c is ' ' or '-' or '.' or '@' or '_').Take(60).ToArray()).Trim();
        return cleaned.Length > 0 ? cleaned : "técnico";
    }
}
