/*
 * Fetches the release manifest over HTTPS and turns it into an UpdateCheckResult. ReadAsync
 * follows redirects by hand, checks status, media type and size, and passes the body to Parse.
 * Parse throws FormatException for malformed documents but returns a message-only result for
 * well-formed ones naming another format, a preview or an incompatible package. HttpsUrl checks
 * every link and redirect target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CommunicationSimulator
{
    /// <summary>Validated release metadata for the manual portable update command.</summary>
    internal sealed class UpdateCheckResult
    {
        /// <summary>
        /// Set on every result; for unsupported, preview or incompatible documents it is the only
        /// field set, so Version stays null and IsNewer false.
        /// </summary>
        internal string Message;
        internal Version Version;
        internal Uri DownloadUrl;
        internal Uri NotesUrl;
        internal long SizeBytes;
        internal string Sha256;
        internal bool IsNewer;
    }
    /// <summary>Contacts only the HTTPS update service; validates its document outside the UI.</summary>
    internal static class UpdateCheck
    {
        /// <summary>
        /// Limit of 65,536 bytes, checked against Content-Length, while streaming and again in
        /// Parse.
        /// </summary>
        internal const int MaximumBytes = 64 * 1024;
        internal static readonly Uri Endpoint = new Uri(System.Configuration.ConfigurationManager.AppSettings["UpdateCheckEndpoint"] ?? "https://obreren.com/updates/latest.json");
        internal static readonly Uri DownloadPage = new Uri("https://obreren.com/communicationsimulator/");
        internal static HttpClient CreateClient()
        {
            // The handler does not follow redirects, so ReadAsync checks each target itself; the
            // infinite client timeout leaves the per-call deadline in ReadAsync in charge.
            var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
            return client;
        }
        internal static Uri HttpsUrl(string value)
        {
            // Rejects empty text, over 4096 characters, relative or non-HTTPS links, a missing
            // host, user info and any fragment.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 4096 || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
                throw new FormatException("Invalid HTTPS update link.");
            return uri;
        }
        internal static Version ParseVersion(string value)
        {
            if (value == null || !Regex.IsMatch(value, "\\A(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\z")
                || !Version.TryParse(value, out var version) || version.Major > 65534 || version.Minor > 65534 || version.Build > 65534 || version.Revision > 65534)
                throw new FormatException("Invalid four-part update version.");
            return version;
        }
        internal static UpdateCheckResult Parse(byte[] bytes, Version current)
        {
            // Depth over 16 makes the parser throw.
            if (bytes.Length == 0 || bytes.Length > MaximumBytes) throw new FormatException("Invalid update response size.");
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new FormatException("Invalid update metadata.");
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in root.EnumerateObject()) if (!names.Add(property.Name)) throw new FormatException("Duplicate update metadata field.");
            // GetProperty throws on a missing field and GetString throws on a value that is
            // neither string nor null, so required fields need no separate presence test.
            string Text(string name) { return root.GetProperty(name).GetString(); }
            // A valid future or incompatible document is not a transport failure.
            if (root.GetProperty("schemaVersion").GetInt32() != 1 || Text("product") != "CommunicationSimulator") return new UpdateCheckResult { Message = "This update service uses an unsupported format. Open the download page for a manual upgrade." };
            if (root.TryGetProperty("status", out var state) && state.GetString() == "preview-only") return new UpdateCheckResult { Message = "The update service is a preview. No production update is advertised yet." };
            bool compatible = Text("channel") == "stable" && Text("platform") == "windows" && Text("architecture") == "x64"
                && Text("packageType") == "zip" && root.GetProperty("updateProtocolVersion").GetInt32() == 1 && Text("installMode") == "manual-zip";
            if (!compatible) return new UpdateCheckResult { Message = "This release needs a different update process. Open the download page for a compatible or manual upgrade." };
            var version = ParseVersion(Text("version"));
            var publishedText = Text("publishedAt");
            // Only a yyyy-MM-ddTHH:mm:ss timestamp ending in Z, with optional fractional seconds,
            // is accepted, and a time later than now is refused.
            if (publishedText == null || !Regex.IsMatch(publishedText, "\\A\\d{4}-\\d{2}-\\d{2}T\\d{2}:\\d{2}:\\d{2}(\\.\\d+)?Z\\z")
                || !DateTimeOffset.TryParse(publishedText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var publishedAt) || publishedAt > DateTimeOffset.UtcNow)
                throw new FormatException("Invalid release publication time.");
            var size = root.GetProperty("sizeBytes").GetInt64(); var digest = Text("sha256");
            // Size must be 1 byte up to 512 MiB (536,870,912 bytes) and the digest exactly 64 hex
            // characters; it is stored lowercase.
            if (size <= 0 || size > 512L * 1024 * 1024 || digest == null || !Regex.IsMatch(digest, "\\A[0-9a-fA-F]{64}\\z")) throw new FormatException("Invalid update package identity.");
            // The manual upgrade link must be valid HTTPS even though the result does not keep it.
            HttpsUrl(Text("manualUpgradeUrl"));
            var result = new UpdateCheckResult { Version = version, DownloadUrl = HttpsUrl(Text("downloadUrl")), NotesUrl = HttpsUrl(Text("releaseNotesUrl")), SizeBytes = size, Sha256 = digest.ToLowerInvariant(), IsNewer = version > current };
            result.Message = version > current ? "A newer version is available: " + version + "." : version == current ? "You have the version currently offered by the update service." : "Your version is newer than the release currently offered. No downgrade is requested.";
            return result;
        }
        /// <summary>Reads the complete JSON manifest through HTTPS with a 15-second timeout.</summary>
        internal static async Task<UpdateCheckResult> ReadAsync(HttpClient client, Uri endpoint, Version current, CancellationToken cancellation, TimeSpan? timeout = null)
        {
            var url = HttpsUrl(endpoint.AbsoluteUri);
            // Cancels on the caller's token or after the timeout, 15 seconds by default, covering
            // every hop and the body read.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            deadline.CancelAfter(timeout ?? TimeSpan.FromSeconds(15));
            // Hops 0 to 5 allow at most five redirects; a redirect on the sixth request, or one
            // without Location, throws.
            for (var hop = 0; hop <= 5; hop++)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Accept.ParseAdd("application/json");
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                request.Headers.UserAgent.ParseAdd("CommunicationSimulator-UpdateCheck/1");
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
                var status = (int)response.StatusCode;
                if (status == 301 || status == 302 || status == 303 || status == 307 || status == 308)
                {
                    if (hop == 5 || response.Headers.Location == null) throw new FormatException("Too many or invalid update redirects.");
                    // A relative Location is resolved against the current link, and each target
                    // must again pass HttpsUrl.
                    url = HttpsUrl(new Uri(url, response.Headers.Location).AbsoluteUri);
                    continue;
                }
                // Any other status, such as 204 or 304, counts as unavailable.
                if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new HttpRequestException("Update service unavailable.");
                var media = response.Content.Headers.ContentType?.MediaType;
                if (media == null || (!media.Equals("application/json", StringComparison.OrdinalIgnoreCase) && !media.EndsWith("+json", StringComparison.OrdinalIgnoreCase)))
                    throw new FormatException("The update service did not return JSON.");
                var advertised = response.Content.Headers.ContentLength;
                // A missing Content-Length compares false and passes here; the read loop still
                // enforces the limit.
                if (advertised > MaximumBytes) throw new FormatException("Update response too large.");
                using var stream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
                using var output = new MemoryStream(); var buffer = new byte[4096];
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, deadline.Token).ConfigureAwait(false)) > 0)
                {
                    // With 63,000 bytes buffered, a 4,096-byte read would reach 67,096, over
                    // 65,536, so reading stops with an error.
                    if (output.Length + read > MaximumBytes) throw new FormatException("Update response too large.");
                    output.Write(buffer, 0, read);
                }
                return Parse(output.ToArray(), current);
            }
            throw new FormatException("Invalid update redirect.");
        }
    }
}
