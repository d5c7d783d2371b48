/*
 * Wraps a level-and-message sink so every log line passes through Redact first. Redact masks
 * signature and nonce header values, long base64-like runs, and tokens shaped like enrollment
 * codes, in that order.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace Bramero.Agent.Core;

/// <summary>Sink de log que redacta secretos antes de entregar la línea.</summary>
public sealed partial class RedactingLog : IAgentLog
{
    private readonly Action<string, string> _sink;

    public RedactingLog(Action<string, string> sink) => _sink = sink;

    public void Info(string message) => _sink("INFO", Redact(message));
    public void Warn(string message) => _sink("WARN", Redact(message));
    public void Error(string message) => _sink("ERROR", Redact(message));

    [GeneratedRegex("[A-Za-z0-9+/]{40,}={0,2}")]
    private static partial Regex Base64Blob();

    [GeneratedRegex("(?<![A-Za-z0-9:-])[A-HJ-NP-Z2-9]{4}-?[A-HJ-NP-Z2-9]{4}(?![A-Za-z0-9:-])")]
    private static partial Regex EnrollCode();

    [GeneratedRegex("(?i)(x-bramero-(signature|nonce)\\s*[:=]\\s*)\\S+")]
    private static partial Regex SigHeader();

    public static string Redact(string message)
    {
        message = SigHeader().Replace(message, "$1[redactado]");
        message = Base64Blob().Replace(message, "[redactado]");
        // A candidate code is masked only if it mixes digits and letters. For example, ABCD-2345
        // becomes [código], while an all-letter token such as ABCDEFGH is kept.
        return EnrollCode().Replace(message, match =>
            match.Value.Any(char.IsDigit) && match.Value.Any(char.IsLetter) ? "[código]" : match.Value);
    }
}
