/*
 * Runs the engine as a tray-resident WinForms context. It builds the helper manager, status form
 * and tray icon from the executable's folder and starts the helper in the background. The status
 * window opens unless the arguments were handled as a protocol request or ask for a background
 * launch. Startup results update both the form and the tray tooltip, and failures are logged to
 * logs\app.err.log. Quitting releases the icon, form and helper, which stops the helper process
 * this app started.
 */
namespace DorvoNix.LocalEngine;

internal sealed class LocalEngineApplication : ApplicationContext
{
    private readonly string _root;
    private readonly HelperManager _helper;
    private readonly NotifyIcon _trayIcon;
    private readonly EngineStatusForm _form;

    public LocalEngineApplication(string[] args)
    {
        _root = AppContext.BaseDirectory;
        Brand.LoadFonts(_root);
        var applicationIcon = Brand.LoadIcon(_root);
        _helper = new HelperManager(_root);
        _form = new EngineStatusForm(_helper, applicationIcon);
        _trayIcon = new NotifyIcon
        {
            Icon = applicationIcon,
            Text = "DorvoNix",
            Visible = true,
            ContextMenuStrip = BuildTrayMenu()
        };
        _trayIcon.DoubleClick += (_, _) => ShowStatus();

        // StartAsync catches its own exceptions, so discarding the task loses no error.
        _ = StartAsync();

        // Protocol arguments are handled first; when HandleProtocolArgs returns true, the window
        // stays hidden.
        if (!BrowserActions.HandleProtocolArgs(args) && !args.Any(IsBackgroundLaunch))
        {
            ShowStatus();
        }
    }

    private async Task StartAsync()
    {
        try
        {
            var health = await _helper.EnsureRunningAsync();
            _form.UpdateHealth(health);
            _trayIcon.Text = health.Ok ? "DorvoNix - ready" : "DorvoNix - needs attention";
        }
        catch (Exception ex)
        {
            // Covers any startup failure, such as a missing script or manifest, or a hash mismatch
            // from EnsureRunningAsync.
            WriteStartupError(_root, ex);
            _form.UpdateHealth(EngineHealth.Offline("Needs attention"));
            _trayIcon.Text = "DorvoNix - needs attention";
        }
    }

    /// <summary>
    /// Best effort: creates logs if needed and swallows any write failure.
    /// </summary>
    internal static void WriteStartupError(string root, Exception error)
    {
        try
        {
            var logRoot = Path.Combine(root, "logs");
            Directory.CreateDirectory(logRoot);
            File.AppendAllText(Path.Combine(logRoot, "app.err.log"), $"[{DateTimeOffset.Now:u}] {error}{Environment.NewLine}");
        }
        catch
        {
            // Startup cannot write diagnostics into an unexpected install path.
        }
    }

    private ContextMenuStrip BuildTrayMenu()
    {
        var menu = new ContextMenuStrip
        {
            Font = Brand.Font(9.5f, FontStyle.Regular)
        };
        menu.Items.Add("Open status", null, (_, _) => ShowStatus());
        menu.Items.Add("Open DorvoNix", null, (_, _) => BrowserActions.OpenApp());
        menu.Items.Add("Restart conversion service", null, async (_, _) => await _form.RestartEngineAsync());
        menu.Items.Add(new ToolStripSeparator());
        // ExitThread leads to ExitThreadCore below, which does all cleanup.
        menu.Items.Add("Quit", null, (_, _) => ExitThread());
        return menu;
    }

    private void ShowStatus()
    {
        // Once ExitThreadCore has disposed the form, late tray clicks do nothing.
        if (_form.IsDisposed)
        {
            return;
        }

        _form.Show();
        _form.WindowState = FormWindowState.Normal;
        _form.Activate();
    }

    /// <summary>
    /// Matches "--minimized" exactly, ignoring case, or any argument containing "background", e.g.
    /// "--run-background".
    /// </summary>
    private static bool IsBackgroundLaunch(string arg)
    {
        return arg.Equals("--minimized", StringComparison.OrdinalIgnoreCase) ||
               arg.Contains("background", StringComparison.OrdinalIgnoreCase);
    }

    protected override void ExitThreadCore()
    {
        // Hidden before disposal so the icon does not linger in the notification area.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _form.Dispose();
        _helper.Dispose();
        base.ExitThreadCore();
    }
}
