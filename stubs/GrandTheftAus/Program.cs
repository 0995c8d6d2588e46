// Stand-in for the game Grand Theft Aus 2, which these machines lack. It writes the startup markers
// that BootScreen looks for to the log given after -logFile, then shows a plain window until closed.
using System;
using System.IO;
using System.Windows.Forms;

namespace GrandTheftAus
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var logPath = args[Array.IndexOf(args, "-logFile") + 1];
            File.AppendAllText(logPath, "MelbourneWorld: loading Melbourne\n");
            File.AppendAllText(logPath, "PlayerSpawn: Cal at Flinders Street\n");
            Application.Run(new Form { Text = "Grand Theft Aus 2" });
        }
    }
}
