using System;
using System.IO;

namespace CodeRoam
{
    // SKELETON: owned by the VsCode/Startup/InstallPlan helper.
    internal sealed class InstallPlan
    {
        public string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CodeRoam");
        public string ExePath { get { return Path.Combine(Dir, "CodeRoam.exe"); } }
        public bool Updating { get { return File.Exists(ExePath); } }
        public bool Launch = true;
        public void Install(Action<string> say) { throw new NotImplementedException(); }
    }
}
