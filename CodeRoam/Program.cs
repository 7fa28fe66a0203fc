using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace CodeRoam
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppPaths P = AppPaths.Default();
            Logger log = new Logger(P.LogFile);

            // The folder is the argument after "--shots". Without one, the flag is ignored and the
            // app starts normally.
            int shots = Array.IndexOf(args, "--shots");
            if (shots >= 0 && shots + 1 < args.Length) { Shots(P, log, args[shots + 1]); return; }

            ApplicationContext tray = Start(P, log, args);
            if (tray != null) Application.Run(tray);
        }

        /// <summary>
        /// Not configured: the setup window, then the tray when this exe is the installed copy
        /// (otherwise the installed copy, started by setup, takes over). Configured: the tray,
        /// and "Your chats" unless started with --background.
        /// </summary>
        internal static Tray Start(AppPaths P, Logger log, string[] args)
        {
            bool library = Array.IndexOf(args, "--background") < 0;
            if (!ConfigStore.Load(P).Configured)
            {
                InstallPlan plan = new InstallPlan();
                // When this exe already is the installed copy, the plan is dropped so setup
                // doesn't install over itself. A finished setup then falls through to the tray in
                // this process.
                if (string.Equals(Path.GetFullPath(plan.ExePath), Path.GetFullPath(typeof(Program).Assembly.Location), StringComparison.OrdinalIgnoreCase))
                    plan = null;
                using (SetupForm setup = new SetupForm(P, log, plan))
                    if (setup.ShowDialog() != DialogResult.OK || plan != null) return null;
                // After a first setup the library isn't opened, even without --background.
                library = false;
            }
            Tray tray = new Tray(P, log);
            if (library) tray.ShowLibrary();
            return tray;
        }

        // The documentation screenshots: every setup page and the library, filled by their ForShot.
        static void Shots(AppPaths P, Logger log, string dir)
        {
            Directory.CreateDirectory(dir);
            // Pages 0 to 5 are the real setup pages. Shot 6 is page 5 caught mid-upload (see
            // SetupForm.ForShot).
            for (int n = 0; n <= 6; n++)
                using (SetupForm f = new SetupForm(P, log, null))
                {
                    f.ForShot(n);
                    Save(f, Path.Combine(dir, "setup-" + n + ".png"));
                }
            using (LibraryForm f = new LibraryForm(P, log))
            {
                f.ForShot(Sample());
                Save(f, Path.Combine(dir, "library.png"));
            }
        }

        static void Save(Form f, string path)
        {
            f.Show();
            Application.DoEvents();
            // On Mono only the client area is captured, matching what Draw can rebuild from the
            // children. On Windows the whole window is captured, frame included.
            bool mono = Type.GetType("Mono.Runtime") != null;
            using (Bitmap b = new Bitmap(mono ? f.ClientSize.Width : f.Width, mono ? f.ClientSize.Height : f.Height))
            {
                Draw(f, b, Point.Empty, mono);
                b.Save(path, ImageFormat.Png);
            }
            f.Hide();
        }

        // Windows' DrawToBitmap draws a control with its children; Mono's draws the control alone,
        // so there the children are drawn here, back to front.
        static void Draw(Control c, Bitmap b, Point at, bool children)
        {
            c.DrawToBitmap(b, new Rectangle(at, c.Size));
            if (!children) return;
            // In WinForms, index 0 is the top of the z-order, so walking from the last index draws
            // the topmost child last.
            for (int i = c.Controls.Count - 1; i >= 0; i--)
                if (c.Controls[i].Visible)
                    Draw(c.Controls[i], b, new Point(at.X + c.Controls[i].Left, at.Y + c.Controls[i].Top), true);
        }

        // Made-up chats for the library's screenshot.
        static List<ChatInfo> Sample()
        {
            string[,] rows =
            {
                { "Fix the flaky login test", @"C:\Users\sample\source\webshop" },
                { "Add dark mode to the settings page", @"C:\Users\sample\source\webshop" },
                { "Why is the nightly build slow?", @"C:\Users\sample\source\build-tools" },
                { "Draft the release notes for 2.4", @"C:\Users\sample\Documents\notes" },
                { "Refactor the invoice exporter", @"C:\Users\sample\source\billing" },
            };
            List<ChatInfo> list = new List<ChatInfo>();
            for (int i = 0; i < rows.GetLength(0); i++)
            {
                string sid = Guid.NewGuid().ToString();
                string dir = Names.EncodeProjectDir(rows[i, 1]);
                // Each chat gets a fresh session id and a path built like a real one. Sizes run
                // from 183,000 bytes (i=0) to 915,000 (i=4). Ages are 7·i²+1 hours: 1, 8, 29, 64
                // and 113 hours ago.
                list.Add(new ChatInfo { Sid = sid, Title = rows[i, 0], Cwd = rows[i, 1], Dir = dir,
                    Path = Path.Combine(@"C:\Users\sample\.claude\projects", dir, sid + ".jsonl"), Size = (i + 1) * 183000L,
                    Modified = DateTime.Now.AddHours(-7 * i * i - 1) });
            }
            return list;
        }
    }
}
