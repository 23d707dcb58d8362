using System;

namespace Foundation.Common.Web
{
    public static class UrlUtility
    {
        /// <summary>The text escaped for a query string value; null gives the empty string.</summary>
        public static string UrlEncode(string value) => value == null ? string.Empty : Uri.EscapeDataString(value);
    }
}
