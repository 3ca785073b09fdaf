/*
 * Drives LocalEngineApplication through its real WinForms message loop. RunEngine builds the
 * engine with the given arguments and queues an async check on a one-millisecond timer, so the
 * check runs inside Application.Run. It then exits the loop and rethrows any failure. The private
 * _form and _trayIcon fields are read by reflection, and tray menu items are found by their text
 * and clicked. The second-launch test holds the single-instance mutex itself and calls
 * Program.Main by reflection.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using DorvoNix.LocalEngine;
using Xunit;

namespace DorvoNix.Tests;

/// <summary>
/// Runs the engine as Program.Main joins it, on the tests' shared UI thread, from the test build's
/// folder, which holds the engine's installed files.
/// </summary>
public sealed class LocalEngineApplicationTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test calls UseFreePort before it runs.
    /// </summary>
    public LocalEngineApplicationTests() => TestInstall.UseFreePort();

    [Fact]
    public void PlainLaunchShowsReadyAndRestartsFromMenuAndWindow() => RunEngine([], async engine =>
    {
        var form = Field<EngineStatusForm>(engine, "_form");
        var tray = Field<NotifyIcon>(engine, "_trayIcon");
        Assert.True(form.Visible);
        // The helper starts asynchronously, so the test waits until the tray text reports ready
        // before reading the label.
        await TestInstall.Until(() => tray.Text == "DorvoNix - ready");
        Assert.Equal("Conversion service: Ready", form.Controls.OfType<Label>().Single().Text);

        var pid = await TestInstall.HelperPidAsync();
        // A restart from the tray menu and one from the window's only button must each give a new
        // helper pid.
        MenuItem(engine, "Restart conversion service").PerformClick();
        pid = await RestartedAsync(form, pid);
        form.Controls.OfType<Button>().Single().PerformClick();
        await RestartedAsync(form, pid);
    });

    [Fact]
    public void ClosedWindowOpensAgainAndQuitStopsTheHelper() => RunEngine([], async engine =>
    {
        var form = Field<EngineStatusForm>(engine, "_form");
        await TestInstall.Until(() => Field<NotifyIcon>(engine, "_trayIcon").Text == "DorvoNix - ready");

        // Closing the window must only hide it, because Open status shows the same form again;
        // only Quit disposes it.
        form.Close();
        Assert.False(form.Visible);
        MenuItem(engine, "Open status").PerformClick();
        Assert.True(form.Visible);

        MenuItem(engine, "Quit").PerformClick();
        Assert.True(form.IsDisposed);
        Assert.Null(await TestInstall.HelperPidAsync());
    });

    [Theory]
    [InlineData("--minimized")]
    [InlineData("--start-in-background")]
    public void BackgroundLaunchStartsTheHelperWithoutAWindow(string argument) => RunEngine([argument], async engine =>
    {
        await TestInstall.Until(() => Field<NotifyIcon>(engine, "_trayIcon").Text == "DorvoNix - ready");
        Assert.False(Field<EngineStatusForm>(engine, "_form").Visible);
    });

    [Theory]
    [InlineData("dorvonix://status", null)]
    [InlineData("dorvonix://open/report", "http://app.test/")]
    public void LinkLaunchOpensItsUrlWithoutAWindow(string link, string? appUrl)
    {
        // With no app URL, a status link opens the helper's health URL; with one set, an open link
        // goes to that URL.
        Environment.SetEnvironmentVariable("QC_APP_URL", appUrl);
        RunEngine([link], async engine =>
        {
            Assert.Equal([appUrl ?? BrowserActions.HealthUrl], await TestInstall.OpenedUrlsAsync());
            Assert.False(Field<EngineStatusForm>(engine, "_form").Visible);
        });
    }

    [Fact]
    public async Task SecondLaunchHandsItsLinkOnOrOpensTheStatusAndStartsNoHelper()
    {
        Environment.SetEnvironmentVariable("QC_APP_URL", "http://app.test/");
        var main = typeof(LocalEngineApplication).Assembly.GetType("DorvoNix.LocalEngine.Program")!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Owning the mutex under the engine's own name makes each Main call act as a second
        // launch.
        using var firstInstance = new Mutex(true, "DorvoNix.LocalEngine.SingleInstance", out _);

        main.Invoke(null, [new[] { "dorvonix://open" }]);
        // The first call hands its link on, opening the app URL; the call with no arguments opens
        // the status (health) URL.
        await TestInstall.Until(() => File.Exists(TestInstall.OpenedUrlsLog) && File.ReadAllLines(TestInstall.OpenedUrlsLog).Length == 1);
        main.Invoke(null, [Array.Empty<string>()]);
        await TestInstall.Until(() => File.ReadAllLines(TestInstall.OpenedUrlsLog).Length == 2);

        Assert.Equal(["http://app.test/", BrowserActions.HealthUrl], await TestInstall.OpenedUrlsAsync());
        // A second launch must not start a helper of its own.
        Assert.Null(await TestInstall.HelperPidAsync());
    }

    private static async Task<int?> RestartedAsync(EngineStatusForm form, int? previousPid)
    {
        // The click stops the old helper and shows "Starting" before it returns.
        await TestInstall.Until(() => form.Controls.OfType<Label>().Single().Text == "Conversion service: Ready");
        var pid = await TestInstall.HelperPidAsync();
        Assert.NotEqual(previousPid, pid);
        return pid;
    }

    private static T Field<T>(LocalEngineApplication engine, string name) =>
        (T)typeof(LocalEngineApplication).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(engine)!;

    private static ToolStripItem MenuItem(LocalEngineApplication engine, string text) =>
        Field<NotifyIcon>(engine, "_trayIcon").ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(item => item.Text == text);

    /// <summary>
    /// Starts the engine with these arguments, runs the check inside its message loop, then quits.
    /// </summary>
    private static void RunEngine(string[] args, Func<LocalEngineApplication, Task> check) => TestInstall.OnUiThread(() =>
    {
        // The Tick handler is async void, so its exceptions are stored here and rethrown after the
        // loop ends instead of escaping into the loop.
        Exception? failure = null;
        using var engine = new LocalEngineApplication(args);
        var timer = new System.Windows.Forms.Timer { Interval = 1 };
        timer.Tick += async (_, _) =>
        {
            // Stopping the timer first keeps a later tick from starting the check again while it
            // is still awaited.
            timer.Stop();
            try
            {
                await check(engine);
            }
            catch (Exception error)
            {
                failure = error;
            }

            // ExitThread runs even after a failure, so Application.Run always returns.
            engine.ExitThread();
        };
        timer.Start();
        Application.Run(engine);
        if (failure is not null)
        {
            // Capture keeps the check's original stack trace when the exception is rethrown.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    });
}
