using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Bramero.Agent.Client;

namespace Bramero.Agent.Core;

/// <summary>Comprueba y descarga actualizaciones del agente publicadas por el servidor.</summary>
public sealed class UpdateService
{
    HttpClient _http;
    Uri _baseUrl;
    string _currentVersion;
    IAgentLog _log;

    /// <summary>Tamaño máximo aceptado de la descarga (300 MB).</summary>
    public const long MaxBytes = 300L * 1024 * 1024;

    public UpdateService(HttpClient http, Uri baseUrl, string currentVersion, IAgentLog log)
    {
        _http = http;
        _baseUrl = baseUrl;
        _currentVersion = currentVersion;
        _log = log;
    }

    /// <summary>El manifiesto publicado si es válido y más nuevo que el instalado; si no,
    /// null.</summary>
    public async Task<UpdateManifest?> CheckAsync(CancellationToken ct)
    {
        // A JSON body of null gives null; an error status or malformed JSON throws instead.
        var m = await _http.GetFromJsonAsync<UpdateManifest>(new Uri(_baseUrl, "/api/public/windows-update"), ct);
        if (m is null)
            return null;
        if (!IsValid(m, _baseUrl))
        {
            _log.Warn("update: manifiesto no válido, ignorado");
            return null;
        }
        return IsNewer(m.Version, _currentVersion) ? m : null;
    }

    /// <summary>Un manifiesto solo se acepta siendo creíble entero: versión bien formada,
    /// huella SHA-256 con la forma de una huella, tamaño acotado y descarga por https
    /// desde el mismo servidor que lo publica.</summary>
    public static bool IsValid(UpdateManifest m, Uri baseUrl)
    {
        if (!Version.TryParse(m.Version, out _))
            return false;
        // 64 hex digits are the 32 bytes of a SHA-256. Either case is accepted because HashMatches
        // lowercases both sides.
        if (m.Sha256 is not { Length: 64 } || !m.Sha256.All(Uri.IsHexDigit))
            return false;
        // Zero or negative sizes are rejected. Exactly MaxBytes is accepted.
        if (m.Size <= 0 || m.Size > MaxBytes)
            return false;
        if (!Uri.TryCreate(m.Url, UriKind.Absolute, out var u))
            return false;
        // Only the host is compared, not the port. The download needs https even if baseUrl does
        // not use it.
        return u.Scheme == Uri.UriSchemeHttps
            && string.Equals(u.Host, baseUrl.Host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>¿La versión candidata supera a la instalada? Por valor, no por cadena.</summary>
    public static bool IsNewer(string candidate, string current)
        => Version.TryParse(candidate, out var c)
           && Version.TryParse(current, out var cur)
           && c > cur;

    /// <summary>Descarga el instalador, comprueba su huella y devuelve su ruta local. La
    /// huella se comprueba sobre el fichero escrito en disco; si no coincide, se borra.</summary>
    public async Task<string> DownloadAsync(UpdateManifest m, string dir, CancellationToken ct)
    {
        if (!IsValid(m, _baseUrl))
            throw new InvalidOperationException("manifiesto no válido");
        Directory.CreateDirectory(dir);
        // The same version always maps to the same path, and File.Create overwrites an earlier
        // copy.
        var path = Path.Combine(dir, "BrameroSoporte-Setup-" + m.Version + ".exe");
        using (var resp = await _http.GetAsync(m.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            // After automatic redirects this is the last URI requested. It is checked before any
            // byte is written.
            var finalUrl = resp.RequestMessage?.RequestUri;
            if (finalUrl is not null
                && !string.Equals(finalUrl.Host, _baseUrl.Host, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("la descarga fue redirigida a otro servidor");
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(path);
            var buf = new byte[81_920];
            long total = 0;
            int read;
            while ((read = await src.ReadAsync(buf, ct)) > 0)
            {
                total += read;
                // The limit counts the bytes actually received, not m.Size or the declared length.
                // The chunk that crosses it is not written.
                if (total > MaxBytes)
                    throw new InvalidOperationException("instalador demasiado grande");
                await dst.WriteAsync(buf.AsMemory(0, read), ct);
            }
        }
        // Runs after the using block so the streams are closed and the file is complete.
        if (!HashMatches(path, m.Sha256))
        {
            File.Delete(path);
            throw new InvalidOperationException("la huella SHA-256 del instalador no coincide");
        }
        _log.Info("update: instalador " + m.Version + " descargado y verificado");
        return path;
    }

    /// <summary>Huella SHA-256 de un fichero frente a la esperada (hex). La igualdad se
    /// mide sobre bytes, en tiempo constante.</summary>
    public static bool HashMatches(string path, string expectedHex)
    {
        using var fs = File.OpenRead(path);
        // ToHexString yields uppercase, so both sides are lowercased before comparing.
        var actual = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        var a = System.Text.Encoding.ASCII.GetBytes(actual);
        var b = System.Text.Encoding.ASCII.GetBytes(expectedHex.ToLowerInvariant());
        return CryptographicOperations.FixedTimeEquals(a, b);
    }
}
