using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CodeRoam
{
    /// <summary>
    /// Offers to open chats recorded under another Windows user's folders under this PC's own.
    /// Each suggestion is a ticked rule; Result is the existing mappings and the ticked ones.
    /// </summary>
    internal sealed class MatchFoldersForm : Form
    {
        public MatchFoldersForm(IList<PathMapping> existing, List<PathMapping> suggestions)
        {
            Result = new List<PathMapping>(existing);
            Theme.Prepare(this);
            Text = "Match your folders"; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            int listH = Math.Min(4, suggestions.Count) * 62 + 12;
            ClientSize = new Size(640, 250 + listH);

            Theme.Label(this, "Match your folders", 32, 24, 576, 40, Theme.Display(18f), Theme.Ink);
            Theme.Label(this, "Some chats in this vault were recorded on another PC under a different Windows user. "
                + "Ticked folders are opened here under yours, so those chats resume in the right place.",
                32, 70, 576, 62, Theme.Regular(10.5f), Theme.Body);

            var card = new Card { Left = 32, Top = 142, Width = 576, Height = listH };
            Controls.Add(card);
            var list = new RuleListBox { Left = 6, Top = 6, Width = 564, Height = listH - 12 };
            foreach (var s in suggestions) list.Items.Add(new Rule { Map = s });
            card.Controls.Add(list);

            var ok = new FlatButton { Text = "OK", Kind = ButtonKind.Primary, Left = 488, Top = 172 + listH, Width = 120, DialogResult = DialogResult.OK };
            var skip = new FlatButton { Text = "Skip", Kind = ButtonKind.Ghost, Left = 356, Top = ok.Top, Width = 120, DialogResult = DialogResult.Cancel };
            ok.Click += delegate { Result.AddRange(Enumerable.Range(0, list.Items.Count).Where(list.IsChecked).Select(i => ((Rule)list.Items[i]).Map)); };
            Controls.Add(skip); Controls.Add(ok);
            AcceptButton = ok; CancelButton = skip;
            Theme.Finish(this);
        }

        public List<PathMapping> Result { get; private set; }
    }
}
