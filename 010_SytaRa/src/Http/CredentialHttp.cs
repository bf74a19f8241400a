/*
 * Helpers for HTTP calls that must not follow redirects. Create turns off automatic redirects so
 * 3xx responses reach the caller. IsRedirect and RedirectHost then let the caller inspect where a
 * response points.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace SytaRa.Http
{
    public static class CredentialHttp
    {
        /// <summary>
        /// Each call builds a new handler and client, so the caller owns and disposes both.
        /// </summary>
        public static HttpClient Create(TimeSpan timeout) => new(new SocketsHttpHandler
        {
            AllowAutoRedirect = false
        })
        {
            Timeout = timeout
        };

        /// <summary>
        /// Matches any status from 300 to 399, including 304, which carries no Location.
        /// </summary>
        public static bool IsRedirect(HttpResponseMessage response) =>
            (int)response.StatusCode is >= 300 and < 400;

        public static string RedirectHost(HttpResponseMessage response)
        {
            Uri? location = response.Headers.Location;
            if (location == null)
            {
                return string.Empty;
            }

            // A relative Location stays on the request's host. Empty is returned when there is no
            // Location, or no request URI to take the host from.
            return location.IsAbsoluteUri
                ? location.Host
                : response.RequestMessage?.RequestUri?.Host ?? string.Empty;
        }
    }
}
