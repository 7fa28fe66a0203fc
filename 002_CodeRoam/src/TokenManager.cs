using System;
using System.Collections.Generic;

namespace CodeRoam
{
    // SKELETON: owned by the GitHub client helper.
    public class TokenSet
    {
        public string access, refresh;
    }

    public sealed class TokenManager
    {
        public TokenManager(AppPaths p, AppCreds creds, TokenSet token) { Creds = creds; Token = token; }
        public AppCreds Creds { get; private set; }
        public TokenSet Token { get; private set; }
        public void Save() { throw new NotImplementedException(); }
        public static TokenManager Load(AppPaths p) { throw new NotImplementedException(); }
        public static TokenSet FromResponse(Dictionary<string, object> j) { throw new NotImplementedException(); }
    }
}
