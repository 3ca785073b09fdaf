/*
 * Allows one engine per named mutex. A later launch hands its arguments to BrowserActions, or
 * opens the status view, and exits. The first launch configures WinForms and runs the tray
 * context.
 */
namespace DorvoNix.LocalEngine;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Requests initial ownership; createdNew is false when another instance already holds the
        // name.
        using var mutex = new Mutex(true, "DorvoNix.LocalEngine.SingleInstance", out var createdNew);
        if (!createdNew)
        {
            if (!BrowserActions.HandleProtocolArgs(args))
            {
                BrowserActions.OpenStatus();
            }
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        using var context = new LocalEngineApplication(args);
        Application.Run(context);
    }
}
