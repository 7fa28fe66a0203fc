using System;
using System.Windows.Forms;

namespace CodeRoam
{
    // SKELETON: owned by the lead (build and start).
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args) { }
    }
}
