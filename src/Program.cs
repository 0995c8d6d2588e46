/*
 * Runs the boot screen for a game folder on the primary display, then turns its outcome into an
 * exit code: 0 when Failure is null, otherwise 1 after an error box shows the failure message.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BelvaVik
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var preview = args.Contains("--preview");
            // The game folder holds GrandTheftAus.exe; with none given it is this program's own folder.
            var folder = args.FirstOrDefault(argument => argument != "--preview") ?? AppDomain.CurrentDomain.BaseDirectory;
            // The folder is made absolute, so a relative argument resolves against the working
            // directory.
            using (var boot = new BootScreen(Path.GetFullPath(folder), Screen.PrimaryScreen, preview))
            {
                Application.Run(boot);
                if (boot.Failure == null) return 0;
                MessageBox.Show(boot.Failure.Message, boot.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
