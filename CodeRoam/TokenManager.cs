using System;
using System.Collections.Generic;

namespace CodeRoam
{
    /// <summary>The user's GitHub tokens, as saved (JSON under DPAPI).</summary>
    public class TokenSet
    {
        public string access, refresh;
        public DateTime expires;   // UTC, when the access token runs out
    }

    /// <summary>
    /// This PC's private app and its sign-in, kept under DPAPI. Hands out the access token, refreshed first
    /// when it is about to run out.
    /// </summary>
    public sealed class TokenManager
    {
        readonly AppPaths P;
        readonly object lk = new object();

        public TokenManager(AppPaths p, AppCreds creds, TokenSet token) { P = p; Creds = creds; Token = token; }

        public AppCreds Creds { get; private set; }
        public TokenSet Token { get; private set; }

        public void Save()
        {
            Secrets.SaveText(P.AppCredFile, Json.Write(Creds));
            Secrets.SaveText(P.TokenFile, Json.Write(Token));
        }

        /// <summary>The saved sign-in, or null when either file is missing or can't be read.</summary>
        public static TokenManager Load(AppPaths p)
        {
            string c = Secrets.LoadText(p.AppCredFile), t = Secrets.LoadText(p.TokenFile);
            if (c == null || t == null) return null;
            try { return new TokenManager(p, Json.Read<AppCreds>(c), Json.Read<TokenSet>(t)); }
            catch (Exception) { return null; }   // not our JSON
        }

        /// <summary>Tokens from GitHub's reply to POST login/oauth/access_token.</summary>
        public static TokenSet FromResponse(Dictionary<string, object> j)
        {
            if (Json.Str(j, "error").Length > 0 || Json.Str(j, "access_token").Length == 0)
                throw new InvalidOperationException("GitHub refused the sign-in: " +
                    (Json.Str(j, "error_description").Length > 0 ? Json.Str(j, "error_description") : Json.Str(j, "error")));
            return new TokenSet
            {
                access = Json.Str(j, "access_token"),
                refresh = Json.Str(j, "refresh_token"),
                expires = DateTime.UtcNow.AddSeconds(Json.Long(j, "expires_in")),
            };
        }

        /// <summary>The access token to send; refreshed (and saved) first when it runs out within a minute.</summary>
        internal string Access()
        {
            lock (lk)
            {
                if (!string.IsNullOrEmpty(Token.refresh) && Token.expires < DateTime.UtcNow.AddMinutes(1))
                {
                    Token = FromResponse(Http.PostForm("https://github.com/login/oauth/access_token", new Dictionary<string, string>
                    {
                        { "client_id", Creds.clientId }, { "client_secret", Creds.clientSecret },
                        { "grant_type", "refresh_token" }, { "refresh_token", Token.refresh },
                    }));
                    Save();
                }
                return Token.access;
            }
        }
    }
}
