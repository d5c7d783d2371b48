using System.Diagnostics;
using System.Globalization;

namespace Bramero.Agent.Core;

/// <summary>
/// El pipeline de pantalla como proceso aparte: el host de captura lee la oferta SDP por su entrada,
/// contesta por su salida (ambas terminadas en una línea vacía) y transmite hasta que se le cierra la
/// entrada o vence el plazo.
/// </summary>
public sealed class ProcessScreenPipeline : IScreenPipeline
{
    /// <summary>Margen del host para cerrar por sí mismo antes de matarlo.</summary>
    public static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(5);

    private readonly string _hostPath;

    public ProcessScreenPipeline(string hostPath) => _hostPath = hostPath;

    public IScreenRun Start(string offerSdp, string technicianName, int maxSeconds,
        bool allowControl, bool allowClipboard, bool allowFiles = false, int monitor = 0)
    {
        // ArgumentList passes each item as its own argument, so a name with spaces or quotes stays
        // one argument.
        var psi = new ProcessStartInfo(_hostPath)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            ArgumentList =
            {
                "--max-seconds", maxSeconds.ToString(CultureInfo.InvariantCulture),
                "--technician", technicianName,
                "--monitor", monitor.ToString(CultureInfo.InvariantCulture),
            },
        };
        if (allowControl) psi.ArgumentList.Add("--control");
        if (allowClipboard) psi.ArgumentList.Add("--clipboard");
        if (allowFiles) psi.ArgumentList.Add("--files");
        return new Run(Process.Start(psi)!, offerSdp);
    }

    private sealed class Run : IScreenRun
    {
        private readonly Process _process;

        public Run(Process process, string offerSdp)
        {
            _process = process;
            // Exited is assigned before Answer starts, because AnswerAsync awaits Exited when
            // output ends early.
            Exited = ExitAsync();
            Answer = AnswerAsync(offerSdp);
        }

        public Task<string?> Answer { get; }
        public Task<int> Exited { get; }

        private async Task<int> ExitAsync()
        {
            await _process.WaitForExitAsync();
            return _process.ExitCode;
        }

        private async Task<string?> AnswerAsync(string offerSdp)
        {
            try
            {
                // The offer always ends with exactly one blank line. "v=0…\n" is sent as
                // "v=0…\r\n\r\n".
                await _process.StandardInput.WriteAsync(offerSdp.TrimEnd() + "\r\n\r\n");
                await _process.StandardInput.FlushAsync();
            }
            catch (IOException) { } // el host ya se cerró: lo dirá su salida
            var lines = new List<string>();
            string? line;
            while ((line = await _process.StandardOutput.ReadLineAsync()) is { Length: > 0 }) lines.Add(line);
            if (line is null)
            {
                await Exited;
                return null;
            }
            // Stdout keeps being drained so the host never blocks writing to a full pipe.
            _ = _process.StandardOutput.ReadToEndAsync();
            // Lines are rejoined with CRLF plus one trailing CRLF. The blank terminator line is
            // not included.
            return string.Join("\r\n", lines) + "\r\n";
        }

        public void Stop()
        {
            // Closing stdin is the stop request to the host.
            try { _process.StandardInput.Close(); }
            catch (IOException) { }
            // Stop returns at once. If the host has not exited within StopGrace, WaitAsync faults
            // and the whole process tree is killed.
            _ = Exited.WaitAsync(StopGrace).ContinueWith(t =>
            {
                if (t.IsFaulted && !_process.HasExited) _process.Kill(entireProcessTree: true);
            }, TaskScheduler.Default);
        }

        public void Dispose() => Stop();
    }
}
