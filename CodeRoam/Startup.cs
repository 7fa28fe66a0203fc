using Microsoft.Win32;

namespace CodeRoam
{
    /// <summary>Start at sign-in: the "CodeRoam" value of the user's Run key.</summary>
    internal static class Startup
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        static string exePath;

        /// <summary>The exe Windows starts at sign-in: this one unless set (setup sets the installed copy).</summary>
        public static string ExePath
        {
            get { return exePath ?? typeof(Startup).Assembly.Location; }
            set { exePath = value; }
        }

        /// <summary>Registers ExePath --background to start at sign-in, or removes it.</summary>
        public static void Set(bool on)
        {
            // CreateSubKey opens the Run key or creates it if missing, so turning this off works
            // on a fresh profile. DeleteValue with false does not throw when the value is absent.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // The path is quoted so that spaces in the install folder do not split the command
                // line before --background.
                if (on) k.SetValue("CodeRoam", "\"" + ExePath + "\" --background");
                else k.DeleteValue("CodeRoam", false);
            }
        }
    }
}
