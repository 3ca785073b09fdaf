using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using DorvoNix.LocalEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorvoNix.Tests;

/// <summary>
/// What the tests share: the browser stand-in on PATH, a free helper port for each test, the one
/// UI thread, and waiting for what the engine does in the background.
/// </summary>
internal static class TestInstall
{
    public static readonly string OpenedUrlsLog = Path.Combine(Path.GetTempPath(), "dorvonix-opened-urls.log");

    static TestInstall()
    {
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RepositoryRoot(), "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("XDG_OPEN_LOG", OpenedUrlsLog);
    }

    /// <summary>Points the engine at a free port and forgets the URLs opened before.</summary>
    public static void UseFreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        Environment.SetEnvironmentVariable("QC_OFFICE_HELPER_PORT", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port.ToString());
        listener.Stop();
        File.Delete(OpenedUrlsLog);
    }

    /// <summary>The pid that the helper on the current port reports, or null when none answers.</summary>
    public static async Task<int?> HelperPidAsync()
    {
        using var client = new HttpClient();
        try
        {
            var payload = await client.GetStringAsync(BrowserActions.HealthUrl);
            return System.Text.Json.JsonDocument.Parse(payload).RootElement.GetProperty("pid").GetInt32();
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    public static async Task<string[]> OpenedUrlsAsync()
    {
        await Until(() => File.Exists(OpenedUrlsLog));
        return File.ReadAllLines(OpenedUrlsLog);
    }

    public static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 100)
        {
            Assert.True(waited < 60000, "timed out");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Runs the action on the UI thread that every Windows Forms test shares: Mono's Windows Forms
    /// serves only the first thread that uses it.
    /// </summary>
    public static void OnUiThread(Action action)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        UiThread.Add(() =>
        {
            try
            {
                action();
            }
            catch (Exception error)
            {
                failure = error;
            }

            done.Set();
        });
        Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "the UI thread did not finish");
        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    private static readonly BlockingCollection<Action> UiThread = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            foreach (var action in work.GetConsumingEnumerable())
            {
                action();
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    private static string RepositoryRoot([CallerFilePath] string path = "") => Path.GetDirectoryName(Path.GetDirectoryName(path))!;
}
