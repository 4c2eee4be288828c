using System;

namespace Shared.Client.Url
{
    public static class UrlFormatter
    {
        /// <summary>
        /// Null for a blank or unusable value; "https://" is put in front when no scheme is given.
        /// </summary>
        public static Uri NormalizedControllerUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }
            url = url.Trim();
            if (!url.Contains("://"))
            {
                url = "https://" + url;
            }
            return Uri.TryCreate(url, UriKind.Absolute, out var result) ? result : null;
        }
    }
}
