using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CodeRoam;
using Microsoft.Win32;
using Xunit;

namespace CodeRoam.Tests
{
    public class InstallTests
    {
        static Control Find(Control c, string text)
        {
            // Depth-first search by Text; the first match wins.
            if (c.Text == text) return c;
            foreach (Control k in c.Controls) { Control f = Find(k, text); if (f != null) return f; }
            return null;
        }

        // Job 2: "Install and continue" on the setup window's first page copies the running exe into Dir.
        [Fact]
        public void InstallAndContinueCopiesTheExe()
        {
            AppPaths p = Hub.NewPc();
            var plan = new InstallPlan { Dir = Path.Combine(p.DataDir, "Programs", "CodeRoam"), Launch = false };
            // The test assembly's location is the exe the setup window copies.
            string exe = typeof(InstallPlan).Assembly.Location;
            Hub.OnUi(() =>
            {
                using (var f = new SetupForm(p, new Logger(p.LogFile), plan))
                using (var dog = new System.Windows.Forms.Timer { Interval = 30000 })
                {
                    // A failed install warns in a modal box: the dog closes it, so the test fails rather than hangs.
                    dog.Tick += delegate { dog.Stop(); foreach (Form o in Application.OpenForms.Cast<Form>().Where(o => o != f).ToList()) o.Close(); };
                    dog.Start();
                    f.Show();
                    Control next = Find(f, "Install and continue");
                    // Control.OnClick is protected, so it is reached by reflection to raise Click
                    // as a real click would.
                    typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(next, new object[] { EventArgs.Empty });
                    // Pumps messages for up to 30 seconds until the button's text shows the
                    // install is done.
                    for (DateTime end = DateTime.Now.AddSeconds(30); next.Text != "Continue" && DateTime.Now < end; Thread.Sleep(20))
                        Application.DoEvents();
                    Assert.Equal("Continue", next.Text);   // installed, on to the next page
                }
                // A new window on the same plan finds the installed exe and offers to update it
                // instead.
                using (var f = new SetupForm(p, new Logger(p.LogFile), plan))
                    Assert.NotNull(Find(f, "Update and continue"));
            });
            Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(plan.ExePath));
            Assert.Equal("CodeRoam", AssemblyName.GetAssemblyName(plan.ExePath).Name);
            // The exe's .config file is copied along with it.
            Assert.Equal(File.ReadAllText(exe + ".config"), File.ReadAllText(plan.ExePath + ".config"));
        }

        // Start at sign-in: the Run value is set to the exe with --background, then removed.
        [Fact]
        public void StartupSetsThenRemovesTheRunValue()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            Startup.Set(true);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run))
                Assert.Equal("\"" + Startup.ExePath + "\" --background", k.GetValue("CodeRoam"));
            Startup.Set(false);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run))
                Assert.Null(k.GetValue("CodeRoam"));
        }
    }
}
