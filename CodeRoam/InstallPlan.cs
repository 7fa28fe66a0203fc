using System;
using System.IO;

namespace CodeRoam
{
    /// <summary>
    /// Installing for this Windows user, no admin rights: the running exe and its .config copied
    /// into %LOCALAPPDATA%\Programs\CodeRoam, the copy setup hands over to when it finishes.
    /// </summary>
    internal sealed class InstallPlan
    {
        public string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CodeRoam");
        public string ExePath { get { return Path.Combine(Dir, "CodeRoam.exe"); } }
        /// <summary>A copy is installed already, so this replaces it.</summary>
        public bool Updating { get { return File.Exists(ExePath); } }
        /// <summary>Start the installed copy with --background when setup finishes.</summary>
        public bool Launch = true;

        /// <summary>Copies the running exe (this assembly, also under Mono or a test host) into Dir, telling each step.</summary>
        public void Install(Action<string> say)
        {
            string exe = typeof(InstallPlan).Assembly.Location;
            say("Copying CodeRoam to " + Dir + "...");
            Directory.CreateDirectory(Dir);
            File.Copy(exe, ExePath, true);
            if (File.Exists(exe + ".config"))
            {
                say("Copying its settings file...");
                File.Copy(exe + ".config", ExePath + ".config", true);
            }
            say("Installed in " + Dir + ".");
        }
    }
}
