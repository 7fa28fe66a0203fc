using System;

namespace CodeRoam
{
    // SKELETON: owned by the VsCode/Startup/InstallPlan helper.
    internal static class VsCode
    {
        public static bool Open(string folder, out string message) { throw new NotImplementedException(); }
    }
}
