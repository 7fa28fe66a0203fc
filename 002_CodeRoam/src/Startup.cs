using System;

namespace CodeRoam
{
    // SKELETON: owned by the VsCode/Startup/InstallPlan helper.
    internal static class Startup
    {
        public static string ExePath { get; set; }
        public static void Set(bool on) { throw new NotImplementedException(); }
    }
}
