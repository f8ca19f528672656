/*
 * Sends GraphQL POST requests to a shop's Admin API and turns the JSON reply into a MutationResult
 * subtype. Execute first calls DelayIfNeeded, which reads the throttle status kept from the
 * previous reply in lastResult and may sleep. It then posts through SendOnce, retrying on HTTP
 * 429. Finally it checks the reply for GraphQL errors and stores the new result to pace the next
 * call. The client is stateful through lastResult, so pacing only works when one instance serves
 * consecutive calls.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shopify.Client.Types.MutationsResults;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace Shopify.Client {
    public class GraphQLClient {
        private Context context;
        /// <summary>
        /// Last successfully deserialized reply; its throttle status and its ts timestamp drive the
        /// next DelayIfNeeded call.
        /// </summary>
        private MutationResult lastResult;
        private const int request_rate = 2;
        private DateTime last_request = DateTime.MinValue;

        public GraphQLClient(Context context) {
            this.context = context;
            // Sets the process-wide ServicePointManager protocol, so it affects every connection
            // in the process, not only this client's.
            ServicePointManager.SecurityProtocol
                = SecurityProtocolType.Tls12;
        }

        // Budget-aware pacing. Call before every request.
        //
        // Every response carries the throttle state in
        // extensions.cost.throttleStatus:
        //   { currentlyAvailable, restoreRate, maximumAvailable }
        //
        // If the available budget is below the low threshold, sleep until
        // the bucket will have refilled, counted from the last response.
        private void DelayIfNeeded() {
            if (lastResult == null) return;
            var status = lastResult.extensions?.cost?.throttleStatus;
            if (status == null) return;
            int? available = status.currentlyAvailable;
            decimal? restoreRate = status.restoreRate; // points per second
            decimal? max = status.maximumAvailable;
            if (available == null || restoreRate == null || max == null)
                return;
            if (restoreRate <= 0) return;

            // Example: max 1000 and a factor of 0.2 give threshold ceil(200) = 200; an available
            // budget of 150 is below it, so pacing starts.
            int threshold = (int)Math.Ceiling(max.Value
                * (decimal)(context.graphql_low_threshold / 10));
            if (available >= threshold) return; // healthy, no pacing needed

            // Budget drained. Sleep until the bucket has refilled.
            decimal deficit = max.Value - available.Value;
            if (deficit <= 0) return;
            // Waits until the bucket is full, not just back to the threshold: a deficit of 850 at
            // 50 points per second gives 17000 ms. That time is measured from lastResult.ts, so
            // time already spent since that reply is subtracted.
            decimal refillMs = Math.Ceiling(
                deficit / restoreRate.Value * 1000);
            DateTime wakeAt = lastResult.ts.AddMilliseconds(
                (double)refillMs);
            DateTime now = DateTime.Now;
            TimeSpan wait = wakeAt - now;
            long waitMs = (long)Math.Ceiling(wait.TotalMilliseconds);
            if (waitMs <= 0) return;
            // Thread.Sleep takes an int, so the wait is capped, and waits under 50 ms are skipped
            // rather than blocking.
            if (waitMs > int.MaxValue) waitMs = int.MaxValue;
            if (waitMs < 50) return;
            Thread.Sleep((int)waitMs);
        }

        public T Execute<T>(string query, object variables = null)
                where T : MutationResult {
            DelayIfNeeded();
            var url = $"{context.shop_url.TrimEnd('/')}/admin/api/"
                + $"{context.api_version}/graphql.json";
            int maxAttempts = 3;
            var body = new { query, variables };

            using (var http = new HttpClient()) {
                string raw = null;
                // At most three attempts: the counter reads 2, 1 and 0 after each check. The first
                // two 429 replies sleep one second and retry, and the third rethrows.
                while (maxAttempts-- > 0) {
                    // A new HttpRequestMessage is built for each attempt, because HttpClient
                    // refuses to send the same message instance twice.
                    var req = new HttpRequestMessage(HttpMethod.Post, url);
                    req.Headers.Add("Authorization",
                        "Basic " + System.Convert.ToBase64String(
                            Encoding.UTF8.GetBytes(
                                context.api_key + ":" + context.api_password)));
                    req.Content = new StringContent(
                        JsonConvert.SerializeObject(body),
                        Encoding.UTF8, "application/json");
                    try {
                        raw = SendOnce<T>(http, req);
                        break;
                    } catch (HttpRequestException ex) when (ex.StatusCode == 429) {
                        if (maxAttempts <= 0) throw;
                        Thread.Sleep(1000);
                        continue;
                    }
                }

                if (raw == null)
                    throw new Exception(
                        "No response from Shopify GraphQL API.");

                var o = JObject.Parse(raw);
                // Top-level errors in the raw JSON are raised before any typed deserialization is
                // attempted.
                if (o["errors"]?.Type != null) {
                    throw new Exception(
                        $"GraphQL errors: {o["errors"]}");
                }

                var result = JsonConvert.DeserializeObject<T>(raw);
                if (result != null) {
                    // Stored before the errors check, so the throttle state of a reply that
                    // carries errors still paces the next call.
                    lastResult = result;
                    if (result.errors?.Length > 0)
                        throw new Exception(
                            $"GraphQL errors: "
                            + $"{string.Join(". ", result.errors.Select(e => e.message))}");
                }
                return result;
            }
        }

        /// <summary>
        /// This nested name hides System.Net.Http.HttpRequestException inside this class, so the
        /// catch filter in Execute matches this type and reads its StatusCode.
        /// </summary>
        private class HttpRequestException : Exception {
            public int StatusCode { get; private set; }
            public HttpRequestException HttpRequestExceptionInstance { get; private set; }
            public HttpRequestException(int statusCode, string message,
                    HttpRequestException httpRequestExceptionInstance)
                    : base(message) {
                StatusCode = statusCode;
                HttpRequestExceptionInstance = httpRequestExceptionInstance;
            }
        }

        private static string SendOnce<T>(HttpClient http,
                HttpRequestMessage req) where T : MutationResult {
            // Blocks on the async calls. The body is read before the status check so that the
            // exception message carries the server's reply.
            using (var res = http.SendAsync(req).Result) {
                var raw = res.Content.ReadAsStringAsync().Result;
                if (!res.IsSuccessStatusCode) {
                    throw new HttpRequestException(
                        (int)res.StatusCode,
                        $"HTTP {(int)res.StatusCode}: {raw}",
                        null);
                }
                return raw;
            }
        }
    }
}
