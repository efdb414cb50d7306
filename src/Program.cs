/*
 * Enables visual styles, sets the default text rendering, then runs the message loop on the main
 * window.
 */
using System;
using System.Windows.Forms;

namespace FreeVoiceConvert {
internal static class Program {
  public const int VERSION = 4;
  public const string SITE = "https://voice-tool-site.example";
  [STAThread]
  static void Main() {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    Application.Run(new MainForm());
  }
}
}
