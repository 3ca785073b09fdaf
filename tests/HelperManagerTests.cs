/*
 * Runs HelperManager against a new temporary install folder that holds copies of the manifest and
 * helper script from the test build's output. The tests cover starting the helper once and reusing
 * it, logging, and stopping it on Dispose. They also check how health is reported when something
 * else answers the health URL, that the helper will not start when manifest verification fails,
 * the skip variable, and that a restart verifies again. Dispose clears the skip variable and
 * deletes the folder, so no test leaves state for the next one.
 */
using DorvoNix.LocalEngine;
using Xunit;

namespace DorvoNix.Tests;

public sealed class HelperManagerTests : IDisposable
{
    /// <summary>
    /// The manifest lists the copied helper script under a hash that the tests expect verification
    /// to reject as changed.
    /// </summary>
    private const string ChangedHash = "{\"fileHashes\":{\"scripts/qc-local-office-helper.mjs\":\"00\"}}";
    /// <summary>
    /// A GUID per test instance keeps each test's install folder separate from every other run.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dorvonix-install-" + Guid.NewGuid().ToString("N"));

    public HelperManagerTests()
    {
        TestInstall.UseFreePort();
        Directory.CreateDirectory(Path.Combine(_root, "scripts"));
        // Only these two files are copied; WriteManifest later replaces or removes the manifest
        // copy in some tests.
        foreach (var file in new[] { "local-engine-manifest.json", "scripts/qc-local-office-helper.mjs" })
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(_root, file));
        }
    }

    public void Dispose()
    {
        // The variable belongs to the whole process, so leaving it set would let later tests skip
        // verification.
        Environment.SetEnvironmentVariable("QC_LOCAL_ENGINE_SKIP_INTEGRITY", null);
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task StartsOnceLogsItsOutputAndStopsOnDispose()
    {
        var owner = new HelperManager(_root);
        // Keep the first helper's pid so the test can later show that the second manager neither
        // replaced nor stopped it.
        Assert.Equal(new EngineHealth(true, "Ready"), await owner.EnsureRunningAsync());
        var pid = await TestInstall.HelperPidAsync();

        // A second manager reuses the answering helper, and its Dispose leaves that helper alone.
        using (var second = new HelperManager(_root))
        {
            Assert.True((await second.EnsureRunningAsync()).Ok);
        }
        Assert.Equal(pid, await TestInstall.HelperPidAsync());

        using (var client = new HttpClient())
        {
            // An unknown path makes the helper write to its error log; the test waits for that
            // file before stopping the helper.
            await client.GetAsync(BrowserActions.HealthUrl.Replace("/health", "/unknown"));
        }
        await TestInstall.Until(() => File.Exists(owner.HelperErrLogPath));
        owner.Dispose();

        Assert.Null(await TestInstall.HelperPidAsync());
        // Assert.Single requires exactly one listening line with the first pid, so the helper
        // started only once across both managers.
        Assert.Single(File.ReadAllLines(owner.HelperOutLogPath), line => line.Contains($"listening on 127.0.0.1:{BrowserActions.GetPort()} (pid {pid})"));
        Assert.Contains("no route for GET /unknown", File.ReadAllText(owner.HelperErrLogPath));
    }

    [Theory]
    [InlineData(null, "", "Starting")]
    [InlineData(503, "", "Unavailable")]
    [InlineData(200, "{\"ok\":false}", "Needs attention")]
    public async Task ReportsTheStateOfAHelperThatIsNotReady(int? statusCode, string body, string expected)
    {
        using var listener = new System.Net.HttpListener();
        // A null status code means nothing listens on the port, which should be reported as
        // Starting.
        if (statusCode is int code)
        {
            // Removing "health" leaves the base address with its trailing slash, which
            // HttpListener prefixes need, so the fake answers on the helper's port.
            listener.Prefixes.Add(BrowserActions.HealthUrl.Replace("health", ""));
            listener.Start();
            // Only one request is answered, which is enough for a single health check.
            _ = listener.GetContextAsync().ContinueWith(request =>
            {
                var response = request.Result.Response;
                response.StatusCode = code;
                var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            });
        }

        using var helper = new HelperManager(_root);
        Assert.Equal(EngineHealth.Offline(expected), await helper.TryGetHealthAsync());
    }

    [Theory]
    [InlineData(null, "manifest is missing")]
    [InlineData("{}", "manifest is incomplete")]
    [InlineData("{\"fileHashes\":{\"/etc/hosts\":\"00\"}}", "invalid path")]
    [InlineData("{\"fileHashes\":{\"scripts/../../x\":\"00\"}}", "invalid path")]
    [InlineData("{\"fileHashes\":{\".\":\"00\"}}", "outside the install folder")]
    [InlineData("{\"fileHashes\":{\"scripts/gone.mjs\":\"00\"}}", "file is missing")]
    [InlineData(ChangedHash, "has changed: scripts/qc-local-office-helper.mjs")]
    public async Task DoesNotStartAHelperWhoseFilesFailVerification(string? manifest, string message)
    {
        WriteManifest(manifest);
        using var helper = new HelperManager(_root);

        // ThrowsAnyAsync accepts any exception type, because the failures are not all the same
        // type.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => helper.EnsureRunningAsync());

        Assert.Contains(message, error.Message);
        Assert.Null(await TestInstall.HelperPidAsync());
    }

    [Fact]
    public async Task SkipVariableStartsTheHelperWithoutVerifying()
    {
        WriteManifest(ChangedHash);
        Environment.SetEnvironmentVariable("QC_LOCAL_ENGINE_SKIP_INTEGRITY", "1");
        using var helper = new HelperManager(_root);

        Assert.True((await helper.EnsureRunningAsync()).Ok);
    }

    [Fact]
    public async Task RestartStartsANewHelperAndVerifiesAgain()
    {
        using var helper = new HelperManager(_root);
        await helper.EnsureRunningAsync();
        var first = await TestInstall.HelperPidAsync();

        Assert.True((await helper.RestartAsync()).Ok);
        var second = await TestInstall.HelperPidAsync();
        Assert.NotEqual(first, second);

        WriteManifest(ChangedHash);
        // A restart must verify again, so after the manifest changes it throws, and the check on
        // the next line shows the old helper was stopped before verification.
        await Assert.ThrowsAsync<InvalidDataException>(() => helper.RestartAsync());
        Assert.Null(await TestInstall.HelperPidAsync());
    }

    private void WriteManifest(string? manifest)
    {
        var path = Path.Combine(_root, "local-engine-manifest.json");
        // Delete first so that a null manifest leaves no file; File.Delete does not throw when the
        // file is already missing.
        File.Delete(path);
        if (manifest is not null)
        {
            File.WriteAllText(path, manifest);
        }
    }
}
