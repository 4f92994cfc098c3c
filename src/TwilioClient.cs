/*
 * Turns each operation on the demo service into a typed result: every public method builds a
 * relative path and hands it to SendAsync, then copies the fields it needs from the shared Reply
 * into its own result type. SendAsync sends the request, keeps the raw body bytes and, on success,
 * parses them into ReplyData unless raw bytes are wanted. A refused key or a used-up allowance is
 * flagged apart from other failures. Callers poll GetCallStatusAsync and stop once
 * IsTerminalStatus is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace ConnectIVRTester
{
    /// <summary>
    /// Client of the demo service at DemoConfig.ApiBaseUrl, which places the scripted calls and keeps
    /// their recordings. Every request carries DemoConfig.DemoKey in the X-Demo-Key header. No method
    /// throws: an unreachable service or an unexpected answer comes back as Success false with an
    /// ErrorMessage, because the callers catch nothing.
    /// </summary>
    public class TwilioClient
    {
        private const string KeyHeader = "X-Demo-Key";

        /// <summary>
        /// Compared against the status string the service reports for a call; any other value means
        /// the call is still in progress.
        /// </summary>
        private static readonly string[] TerminalStatuses = { "completed", "busy", "failed", "no-answer", "canceled" };

        /// <summary>
        /// One HttpClient per TwilioClient instance, reused for every request it sends.
        /// </summary>
        private readonly HttpClient _http = new();

        /// <summary>True for the statuses that end a call, ignoring case; false for null.</summary>
        public static bool IsTerminalStatus(string? status) =>
            status != null && TerminalStatuses.Contains(status, StringComparer.OrdinalIgnoreCase);

        public async Task<TwilioCallResult> GetUsageAsync() =>
            ToCallResult(await SendAsync(HttpMethod.Get, "usage"));

        public async Task<TwilioCallResult> PlaceCallAsync(string toNumber, List<Step> steps, bool record)
        {
            // Each step's type goes out as the enum name, such as "Numeric" or "HangUp", beside
            // its value and pause.
            var body = new
            {
                to = toNumber,
                record,
                steps = steps.Select(s => new { type = s.Type.ToString(), value = s.Value, pauseSecondsBefore = s.PauseSecondsBefore })
            };
            return ToCallResult(await SendAsync(HttpMethod.Post, "calls", body));
        }

        public async Task<TwilioCallStatusResult> GetCallStatusAsync(string callSid)
        {
            // The sid is escaped so that a slash or space in it stays inside a single path
            // segment.
            var reply = await SendAsync(HttpMethod.Get, "calls/" + Uri.EscapeDataString(callSid));
            // On failure Data is still the empty default, so Status comes back null rather than
            // throwing.
            return new TwilioCallStatusResult { Success = reply.Ok, Status = reply.Data.Status, ErrorMessage = reply.ErrorMessage };
        }

        public async Task<TwilioRecordingsResult> GetRecordingSidsAsync(string callSid)
        {
            var reply = await SendAsync(HttpMethod.Get, "calls/" + Uri.EscapeDataString(callSid) + "/recordings");
            // Recordings falls back to an empty list, so callers get a list even when the request
            // failed.
            return new TwilioRecordingsResult
            {
                Success = reply.Ok,
                ErrorMessage = reply.ErrorMessage,
                Recordings = reply.Data.Recordings ?? new()
            };
        }

        /// <summary>The recording's MP3 bytes, as the service sends them.</summary>
        public async Task<TwilioDownloadResult> DownloadRecordingAsync(string recordingSid)
        {
            // expectJson false leaves the body unparsed, so binary audio doesn't reach the JSON
            // reader.
            var reply = await SendAsync(HttpMethod.Get, "recordings/" + Uri.EscapeDataString(recordingSid), expectJson: false);
            // On failure the body may hold an error JSON, so it is only handed out on success.
            return new TwilioDownloadResult { Success = reply.Ok, Data = reply.Ok ? reply.Body : null, ErrorMessage = reply.ErrorMessage };
        }

        public async Task<TwilioCallResult> DeleteRecordingAsync(string recordingSid) =>
            ToCallResult(await SendAsync(HttpMethod.Delete, "recordings/" + Uri.EscapeDataString(recordingSid)));

        /// <summary>
        /// After a failure, Data is the blank ReplyData, so CallSid and Remaining are null.
        /// </summary>
        private static TwilioCallResult ToCallResult(Reply reply) => new()
        {
            Success = reply.Ok,
            CallSid = reply.Data.CallSid,
            Remaining = reply.Data.Remaining,
            InvalidKey = reply.InvalidKey,
            LimitReached = reply.LimitReached,
            ErrorMessage = reply.ErrorMessage
        };

        /// <summary>
        /// 401 means the demo key is refused and 429 that its test calls are used up; any other
        /// non-success status, a connection failure or an unreadable JSON answer is a plain failure.
        /// </summary>
        private async Task<Reply> SendAsync(HttpMethod method, string path, object? body = null, bool expectJson = true)
        {
            var reply = new Reply();
            try
            {
                using var request = new HttpRequestMessage(method, DemoConfig.ApiBaseUrl.TrimEnd('/') + "/" + path);
                request.Headers.TryAddWithoutValidation(KeyHeader, DemoConfig.DemoKey ?? string.Empty);
                if (body != null) request.Content = JsonContent.Create(body);

                using var response = await _http.SendAsync(request);
                // The body is read before the status check so an error answer can still be
                // searched for its message.
                reply.Body = await response.Content.ReadAsByteArrayAsync();
                if (response.IsSuccessStatusCode)
                {
                    // A body of literal "null" parses to null; the throw sends it to the
                    // JsonException handler as unreadable.
                    if (expectJson) reply.Data = Parse(reply.Body) ?? throw new JsonException("The answer is empty.");
                    reply.Ok = true;
                    return reply;
                }

                reply.InvalidKey = response.StatusCode == HttpStatusCode.Unauthorized;
                reply.LimitReached = response.StatusCode == HttpStatusCode.TooManyRequests;
                string? serviceError = null;
                // An error body that isn't JSON is ignored and the status line is used instead.
                try { serviceError = Parse(reply.Body)?.Error; } catch (JsonException) { }
                // With no service message, a 500 becomes "The demo service answered 500 Internal
                // Server Error."
                reply.ErrorMessage = serviceError ?? $"The demo service answered {(int)response.StatusCode} {response.ReasonPhrase}.";
            }
            catch (JsonException ex)
            {
                reply.ErrorMessage = "The demo service sent an answer that couldn't be read: " + ex.Message;
            }
            catch (Exception ex)
            {
                // Network failures, timeouts and any other exception end here, so SendAsync itself
                // never throws.
                reply.ErrorMessage = "Couldn't reach the demo service: " + ex.Message;
            }
            return reply;
        }

        private static ReplyData? Parse(byte[] body) =>
            JsonSerializer.Deserialize<ReplyData>(body, JsonOptions.CaseInsensitive);

        private sealed class Reply
        {
            public bool Ok;
            public bool InvalidKey;
            public bool LimitReached;
            public string? ErrorMessage;
            public byte[] Body = Array.Empty<byte>();
            /// <summary>
            /// Starts as an empty object so readers can take its fields without a null check.
            /// </summary>
            public ReplyData Data = new();
        }

        /// <summary>The JSON fields the service answers with; each request reads its own.</summary>
        private sealed class ReplyData
        {
            public string? CallSid { get; set; }
            public int? Remaining { get; set; }
            public string? Status { get; set; }
            public List<TwilioRecordingInfo>? Recordings { get; set; }
            public string? Error { get; set; }
        }
    }
}
