/*
 * Wraps Uri.TryCreate to return the parsed Uri or null; the one-argument overload accepts relative
 * and absolute strings.
 */
namespace Dormevan.LPort.OpcServer
{
    using System;

    internal static class UriHlp
    {
        public static Uri TryParse(string uriString)
        {
            return TryParse(uriString, UriKind.RelativeOrAbsolute);
        }

        public static Uri TryParse(string uriString, UriKind uriKind)
        {
            Uri uri;
            if (Uri.TryCreate(uriString, uriKind, out uri))
            {
                return uri;
            }

            return null;
        }
    }
}
