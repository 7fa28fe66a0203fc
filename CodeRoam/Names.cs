using System.Text.RegularExpressions;

namespace CodeRoam
{
    /// <summary>Validation for ids and directory names that may originate from the remote store.</summary>
    public static class Names
    {
        static readonly Regex SidRx = new Regex(@"^[A-Za-z0-9._-]{1,128}\z", RegexOptions.Compiled);
        static readonly Regex DirRx = new Regex(@"^[A-Za-z0-9._-]{1,200}\z", RegexOptions.Compiled);

        public static bool ValidSid(string s)
        {
            return s != null && SidRx.IsMatch(s) && s != "." && s != "..";
        }

        public static bool SafeDir(string s)
        {
            return s != null && DirRx.IsMatch(s) && s != "." && s != "..";
        }

        /// <summary>Encode a cwd the way Claude Code does for its projects folder name.</summary>
        public static string EncodeProjectDir(string cwd)
        {
            return Regex.Replace(cwd, "[^A-Za-z0-9]", "-");
        }
    }
}
