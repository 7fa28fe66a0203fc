using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CodeRoam
{
    // SKELETON: owned by the UI kit helper.
    internal sealed class MatchFoldersForm : Form
    {
        public MatchFoldersForm(IList<PathMapping> existing, List<PathMapping> suggestions) { Result = new List<PathMapping>(existing); }
        public List<PathMapping> Result { get; private set; }
    }
}
