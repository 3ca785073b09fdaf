/*
 * Supplies the setup window's shared colors, a font family loaded from embedded TrueType
 * resources, and a control that draws a two-part wordmark. LoadFonts must run before Font to get
 * the embedded family; otherwise Font falls back to the system message-box font or a generic sans
 * serif. The wordmark control measures its two fixed strings with its own Font and paints them
 * side by side, the first in the text color and the second in the primary color.
 */
namespace DorvoNix.LocalEngine.Setup;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

static class SetupBrand
{
  public static readonly Color Background = ColorTranslator.FromHtml("#F7FAFF");
  public static readonly Color Surface = Color.White;
  public static readonly Color SecondarySurface = ColorTranslator.FromHtml("#E9F1FF");
  public static readonly Color Border = ColorTranslator.FromHtml("#DCE7F7");
  public static readonly Color Primary = ColorTranslator.FromHtml("#2368FF");
  public static readonly Color Text = ColorTranslator.FromHtml("#0B1220");
  public static readonly Color Muted = ColorTranslator.FromHtml("#526177");
  static readonly PrivateFontCollection Fonts = new();
  /// <summary>
  /// Unmanaged font buffers are held here until application exit, when the handler added in
  /// LoadFonts frees them.
  /// </summary>
  static readonly List<nint> FontMemory = new();
  static FontFamily? _manrope;

  public static void LoadFonts()
  {
    // Only a found family stops another load; if none matched, the next call reads the resources
    // again.
    if (_manrope is not null) return;

    foreach (string name in new[] { "Manrope-400.ttf", "Manrope-500.ttf", "Manrope-600.ttf", "Manrope-700.ttf", "Manrope-800.ttf" })
    {
      try
      {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        // The empty catch below likewise skips any resource that fails, so fewer weights, or none,
        // may load.
        if (stream is null) continue;

        byte[] data = new byte[stream.Length];
        stream.Read(data, 0, data.Length);
        // AddMemoryFont takes a pointer, so the bytes are copied into unmanaged memory first.
        nint pointer = Marshal.AllocCoTaskMem(data.Length);
        Marshal.Copy(data, 0, pointer, data.Length);
        Fonts.AddMemoryFont(pointer, data.Length);
        FontMemory.Add(pointer);
      }
      catch
      {
      }
    }

    _manrope = Fonts.Families.FirstOrDefault(font => string.Equals(font.Name, "Manrope", StringComparison.OrdinalIgnoreCase));
    Application.ApplicationExit += delegate
    {
      foreach (nint pointer in FontMemory) Marshal.FreeCoTaskMem(pointer);
      FontMemory.Clear();
    };
  }

  public static Font Font(float size, FontStyle style = FontStyle.Regular)
  {
    // Falls back in order: embedded family, message-box font family, generic sans serif.
    return new Font(_manrope ?? SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, size, style, GraphicsUnit.Point);
  }
}

sealed class SetupWordmarkControl : Control
{
  const string FirstPart = "Quicker";
  const string SecondPart = "Convert";

  public SetupWordmarkControl()
  {
    SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
    BackColor = Color.Transparent;
  }

  public override Size GetPreferredSize(Size proposedSize)
  {
    using Bitmap bitmap = new(1, 1);
    using var graphics = Graphics.FromImage(bitmap);
    int left = TextRenderer.MeasureText(graphics, FirstPart, Font, Size.Empty, TextFormatFlags.NoPadding).Width;
    int right = TextRenderer.MeasureText(graphics, SecondPart, Font, Size.Empty, TextFormatFlags.NoPadding).Width;
    // The extra 2 pixels match the widened second rectangle in OnPaint. The height is at least 38:
    // a font height of 20 gives 38, and 32 gives 42.
    return new Size(left + right + 2, Math.Max(38, Font.Height + 10));
  }

  protected override void OnPaint(PaintEventArgs e)
  {
    base.OnPaint(e);
    const TextFormatFlags flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoClipping | TextFormatFlags.NoPadding;
    int leftWidth = TextRenderer.MeasureText(e.Graphics, FirstPart, Font, Size.Empty, TextFormatFlags.NoPadding).Width;
    int rightWidth = TextRenderer.MeasureText(e.Graphics, SecondPart, Font, Size.Empty, TextFormatFlags.NoPadding).Width;
    TextRenderer.DrawText(e.Graphics, FirstPart, Font, new Rectangle(0, 0, leftWidth, Height), SetupBrand.Text, flags);
    // The second part starts where the first ends, so both read as one word.
    TextRenderer.DrawText(e.Graphics, SecondPart, Font, new Rectangle(leftWidth, 0, rightWidth + 2, Height), SetupBrand.Primary, flags);
  }
}
