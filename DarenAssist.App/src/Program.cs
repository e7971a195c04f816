/*
 * Starts the Windows Forms main form. With --safe-smoke it first creates a fresh database in the
 * temporary smoke folder and hands it to MainForm; otherwise it passes null.
 */
using DarenAssist.Core.Data;

namespace DarenAssist.App;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        AppDatabase? preview = null;
        if (AppStorage.IsSafeSmoke)
        {
            Directory.CreateDirectory(AppStorage.Root);
            preview = new AppDatabase(Path.Combine(AppStorage.Root, "elnotix.db"));
            preview.InitializeSchema();
        }
        Application.Run(new MainForm(preview));
    }
}
