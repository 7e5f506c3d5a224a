/*
 * Accepts an absolute https address, or an http address to a loopback host, only when it has no
 * credentials, query, fragment or path beyond the root. It reduces the address to scheme, host and
 * port.
 */
using System;

namespace Torralia
{
    public static class ServerEndpoint
    {
        public static bool TryNormalize(string value, out string endpoint)
        {
            endpoint = null;
            if(!Uri.TryCreate(value,UriKind.Absolute,out var uri) || !String.IsNullOrEmpty(uri.UserInfo) ||
               !String.IsNullOrEmpty(uri.Query) || !String.IsNullOrEmpty(uri.Fragment) || uri.AbsolutePath!="/" ||
               (uri.Scheme!="https" && !(uri.Scheme=="http" && uri.IsLoopback))) return false;
            endpoint=uri.GetLeftPart(UriPartial.Authority);
            return true;
        }
    }
}
