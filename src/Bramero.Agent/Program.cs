/*
 * Command-line front end of the agent. It checks the command and its argument count, reads
 * BRAMERO_URL and the data folder, wires the client, key store and state store into AgentService,
 * and runs exactly one command. Exit codes are 2 for usage or configuration errors, 1 for
 * refusals, failures and cancellation, and 0 for success. Ctrl+C is routed either to the current
 * screen transmission or to the shared cancellation token.
 */
using Bramero.Agent.Client;
using Bramero.Agent.Core;

// bramero-agent: vincula este equipo con el servidor de Bramero y lo mantiene en contacto.
const string Usage = "uso: bramero-agent link CÓDIGO | register | run | rotate-key | status | unlink | update";

var command = args.FirstOrDefault();
// "link" needs exactly two arguments (the command and its code) and every other command needs
// exactly one. For example, "link" alone or "status x" prints the usage and returns 2.
if (command is not ("link" or "register" or "run" or "rotate-key" or "status" or "unlink" or "update")
    || args.Length != (command == "link" ? 2 : 1))
{
    Console.Error.WriteLine(Usage);
    return 2;
}
// Only an absolute URI is required here, and its scheme is not checked.
if (!Uri.TryCreate(Environment.GetEnvironmentVariable("BRAMERO_URL"), UriKind.Absolute, out var baseUrl))
{
    Console.Error.WriteLine("Falta BRAMERO_URL, la dirección https del servidor.");
    return 2;
}
var data = Environment.GetEnvironmentVariable("BRAMERO_DATA") is { Length: > 0 } dir
    ? dir
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenleRen");
// Three version components are kept, such as 1.4.2.
var version = typeof(AgentService).Assembly.GetName().Version!.ToString(3);

var log = new RedactingLog((level, line) => Console.Error.WriteLine($"{level} {line}"));
using var http = new HttpClient();
var client = new BrameroAgentClient(http, baseUrl);
var keys = new FileKeyStore(data);
var state = new FileStateStore(Path.Combine(data, "state.json"));
var agent = new AgentService(client, keys, state, log, version);
using var cts = new CancellationTokenSource();
ScreenShareService? share = null;
// The Ctrl+C handler and the run command share this flag, which the Streaming event updates.
var streaming = false;
// Ctrl+C durante una transmisión la corta al instante; si no, detiene el agente.
Console.CancelKeyPress += (_, e) =>
{
    // Cancelling the default termination keeps the process alive, so the cancellation can unwind
    // normally.
    e.Cancel = true;
    // share is set whenever streaming can be true, because only its Streaming event turns the flag
    // on.
    if (streaming) share!.StopCurrent();
    else cts.Cancel();
};

