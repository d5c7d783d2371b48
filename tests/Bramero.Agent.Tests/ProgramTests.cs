/*
 * Runs the bramero-agent assembly's entry point in-process with chosen arguments, capturing its
 * console output and exit code, against the shared StubServer. Agent sets the server address and
 * this test's data folder in environment variables before each call, so every command sees the
 * same identity. Link acts as the operator from a second task, approving the enrollment that the
 * link command claims. Tests then chain commands on that folder, so link has to come before
 * status, run, rotate-key or unlink.
 */
using System.Reflection;
using System.Text.Json;
using Bramero.Agent.Core;
using Bramero.Agent.Protocol;

namespace Bramero.Agent.Tests;

/// <summary>bramero-agent's commands through its own entry point, against the stand-in.</summary>
[Collection("stub")]
public sealed class ProgramTests(StubServer stub)
{
    /// <summary>
    /// xUnit makes one instance per test, so each test gets its own data folder and never sees
    /// another's identity.
    /// </summary>
    private readonly string _data = StubServer.Dir();

    private async Task<(int Exit, string Output)> Agent(params string[] args)
    {
        Environment.SetEnvironmentVariable("BRAMERO_URL", stub.Url.ToString());
        Environment.SetEnvironmentVariable("BRAMERO_DATA", _data);
        var output = new StringWriter();
        // Console writers are process-wide; both streams go to one writer so the checks see error
        // and normal output together.
        Console.SetOut(output);
        Console.SetError(output);
        var result = Assembly.Load("bramero-agent").EntryPoint!.Invoke(null, [args]);
        // The entry point may return Task<int> or int; both are unwrapped to the exit code.
        var exit = result is Task<int> task ? await task : (int)result!;
        return (exit, output.ToString());
    }

    private async Task<string> Link()
    {
        var code = await stub.Code();
        // The link command blocks until approval, so it runs on another task while this loop polls
        // the server's enrollment list every 100 ms.
        var link = Task.Run(() => Agent("link", code));
        JsonElement claimed;
        do
        {
            await Task.Delay(100);
            // Matching state "claimed" and this machine's hostname picks the enrollment the
            // command just made; when none matches, FirstOrDefault gives a default JsonElement
            // whose ValueKind is Undefined, which keeps the loop going.
            claimed = (await stub.List("/stub/enrollments")).FirstOrDefault(e => e.GetProperty("state").GetString() == "claimed"
                                    && e.GetProperty("hostname").GetString() == Environment.MachineName);
        } while (claimed.ValueKind == JsonValueKind.Undefined);
        var approved = await stub.Operator($"/stub/enrollments/{claimed.GetProperty("id").GetString()}/approve");
        var (exit, output) = await link;
        Assert.Equal(0, exit);
        // The command's output must contain the fingerprint the server recorded for the claim.
        Assert.Contains(claimed.GetProperty("fingerprint").GetString()!, output);
        return approved.GetProperty("device_id").GetString()!;
    }

    [Fact]
    public async Task Link_ApprovedOnTheWeb_ExitsZeroAndIsLinked()
    {
        var deviceId = await Link();

        Assert.Contains(deviceId, (await Agent("status")).Output);
    }

    [Fact]
    public async Task Link_WrongCode_PrintsTheCodeAndExitsOne()
    {
        var (exit, output) = await Agent("link", "ZZZZ-ZZZZ");

        Assert.Equal(1, exit);
        Assert.Contains("InvalidOrExpiredCode", output);
    }

    [Fact]
    public async Task MissingOrUnknownCommand_PrintsUsage()
    {
        // Each case must exit 2 with the usage text: no command, link without a code, an unknown
        // command, and status with an extra argument.
        foreach (var args in new[] { Array.Empty<string>(), ["link"], ["bogus"], ["status", "extra"] })
        {
            var (exit, output) = await Agent(args);
            Assert.Equal(2, exit);
            Assert.Contains("uso:", output);
        }
    }

    [Fact]
    public async Task Run_StopsRevoked_AndStatusThenSaysNotLinked()
    {
        var deviceId = await Link();
        await stub.Operator($"/stub/devices/{deviceId}/revoke");

        // run exits 1 naming Revoked, and the identity is gone afterwards: status reports not
        // linked and rotate-key exits 1.
        var (exit, output) = await Agent("run");

        Assert.Equal(1, exit);
        Assert.Contains("Revoked", output);
        Assert.Contains("No vinculado", (await Agent("status")).Output);
        Assert.Equal(1, (await Agent("rotate-key")).Exit);
    }

    [Fact]
    public async Task RotateKey_PrintsTheNewFingerprint()
    {
        await Link();
        // The fingerprint is read from state.json before and after, not parsed from the output.
        var before = new FileStateStore(Path.Combine(_data, "state.json")).Load().Fingerprint!;

        var (exit, output) = await Agent("rotate-key");

        var after = new FileStateStore(Path.Combine(_data, "state.json")).Load().Fingerprint!;
        Assert.Equal(0, exit);
        Assert.NotEqual(before, after);
        Assert.Contains(after, output);
    }

    [Fact]
    public async Task Unlink_WipesTheIdentity()
    {
        await Link();

        Assert.Equal(0, (await Agent("unlink")).Exit);

        // After unlink the data folder holds no files at all.
        Assert.Empty(Directory.GetFiles(_data));
    }

    [Fact]
    public async Task Update_DownloadsAndVerifies_AndRefusesAFileThatNoLongerMatches()
    {
        // With nothing published, the command reports it is up to date.
        Assert.Contains("al día", (await Agent("update")).Output);
        var installer = Path.Combine(StubServer.Dir(), "setup.exe");
        File.WriteAllText(installer, "instalador 1");
        // Publishing version 9.0.0 with a local file makes the next run download it into the data
        // folder under the setup name for that version.
        await stub.Operator("/stub/update", new { version = "9.0.0", path = installer });

        var (exit, output) = await Agent("update");
        var downloaded = Path.Combine(_data, "BrameroSoporte-Setup-9.0.0.exe");
        Assert.Equal(0, exit);
        Assert.Contains(downloaded, output);
        Assert.Equal("instalador 1", File.ReadAllText(downloaded));

        // Once the published file no longer matches, update exits 1 and removes the downloaded
        // file.
        File.WriteAllText(installer, "instalador 2");
        Assert.Equal(1, (await Agent("update")).Exit);
        Assert.False(File.Exists(downloaded));
    }

    [Fact]
    public void FileKeyStore_RoundTripsPromotesAndDeletes()
    {
        var store = new FileKeyStore(_data);
        using var current = DeviceKey.Generate();
        using var next = DeviceKey.Generate();
        store.Save(KeySlot.Current, current);
        store.Save(KeySlot.Next, next);
        // A second store over the same folder loads the same key, so keys persist on disk.
        using (var loaded = new FileKeyStore(_data).Load(KeySlot.Current))
            Assert.Equal(current.Fingerprint, loaded.Fingerprint);

        // Promote moves the Next key into Current and leaves Next empty.
        store.Promote();

        Assert.False(store.Exists(KeySlot.Next));
        using (var promoted = store.Load(KeySlot.Current))
            Assert.Equal(next.Fingerprint, promoted.Fingerprint);
        store.Delete(KeySlot.Current);
        Assert.False(store.Exists(KeySlot.Current));
    }
}
