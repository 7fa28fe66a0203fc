/*
 * Derives every file and folder location the app uses from two roots, a chat directory and a
 * per-user data directory, and keeps them as read-only fields. The constructor only joins strings
 * and creates nothing on disk. Default chooses the two roots from the environment.
 */
using System;
using System.IO;

namespace CodeRoam
{
    /// <summary>Every path the app uses, in one place.</summary>
    public sealed class AppPaths
    {
        public readonly string ClaudeDir, ProjectsDir;
        public readonly string DataDir, ConflictsDir, TmpDir, LogFile;
        public readonly string StateFile, ConfigFile, KeyFile, TokenFile, AppCredFile;

        /// <summary>
        /// This is pure path arithmetic: with dataDir C:\X, StateFile becomes C:\X\state.json and
        /// ConflictsDir becomes C:\X\conflicts. Callers create the folders when they need them.
        /// </summary>
        public AppPaths(string claudeDir, string dataDir)
        {
            ClaudeDir    = claudeDir;
            ProjectsDir  = Path.Combine(claudeDir, "projects");
            DataDir      = dataDir;
            ConflictsDir = Path.Combine(dataDir, "conflicts");
            TmpDir       = Path.Combine(dataDir, "tmp");
            LogFile      = Path.Combine(dataDir, "coderoam.log");
            StateFile    = Path.Combine(dataDir, "state.json");
            ConfigFile   = Path.Combine(dataDir, "config.json");
            KeyFile      = Path.Combine(dataDir, "key.dat");
            TokenFile    = Path.Combine(dataDir, "token.dat");
            AppCredFile  = Path.Combine(dataDir, "app.dat");
        }

        public static AppPaths Default()
        {
            // A non-empty CLAUDE_CONFIG_DIR wins; an unset or empty variable falls back to .claude
            // under the user profile.
            string claudeDir = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
            if (string.IsNullOrEmpty(claudeDir))
                claudeDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");
            string dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodeRoam");
            return new AppPaths(claudeDir, dataDir);
        }
    }
}
