/*
 * Draws the setup wordmark to a bitmap and checks its colours and their order. It also checks that
 * the brand font helper falls back to the system message-box font.
 */
using DorvoNix.LocalEngine.Setup;
using Xunit;

namespace DorvoNix.Tests;

public sealed class SetupBrandTests
{
    [Fact]
    public void WordmarkPaintsBothWordsInTheBrandColoursAtItsPreferredSize() => TestInstall.OnUiThread(() =>
    {
        SetupBrand.LoadFonts();
        using var wordmark = new SetupWordmarkControl { Font = SetupBrand.Font(20f, FontStyle.Bold) };
        wordmark.Size = wordmark.GetPreferredSize(Size.Empty);
        using var bitmap = new Bitmap(wordmark.Width, wordmark.Height);

        wordmark.DrawToBitmap(bitmap, new Rectangle(Point.Empty, wordmark.Size));

        // Pixels are flattened row by row: in a bitmap 100 wide, index 250 is X 50 on row 2.
        var pixels = Enumerable.Range(0, bitmap.Width * bitmap.Height)
            .Select(index => (X: index % bitmap.Width, Argb: bitmap.GetPixel(index % bitmap.Width, index / bitmap.Width).ToArgb()))
            .ToList();
        // Exact ARGB matches ignore anti-aliased edge pixels, which blend the colours.
        var firstWord = pixels.Where(pixel => pixel.Argb == SetupBrand.Text.ToArgb()).Select(pixel => pixel.X).ToList();
        var secondWord = pixels.Where(pixel => pixel.Argb == SetupBrand.Primary.ToArgb()).Select(pixel => pixel.X).ToList();
        Assert.NotEmpty(firstWord);
        Assert.NotEmpty(secondWord);
        // Every Text-coloured pixel must lie left of every Primary-coloured pixel.
        Assert.True(firstWord.Max() < secondWord.Min(), "the second word starts where the first ends");
    });

    [Fact]
    public void FontFallsBackToTheSystemFontWhenNoBrandFontLoaded() => TestInstall.OnUiThread(() =>
    {
        SetupBrand.LoadFonts();

        using var font = SetupBrand.Font(12f);

        Assert.Equal(SystemFonts.MessageBoxFont!.FontFamily.Name, font.FontFamily.Name);
    });
}
