using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;

namespace EclipseLauncher
{
    // Full error chains for the log, and a short stable summary for the screen.
    //
    // A failed request can read in the log as
    //   HttpRequestException: The SSL connection could not be established
    //   ... -> AuthenticationException: The remote certificate is invalid
    //       because of errors in the certificate chain: UntrustedRoot
    //   ... -> Win32Exception: An internal error occurred
    // and this class names what failed. Nothing here changes the decision about whether a
    // connection is safe: certificate validation stays on.
    public static class HttpDiagnostics
    {
        // Deep enough for HttpRequestException -> AuthenticationException -> Win32Exception,
        // which is the longest chain seen in practice.
        const int MaxChainDepth = 6;

        // Everything in the chain, so the log shows the real failure.
        public static string Describe(Exception ex)
        {
            var sb = new StringBuilder();
            Exception? cur = ex;
            // Depth is capped, so a chain that loops or runs very deep still gives a bounded line.
            for (int depth = 0; cur != null && depth < MaxChainDepth; cur = cur.InnerException, depth++)
            {
                if (depth > 0) sb.Append(" -> ");
                sb.Append(cur.GetType().Name).Append(": ").Append(Collapse(cur.Message));

                string? detail = Detail(cur);
                if (detail != null) sb.Append(" [").Append(detail).Append(']');
            }
            return sb.ToString();
        }

        // A handful of stable categories for the status line. Specific enough to tell
        // a firewall from an expired certificate, short enough to fit in a single line
        // and stable enough to search for in the logs.
        public static string Summarise(Exception ex)
        {
            for (Exception? cur = ex; cur != null; cur = cur.InnerException)
            {
                if (cur is HttpRequestException hre)
                {
                    // A status code is the most specific thing the chain can give, so it wins over
                    // everything deeper down.
                    if (hre.StatusCode is { } status)
                        return $"HTTP {(int)status}";
                    switch (hre.HttpRequestError)
                    {
                        case HttpRequestError.NameResolutionError: return "DNS lookup failed";
                        case HttpRequestError.SecureConnectionError: return "HTTPS/TLS error";
                        case HttpRequestError.ConnectionError: return "cannot reach host";
                        case HttpRequestError.ProxyTunnelError: return "proxy error";
                    }
                    // An HttpRequestException with no useful category keeps walking inward. An
                    // inner socket or TLS error can still name the cause.
                    continue;
                }
                if (cur is AuthenticationException) return "HTTPS/TLS error";
                if (cur is SocketException soe) return $"network error {soe.SocketErrorCode}";
                if (cur is TimeoutException) return "timed out";
                if (cur is JsonException) return "bad response format";
            }
            // Nothing recognised in the chain, so the outer type name is at least stable for
            // searching.
            return ex.GetType().Name;
        }

        static string? Detail(Exception ex)
        {
            if (ex is HttpRequestException hre)
                return $"error={hre.HttpRequestError}, status={(hre.StatusCode is { } code ? ((int)code).ToString() : "none")}";
            if (ex is SocketException soe)
                return $"socket={soe.SocketErrorCode}, native={soe.NativeErrorCode}";
            if (ex is AuthenticationException)
                return "TLS handshake failed. Check the system clock first, then antivirus or proxy software that intercepts HTTPS";
            if (ex is JsonException je)
                return $"json path={je.Path ?? "?"}, line={je.LineNumber?.ToString() ?? "?"}, pos={je.BytePositionInLine?.ToString() ?? "?"}";
            // A timeout shows up as a TaskCanceledException. The inner TimeoutException is what
            // tells it apart from a user cancelling.
            if (ex is TaskCanceledException && ex.InnerException is TimeoutException)
                return "request timed out rather than being cancelled";
            return null;
        }

