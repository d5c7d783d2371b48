// STAND-IN of the screen-capture host (the real one captures the screen and streams it over WebRTC): it speaks
// the host's stdin/stdout exchange for real but captures nothing. It has one monitor, 0.
// ScreenHost --max-seconds N --technician NAME --monitor M [--control] [--clipboard] [--files]
// Reads the offer SDP on stdin up to an empty line, answers on stdout with an SDP built from the offer (its media
// lines, a=sendonly, its own ice credentials) and an empty line, then "streams" until stdin closes or the seconds
// run out: exit 0. Exit 4 when it can't capture (any monitor but 0), 1 when the offer is not SDP, 2 on bad arguments.
using System.Security.Cryptography;

string Arg(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
if (!int.TryParse(Arg("--max-seconds", ""), out var maxSeconds) || !int.TryParse(Arg("--monitor", "0"), out var monitor))
{
    Console.Error.WriteLine("usage: ScreenHost --max-seconds N --technician NAME --monitor M [--control] [--clipboard] [--files]");
    return 2;
}

var offer = new List<string>();
string? line;
while ((line = Console.ReadLine()) is { Length: > 0 }) offer.Add(line);
if (offer.FirstOrDefault() != "v=0" || !offer.Any(l => l.StartsWith("m=", StringComparison.Ordinal)))
{
    Console.Error.WriteLine("screen-host: the offer is not SDP");
    return 1;
}
if (monitor != 0)
{
    Console.Error.WriteLine($"screen-host: no monitor {monitor}");
    return 4;
}

string Token(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', 'x').Replace('/', 'y');
var answer = new List<string> { "v=0", $"o=- {RandomNumberGenerator.GetInt32(int.MaxValue)} 2 IN IP4 0.0.0.0", "s=-", "t=0 0" };
answer.AddRange(offer.Where(l => l.StartsWith("a=group:", StringComparison.Ordinal)));
foreach (var media in offer.SkipWhile(l => !l.StartsWith("m=", StringComparison.Ordinal)))
{
    if (media.StartsWith("m=", StringComparison.Ordinal))
        answer.AddRange([media, "c=IN IP4 0.0.0.0", $"a=ice-ufrag:{Token(6)}", $"a=ice-pwd:{Token(18)}", "a=setup:active", "a=sendonly"]);
    else if (media.StartsWith("a=mid:", StringComparison.Ordinal) || media.StartsWith("a=rtpmap:", StringComparison.Ordinal)
             || media.StartsWith("a=fmtp:", StringComparison.Ordinal) || media.StartsWith("a=sctp-port:", StringComparison.Ordinal))
        answer.Add(media);
}
Console.Write(string.Join("\r\n", answer) + "\r\n\r\n");
Console.Out.Flush();

var rights = string.Join(", ", new[] { "--control", "--clipboard", "--files" }.Where(args.Contains));
Console.Error.WriteLine($"screen-host: streaming monitor 0 to «{Arg("--technician", "?")}» ({(rights.Length > 0 ? rights : "view only")})");
var stdinClosed = Task.Run(() => Console.In.ReadToEnd());
await Task.WhenAny(stdinClosed, Task.Delay(TimeSpan.FromSeconds(maxSeconds)));
Console.Error.WriteLine("screen-host: stream ended");
return 0;
