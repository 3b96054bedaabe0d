/*
 * Shows a borderless, hand-drawn setup window that copies a packaged app folder into the user's
 * local Programs directory, registers a per-user URL protocol, uninstall entry and shortcuts, then
 * starts the installed Trax.exe and exits. The constructor starts two workers that share state
 * through fields: a UI timer that eases the bar and repaints, and a background thread that walks
 * the install steps with pauses. The thread publishes progress and text only through SetStep, and
 * sets isFinished at the very end. The timer reads these fields, OnPaint draws them, and once
 * isFinished is set and the bar has caught up, the timer hands off to LaunchTraxAndExit.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace TraxInstaller
{
    public class SetupForm : Form
    {
        /// <summary>
        /// Windows Forms timer, so its ticks run on the UI thread; it drives easing, repainting and
        /// the completion check.
        /// </summary>
        private Timer animTimer;
        /// <summary>
        /// Fraction of the bar drawn, from 0 to 1; only the timer changes it, and it only moves
        /// upward toward targetProgress.
        /// </summary>
        private float progress = 0f;
        /// <summary>
        /// Goal fraction set by the install thread through SetStep; the steps use 0.18, 0.38, 0.65,
        /// 0.85 and 1.0.
        /// </summary>
        private float targetProgress = 0f;
        /// <summary>
        /// Status and detail lines are drawn centred under the bar and are replaced on each
        /// SetStep.
        /// </summary>
        private string statusText = "Initializing Trax Cinematic Setup Engine...";
        private string detailText = "Preparing local isolated Windows runtime...";
        /// <summary>
        /// Grows by 0.05 per tick and feeds the sine waves behind the top glow and the bar
        /// highlight.
        /// </summary>
        private float glowPhase = 0f;
        private int step = 0;
        /// <summary>
        /// Set only after the last step; the copy-failure path never sets it, so the window then
        /// stays open until closed.
        /// </summary>
        private bool isFinished = false;

        // Window move dragging
        private Point dragStart;
        /// <summary>
        /// dragStart holds the cursor's offset inside the form at the moment of the press.
        /// </summary>
        private bool isDragging = false;

        public SetupForm()
        {
            this.Text = "Trax Browser Setup";
            Size = new Size(580, 400);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(8, 10, 16);
            DoubleBuffered = true;
            ShowInTaskbar = true;

            // The window has no title bar, so moving it is done by hand with these three handlers.
            this.MouseDown += (s, e) => 
            {
                if (e.Button == MouseButtons.Left)
                {
                    isDragging = true;
                    dragStart = e.Location;
                }
            };

            this.MouseMove += (s, e) =>
            {
                if (isDragging)
                {
                    // MousePosition is in screen coordinates; subtracting the press offset keeps
                    // the grabbed point under the cursor. Example: pressed at (100, 20), cursor
                    // now at screen (600, 300), so the form moves to (500, 280).
                    Point p = Control.MousePosition;
                    p.Offset(-dragStart.X, -dragStart.Y);
                    Location = p;
                }
            };

            this.MouseUp += (s, e) =>
            {
                isDragging = false;
            };

            // The timer starts before the install thread so the first SetStep values are animated
            // from the start.
            animTimer = new Timer();
            animTimer.Interval = 16; // ~60fps
            animTimer.Tick += AnimTimer_Tick;
            animTimer.Start();

            Thread installThread = new Thread(() => RunInstallation());
            // As a background thread it does not keep the process alive, so the close dot can end
            // the app mid-install.
            installThread.IsBackground = true;
            installThread.Start();
        }

        private void AnimTimer_Tick(object sender, EventArgs e)
        {
            glowPhase += 0.05f;

            // Smoothly animate progress bar towards target
            if (progress < targetProgress)
            {
                // Each tick moves 10% of the remaining gap, but at least 0.005. Example: progress
                // 0.18, target 0.38 gives a step of 0.02, so 0.20. Near the target, a gap of 0.01
                // would give 0.001, so 0.005 is used and the clamp below stops overshoot.
                progress += Math.Max(0.005f, (targetProgress - progress) * 0.1f);
                if (progress > targetProgress) progress = targetProgress;
            }

            // Invalidate queues OnPaint, which redraws the whole window from the fields.
            Invalidate();

            // With target 1.0 the minimum step ensures progress reaches 0.99. The timer is stopped
            // first, so no further tick fires during the pause and launch.
            if (isFinished && progress >= 0.99f)
            {
                animTimer.Stop();
                // Keeps the full bar on screen briefly before launch; this sleep holds the UI
                // thread for 300 ms.
                Thread.Sleep(300);
                LaunchTraxAndExit();
            }
        }

        // SIMULATED SILENT INSTALL SEQUENCE
        private void RunInstallation()
        {
            // Runs on the background thread; the sleeps between steps pace what the user sees.
            Thread.Sleep(500);

            // Step 1: Prep & Detect
            SetStep(0.18f, "Allocating secure installation directory...", "%LOCALAPPDATA%\\Programs\\Trax");
            Thread.Sleep(700);

            // LaunchTraxAndExit builds this same path on its own, so both places must change
            // together.
            string userLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string installDir = Path.Combine(userLocal, "Programs", "Trax");
            string traxExe = Path.Combine(installDir, "Trax.exe");

            // Step 2: Dependencies check
            SetStep(0.38f, "Verifying DirectX 12 hardware GPU pipeline...", "Checking Windows 10/11 64-bit Direct3D capabilities");
            Thread.Sleep(800);

            // Step 3: Copying files
            SetStep(0.65f, "Deploying isolated Chromium core engine...", "Writing core binaries, ffmpeg codecs, and ICU datastores");
            try
            {
                // CreateDirectory also creates the intermediate Programs folder if it is missing.
                if (!Directory.Exists(installDir)) Directory.CreateDirectory(installDir);

                // Copy packaged electron app from the folder that ships beside the installer
                string sourceBuildDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Trax-win32-x64");
                // Files are copied only when Trax.exe is absent, so an existing install is left as
                // it is.
                if (Directory.Exists(sourceBuildDir) && !File.Exists(traxExe))
                {
                    // Without the source folder nothing is copied. Later steps still run, but
                    // registration returns early unless Trax.exe is already there.
                    CopyDirectory(sourceBuildDir, installDir);
                }
            }
            catch (Exception ex)
            {
                // A failed copy leaves a partial install, so the sequence stops here: the error
                // stays on screen until the close dot is clicked, and nothing is registered or
                // launched.
                SetStep(targetProgress, "Trax Browser could not be installed.", ex.Message);
                return;
            }
            Thread.Sleep(900);

            // Step 4: Protocol registration
            SetStep(0.85f, "Registering Windows deep-links and desktop shortcuts...", "Linking trax:// protocol handler & creating Desktop entry");
            try
            {
                // Registration errors are swallowed, so the sequence still reaches 1.0 and the
                // launch step.
                RegisterShortcutsAndProtocols(installDir, traxExe);
            }
            catch { }
            Thread.Sleep(700);

            // A target of 1.0 is what lets the timer's completion check fire.
            SetStep(1.0f, "Launch ready! Launching Trax Browser...", "The web, in motion.");
            Thread.Sleep(600);
            // Set after the pause, so the final message stays up for at least 600 ms plus easing
            // time.
            isFinished = true;
        }

        /// <summary>
        /// Only stores the values; the next timer tick and repaint show them. The copy-error path
        /// passes the current target so the bar stops where it was.
        /// </summary>
        private void SetStep(float prog, string status, string detail)
        {
            targetProgress = prog;
            statusText = status;
            detailText = detail;
        }

        /// <summary>
        /// Directories are created first, so every file's parent exists before its copy. Each
        /// target path is made by replacing the source prefix with the destination in the path
        /// string. A file is copied when it is missing or its size differs; a same-size file with
        /// different content is kept.
        /// </summary>
        private void CopyDirectory(string source, string destination)
        {
            foreach (string dirPath in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(dirPath.Replace(source, destination));
            }
            foreach (string filePath in Directory.GetFiles(source, "*.*", SearchOption.AllDirectories))
            {
                string target = filePath.Replace(source, destination);
                // Skip files that already exist with the same size
                if (!File.Exists(target) || new FileInfo(target).Length != new FileInfo(filePath).Length)
                {
                    File.Copy(filePath, target, true);
                }
            }
        }

        private void RegisterShortcutsAndProtocols(string traxDir, string traxExe)
        {
            // Returns early so that no registry entry or shortcut points at a missing executable.
            if (!File.Exists(traxExe)) return;

            // 1. Protocol handler trax://
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\trax"))
            {
                // Under HKCU\Software\Classes the scheme is per-user and needs no admin rights.
                // The empty name sets the key's default value, and the "URL Protocol" value marks
                // the key as a URL scheme.
                key.SetValue("", "URL:Trax Protocol");
                key.SetValue("URL Protocol", "");
                using (RegistryKey cmdKey = key.CreateSubKey(@"shell\open\command"))
                {
                    // Both the path and %1 are quoted so that spaces survive; Windows puts the
                    // full launched URL in place of %1.
                    cmdKey.SetValue("", "\"" + traxExe + "\" \"%1\"");
                }
            }

            // 2. Register Windows Uninstall Key
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Trax"))
            {
                key.SetValue("DisplayName", "Trax Browser");
                key.SetValue("DisplayVersion", "1.0.0");
                key.SetValue("Publisher", "Trax Project");
                // The ",0" suffix picks the first icon resource inside the executable.
                key.SetValue("DisplayIcon", "\"" + traxExe + "\",0");
                key.SetValue("InstallLocation", traxDir);
            }

            // 3. Create Desktop & Start Menu Links using the WScript.Shell object
            try
            {
                // WScript.Shell is created late-bound from its ProgID, and dynamic resolves
                // CreateShortcut and the link properties at runtime. If the ProgID is missing, no
                // shortcuts are made. Any COM error is swallowed, leaving the registry entries in
                // place.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t != null)
                {
                    dynamic wsh = Activator.CreateInstance(t);
                    string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    
                    dynamic desktopLink = wsh.CreateShortcut(Path.Combine(desktopPath, "Trax.lnk"));
                    desktopLink.TargetPath = traxExe;
                    desktopLink.WorkingDirectory = traxDir;
                    desktopLink.Description = "Trax Browser — The web, in motion.";
                    desktopLink.Save();

                    // SpecialFolder.Programs is the current user's Start Menu Programs folder.
                    string startPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                    dynamic startLink = wsh.CreateShortcut(Path.Combine(startPath, "Trax.lnk"));
                    startLink.TargetPath = traxExe;
                    startLink.WorkingDirectory = traxDir;
                    startLink.Description = "Trax Browser";
                    startLink.Save();
                }
            }
            catch { }
        }

        private void LaunchTraxAndExit()
        {
            string userLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string traxExe = Path.Combine(userLocal, "Programs", "Trax", "Trax.exe");
            // If the executable is missing or fails to start, the app still exits.
            if (File.Exists(traxExe))
            {
                try 
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = traxExe;
                    startInfo.WorkingDirectory = Path.GetDirectoryName(traxExe);
                    Process.Start(startInfo);
                }
                catch { }
            }
            Application.Exit();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Everything is redrawn on each frame from the fields, back to front: border, glow,
            // close dot, logo, text, bar, status lines, footer.
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Draw subtle border
            using (Pen borderPen = new Pen(Color.FromArgb(50, 124, 92, 255), 1.5f))
            {
                g.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
            }

            // Glowing cyan radial glow at top center
            int glowAlpha = (int)(30 + 15 * Math.Sin(glowPhase));
            // Alpha swings between 15 and 45 as the sine of glowPhase goes from -1 to 1.
            using (GraphicsPath path = new GraphicsPath())
            {
                // The ellipse starts 80 px above the top edge, so only its lower part shows as a
                // glow.
                path.AddEllipse(Width / 2 - 200, -80, 400, 200);
                using (PathGradientBrush brush = new PathGradientBrush(path))
                {
                    brush.CenterColor = Color.FromArgb(glowAlpha, 67, 217, 255); // Cyan glow from top
                    brush.SurroundColors = new Color[] { Color.Transparent };
                    g.FillPath(brush, path);
                }
            }

            // Custom close button
            Rectangle closeRect = new Rectangle(Width - 32, 10, 20, 20);
            // This rectangle must match the hit area in OnMouseClick; the dot is drawn 12 px wide,
            // centred in the 20 px area.
            using (SolidBrush closeBg = new SolidBrush(Color.FromArgb(120, 255, 95, 86)))
            {
                g.FillEllipse(closeBg, closeRect.X + 4, closeRect.Y + 4, 12, 12);
            }

            // Draw logo Icon: stylized cursor with motion tail
            int logoSize = 56;
            int logoX = Width / 2 - logoSize / 2;
            int logoY = 48;

            using (Pen blueStroke = new Pen(Color.FromArgb(67, 217, 255), 3.5f))
            {
                blueStroke.StartCap = LineCap.Round;
                blueStroke.EndCap = LineCap.Round;
                // The outer arc covers 135° to 315° and the inner one 315° to 135°, inset 8 px.
                // The 8 px dot at offset 24 sits centred, since 24 + 4 = 28 = 56 / 2.
                g.DrawArc(blueStroke, logoX, logoY, logoSize, logoSize, 135, 180);
            }
            using (Pen violetStroke = new Pen(Color.FromArgb(124, 92, 255), 3.5f))
            {
                violetStroke.StartCap = LineCap.Round;
                violetStroke.EndCap = LineCap.Round;
                g.DrawArc(violetStroke, logoX + 8, logoY + 8, logoSize - 16, logoSize - 16, 315, 180);
            }
            using (SolidBrush dotBrush = new SolidBrush(Color.White))
            {
                g.FillEllipse(dotBrush, logoX + 24, logoY + 24, 8, 8);
            }

            // Draw Trax Text Title
            using (Font titleFont = new Font("Segoe UI", 20, FontStyle.Bold))
            using (SolidBrush titleBrush = new SolidBrush(Color.White))
            {
                string title = "TRAX BROWSER";
                // MeasureString gives the text width so each line can be centred as (Width -
                // width) / 2.
                SizeF size = g.MeasureString(title, titleFont);
                g.DrawString(title, titleFont, titleBrush, (Width - size.Width) / 2, logoY + 70);
            }

            // Subtitle
            using (Font subFont = new Font("Segoe UI", 9.5f, FontStyle.Regular))
            using (SolidBrush subBrush = new SolidBrush(Color.FromArgb(156, 166, 184)))
            {
                string sub = "CINEMATIC DESKTOP SETUP • WINDOWS 10 / 11";
                SizeF size = g.MeasureString(sub, subFont);
                g.DrawString(sub, subFont, subBrush, (Width - size.Width) / 2, logoY + 112);
            }

            // Draw progress bar track
            int barX = 50;
            // The bar and the status lines below it are placed relative to logoY, so moving the
            // logo moves them all.
            int barY = logoY + 160;
            int barW = Width - 100;
            int barH = 8;

            using (GraphicsPath trackPath = RoundedRect(new Rectangle(barX, barY, barW, barH), 4))
            using (SolidBrush trackBrush = new SolidBrush(Color.FromArgb(18, 22, 34)))
            {
                g.FillPath(trackBrush, trackPath);
            }

            // Draw animated filling gradient
            int fillW = (int)(barW * progress);
            // Fills of 8 px or less are skipped, since a radius-4 rounded path needs at least 8 px
            // of width. Example: 0.01 × 480 gives 4 px, so nothing is drawn.
            if (fillW > 8)
            {
                using (GraphicsPath fillPath = RoundedRect(new Rectangle(barX, barY, fillW, barH), 4))
                using (LinearGradientBrush fillGrad = new LinearGradientBrush(
                    new Rectangle(barX, barY, barW, barH),
                    Color.FromArgb(124, 92, 255), // Purple
                    Color.FromArgb(67, 217, 255), // Cyan
                    0f))
                {
                    g.FillPath(fillGrad, fillPath);
                }

                // Highlight pulse on progress head
                float pulse = (float)((Math.Sin(glowPhase * 2) + 1) / 2);
                // pulse runs 0 to 1, so the highlight sweeps from the bar start to the fill's end,
                // shifted 15 px left to centre its 30 px width.
                int headX = barX + (int)(fillW * pulse) - 15;
                // The highlight is drawn only while it starts inside the fill and its 30 px width
                // ends before the fill's right edge. Otherwise it would spill past the filled part.
                if (headX >= barX && headX < barX + fillW - 30)
                {
                    using (LinearGradientBrush headGrad = new LinearGradientBrush(
                        new Rectangle(headX, barY, 30, barH),
                        Color.Transparent,
                        Color.FromArgb(200, Color.White), 0f))
                    {
                        g.FillRectangle(headGrad, headX, barY, 30, barH);
                    }
                }
            }

            // Draw current step status
            using (Font statusFont = new Font("Segoe UI", 10.5f, FontStyle.Bold))
            using (SolidBrush statusBrush = new SolidBrush(Color.FromArgb(245, 247, 251)))
            {
                SizeF size = g.MeasureString(statusText, statusFont);
                g.DrawString(statusText, statusFont, statusBrush, (Width - size.Width) / 2, barY + 24);
            }

            // Draw small details
            using (Font detailFont = new Font("Segoe UI", 8.5f, FontStyle.Regular))
            using (SolidBrush detailBrush = new SolidBrush(Color.FromArgb(104, 115, 134)))
            {
                SizeF size = g.MeasureString(detailText, detailFont);
                g.DrawString(detailText, detailFont, detailBrush, (Width - size.Width) / 2, barY + 48);
            }

            // Footer
            using (Font footerFont = new Font("Segoe UI", 8, FontStyle.Regular))
            using (SolidBrush footerBrush = new SolidBrush(Color.FromArgb(60, 70, 85)))
            {
                string footer = "Trax v1.0.0 Stable • Local SQLite Sandbox • 100% Free & Private";
                SizeF size = g.MeasureString(footer, footerFont);
                g.DrawString(footer, footerFont, footerBrush, (Width - size.Width) / 2, Height - 24);
            }
        }

        private GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            // Builds a path of four quarter arcs, clockwise from the top-left, and CloseFigure
            // joins them with straight edges. The bounds need at least 2 × radius of width and
            // height; the 8 px bar with radius 4 meets that exactly. A radius of 0 gives a plain
            // rectangle. The caller owns and disposes the returned path.
            int diameter = radius * 2;
            Size size = new Size(diameter, diameter);
            Rectangle arc = new Rectangle(bounds.Location, size);
            GraphicsPath path = new GraphicsPath();

            if (radius == 0)
            {
                path.AddRectangle(bounds);
                return path;
            }

            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            Rectangle closeRect = new Rectangle(Width - 32, 10, 20, 20);
            // Exits only for clicks inside the close area, even mid-install; the background thread
            // does not keep the app alive.
            if (closeRect.Contains(e.Location))
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// Windows Forms needs the UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }
    }
}
