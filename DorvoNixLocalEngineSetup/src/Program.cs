namespace DorvoNix.LocalEngine.Setup;

using System;
using System.Drawing;
using System.Windows.Forms;

static class Program
{
  // Only the window and its wordmark: the setup program's installer logic is not part of this code.
  [STAThread]
  static void Main()
  {
    SetupBrand.LoadFonts();
    var wordmark = new SetupWordmarkControl { Font = SetupBrand.Font(20f, FontStyle.Bold), Location = new Point(24, 24) };
    wordmark.Size = wordmark.GetPreferredSize(Size.Empty);
    var window = new Form { Text = "DorvoNix Local Engine Setup", BackColor = SetupBrand.Background, ClientSize = new Size(wordmark.Right + 24, wordmark.Bottom + 24) };
    window.Controls.Add(wordmark);
    Application.Run(window);
  }
}
