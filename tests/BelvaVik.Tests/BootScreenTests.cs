/*
 * Drives the boot screen through a real message loop and reads its private fields by reflection to
 * check preview, launch, Escape handling, log-driven status, failure reporting and the
 * ninety-second close. Start attaches a timer that polls the form every 0.1 s once it is shown,
 * and it records the elapsed time and the game process when the form closes. End then kills any
 * game that is still running. Tests run one at a time because each one runs its own message loop,
 * and some start real processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelvaVik.Tests
{
    public class BootScreenTests
    {
        private static readonly string StandIn = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string LogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldelix Games Launcher", "Logs");

        /// <summary>
        /// Results of one run, filled in by Start's handlers; GameId and Arguments stay null when
        /// the form closes with no game process.
        /// </summary>
        private sealed class Run
        {
            public BootScreen Boot;
            public int? GameId;
            public string Arguments;
            public bool TimedOut;
            /// <summary>
            /// Seconds on the form's own elapsed stopwatch at closing, not on the test's clock,
            /// which starts only at Shown.
            /// </summary>
            public double ClosedAt;
        }

        /// <summary>
        /// A misspelled name makes GetField return null, and the call then throws
        /// NullReferenceException.
        /// </summary>
        private static T Field<T>(BootScreen boot, string name)
        {
            return (T)typeof(BootScreen).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(boot);
        }

        private static void PressEscape(BootScreen boot)
        {
            // Calls the protected OnKeyDown directly, so the form's key handling runs with no real
            // key press or focus.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(boot, new object[] { new KeyEventArgs(Keys.Escape) });
        }

        // Runs the boot screen as Program does, calling poll every 0.1 s; after limit seconds the test
        // closes it itself and marks the run as timed out.
        private static Run Start(string folder, bool preview = false, Action<BootScreen> poll = null, double limit = 120)
        {
            var run = new Run { Boot = new BootScreen(folder, Screen.PrimaryScreen, preview) };
            var clock = new Stopwatch();
            var timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // Past the limit, poll is no longer called, and Close ends Application.Run so that
                // Start returns; with the default 120 s and 0.1 s ticks, poll runs about 1200
                // times.
                if (clock.Elapsed.TotalSeconds >= limit) { run.TimedOut = true; run.Boot.Close(); }
                else if (poll != null) poll(run.Boot);
            };
            run.Boot.Shown += delegate { clock.Start(); timer.Start(); };
            run.Boot.FormClosing += delegate
            {
                timer.Stop();
                run.ClosedAt = Field<Stopwatch>(run.Boot, "elapsed").Elapsed.TotalSeconds;
                var game = Field<Process>(run.Boot, "game");
                // The process id and arguments are copied here so the test can check and kill the
                // game after the form is gone.
                if (game != null) { run.GameId = game.Id; run.Arguments = game.StartInfo.Arguments; }
            };
            Application.Run(run.Boot);
            timer.Dispose();
            return run;
        }

        private static bool Running(int? id)
        {
            // Expects a recorded id; GetProcessById throws ArgumentException when no process has
            // that id, and this is read as not running.
            try { return !Process.GetProcessById(id.Value).HasExited; }
            catch (ArgumentException) { return false; }
        }

        private static void End(Run run)
        {
            if (Running(run.GameId)) Process.GetProcessById(run.GameId.Value).Kill();
        }

        private static string NewFolder()
        {
            // A random name under the temp folder, so each test gets a new empty folder.
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void PreviewClosesByItselfWithoutStartingTheGame()
        {
            var run = Start(StandIn, preview: true);
            Assert.False(run.TimedOut);
            Assert.False(run.Boot.GameStarted);
            Assert.Null(run.Boot.Failure);
        }

        [Fact]
        public void LaunchesTheGameAfterTheIntroWithItsOwnLog()
        {
            double startedAt = 0;
            var run = Start(StandIn, poll: boot =>
            {
                if (!boot.GameStarted) return;
                if (startedAt == 0) startedAt = Field<Stopwatch>(boot, "elapsed").Elapsed.TotalSeconds;
                var log = Field<string>(boot, "logPath");
                if (File.Exists(log) && File.ReadAllText(log).Contains("PlayerSpawn: Cal at")) boot.Close();
            });
            End(run);
            Assert.False(run.TimedOut);
            // startedAt comes from the first poll that sees GameStarted, so the launch came no
            // sooner than 3 s into the form's run.
            Assert.True(startedAt >= 3);
            // The log file must sit in the launcher's Logs folder under local application data,
            // with a fixed name prefix.
            Assert.StartsWith("-force-d3d11 -screen-fullscreen 0 -window-mode borderless -logFile \"" + Path.Combine(LogFolder, "grand-theft-aus-"), run.Arguments);
            Assert.Contains("MelbourneWorld:", File.ReadAllText(Field<string>(run.Boot, "logPath")));
            Assert.Null(run.Boot.Failure);
        }

        [Fact]
        public void EscapeSkipsTheIntroOrClosesOnceTheGameRuns()
        {
            var pressed = false;
            // Escape is pressed on the first poll only, during the intro; the run must still start
            // the game and close within 30 s.
            var intro = Start(StandIn, poll: boot => { if (!pressed) PressEscape(boot); pressed = true; }, limit: 30);
            End(intro);
            Assert.False(intro.TimedOut);
            Assert.True(intro.Boot.GameStarted);
            Assert.Null(intro.Boot.Failure);

            // Escape is pressed on every poll after launch; the form must close while the game
            // process keeps running.
            var launched = Start(StandIn, poll: boot => { if (boot.GameStarted) PressEscape(boot); }, limit: 30);
            var stillRunning = Running(launched.GameId);
            End(launched);
            Assert.False(launched.TimedOut);
            Assert.True(stillRunning);
            Assert.Null(launched.Boot.Failure);
        }

        [Fact]
        public void StartupLogMarkersSetStatusAndPlayerReady()
        {
            // A game that runs on and writes nothing: the test writes its log.
            var folder = NewFolder();
            var exe = Path.Combine(folder, "GrandTheftAus.exe");
            // A shell script made executable with chmod, so the launch starts a process that only
            // sleeps.
            File.WriteAllText(exe, "#!/bin/sh\nexec sleep 120\n");
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            var sawMelbourne = false;
            var run = Start(folder, poll: boot =>
            {
                if (!boot.GameStarted) return;
                var log = Field<string>(boot, "logPath");
                // The first poll after launch writes the loading marker; when status shows the
                // loading text, the test appends the spawn marker; later polls close the form once
                // playerReady turns true.
                if (!File.Exists(log)) File.WriteAllText(log, "MelbourneWorld: streaming\n");
                else if (Field<string>(boot, "status") == "Loading Melbourne" && !sawMelbourne)
                {
                    // True only if playerReady was still false when the loading status appeared,
                    // so status changed before the player was ready.
                    sawMelbourne = !Field<bool>(boot, "playerReady");
                    File.AppendAllText(log, "PlayerSpawn: Cal at Docklands\n");
                }
                else if (Field<bool>(boot, "playerReady")) boot.Close();
            }, limit: 60);
            End(run);
            Directory.Delete(folder, true);
            Assert.False(run.TimedOut);
            Assert.True(sawMelbourne);
        }

        [Fact]
        public void FailuresAreReported()
        {
            var empty = NewFolder();
            // A folder with no executable must fail without launching.
            var missing = Start(empty);
            Directory.Delete(empty);
            Assert.False(missing.TimedOut);
            Assert.False(missing.Boot.GameStarted);
            Assert.NotNull(missing.Boot.Failure);

            var folder = NewFolder();
            // /bin/true exits at once, so the failure message must name the log path.
            File.Copy("/bin/true", Path.Combine(folder, "GrandTheftAus.exe"), true);
            var exited = Start(folder);
            Directory.Delete(folder, true);
            Assert.False(exited.TimedOut);
            Assert.Contains(Field<string>(exited.Boot, "logPath"), exited.Boot.Failure.Message);
        }

        [Fact]
        public void SlowStartClosesAfterNinetySecondsWithoutFailure()
        {
            // The default 120 s limit leaves room for the form to close by itself after 90 s while
            // the game keeps running.
            var run = Start(StandIn);
            var stillRunning = Running(run.GameId);
            End(run);
            Assert.False(run.TimedOut);
            Assert.True(run.ClosedAt >= 90);
            Assert.True(stillRunning);
            Assert.Null(run.Boot.Failure);
        }
    }
}
