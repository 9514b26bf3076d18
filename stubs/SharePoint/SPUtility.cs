// Stand-in for SharePoint 2007 (Microsoft.SharePoint.Utilities): redirects, HTML encoding and ISO 8601 dates.
// Only the members that NorraNo calls.
using System;
using System.Globalization;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
    [Flags]
    public enum SPRedirectFlags
    {
        Default = 0,
        Static = 1,
        Trusted = 2
    }

    public static class SPUtility
    {
        /// <summary>
        /// Ignores the flags and leaves the response open. SharePoint's Redirect uses the flags to
        /// judge which URLs to accept.
        /// </summary>
        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            context.Response.Redirect(url, false);
            return true;
        }

        public static string CreateISO8601DateTimeFromSystemDateTime(DateTime dateTime)
        {
            return dateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        public static DateTime CreateDateTimeFromISO8601DateTimeString(string isoDateTime)
        {
            return DateTime.ParseExact(isoDateTime, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        }
    }

    public static class SPHttpUtility
    {
        public static string HtmlEncode(string text) { return HttpUtility.HtmlEncode(text); }
    }
}