try
{
    switch (command)
    {
        case "link":
            var enrolled = await agent.EnrollAsync(args[1], Environment.MachineName, cts.Token);
            Console.WriteLine($"Huella de este equipo: {enrolled.Fingerprint}. Compárala en la web y aprueba el enlace.");
            // Polls every two seconds and waits no longer than the enrollment has left. For
            // example, 14 minutes before ExpiresAt gives a 14-minute limit.
            var outcome = await agent.WaitForApprovalAsync(TimeSpan.FromSeconds(2), enrolled.ExpiresAt - DateTimeOffset.UtcNow, cts.Token);
            if (outcome.State != EnrollmentState.Approved)
            {
                Console.WriteLine($"Enlace no completado: {outcome.State}.");
                return 1;
            }
            Console.WriteLine($"Enlace aprobado. Dispositivo {outcome.DeviceId}.");
            return 0;
        case "register":
            await agent.RegisterAsync(Environment.MachineName, cts.Token);
            Console.WriteLine($"Registrado. {Identity()}");
            return 0;
        case "run":
            // A rotation left half done is finished before the agent starts running.
            await agent.RecoverPendingRotationAsync(cts.Token);
            // Linking to cts means Ctrl+C stops the screen loop too. It can also be stopped on its
            // own once the agent loop returns.
            using (var stopScreen = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
            {
                var screen = Task.CompletedTask;
                if (Environment.GetEnvironmentVariable("BRAMERO_SCREEN_HOST") is { Length: > 0 } host)
                {
                    share = new ScreenShareService(new SignedScreenSignaling(client, keys, state), new ProcessScreenPipeline(host), log)
                    {
                        AskHost = AskOnConsoleAsync,
                    };
                    share.Status += Console.WriteLine;
                    share.Streaming += (on, _) => streaming = on;
                    screen = share.RunAsync(stopScreen.Token);
                }
                else log.Warn("run: sin BRAMERO_SCREEN_HOST no se comparte la pantalla");
                var reason = await agent.RunAsync(cts.Token);
                stopScreen.Cancel();
                // The screen task is awaited only after the agent stops. Its cancellation is
                // expected, and its other errors are only logged, so the exit code depends on the
                // stop reason alone.
                try { await screen; }
                catch (OperationCanceledException) { }
                catch (Exception ex) { log.Warn("screen: " + ex.Message); }
                Console.WriteLine($"Agente detenido: {reason}.");
                // Only a stop by Ctrl+C counts as success.
                return reason == StopReason.Cancelled ? 0 : 1;
            }
        case "rotate-key":
            Console.WriteLine($"Clave rotada. Huella nueva: {await agent.RotateAsync(cts.Token)}.");
            return 0;
        case "status":
            Console.WriteLine(agent.IsLinked
                ? $"Vinculado. {Identity()}"
                : "No vinculado.");
            return 0;
        case "unlink":
            agent.WipeLocal();
            Console.WriteLine("Identidad local borrada.");
            return 0;
        // The command was validated above, so default can only be "update".
        default:
            var updates = new UpdateService(http, baseUrl, version, log);
            var manifest = await updates.CheckAsync(cts.Token);
            // A null manifest means the installed version is current. Otherwise the installer is
            // downloaded into the data folder and the result is printed.
            Console.WriteLine(manifest is null
                ? $"Sin actualizaciones: la versión {version} está al día."
                : $"Instalador {manifest.Version} verificado: {await updates.DownloadAsync(manifest, data, cts.Token)}");
            return 0;
    }
}
catch (AgentApiException ex)
{
    // Server refusals, transport failures and timeouts all arrive here as AgentApiException.
    Console.Error.WriteLine($"El servidor rechazó «{ex.Action}»: {ex.Code}");
    return 1;
}
catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
catch (OperationCanceledException)
{
    // This also covers Ctrl+C during link, register, rotate-key or update, and still returns 1.
    Console.Error.WriteLine("Cancelado.");
    return 1;
}

// The state is read again, so this reflects what the command just stored.
string Identity()
{
    var linked = state.Load();
    return $"Dispositivo {linked.DeviceId}, huella {linked.Fingerprint}.";
}

// Consentimiento en la consola: primero compartir; luego, solo lo que pida la sesión.
static async Task<HostConsent> AskOnConsoleAsync(ScreenSession session, CancellationToken ct)
{
    async Task<bool> Ask(string question)
    {
        Console.Write(question + " (y/n) ");
        // ReadLine runs on the thread pool so that WaitAsync can stop waiting on cancellation. The
        // blocked read itself is not interrupted.
        var answer = await Task.Run(Console.ReadLine).WaitAsync(ct);
        // "y" or "s" in any case, with surrounding spaces, means yes. Anything else, including
        // null at end of input, means no.
        return answer?.Trim().ToLowerInvariant() is "y" or "s";
    }
    if (!await Ask("¿Compartir la pantalla?")) return new HostConsent(false, false);
    // Because of short-circuiting, a permission the session did not request is false without being
    // asked. For example, a session with Clipboard but not RemoteControl asks only about the
    // clipboard after the sharing question.
    var control = session.RemoteControl && await Ask("¿Permitir el control remoto?");
    var clipboard = session.Clipboard && await Ask("¿Compartir el portapapeles?");
    return new HostConsent(true, control, clipboard, session.Files && await Ask("¿Permitir el envío de archivos?"));
}
