/*
 * Launches and supervises a Node-run helper script as a child process and reports its health over
 * HTTP. EnsureRunningAsync first probes the health endpoint and starts a process only when the
 * probe is not Ok. RestartAsync always stops the owned process before starting again. Before each
 * start, files listed in the install folder's manifest are checked against their SHA-256 hashes,
 * unless an environment variable turns the check off. The one process this class started is held
 * in _process, which StopOwnedHelper kills and releases on restart and on Dispose. The helper's
 * stdout and stderr lines are appended to timestamped log files under the root.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace DorvoNix.LocalEngine;

internal sealed class HelperManager : IDisposable
{
    /// <summary>
    /// The three-second timeout bounds each health probe, so a hung helper makes a probe fail
    /// quickly instead of stalling the readiness loop.
    /// </summary>
    private readonly HttpClient _client = new() { Timeout = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Holds only a process started here; a helper that was already answering when
    /// EnsureRunningAsync ran is not tracked, so it is never stopped by this class.
    /// </summary>
    private Process? _process;

    /// <summary>
    /// Only builds paths; nothing is checked or started until EnsureRunningAsync or RestartAsync
    /// runs.
    /// </summary>
    public HelperManager(string root)
    {
        Root = root;
        NodePath = ResolveNodePath(root);
        HelperPath = Path.Combine(root, "scripts", "qc-local-office-helper.mjs");
        ManifestPath = Path.Combine(root, "local-engine-manifest.json");
        LogRoot = Path.Combine(root, "logs");
        HelperOutLogPath = Path.Combine(LogRoot, "helper.out.log");
        HelperErrLogPath = Path.Combine(LogRoot, "helper.err.log");
    }

    public string Root { get; }
    public string NodePath { get; }
    public string HelperPath { get; }
    public string ManifestPath { get; }
    public string LogRoot { get; }
    public string HelperOutLogPath { get; }
    public string HelperErrLogPath { get; }

    /// <summary>
    /// The script's existence is checked before the manifest, so a missing script reports
    /// FileNotFoundException even when the integrity check is switched off.
    /// </summary>
    public async Task<EngineHealth> EnsureRunningAsync(CancellationToken cancellationToken = default)
    {
        var existing = await TryGetHealthAsync(cancellationToken);
        if (existing.Ok)
        {
            return existing;
        }

        if (!File.Exists(HelperPath))
        {
            throw new FileNotFoundException("A required DorvoNix conversion file is missing.", HelperPath);
        }

        VerifyInstalledFiles();
        StartHelper();
        return await WaitForReadyAsync(cancellationToken);
    }

    /// <summary>
    /// Never throws: a non-success status yields "Unavailable", and any exception (refused
    /// connection, the three-second timeout, a FromJson failure, or cancellation) yields
    /// "Starting".
    /// </summary>
    public async Task<EngineHealth> TryGetHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _client.GetAsync(BrowserActions.HealthUrl, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return EngineHealth.Offline("Unavailable");
            }

            var payload = await response.Content.ReadAsStringAsync(cancellationToken);
            return EngineHealth.FromJson(payload);
        }
        catch
        {
            return EngineHealth.Offline("Starting");
        }
    }

    public async Task<EngineHealth> RestartAsync(CancellationToken cancellationToken = default)
    {
        StopOwnedHelper();
        await Task.Delay(500, cancellationToken);
        VerifyInstalledFiles();
        StartHelper();
        return await WaitForReadyAsync(cancellationToken);
    }

    /// <summary>
    /// Makes up to 30 probes, each after a 500 ms wait, so a helper gets about 15 seconds to come
    /// up, or up to 30 × (0.5 + 3) = 105 seconds if every probe times out, before "Needs attention"
    /// is returned.
    /// </summary>
    private async Task<EngineHealth> WaitForReadyAsync(CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < 30; attempt++)
        {
            // Unlike inside TryGetHealthAsync, cancellation here does throw out to the caller.
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(500, cancellationToken);
            var health = await TryGetHealthAsync(cancellationToken);
            if (health.Ok)
            {
                return health;
            }
        }

        return EngineHealth.Offline("Needs attention");
    }

    private void StartHelper()
    {
        // A still-running owned process is kept, so repeated calls never start a second helper.
        if (_process is { HasExited: false })
        {
            return;
        }

        // The output handlers append to files in this folder, so it must exist before the process
        // starts.
        Directory.CreateDirectory(LogRoot);

        var startInfo = new ProcessStartInfo
        {
            FileName = NodePath,
            WorkingDirectory = Root,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        startInfo.ArgumentList.Add(HelperPath);
        // The helper receives its listening port only through this environment variable.
        startInfo.Environment["QC_OFFICE_HELPER_PORT"] = BrowserActions.GetPort().ToString();

        var process = new Process
        {
            StartInfo = startInfo,
            EnableRaisingEvents = true
        };
        // These handlers run on background threads as lines arrive; the null sent at end of stream
        // is dropped by AppendLogLine.
        process.OutputDataReceived += (_, args) => AppendLogLine(HelperOutLogPath, args.Data);
        process.ErrorDataReceived += (_, args) => AppendLogLine(HelperErrLogPath, args.Data);

        if (!process.Start())
        {
            throw new InvalidOperationException("DorvoNix could not start its local conversion service.");
        }

        // Reading must begin after Start; if the redirected pipes were never read, they could fill
        // and block the child.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _process = process;
    }

    private static void AppendLogLine(string path, string? line)
    {
        // Blank lines and the null that marks end of stream are skipped.
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        try
        {
            File.AppendAllText(path, $"[{DateTimeOffset.Now:u}] {line}{Environment.NewLine}");
        }
        catch
        {
            // Logging must not affect local conversion availability.
        }
    }

    /// <summary>
    /// Each "fileHashes" entry maps a forward-slash relative path to an expected hex SHA-256; files
    /// not listed are not checked. Setting the variable to exactly "1" skips the whole check.
    /// </summary>
    private void VerifyInstalledFiles()
    {
        if (Environment.GetEnvironmentVariable("QC_LOCAL_ENGINE_SKIP_INTEGRITY") == "1")
        {
            return;
        }

        if (!File.Exists(ManifestPath))
        {
            throw new FileNotFoundException("The DorvoNix security manifest is missing.", ManifestPath);
        }

        using var document = JsonDocument.Parse(File.ReadAllText(ManifestPath));
        // A missing "fileHashes" property leaves a default JsonElement of kind Undefined, so it
        // fails the same Object test as a value of the wrong type.
        var hashes = document.RootElement.TryGetProperty("fileHashes", out var manifestHashes)
            ? manifestHashes
            : default;
        if (hashes.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The DorvoNix security manifest is incomplete.");
        }

        foreach (var property in hashes.EnumerateObject())
        {
            // Rejects absolute paths and any ".." segment, e.g. "scripts/../x" throws before any
            // file is read.
            var relativePath = property.Name.Replace('/', Path.DirectorySeparatorChar);
            if (Path.IsPathRooted(relativePath) ||
                relativePath.Split(Path.DirectorySeparatorChar).Any(part => part == ".."))
            {
                throw new InvalidDataException("The DorvoNix security manifest contains an invalid path.");
            }

            // Entries whose hash is null, empty or blank are skipped, so those files are not
            // verified.
            var expected = property.Value.GetString();
            if (string.IsNullOrWhiteSpace(expected))
            {
                continue;
            }

            // After normalizing, the full path must start with the root plus a separator; the
            // separator stops a sibling such as "C:\App2" passing for root "C:\App". Case is
            // ignored.
            var fullPath = Path.GetFullPath(Path.Combine(Root, relativePath));
            var rootWithSeparator = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                    + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The DorvoNix security manifest references a file outside the install folder.");
            }

            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException("A required DorvoNix file is missing.", fullPath);
            }

            // The whole file is read into memory; the comparison ignores case, so the manifest may
            // use upper- or lowercase hex.
            var actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(fullPath))).ToLowerInvariant();
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("A required DorvoNix file has changed: " + property.Name);
            }
        }
    }

    /// <summary>
    /// Without a bundled runtime\node.exe, the bare "node" name must be found on the system PATH
    /// when the process starts.
    /// </summary>
    private static string ResolveNodePath(string root)
    {
        var bundled = Path.Combine(root, "runtime", "node.exe");
        return File.Exists(bundled) ? bundled : "node";
    }

    private void StopOwnedHelper()
    {
        // A process that has already exited is only released, so a restart does not leak it.
        if (_process is not { HasExited: false })
        {
            _process?.Dispose();
            _process = null;
            return;
        }

        try
        {
            // Killing the whole tree also ends processes the helper spawned; the wait is capped at
            // four seconds.
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit(4000);
        }
        catch
        {
            // The user may already have closed the helper; restart will try again.
        }
        finally
        {
            _process.Dispose();
            _process = null;
        }
    }

    /// <summary>
    /// The owned helper is stopped before the HTTP client is released.
    /// </summary>
    public void Dispose()
    {
        StopOwnedHelper();
        _client.Dispose();
    }
}
