/*
 * Checks a user's credentials against a remote account service with blocking HTTP calls on one
 * shared client, then stores the account's expiry in application settings.
 * ValidateAndFetchAccountBlocking runs the sequence: get an access token from a configured secret,
 * call create with the user's identifier, call generate to read back the stored credentials,
 * compare the password, and fetch the subscription status. A create that succeeds means the
 * identifier had no account, so that new account is deleted and the login fails. Replies are read
 * with small string scanners instead of a JSON parser. Exceptions inside the sequence become a
 * failed LoginValidationResult.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using Serilog;

namespace ZALNEVEL.Services
{
    public sealed class GalvaLixApi
    {
        /// <summary>
        /// Static so every instance and call reuse one client. The 10-second timeout applies to
        /// each request, so one validation of up to four requests can block for longer in total.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
        /// <summary>
        /// Read once when the type initializes. Trailing slashes are trimmed so each endpoint path,
        /// which starts with a slash, joins with exactly one slash between them.
        /// </summary>
        private static readonly string BaseUrl = Helpers.Resource.Get("AtomApiURL", "https://atomapi.com").TrimEnd('/');

        /// <summary>
        /// Returns Success with credentials only after the token, create, generate and password
        /// checks all pass. Any exception thrown along the way is logged and returned as a failure
        /// carrying its message, including the ones the helpers throw for HTTP errors or a missing
        /// key.
        /// </summary>
        public LoginValidationResult ValidateAndFetchAccountBlocking(string uuidOrUsername, string vpnPass)
        {
            try
            {
                // A null key is not checked here; GetAccessTokenBySecretBlocking throws for it,
                // and the catch below turns that into the failure message.
                var secretKey = TryGetSecretKey();
                var token = GetAccessTokenBySecretBlocking(secretKey);
                if (string.IsNullOrWhiteSpace(token))
                    return Fail("Failed to obtain access token.");

                // Create serves as an existence probe: its body is classified by response code and
                // message whatever the HTTP status.
                var create = CreateAccountBlocking(token, uuidOrUsername);
                // Created means the identifier had no account before this call, so the account
                // just made is removed and the login is refused. If the reply named no username,
                // nothing is deleted.
                if (create.Created)
                {
                    if (!string.IsNullOrWhiteSpace(create.VpnUsername))
                        TryDeleteAccount(token, create.VpnUsername);

                    return Fail("Account Not Found.");
                }

                // Continues only when the reply mapped to Exists or LimitExceed. Any other outcome
                // fails here, such as a body without a readable code, which parses as -1.
                if (!create.Exists && !create.LimitExceed)
                    return Fail("Failed to fetch account information.");

                // Generate is called with the same identifier to read back the existing account's
                // credentials; a missing username or password counts as not found.
                var gen = GenerateAccountBlocking(token, uuidOrUsername);
                if (string.IsNullOrWhiteSpace(gen.VpnUsername) || string.IsNullOrWhiteSpace(gen.VpnPassword))
                    return Fail("Account Not Found.");

                // Ordinal comparison makes the password check case-sensitive and
                // culture-independent.
                if (!string.Equals(gen.VpnPassword, vpnPass, StringComparison.Ordinal))
                    return Fail("Invalid password.");

                // get subscription status
                var status = GetAccountStatusBlocking(token, gen.VpnUsername);

                // Persist
                Properties.Settings.Default.AccountRawStatus = status.RawStatus;
                // When the status has no parsable date, epoch 0 and null text are stored,
                // replacing any earlier expiry.
                Properties.Settings.Default.AccountExpiryEpoch = status.ExpiryEpochSeconds;
                Properties.Settings.Default.AccountExpiryText = status.ExpiryText;
                Properties.Settings.Default.Save();

                return new LoginValidationResult
                {
                    Success = true,
                    VpnUsername = gen.VpnUsername,
                    VpnPassword = gen.VpnPassword,
                    RawStatus = status.RawStatus
                };
            }
            catch (Exception ex)
            {
                // The exception and its stack are logged here, while only the message reaches the
                // caller.
                Log.Warning(ex, "GalvaLixApi.ValidateAndFetchAccountBlocking failed");
                // The exception text becomes ErrorMessage, e.g. "AccessToken failed: " followed by
                // the raw reply body.
                return Fail(ex.Message);
            }
        }

        /// <summary>
        /// Any exception from the resource lookup is swallowed and becomes null, which the token
        /// step rejects with "Partner secret key is missing.".
        /// </summary>
        private string TryGetSecretKey()
        {
            try
            {
                return Helpers.Resource.Get<string>("AtomSecretKey", null);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Posts the secret as a form-encoded body and returns the accessToken string from the
        /// reply. It throws on a blank key, a non-success status, or a reply without a token.
        /// </summary>
        private string GetAccessTokenBySecretBlocking(string secretKey)
        {
            if (string.IsNullOrWhiteSpace(secretKey))
                throw new InvalidOperationException("Partner secret key is missing.");

            var url = BaseUrl + "/auth/v1/accessToken";
            // EscapeDataString percent-encodes the secret so characters such as & or = inside it
            // cannot split the form fields.
            var body = "secretKey=" + Uri.EscapeDataString(secretKey) + "&grantType=secret";

            using (var req = new HttpRequestMessage(HttpMethod.Post, url))
            {
                req.Headers.TryAddWithoutValidation("Accept", "application/json");
                req.Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded");

                // GetAwaiter().GetResult() blocks the calling thread and rethrows the original
                // exception rather than an AggregateException, so the caller's catch gets the real
                // message.
                var res = _http.SendAsync(req, CancellationToken.None).GetAwaiter().GetResult();
                var raw = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!res.IsSuccessStatusCode)
                    throw new InvalidOperationException("AccessToken failed: " + raw);

                var token = ExtractJsonString(raw, "\"accessToken\"");
                if (string.IsNullOrWhiteSpace(token))
                    throw new InvalidOperationException("Invalid access token response.");

                return token;
            }
        }
        /// <summary>
        /// Posts the identifier as JSON. The HTTP status is not checked here, so an error reply is
        /// still parsed and classified by its response code and message.
        /// </summary>
        private CreateResult CreateAccountBlocking(string accessToken, string uuid)
        {
            var url = BaseUrl + "/vam/v3/create";
            // EscapeJson doubles backslashes and escapes quotes so the identifier stays inside its
            // string literal; a null identifier is sent as an empty string.
            var body = "{\"uuid\":\"" + EscapeJson(uuid) + "\"}";

            using (var req = new HttpRequestMessage(HttpMethod.Post, url))
            {
                req.Headers.TryAddWithoutValidation("Accept", "application/json");
                req.Headers.TryAddWithoutValidation("X-AccessToken", accessToken);
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");

                var res = _http.SendAsync(req, CancellationToken.None).GetAwaiter().GetResult();
                var raw = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                return ParseCreateResult(raw);
            }
        }
        /// <summary>
        /// Returns the vpnUsername and vpnPassword strings from the reply, each null if absent; a
        /// non-success status throws with the raw body.
        /// </summary>
        private GenerateResult GenerateAccountBlocking(string accessToken, string uuid)
        {
            var url = BaseUrl + "/vam/v2/generate";
            var body = "{\"uuid\":\"" + EscapeJson(uuid) + "\"}";

            using (var req = new HttpRequestMessage(HttpMethod.Post, url))
            {
                req.Headers.TryAddWithoutValidation("Accept", "application/json");
                req.Headers.TryAddWithoutValidation("X-AccessToken", accessToken);
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");

                var res = _http.SendAsync(req, CancellationToken.None).GetAwaiter().GetResult();
                var raw = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                if (!res.IsSuccessStatusCode)
                    throw new InvalidOperationException("Generate failed: " + raw);

                var user = ExtractJsonString(raw, "\"vpnUsername\"");
                var pass = ExtractJsonString(raw, "\"vpnPassword\"");

                return new GenerateResult { VpnUsername = user, VpnPassword = pass };
            }
        }
        /// <summary>
        /// Queries status by username, URL-escaped in the query string, and converts the status
        /// text into an expiry through ParseStatusToExpiry. A non-success status throws.
        /// </summary>
        private StatusResult GetAccountStatusBlocking(string accessToken, string vpnUsername)
        {
            var url = BaseUrl + "/vam/v2/status?vpnUsername=" + Uri.EscapeDataString(vpnUsername);

            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                req.Headers.TryAddWithoutValidation("Accept", "application/json");
                req.Headers.TryAddWithoutValidation("X-AccessToken", accessToken);

                var res = _http.SendAsync(req, CancellationToken.None).GetAwaiter().GetResult();
                var raw = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!res.IsSuccessStatusCode)
                    throw new InvalidOperationException("Status failed: " + raw);

                // Null when the reply has no status key; ParseStatusToExpiry then yields (0,
                // null).
                var status = ExtractJsonString(raw, "\"status\"");

                var parsed = ParseStatusToExpiry(status);

                return new StatusResult
                {
                    RawStatus = status,
                    ExpiryEpochSeconds = parsed.epoch,
                    ExpiryText = parsed.text
                };
            }
        }
        /// <summary>
        /// Ignores everything up to the first colon and parses the rest as a date. For example,
        /// "Label: &lt;Month&gt; &lt;day&gt;, &lt;year&gt;." becomes "&lt;Month&gt; &lt;day&gt;,
        /// &lt;year&gt;" once the trailing period is trimmed. Any failure returns (0, null) rather
        /// than throwing.
        /// </summary>
        private static (long epoch, string text) ParseStatusToExpiry(string rawStatus)
        {
            if (string.IsNullOrWhiteSpace(rawStatus))
                return (0, null);

            // 1) take text after first colon
            var pos = rawStatus.IndexOf(':');
            // No colon, or a colon as the last character, leaves no date text to parse.
            if (pos < 0 || pos == rawStatus.Length - 1)
                return (0, null);

            var datePart = rawStatus.Substring(pos + 1).Trim();
            if (string.IsNullOrWhiteSpace(datePart))
                return (0, null);

            // remove trailing spaces / dot / comma etc.
            datePart = datePart.Trim().TrimEnd('.', ',', ';');

            // 2) try parse
            var culture = CultureInfo.GetCultureInfo("en-US");

            // common formats: "MMM dd, yyyy" / "MMMM dd, yyyy"
            var formats = new[]
            {
        "MMMM d, yyyy", "MMMM dd, yyyy",
        "MMM d, yyyy",  "MMM dd, yyyy",
        "d MMMM yyyy",  "dd MMMM yyyy",
        "d MMM yyyy",   "dd MMM yyyy"
    };

            DateTime dt;
            // Exact formats are tried first: an English month name before the day with a comma, or
            // the day before the month name without one. Full and abbreviated names are accepted
            // through en-US, and extra spaces are tolerated.
            if (DateTime.TryParseExact(datePart, formats, culture, DateTimeStyles.AllowWhiteSpaces, out dt))
            {
                // Treat as UTC date (no time given)
                dt = DateTime.SpecifyKind(dt.Date, DateTimeKind.Utc);
                // The date is set to midnight and labelled UTC without conversion. DateTime
                // subtraction works on ticks, so the result is the whole number of days since the
                // Unix epoch times 86400, negative for earlier dates.
                var epoch = (long)(dt - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

                // text format for UI, e.g. "08 Jan 2026"
                var text = dt.ToString("dd MMM yyyy", culture);

                return (epoch, text);
            }

            // fallback: try general parse
            if (DateTime.TryParse(datePart, culture, DateTimeStyles.AllowWhiteSpaces, out dt))
            {
                // This fallback accepts other en-US forms such as numeric month/day/year, and
                // .Date drops any time part.
                dt = DateTime.SpecifyKind(dt.Date, DateTimeKind.Utc);
                var epoch = (long)(dt - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                var text = dt.ToString("dd MMM yyyy", culture);
                return (epoch, text);
            }

            // failed → no expiry; avoid breaking login
            return (0, null);
        }
        /// <summary>
        /// Sends DELETE with a JSON body naming the account. Errors and non-success statuses are
        /// only logged, so a failed delete never changes the login outcome.
        /// </summary>
        private void TryDeleteAccount(string accessToken, string vpnUsername)
        {
            try
            {
                var url = BaseUrl + "/vam/v2/delete";
                var body = "{\"vpnUsername\":\"" + EscapeJson(vpnUsername) + "\"}";

                using (var req = new HttpRequestMessage(HttpMethod.Delete, url))
                {
                    req.Headers.TryAddWithoutValidation("Accept", "application/json");
                    req.Headers.TryAddWithoutValidation("X-AccessToken", accessToken);
                    req.Content = new StringContent(body, Encoding.UTF8, "application/json");

                    var res = _http.SendAsync(req, CancellationToken.None).GetAwaiter().GetResult();
                    if (!res.IsSuccessStatusCode)
                        Log.Warning("GalvaLixApi.TryDeleteAccount failed: {StatusCode}", res.StatusCode);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "GalvaLixApi.TryDeleteAccount failed");
            }
        }

        /// <summary>
        /// Maps response_code to flags: 1 sets Created, 11001 sets Exists, 60003 sets LimitExceed.
        /// Exists is also set when the message contains "already exists" in any letter case, so a
        /// reply with code -1 and the message "User already exists" still counts as existing.
        /// </summary>
        private CreateResult ParseCreateResult(string raw)
        {
            int code;
            // A quoted number returns null from ExtractJsonNumber, and text like "1-2" or a value
            // beyond int range fails TryParse; each case yields -1.
            if (!int.TryParse(ExtractJsonNumber(raw, "\"response_code\""), out code))
                code = -1;

            var msg = ExtractJsonString(raw, "\"message\"");
            var vpnUser = ExtractJsonString(raw, "\"vpnUsername\"");

            var created = (code == 1);
            var exists = (code == 11001) || (!string.IsNullOrWhiteSpace(msg) && msg.IndexOf("already exists", StringComparison.OrdinalIgnoreCase) >= 0);
            var limitExceed = (code == 60003);

            return new CreateResult
            {
                Created = created,
                Exists = exists,
                LimitExceed = limitExceed,
                ResponseCode = code,
                Message = msg,
                VpnUsername = vpnUser
            };
        }

        /// <summary>
        /// Failure results carry only the message; credentials and status stay null.
        /// </summary>
        private LoginValidationResult Fail(string msg)
            => new LoginValidationResult { Success = false, ErrorMessage = msg };

        private static string EscapeJson(string s)
        {
            if (s == null) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
        /// <summary>
        /// Finds the first case-insensitive occurrence of the quoted key, then returns the text
        /// between the next two double quotes after the colon that follows. For example,
        /// {"vpnUsername": "abc"} gives abc. Null is returned when the key, the colon or either
        /// quote is missing.
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(key)) return null;

            var i = json.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;

            var colon = json.IndexOf(':', i);
            if (colon < 0) return null;

            var q1 = json.IndexOf('"', colon + 1);
            if (q1 < 0) return null;

            var q2 = json.IndexOf('"', q1 + 1);
            if (q2 < 0) return null;

            return json.Substring(q1 + 1, q2 - q1 - 1);
        }

        /// <summary>
        /// Skips spaces, tabs and line breaks after the colon, then takes a run of digits and minus
        /// signs. For example, "response_code": 11001, yields "11001".
        /// </summary>
        private static string ExtractJsonNumber(string json, string key)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(key)) return null;

            var i = json.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;

            var colon = json.IndexOf(':', i);
            if (colon < 0) return null;

            // skip spaces
            var p = colon + 1;
            while (p < json.Length && (json[p] == ' ' || json[p] == '\t' || json[p] == '\r' || json[p] == '\n'))
                p++;

            // read digits
            var start = p;
            while (p < json.Length && (char.IsDigit(json[p]) || json[p] == '-'))
                p++;

            // A value starting with any other character, such as a quote, gives an empty run and
            // so null.
            if (p <= start) return null;
            return json.Substring(start, p - start);
        }

        /// <summary>
        /// Returned to callers of the public method. On success ErrorMessage is null, and RawStatus
        /// may be null when the status reply had no status key.
        /// </summary>
        public sealed class LoginValidationResult
        {
            public bool Success { get; set; }
            public string ErrorMessage { get; set; }
            public string VpnUsername { get; set; }
            public string VpnPassword { get; set; }
            public string RawStatus { get; set; }
        }
        /// <summary>
        /// Keeps the raw code and message alongside the derived flags. Exists can be true together
        /// with Created or LimitExceed when the message contains "already exists".
        /// </summary>
        private sealed class CreateResult
        {
            public bool Created { get; set; }
            public bool Exists { get; set; }
            public bool LimitExceed { get; set; }
            public int ResponseCode { get; set; }
            public string Message { get; set; }
            public string VpnUsername { get; set; }
        }

        private sealed class GenerateResult
        {
            public string VpnUsername { get; set; }
            public string VpnPassword { get; set; }
        }

        /// <summary>
        /// ExpiryEpochSeconds 0 with a null ExpiryText means no date could be read from RawStatus.
        /// </summary>
        private sealed class StatusResult
        {
            public string RawStatus { get; set; }
            public long ExpiryEpochSeconds { get; set; }
            public string ExpiryText { get; set; }
        }
    }
}
