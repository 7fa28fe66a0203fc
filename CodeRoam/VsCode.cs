using System;
using System.Diagnostics;
using System.IO;

namespace CodeRoam
{
    /// <summary>Opens a folder in VS Code, for "Resume in VS Code".</summary>
    internal static class VsCode
    {
        /// <summary>
        /// Starts VS Code on the folder: its code.cmd launcher on PATH (VS Code's installer puts
        /// it there), else Code.exe where the user or system installer leaves it. False with a
        /// message for the user when VS Code isn't found or won't start.
        /// </summary>
        public static bool Open(string folder, out string message)
        {
            string exe = Find();
            if (exe == null)
            {
                message = "VS Code wasn't found on this PC. Install it, then try again.";
                return false;
            }
            try
            {
                // The folder is quoted so a path with spaces arrives as one argument.
                // CreateNoWindow keeps a console window from flashing.
                Process.Start(new ProcessStartInfo(exe, "\"" + folder + "\"") { UseShellExecute = false, CreateNoWindow = true });
                message = null;
                return true;
            }
            catch (Exception ex)
            {
                message = "VS Code was found at " + exe + " but couldn't start: " + ex.Message;
                return false;
            }
        }

        static string Find()
        {
            foreach (string entry in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                // PATH entries may carry spaces or quotes. An entry with invalid path characters
                // would make Path.Combine throw, so it is skipped.
                string dir = entry.Trim().Trim('"');
                if (dir.Length == 0 || dir.IndexOfAny(Path.GetInvalidPathChars()) >= 0) continue;
                string cmd = Path.Combine(dir, "code.cmd");
                if (File.Exists(cmd)) return cmd;
            }
            // This process keeps the PATH it started with, which may predate VS Code.
            string user = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string system = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // The per-user install location is tried before the system-wide one.
            foreach (string exe in new[] { Path.Combine(user, "Programs", "Microsoft VS Code", "Code.exe"), Path.Combine(system, "Microsoft VS Code", "Code.exe") })
                if (File.Exists(exe)) return exe;
            return null;
        }
    }
}
