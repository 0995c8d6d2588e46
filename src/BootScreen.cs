/*
 * Shows a full-screen, topmost splash that launches GrandTheftAus.exe from the given folder, then
 * watches the process and its startup log until the game is ready, fails, or a time limit passes.
 * A 33 ms timer drives Tick, which does the launching and polling, and triggers repaints. All
 * timing comes from a stopwatch that starts when the form is first shown. ReadStartupStatus scans
 * the log the game writes through -logFile and sets playerReady and status, which Tick and OnPaint
 * read. After the form closes, callers read Failure and GameStarted; in preview mode no process is
 * started and the form closes after twelve seconds.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BelvaVik
{
    internal sealed class BootScreen : Form
    {
        /// <summary>
        /// Used only in OnFormClosed to bring the game window forward once the splash goes away.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);

        private readonly string gameFolder;
        private readonly bool preview;
        private readonly System.Windows.Forms.Timer animation;
        private readonly Stopwatch elapsed = new Stopwatch();
        /// <summary>
        /// Stays null until the launch succeeds, which is what GameStarted reports; it is disposed
        /// when the form closes.
        /// </summary>
        private Process game;
        private string logPath;
        private string status = "Preparing Grand Theft Aus 2";
        /// <summary>
        /// Seconds at the last poll, so process and log checks run about every half second even
        /// though ticks come every 33 ms.
        /// </summary>
        private double lastCheck;
        /// <summary>
        /// Zero means no main window has been seen yet; the first sighting stores the time so the
        /// 20-second stability rule counts from it.
        /// </summary>
        private double windowFoundAt;
        private bool playerReady;
        private bool skipIntro;
        /// <summary>
        /// Set when the launch throws or returns no process, when the game exits early, or when
        /// polling throws InvalidOperationException; the 90-second timeout leaves it null.
        /// </summary>
        public Exception Failure { get; private set; }
        public bool GameStarted { get { return game != null; } }

        public BootScreen(string folder, Screen screen, bool previewOnly = false)
        {
            gameFolder = folder;
            preview = previewOnly;
            Text = "F★ Games · Grand Theft Aus 2";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = screen.Bounds;
            BackColor = Color.Black;
            DoubleBuffered = true;
            KeyPreview = true;
            TopMost = true;
            ShowInTaskbar = true;

            var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Peldelix.ico");
            if (File.Exists(iconPath)) Icon = new Icon(iconPath);

            // 33 ms gives roughly 30 frames per second for the fade and spinner.
            animation = new System.Windows.Forms.Timer { Interval = 33 };
            animation.Tick += Tick;
            // Starting the clock on Shown rather than in the constructor measures the 3-second
            // intro, 6-second minimum and fade-in from first display.
            Shown += delegate { elapsed.Start(); animation.Start(); };
            KeyDown += delegate(object sender, KeyEventArgs args)
            {
                if (args.KeyCode == Keys.Escape)
                {
                    // Before launch, Escape only sets skipIntro, so the next tick launches at once
                    // and then closes the splash.
                    if (preview || game != null) Close();
                    else skipIntro = true;
                }
            };
        }

        private void Tick(object sender, EventArgs args)
        {
            var seconds = elapsed.Elapsed.TotalSeconds;
            if (preview)
            {
                status = "Starting Grand Theft Aus 2";
                if (seconds >= 12) Close();
                Invalidate();
                return;
            }

            // Runs once: after a launch game is non-null, and a failed launch closes the form.
            if (game == null && (seconds >= 3 || skipIntro))
            {
                try
                {
                    var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldelix Games Launcher", "Logs");
                    Directory.CreateDirectory(logFolder);
                    // A millisecond timestamp gives each run its own log file, which
                    // ReadStartupStatus later reads by this path.
                    logPath = Path.Combine(logFolder, "grand-theft-aus-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".log");
                    game = Process.Start(new ProcessStartInfo
                    {
                        FileName = Path.Combine(gameFolder, "GrandTheftAus.exe"),
                        WorkingDirectory = gameFolder,
                        Arguments = "-force-d3d11 -screen-fullscreen 0 -window-mode borderless -logFile \"" + logPath + "\"",
                        UseShellExecute = false
                    });
                    // Process.Start can return null without throwing; that is reported through the
                    // catch below like any other launch error.
                    if (game == null) throw new InvalidOperationException("Windows did not start Grand Theft Aus.");
                    status = "Starting Grand Theft Aus 2";
                    if (skipIntro) { Close(); return; }
                }
                catch (Exception exception)
                {
                    Failure = exception;
                    Close();
                    return;
                }
            }

            // lastCheck starts at 0, so the first poll happens in the same tick as the launch.
            if (game != null && seconds - lastCheck >= 0.5)
            {
                lastCheck = seconds;
                try
                {
                    if (game.HasExited)
                    {
                        Failure = new InvalidOperationException("Grand Theft Aus closed during startup. Startup log:\n" + logPath);
                        Close();
                        return;
                    }
                    // Clears cached process data so MainWindowHandle and Responding reflect the
                    // current state.
                    game.Refresh();
                    // Once playerReady is true the log is no longer read, so it cannot flip back.
                    if (!playerReady) ReadStartupStatus();
                    if (game.MainWindowHandle != IntPtr.Zero)
                    {
                        if (windowFoundAt == 0) windowFoundAt = seconds;
                        // Fallback when the log never reports ready: the window must have existed
                        // for 20 seconds and respond to messages. For example, a window first seen
                        // at 8.0 s counts as stable from 28.0 s.
                        var stable = seconds - windowFoundAt >= 20 && game.Responding;
                        // Even a ready game waits until 6 seconds, so if readiness is logged at
                        // 4.5 s, the splash closes at the first poll after 6 s.
                        if (seconds >= 6 && (playerReady || stable))
                        {
                            status = "Welcome to Melbourne";
                            Close();
                            return;
                        }
                    }
                    // The timeout closes without setting Failure, so the caller sees a started
                    // game and no error.
                    if (seconds >= 90)
                    {
                        Close();
                        return;
                    }
                }
                catch (InvalidOperationException exception)
                {
                    Failure = exception;
                    Close();
                    return;
                }
            }
            Invalidate();
        }

        private void ReadStartupStatus()
        {
            try
            {
                // The game may not have created its log yet on early polls.
                if (!File.Exists(logPath)) return;
                // Sharing ReadWrite and Delete lets the game keep writing to the file while it is
                // read here.
                using (var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Only the last 64 KiB is read; for example, a 200,000-byte log is read from
                    // offset 134,464. Markers written before that window are not seen.
                    stream.Seek(Math.Max(0, stream.Length - 65536), SeekOrigin.Begin);
                    using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        var log = reader.ReadToEnd();
                        playerReady = log.Contains("PlayerSpawn: Cal at") || log.Contains("Grand Theft Aus 2 main menu ready");
                        if (log.Contains("MelbourneWorld:")) status = "Loading Melbourne";
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        protected override void OnPaint(PaintEventArgs args)
        {
            base.OnPaint(args);
            var g = args.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            var reference = new Size(1920, 1080);
            var available = ClientSize;
            // Fits the 1920x1080 layout inside the client area and centres it. A 2560x1440 screen
            // scales by 1.333 with no offset. A 1920x1200 screen scales by 1 with a vertical
            // offset of 60.
            var scale = Math.Min(available.Width / (float)reference.Width, available.Height / (float)reference.Height);
            g.TranslateTransform((ClientSize.Width - reference.Width * scale) / 2, (ClientSize.Height - reference.Height * scale) / 2);
            g.ScaleTransform(scale, scale);
            // Fades all colours in over 0.7 seconds; at 0.35 s alpha is 127, and from 0.7 s on it
            // stays 255.
            var alpha = (int)(255 * Math.Min(1, elapsed.Elapsed.TotalSeconds / .7));
            var gold = Color.FromArgb(alpha, 255, 202, 28);
            var text = Color.FromArgb(alpha, 236, 236, 236);
            var muted = Color.FromArgb(alpha, 168, 168, 168);
            using (var textBrush = new SolidBrush(text))
            using (var mutedBrush = new SolidBrush(muted))
            using (var goldBrush = new SolidBrush(gold))
            using (var blackBrush = new SolidBrush(Color.FromArgb(alpha, 0, 0, 0)))
            using (var titleFont = new Font("Arial", 69, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var brandFont = new Font("Segoe UI", 27, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var gameFont = new Font("Arial", 57, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var notice = new Font("Segoe UI", 20, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var small = new Font("Segoe UI", 17, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                g.FillRectangle(goldBrush, 350, 172, 105, 105);
                g.DrawString("F", titleFont, blackBrush, 363, 174);
                DrawStar(g, blackBrush, 428, 247, 17);
                g.DrawString("GAMES", brandFont, textBrush, 478, 202);
                g.DrawString("GRAND THEFT AUS 2", gameFont, textBrush, 345, 322);
                g.DrawString("Grand Theft Aus 2 is a work of fiction. Characters, dialogue and events are fictional.", notice, textBrush, new RectangleF(350, 432, 1220, 66));
                g.DrawString("Your progress is saved on this PC. Use Save game in the pause menu before closing. Community mods may change the game experience and can be managed through the launcher.", notice, textBrush, new RectangleF(350, 510, 1150, 110));
                // The spinner arc turns 190 degrees per second of elapsed time.
                DrawSpinner(g, 362, 722, gold, (float)(elapsed.Elapsed.TotalSeconds * 190));
                g.DrawString(status, notice, textBrush, 392, 706);
                DrawSave(g, 352, 767, Color.FromArgb(alpha, 167, 167, 167));
                g.DrawString("Keep the game open while saving your progress.", small, mutedBrush, 392, 762);
                DrawStar(g, goldBrush, 362, 827, 10);
                g.DrawString("F★ Games  ·  Grand Theft Aus 2", small, mutedBrush, 392, 814);
                g.DrawString("Esc  ·  Continue to game", small, mutedBrush, 1335, 972);
            }
        }

        private static void DrawStar(Graphics graphics, Brush brush, float x, float y, float radius)
        {
            var points = new PointF[10];
            for (var i = 0; i < points.Length; i++)
            {
                // Ten points 36 degrees apart, starting straight up, alternate between the full
                // radius and 0.43 of it to form a five-pointed star.
                var angle = -Math.PI / 2 + i * Math.PI / 5;
                var distance = i % 2 == 0 ? radius : radius * .43f;
                points[i] = new PointF(x + (float)Math.Cos(angle) * distance, y + (float)Math.Sin(angle) * distance);
            }
            graphics.FillPolygon(brush, points);
        }

        private static void DrawSpinner(Graphics graphics, float x, float y, Color color, float angle)
        {
            // The faint full circle uses one fifth of the colour's alpha. The moving 100-degree
            // arc is drawn over it with rounded ends.
            using (var trackPen = new Pen(Color.FromArgb(color.A / 5, color.R, color.G, color.B), 3))
            using (var pen = new Pen(color, 3) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
            {
                graphics.DrawEllipse(trackPen, x - 9, y - 9, 18, 18);
                graphics.DrawArc(pen, x - 9, y - 9, 18, 18, angle, 100);
            }
        }

        private static void DrawSave(Graphics graphics, float x, float y, Color color)
        {
            using (var pen = new Pen(color, 1.5f))
            {
                // Three rectangle outlines make a 19-pixel save icon: an outer square, a top tab
                // and a lower label.
                graphics.DrawRectangle(pen, x, y, 19, 19);
                graphics.DrawRectangle(pen, x + 4, y, 10, 6);
                graphics.DrawRectangle(pen, x + 4, y + 11, 11, 8);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs args)
        {
            animation.Stop();
            animation.Dispose();
            if (game != null)
            {
                try
                {
                    game.Refresh();
                    // Focuses the game only if it is still running, has a window and no failure
                    // was recorded; with skipIntro the window usually does not exist yet.
                    if (!game.HasExited && game.MainWindowHandle != IntPtr.Zero && Failure == null) SetForegroundWindow(game.MainWindowHandle);
                }
                catch (InvalidOperationException) { }
                // Releases only this handle to the process; the game keeps running.
                game.Dispose();
            }
            base.OnFormClosed(args);
        }
    }
}
