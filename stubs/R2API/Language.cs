// Stand-in for the game's RoR2.Language token table: tokens added through R2API.LanguageAPI.Add; an unknown token
// reads back as itself.
using System.Collections.Generic;

namespace RoR2
{
    public partial class Language
    {
        public static readonly Dictionary<string, string> Strings = new();
        public static string GetString(string token) { lock (Strings) return token != null && Strings.TryGetValue(token, out var text) ? text : token; }
        public static bool IsTokenInvalid(string token) { lock (Strings) return string.IsNullOrEmpty(token) || !Strings.ContainsKey(token); }
    }
}
