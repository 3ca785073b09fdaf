namespace DorvoNix.LocalEngine;

/// <summary>
/// Stands for the class that the .NET 6+ Windows Forms SDK generates from the project's settings.
/// On net48 there is nothing left to set: Program.Main makes the same calls itself.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
    }
}

/// <summary>
/// Stands for .NET 6+'s System.Windows.Forms.HighDpiMode.
/// </summary>
internal enum HighDpiMode
{
    PerMonitorV2
}

internal static class ApplicationHighDpi
{
    extension(Application)
    {
        /// <summary>
        /// Stands for .NET 6+'s Application.SetHighDpiMode. net48 takes its DPI mode from
        /// app.config before start, so nothing changes at run time and this returns false.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
