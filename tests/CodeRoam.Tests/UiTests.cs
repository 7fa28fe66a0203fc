/*
 * Tests MatchFoldersForm and provides helpers that other UI tests can use. The test builds the
 * form from one existing mapping and two suggestions, clicks inside the first row of its
 * RuleListBox, presses OK, and checks that Result has the existing mapping and the second
 * suggestion in that order. All, Call and Until find controls, raise input events and wait on the
 * message loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CodeRoam;
using Xunit;

namespace CodeRoam.Tests
{
    public class UiTests
    {
        [Fact]
        public void MatchFoldersKeepsOnlyTheTickedSuggestions()
        {
            var mine = new PathMapping { from = @"C:\Users\old", to = @"C:\Users\me" };
            var alice = new PathMapping { from = @"C:\Users\alice", to = @"C:\Users\me" };
            var bob = new PathMapping { from = @"C:\Users\bob", to = @"C:\Users\me" };
            Hub.OnUi(() =>
            {
                using (var f = new MatchFoldersForm(new List<PathMapping> { mine }, new List<PathMapping> { alice, bob }))
                {
                    f.Show();
                    var list = All<RuleListBox>(f).Single();
                    var row = list.GetItemRectangle(0);
                    // The click goes to a point a scaled 20 pixels in from the left of row 0 and
                    // halfway down it, and is sent through the protected OnMouseDown.
                    Call(list, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, row.X + Theme.S(20), row.Y + row.Height / 2, 0));
                    All<FlatButton>(f).Single(b => b.Text == "OK").PerformClick();
                    Assert.Equal(new[] { mine, bob }, f.Result);
                }
            });
        }

        /// <summary>
        /// Searches depth-first, returning each control before the ones inside it, so controls
        /// nested at any depth are found.
        /// </summary>
        internal static IEnumerable<T> All<T>(Control c) where T : Control
        {
            foreach (Control k in c.Controls)
            {
                if (k is T) yield return (T)k;
                foreach (T t in All<T>(k)) yield return t;
            }
        }

        // Raises a control's input event as the user's mouse or keyboard would.
        internal static void Call(Control c, string method, EventArgs e)
        {
            // Control's input handlers are protected, so reflection finds them by name. A
            // misspelled name makes GetMethod return null and the call fails.
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { e });
        }

        internal static void Until(Func<bool> done)
        {
            // Like Pump, but it waits at most 10 seconds and doesn't assert. The caller has to
            // check the result itself.
            for (var end = DateTime.Now.AddSeconds(10); !done() && DateTime.Now < end; Thread.Sleep(10)) Application.DoEvents();
        }
    }
}
