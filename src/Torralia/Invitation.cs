using System;
using System.Collections.Generic;

namespace Torralia
{
    public static class Invitation
    {
        public static bool TryParse(string value, string currentServer, out string server, out string code)
        {
            server = null;
            code = null;
            // Null becomes an empty string, which matches no form and returns false.
            value = (value ?? "").Trim();

            if (ValidCode(value))
            {
                if (!ServerEndpoint.TryNormalize(currentServer, out server)) { return false; }
                code = value.ToUpperInvariant();
                return true;
            }

            // Links carrying user info or a fragment are rejected before any form is tried.
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
                !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
            {
                return false;
            }

            if (uri.Scheme == "torralia" && uri.Host == "join" &&
                (uri.AbsolutePath == "" || uri.AbsolutePath == "/"))
            {
                // Query order/encoding must not affect validity, and duplicates are
                // rejected so no argument can substitute a different host or code.
                var fields = new Dictionary<string, string>();
                foreach (var field in uri.Query.TrimStart('?').Split('&'))
                {
                    var pair = field.Split(new[] { '=' }, 2);
                    // Every field needs a non-empty name and an equals sign;
                    // "code=ab12cd&code=ffffff" fails because the name repeats.
                    if (pair.Length != 2 || pair[0].Length == 0 || fields.ContainsKey(pair[0])) { return false; }
                    fields[pair[0]] = Uri.UnescapeDataString(pair[1]);
                }
                if (!fields.TryGetValue("code", out code) || !ValidCode(code) ||
                    !fields.TryGetValue("server", out var argumentServer) ||
                    !ServerEndpoint.TryNormalize(argumentServer, out server))
                {
                    return false;
                }
            }
            else
            {
                // Path-based URLs must not carry query data that could shadow the code.
                if (!string.IsNullOrEmpty(uri.Query) ||
                    !uri.AbsolutePath.StartsWith("/invite/", StringComparison.Ordinal))
                {
                    return false;
                }
                code = uri.AbsolutePath.Substring("/invite/".Length);
                if (!ValidCode(code) ||
                    !ServerEndpoint.TryNormalize(uri.GetLeftPart(UriPartial.Authority), out server))
                {
                    return false;
                }
            }
            code = code.ToUpperInvariant();
            return true;
        }

        /// <summary>
        /// True only for exactly six characters, each 0-9, a-f or A-F.
        /// </summary>
        private static bool ValidCode(string value)
        {
            if (value.Length != 6) { return false; }
            foreach (var character in value)
            {
                if (!Uri.IsHexDigit(character)) { return false; }
            }
            return true;
        }
    }
}
