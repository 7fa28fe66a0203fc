/*
 * Drives the "Your chats" window on the tests' one UI thread. It works over chat files written
 * straight into a fresh PC's projects folder, and each file's write time is set so that the list
 * order is known. The tests check each row's id, title, folder and missing flag, the filter as
 * text is typed, the content search that runs only on Enter, and resuming. Resuming copies the
 * chat under the chosen folder's project directory and starts claude through a cmd.exe script
 * placed first on PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CodeRoam;
using Xunit;
using static CodeRoam.Tests.UiTests;

namespace CodeRoam.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Builds a chat line of type user with this cwd. The tests pass content either as a plain
        /// string or as an array of text parts.
        /// </summary>
        static string User(string cwd, object content)
        {
            return Json.Write(new { type = "user", cwd, message = new { role = "user", content } });
        }

        /// <summary>
        /// Writes the chat through Hub.Chat, then overrides its write time. minutesAgo sets the
        /// list order: a smaller number means a newer chat.
        /// </summary>
        static void Chat(AppPaths p, string cwd, string sid, int minutesAgo, params string[] lines)
        {
            File.SetLastWriteTimeUtc(Hub.Chat(p, cwd, sid, lines), DateTime.UtcNow.AddMinutes(-minutesAgo));
        }

        /// <summary>
        /// Makes a folder that really exists, so a mapping that points at it gives a row that is
        /// not flagged missing.
        /// </summary>
        static string NewDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "coderoam-tests", Guid.NewGuid().ToString("N"))).FullName;
        }

        // Opens "Your chats" on p and hands its list and search box to test once n rows show.
        static void Library(AppPaths p, int n, Action<LibraryForm, ChatListBox, RoundedTextBox> test)
        {
            // The window is built, shown and disposed on the UI thread, and test runs there too,
            // so it can touch controls directly.
            Hub.OnUi(() =>
            {
                using (var f = new LibraryForm(p, new Logger(p.LogFile)))
                {
                    f.Show();
                    var list = All<ChatListBox>(f).Single();
                    Until(() => list.Items.Count == n);
                    test(f, list, All<RoundedTextBox>(f).Single());
                }
            });
        }

        /// <summary>
        /// Turns each row into one string with show, so a single Assert.Equal checks both the order
        /// and the content.
        /// </summary>
        static string[] Rows(ChatListBox list, Func<ChatRow, string> show)
        {
            return list.Items.Cast<ChatRow>().Select(show).ToArray();
        }

        [Fact]
        public void YourChatsListsNewestFirstWithTitlesAndFoldersAndSearches()
        {
            var p = Hub.NewPc();
            string here = NewDir();
            // Chats recorded in alice's shop folder are expected to show at the mapped local
            // folder here instead.
            ConfigStore.Save(p, new Config { Mappings = { new PathMapping { from = @"C:\Users\alice\shop", to = here } } });
            Chat(p, @"C:\Users\alice\shop", "s-old", 60, User(@"C:\Users\alice\shop", "fix the login"), "{\"type\":\"summary\",\"aiTitle\":\"Login fix\"}");
            Chat(p, @"D:\gone", "s-new", 1, User(@"D:\gone", "why so slow"));
            Chat(p, "nocwd", "s-mid", 30, "{\"type\":\"system\"}");
            Library(p, 3, (f, list, search) =>
            {
                // Rows come newest first: s-new (1 minute), s-mid (30), s-old (60). Only D:\gone
                // doesn't exist, so only s-new is Missing. s-old takes its title from the
                // summary's aiTitle, and s-mid, which has no user line, falls back to its id.
                Assert.Equal(new[] { "s-new why so slow D:\\gone True", "s-mid s-mid nocwd False", "s-old Login fix " + here + " False" },
                    Rows(list, r => r.Chat.Sid + " " + r.Chat.Title + " " + r.Folder + " " + r.Missing));
                // Each query leaves exactly one row without pressing Enter. LOGIN matches the
                // title "Login fix" in any case, gone matches the folder, and s-mid matches the
                // id.
                foreach (var q in new[] { "LOGIN", "gone", "s-mid" })
                {
                    search.Text = q;
                    Assert.Single(list.Items);
                }
            });
        }

        [Fact]
        public void TitlesFallBackFromTheLastAiTitleToTheFirstPlainPromptToTheId()
        {
            var p = Hub.NewPc();
            // a: the later aiTitle wins over the earlier one and over the prompt.
            Chat(p, "w", "a", 1, "{\"aiTitle\":\"First\"}", User("w", "a prompt"), "{\"aiTitle\":\"Second\"}");
            // b: the command line is passed over, and the spaces and line break of the text part
            // collapse to "real question".
            Chat(p, "w", "b", 2, User("w", "<command-name>/clear</command-name>"), User("w", new[] { new { type = "text", text = "  real \n question " } }));
            // c: 130 characters are cut to 120, followed by three dots.
            Chat(p, "w", "c", 3, User("w", new string('x', 130)));
            // d: with no title and no prompt, the id is shown.
            Chat(p, "w", "d", 4, "{\"type\":\"assistant\"}");
            Library(p, 4, (f, list, search) =>
                Assert.Equal(new[] { "Second", "real question", new string('x', 120) + "...", "d" }, Rows(list, r => r.Chat.Title)));
        }

        [Fact]
        public void InsideChatsSearchRunsOnEnter()
        {
            var p = Hub.NewPc();
            Chat(p, "w", "hay", 1, User("w", "one"));
            Chat(p, "w", "needle", 2, User("w", "two"), "{\"type\":\"assistant\",\"text\":\"a pin in here\"}");
            Library(p, 2, (f, list, search) =>
            {
                // With search inside chats on, typing no longer filters: both rows stay until
                // Enter is pressed.
                All<Toggle>(f).Single().Checked = true;
                search.Text = "PIN";
                Assert.Equal(2, list.Items.Count);
                Call(search.Inner, "OnKeyDown", new KeyEventArgs(Keys.Return));
                Until(() => list.Items.Count == 1);
                // Only needle contains the word, in an assistant line and in another case.
                Assert.Equal(new[] { "needle" }, Rows(list, r => r.Chat.Sid));
            });
        }

        [Fact]
        public void ResumeAsksForAChatThenCopiesItIntoTheChosenFolderAndStartsClaudeThere()
        {
            var p = Hub.NewPc();
            string here = NewDir(), bin = NewDir(), path = Environment.GetEnvironmentVariable("PATH");
            // A shell script named cmd.exe. Placed first on PATH, it writes its working folder and
            // its arguments to a file named ran beside it.
            File.WriteAllText(Path.Combine(bin, "cmd.exe"), "#!/bin/sh\necho \"$(pwd)|$*\" > \"$(dirname \"$0\")/ran\"\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "cmd.exe")).WaitForExit();
            ConfigStore.Save(p, new Config { Mappings = { new PathMapping { from = @"C:\Users\alice\shop", to = here } } });
            Chat(p, @"C:\Users\alice\shop", "s1", 1, User(@"C:\Users\alice\shop", "hi"));
            var seen = new List<string>();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                Library(p, 1, (f, list, search) =>
                {
                    // Accepts the dialogs: the message, then the folder browser, which opens on the chat's folder here.
                    var t = new Timer { Interval = 100, Enabled = true };
                    t.Tick += delegate
                    {
                        // Only windows with an accept button count. Each one's title is recorded
                        // in seen before it is accepted.
                        foreach (var d in Application.OpenForms.Cast<Form>().Where(d => d != f && d.AcceptButton != null).ToList())
                        { seen.Add(d.Text); d.AcceptButton.PerformClick(); }
                    };
                    var resume = All<FlatButton>(f).Single(b => b.Text == "Resume in a folder...");
                    // The first click, with nothing selected, should only bring up the "Pick a
                    // chat first" message.
                    resume.PerformClick();
                    list.SelectedIndex = 0;
                    resume.PerformClick();
                    t.Dispose();
                });
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            Assert.Equal(new[] { "Pick a chat first", "Browse For Folder" }, seen);
            string copy = Path.Combine(p.ProjectsDir, Names.EncodeProjectDir(here), "s1.jsonl");
            // The copy under here's encoded project folder must equal the original, which is found
            // as the other s1.jsonl under ProjectsDir.
            Assert.Equal(File.ReadAllText(Directory.GetFiles(p.ProjectsDir, "s1.jsonl", SearchOption.AllDirectories).First(x => x != copy)), File.ReadAllText(copy));
            string ran = Path.Combine(bin, "ran");
            Until(() => File.Exists(ran));
            // The script shows that the command ran in here and was asked to keep the window open
            // with claude --resume s1.
            Assert.Equal(here + "|/k claude --resume s1", File.ReadAllText(ran).Trim());
        }
    }
}
