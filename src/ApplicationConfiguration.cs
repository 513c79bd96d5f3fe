/*
 * What the Windows Forms source generator of .NET 6 and later writes for this framework by default;
 * net48 has no such generator, so Program.Main's call lands here.
 */
using System.Windows.Forms;

internal static class ApplicationConfiguration {
  public static void Initialize() {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
  }
}
