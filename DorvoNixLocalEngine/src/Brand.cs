/*
 * Holds the engine's colours and builds its fonts and icon from an install root. LoadFonts fills a
 * private collection from the fonts folder and keeps the Manrope family, which Font then uses;
 * until LoadFonts finds it, Font falls back to the message-box family or generic sans serif.
 */
using System.Drawing.Text;

namespace DorvoNix.LocalEngine;

/// <summary>
/// The engine's counterpart of the setup program's SetupBrand: its colours, fonts and icon.
/// </summary>
internal static class Brand
{
    public static readonly Color Background = ColorTranslator.FromHtml("#F7FAFF");
    public static readonly Color Primary = ColorTranslator.FromHtml("#2368FF");
    public static readonly Color Text = ColorTranslator.FromHtml("#0B1220");
    public static readonly Color Muted = ColorTranslator.FromHtml("#526177");
    private static readonly PrivateFontCollection Fonts = new();
    private static FontFamily? _manrope;

    public static void LoadFonts(string root)
    {
        foreach (var weight in new[] { 400, 500, 600, 700, 800 })
        {
            // A missing or unreadable weight is skipped, so a partial set still gives the family.
            try
            {
                Fonts.AddFontFile(Path.Combine(root, "fonts", $"Manrope-{weight}.ttf"));
            }
            catch
            {
            }
        }

        // Stays null when no file is loaded.
        _manrope = Fonts.Families.FirstOrDefault(font => string.Equals(font.Name, "Manrope", StringComparison.OrdinalIgnoreCase));
    }

    public static Font Font(float size, FontStyle style)
    {
        return new Font(_manrope ?? SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, size, style, GraphicsUnit.Point);
    }

    public static Icon LoadIcon(string root) => new(Path.Combine(root, "DorvoNixLocalEngine.ico"));
}
