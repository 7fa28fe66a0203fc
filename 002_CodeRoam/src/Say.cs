using System;
using System.Windows.Forms;

namespace CodeRoam
{
    // SKELETON: owned by the UI kit helper.
    internal static class Say
    {
        public static void Info(IWin32Window owner, string title, string text) { MessageBox.Show(owner, text, title); }
        public static void Warn(IWin32Window owner, string text) { MessageBox.Show(owner, text); }
        public static bool Confirm(IWin32Window owner, string title, string text, string yes, string no) { return MessageBox.Show(owner, text, title, MessageBoxButtons.YesNo) == DialogResult.Yes; }
    }
}