        // A status line alone shows which side answered before any bytes were read, which is the
        // difference between "this URL is wrong" (the server's own 404 page, often with no length
        // and no cache status) and "the CDN could not fetch it" (a Cloudflare 502, with both).
        public static string DescribeResponse(HttpResponseMessage response, long elapsedMs = -1)
        {
            var sb = new StringBuilder();
            sb.Append((int)response.StatusCode).Append(' ').Append(response.ReasonPhrase);

            if (elapsedMs >= 0) sb.Append(" in ").Append(elapsedMs).Append("ms");

            // Redirects are followed, so log where the response came from. A redirect that ends
            // in a dead end shows here rather than as a 404 with no hint of where it arose.
            var finalUrl = response.RequestMessage?.RequestUri;
            if (finalUrl != null) sb.Append(", final-url=").Append(finalUrl);

            sb.Append(", content-type=").Append(response.Content.Headers.ContentType?.ToString() ?? "none");
            sb.Append(", length=").Append(response.Content.Headers.ContentLength?.ToString() ?? "unknown");

            // Where a failure lives: the server "Server", whether Cloudflare answered
            // ("CF-Cache-Status": MISS, EXPIRED, UPDATING, STALE, HIT), how old a cached answer
            // was, the Cloudflare ray id, and the server's clock.
            AppendHeader(sb, response, "Server");
            AppendHeader(sb, response, "CF-Cache-Status");
            AppendHeader(sb, response, "Age");
            AppendHeader(sb, response, "CF-Ray");
            AppendHeader(sb, response, "Date");

            return sb.ToString();
        }

        // A cached answer is how a points file outlives the object it pointed at: the update is
        // removed server-side but the old edge copy is still served, so the manifest names an
        // object the CDN no longer has and its own cache then says 404. Naming that case is what
        // turns "the manifest returned 404" from a puzzle into an explanation.
        public static bool WasServedFromCache(HttpResponseMessage response)
        {
            if (!response.Headers.TryGetValues("CF-Cache-Status", out var values)) return false;
            // A header sent more than once is joined with spaces, so it only matches the status
            // values when exactly one value was sent.
            var status = string.Join(' ', values).Trim();
            // UPDATING and STALE are answers from the cache rather than from origin, so they can
            // carry the old object's URLs.
            return status.Equals("HIT", StringComparison.OrdinalIgnoreCase)
                || status.Equals("STALE", StringComparison.OrdinalIgnoreCase)
                || status.Equals("REVALIDATED", StringComparison.OrdinalIgnoreCase)
                || status.Equals("UPDATING", StringComparison.OrdinalIgnoreCase);
        }

        // Date is GMT for any HTTP response, so compare against our own clock in UTC rather
        // than subtracting across offsets. A skewed clock then shows up here rather than only
        // as opaque TLS failures. Only logged, never surfaced, and certificate validation
        // stays on regardless.
        public static void WarnOnClockSkew(HttpResponseMessage response)
        {
            var serverDate = response.Headers.Date;
            if (serverDate == null) return;

            double minutes = (DateTimeOffset.UtcNow - serverDate.Value.ToUniversalTime()).TotalMinutes;
            // Differences up to 5 minutes either way are accepted without a warning.
            if (Math.Abs(minutes) <= 5) return;

            Log.Warn($"System clock is {minutes:F0} minutes off the server (server {serverDate.Value.UtcDateTime:u}, " +
                     $"local {DateTimeOffset.UtcNow.UtcDateTime:u}). A clock this far out breaks HTTPS certificate validation.");
        }

        // A short, one-line view of a response body for the log. Enough to tell an HTML error
        // page or a proxy splash apart from genuine JSON without writing the whole body out.
        public static string Preview(string body, int max = 500)
        {
            if (string.IsNullOrEmpty(body)) return "(empty)";
            string flat = Collapse(body);
            // The total is the length of the raw body, not the collapsed one, so it can be larger
            // than the text shown.
            return flat.Length <= max ? flat : $"{flat[..max]} ... ({body.Length} chars total)";
        }

        static void AppendHeader(StringBuilder sb, HttpResponseMessage response, string name)
        {
            if (response.Headers.TryGetValues(name, out var values))
                sb.Append(", ").Append(name.ToLowerInvariant()).Append('=').Append(string.Join(' ', values));
        }

        static string Collapse(string text) =>
            string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}
