using System.Drawing;
using System.Windows.Forms;

namespace CodeRoam
{
    /// <summary>Small message boxes in the app's theme; the kind of message picks the heading's colour.</summary>
    internal static class Say
    {
        public static void Info(IWin32Window owner, string title, string text) { Show(owner, DialogKind.Info, title, text, "OK", null); }

        public static void Warn(IWin32Window owner, string text) { Show(owner, DialogKind.Warn, "Please check", text, "OK", null); }

        public static bool Confirm(IWin32Window owner, string title, string text, string yes, string no)
        {
            return Show(owner, DialogKind.Question, title, text, yes, no);
        }

        static bool Show(IWin32Window owner, DialogKind kind, string title, string text, string yes, string no)
        {
            using (var f = new Form())
            {
                Theme.Prepare(f);
                f.Text = title; f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false; f.MinimizeBox = false; f.ShowInTaskbar = false;
                f.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                Font font = Theme.Regular(10.5f);
                // Height is measured at a 420 px wrap with 8 px of slack, and the window grows
                // with it. For example, a 40 px tall text gives a 198 px client area and buttons
                // at 132.
                int h = TextRenderer.MeasureText(text, font, new Size(420, 0), TextFormatFlags.WordBreak).Height + 8;
                f.ClientSize = new Size(480, 150 + h);
                // Warn and Error headings get their own colours; every other kind uses the ink
                // colour.
                Theme.Label(f, title, 28, 22, 424, 34, Theme.Semibold(14f),
                    kind == DialogKind.Warn ? Theme.Warn : kind == DialogKind.Error ? Theme.Danger : Theme.Ink);
                Theme.Label(f, text, 28, 64, 424, h, font, Theme.Body);

                var ok = new FlatButton { Text = yes, Kind = ButtonKind.Primary, Top = 84 + h, Width = 140, DialogResult = DialogResult.OK };
                // Right-aligned to 452, the right edge of the labels (28 + 424).
                ok.Left = 452 - ok.Width;
                f.Controls.Add(ok);
                // With only one button, Enter and Escape both give OK, so a one-button box returns
                // true.
                f.AcceptButton = ok; f.CancelButton = ok;
                if (no != null)
                {
                    var cancel = new FlatButton { Text = no, Kind = ButtonKind.Secondary, Top = ok.Top, Width = 120, Left = ok.Left - 132, DialogResult = DialogResult.Cancel };
                    f.Controls.Add(cancel);
                    // With a second button, Escape maps to it. Closing from the title bar also
                    // yields Cancel, so Confirm returns false.
                    f.CancelButton = cancel;
                }
                Theme.Finish(f);
                return f.ShowDialog(owner) == DialogResult.OK;
            }
        }
    }
}
