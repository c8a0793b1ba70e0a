/*
 * Wraps one HttpClient in blocking GET, PUT, PATCH, POST and DELETE helpers. Each helper resolves
 * its URL against the base set by Link, waits on the async send under a per-request cancellation
 * timeout, stores the result in Response and logs through onConsole. Failures go to
 * handleException, which tells the calling loop whether to try again, raises onTimeout or
 * onException, and may replace Response with a status-only 408 or 502 message. Cookie helpers work
 * on a CookieContainer, which is wired into the handler only when this instance built the client,
 * and on Set-Cookie headers of the last Response. Link must run before any request with a relative
 * URL and before AddCookie, because both need BaseUri.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SOLNOTEC.Support
{

    /// <summary>
    /// Holds one client plus the state shared by all helpers: base URI, timeout, last response and
    /// cookie container. The ownership flag decides whether Dispose, ClearCookies and Link may
    /// dispose or rebuild the client. Instance fields are read and written without locking.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        #region Handlers
        /// <summary>
        /// Log sink. Besides status lines, it receives full request URLs, serialized bodies,
        /// response text and cookie names.
        /// </summary>
        public Action<string> onConsole;
        /// <summary>
        /// Receives a context label and the original exception whenever a failure is not retried,
        /// and from Link, ClearCookies and AddCookie.
        /// </summary>
        public Action<string, Exception> onException;
        /// <summary>
        /// Raised on every timed-out attempt, including attempts that the calling loop then
        /// retries.
        /// </summary>
        public Action onTimeout;
        public Action onInvalidConnection;
        /// <summary>
        /// Raised only by Link(string) when the base URL cannot be parsed as a URI.
        /// </summary>
        public Action onInvalidUri;
        #endregion

        #region Private Variables
        private bool _usecookies;
        /// <summary>
        /// Created only when cookies are enabled. It reaches the wire only through a handler built
        /// by make; a client passed to Link never sees it.
        /// </summary>
        private CookieContainer _cookieContainer;
        /// <summary>
        /// Set only by a successful Link. It is null until then, which makes relative requests
        /// throw and makes AddCookie a no-op.
        /// </summary>
        private Uri _baseUri;
        private string _baseURL;
        /// <summary>
        /// Replaced after every completed send. After a timeout or transport failure, setStatusCode
        /// disposes it and puts a synthetic message here.
        /// </summary>
        private HttpResponseMessage _response;           // nullable
        /// <summary>
        /// When true, the string-returning helpers remove every CR and LF from the body, not only
        /// the trailing ones. JSON parsing still uses the unstripped text.
        /// </summary>
        private bool _removeCRLF;
        private HttpClient _httpClient;
        private HttpClientHandler _httpHandler;
        /// <summary>
        /// True when make built the client, so this instance may dispose or rebuild it. Link with
        /// an external client sets it to false.
        /// </summary>
        private bool _ownsHttpClient;
        /// <summary>
        /// Seconds per send. Values of zero or below fall back to 30 inside send.
        /// </summary>
        private int _timeoutSeconds = 30;
        #endregion 

        #region Public Variables
        private bool UseCookies { get => _usecookies; set => _usecookies = value; }

        private CookieContainer CookieContainer { get => _cookieContainer; set => _cookieContainer = value; }
        private Uri BaseUri { get => _baseUri; set => _baseUri = value; }
        public string BaseURL { get => _baseURL; set => _baseURL = value; }
        /// <summary>
        /// Public and settable. GetCookie, GetCookies and the getContent helpers all read whatever
        /// message is stored here.
        /// </summary>
        public HttpResponseMessage Response { get => _response; set => _response = value; }
        public bool RemoveCRLF { get => _removeCRLF; set => _removeCRLF = value; }
        private HttpClient HttpClient { get => _httpClient; set => _httpClient = value; }
        private HttpClientHandler HttpHandler { get => _httpHandler; set => _httpHandler = value; }
        private bool OwnsHttpClient { get => _ownsHttpClient; set => _ownsHttpClient = value; }

        // Request timeout in seconds applied to every send.
        public int TimeOut { get => _timeoutSeconds; set => _timeoutSeconds = value; }
        #endregion 

        #region JSON Settings
        /// <summary>
        /// Used with TrimEnd, so only a trailing run of CR/LF characters is removed. For example,
        /// "a\r\nb\r\n" becomes "a\r\nb".
        /// </summary>
        private static readonly char[] _crlfTrimChars = new char[] { '\r', '\n' };

        /// <summary>
        /// Used only when deserializing. Null JSON values are skipped, so target members keep their
        /// initializer values. Request bodies are serialized without these settings and still emit
        /// nulls.
        /// </summary>
        private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
        };
        #endregion

        #region Construct/Destruct
        /// <summary>
        /// The cookie choice is fixed here. UseCookies is private, and the handler is only wired
        /// with a container inside make.
        /// </summary>
        public SOLNOTECHttp(bool useCookies = false)
        {
            this._usecookies = useCookies;
            make();
        }
        #endregion

        #region Factory
        /// <summary>
        /// Builds a gzip-enabled client that is not attached to any instance. It keeps HttpClient's
        /// default Timeout, and whoever receives it is responsible for disposing it.
        /// </summary>
        public static HttpClient establishClient() {

            HttpClientHandler httpHandler = new HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip,
            }; 

            HttpClient httpClient = new HttpClient(httpHandler);
            return httpClient;
        }

        /// <summary>
        /// Builds a fresh handler and client, optionally with a new empty CookieContainer, and
        /// installs them as owned. It is called from the constructor and again by ClearCookies to
        /// discard all cookies.
        /// </summary>
        private void make()
        {
            HttpClientHandler httpHandler = new HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip,
            };

            // A new container is created on every call, so rebuilding through make also drops
            // every stored cookie.
            if (this._usecookies)
            {
                this._cookieContainer = new CookieContainer();
                httpHandler.CookieContainer = CookieContainer;
                httpHandler.UseCookies = true;
            }

            HttpClient httpClient = new HttpClient(httpHandler)
            {
                // We enforce our own per-request timeout (see TimeOut).
                Timeout = System.Threading.Timeout.InfiniteTimeSpan
            };

            // Carry default headers over from the previously owned client.
            HttpClient previous = _ownsHttpClient ? _httpClient : null;
            // Copying default headers lets Accept and Authorization survive a rebuild from
            // ClearCookies. In the constructor no client exists yet, so nothing is copied.
            if (previous != null)
            {
                foreach (var header in previous.DefaultRequestHeaders)
                {
                    httpClient.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            // The fields are switched to the new client before the old one is disposed, so this
            // instance never points at a disposed client.
            this._httpHandler = httpHandler;
            this._httpClient = httpClient;
            this._ownsHttpClient = true;

            // Disposing the client also disposes the handler it was built with. Errors are
            // swallowed because the replacement is already in place.
            try { previous?.Dispose(); } catch { /* best-effort */ }
        }

        /// <summary>
        /// Disposes only an owned client. A client supplied to Link is left for the caller to
        /// dispose.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("Dispose");
            if (_ownsHttpClient)
            {
                // Dispose the owned client; the user-allocated one (OwnsHttpClient
                // == false) is theirs to dispose.
                HttpClient?.Dispose();
            }
        }

        /// <summary>
        /// Adopts an external client and then sets the base URL through the string overload. A null
        /// client is reported and leaves all state unchanged.
        /// </summary>
        public bool Link(HttpClient client, string baseUrl, int seconds = 0, string mediaType = "application/json")
        {
            if (client == null)
            {
                onException?.Invoke("Link", new ArgumentNullException(nameof(client)));
                return false;
            }

            // Re-linking the client that is already held keeps ownership as it is and only
            // refreshes the base URL, timeout and Accept header.
            if (!object.ReferenceEquals(client, _httpClient))
            {
                if (_ownsHttpClient)
                {
                    try { _httpClient?.Dispose(); } catch { /* best-effort */ }
                }

                // The adopted client is shared with the caller. Default headers added later
                // through this class change that caller's client as well.
                _httpClient = client;
                _httpHandler = null;
                _ownsHttpClient = false;

                // Cookie methods still fill _cookieContainer, but the adopted client's handler
                // never sends those cookies.
                if (this._usecookies) { onConsole?.Invoke("Cookies disabled for SetupClient's Client"); }
            }

            // Returns the string overload's result, so false here can also mean a bad URL after
            // the client was already swapped.
            return Link(baseUrl, seconds, mediaType);
        }

        /// <summary>
        /// Parses and stores the base URL, optionally overrides TimeOut, resets Accept and sets
        /// process-wide transport options. Returns true only when every step succeeds.
        /// </summary>
        public bool Link(string baseUrl, int seconds = 0, string mediaType = "application/json")
        {
            try
            {
                var uri = new Uri(baseUrl);              // throws UriFormatException on bad input
                
                // BaseURL and BaseUri are assigned before the later steps. If the Accept header
                // then fails, false is returned but the new base stays set.
                this.BaseURL = baseUrl;
                this.BaseUri = uri;

                // A value of zero or below keeps the current TimeOut. For example, Link(url)
                // leaves 30, and Link(url, 10) sets 10.
                if (seconds > 0) { this.TimeOut = seconds; }

                onConsole?.Invoke($"Base Url: {baseUrl}\nTimeout: {this.TimeOut}s");

                // Replaces any existing Accept header. A null or empty mediaType becomes
                // application/json.
                AddAcceptHeader(string.IsNullOrEmpty(mediaType) ? "application/json" : mediaType);

                // ServicePointManager settings are static, so these lines affect every connection
                // in the process, not just this instance.
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                return true;
            }
            catch (UriFormatException)
            {
                onInvalidUri?.Invoke();
            }
            catch (Exception ex)
            {
                // This also catches a null baseUrl, because new Uri(null) throws
                // ArgumentNullException, which is not a UriFormatException.
                onException?.Invoke("Link", ex);
            }
            return false;
        }
        #endregion

        #region HTTP - Get
        /// <summary>
        /// Returns an absolute http or https URL unchanged. Anything else is treated as relative to
        /// BaseUri.
        /// </summary>
        private Uri resolveUri(string url) {
            if(Uri.TryCreate(url, UriKind.Absolute, out var absUri)){
                // The scheme test matters because some platforms parse a rooted path such as
                // "/items" as an absolute file URI. Without it, such paths would bypass BaseUri.
                if (absUri.Scheme == Uri.UriSchemeHttp || absUri.Scheme == Uri.UriSchemeHttps) {
                    return absUri;
                }
            }

            // Relative and null URLs throw here when Link has not succeeded. The calling helper
            // reports this through handleException's general branch.
            if(BaseUri == null) { throw new InvalidOperationException("BaseUri must be set on empy relative URls"); }

            // Combining follows URI reference rules. With a base path ending "/v1/", "items" gives
            // "/v1/items". With a base ending "/v1", it gives "/items". A null url resolves to
            // BaseUri itself.
            return new Uri(BaseUri, url ?? string.Empty);
        }

        /// <summary>
        /// Builds a request message, attaches extra headers, and blocks on SendAsync under a
        /// cancellation token that fires after the timeout. Non-success status codes come back as
        /// normal responses; only failures to get a response throw.
        /// </summary>
        private HttpResponseMessage send(HttpMethod method, string url, HttpContent content, Dictionary<string, string> headers) {

            HttpRequestMessage message = new HttpRequestMessage(method, this.resolveUri(url))
            {
                Content = content,
                
            };
            // Each header goes on the request first. Content headers such as Content-Type are
            // refused there and land on the content. With no content, such a header is dropped.
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    // Pass to message; if not target it, try to place it on content
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
            }
            
            // For example, TimeOut 0 gives a 30 second limit and TimeOut 10 gives 10 seconds. A
            // client from Link keeps its own Timeout too, and whichever limit elapses first ends
            // the request.
            int timeoutSeconds = (this.TimeOut > 0) ? this.TimeOut : 30;

            using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                // The when filter rewrites only cancellations caused by this token. The new
                // TimeoutException has no inner exception, so handleException sees it as the base
                // exception and takes the timeout branch.
                try
                {
                    // Synchronous boundary.
                    return this.HttpClient.SendAsync(message, cts.Token).GetAwaiter().GetResult();
                }
                catch (Exception) when (cts.IsCancellationRequested)
                {
                    // Report the CTS cancellation as a TimeoutException so
                    // handleException routes it to onTimeout.
                    throw new TimeoutException($"Request exceeded {timeoutSeconds}s.");
                }
            }
        }

        /// <summary>
        /// Does nothing when cookies are disabled. Errors from rebuilding are reported through
        /// onException rather than thrown.
        /// </summary>
        public void ClearCookies()
        {
            if (!this._usecookies) { return; }

            onConsole?.Invoke("Clearing cookies");
            try
            {
                // For an owned client, make replaces the container and client together while
                // keeping default headers.
                if (this._ownsHttpClient)
                {
                    make();
                }
                else
                {
                    // Caller-injected client owns its handler; only reset our container.
                    this._cookieContainer = new CookieContainer();
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("Exception Clearing Cookies", ex);
            }
        }

        /// <summary>
        /// Null lists and disabled cookies are ignored. Each pair goes through AddCookie, so one
        /// bad pair is reported and the others still get added.
        /// </summary>
        public void AddCookies(List<KeyValuePair<string, string>> cookies)
        {
            if (!this._usecookies || cookies == null) { return; }
            
            foreach (var pair in cookies)
            {
                AddCookie(pair.Key, pair.Value);
            }
        }


        /// <summary>
        /// Silently skips when cookies are off, the name is empty, no container exists, or Link has
        /// not set BaseUri.
        /// </summary>
        public void AddCookie(string name, string value)
        {
            if (!this._usecookies) { return; }
            if (string.IsNullOrEmpty(name)) { return; }
            if (this.CookieContainer == null) { return; }
            
            try
            {
                var uri = this.BaseUri;
                if (uri == null) { return; }  // need a target URI; defer until BaseURL is set
                
                // The cookie is scoped to BaseUri's host with path "/" and marked Secure only for
                // an https base. It is therefore sent on every path of that host.
                var cookie = new Cookie(name, value)
                {
                    Path = "/",
                    Secure = uri.Scheme == Uri.UriSchemeHttps,
                    HttpOnly = true,
                };
                
                // Invalid names or values make Cookie or Add throw. The catch below reports this
                // as "Exception Adding Cookie".
                CookieContainer.Add(uri, cookie);
                
                onConsole?.Invoke($"Adding Cookie: {cookie.Name}");
            }
            catch (Exception ex)
            {
                onException?.Invoke("Exception Adding Cookie", ex);
            }
        }

        /// <summary>
        /// Returns an empty collection rather than null whenever cookies are off or no URI is
        /// known.
        /// </summary>
        public CookieCollection GetCookies()
        {
            if (!this._usecookies || this.CookieContainer == null) 
            { 
                return new CookieCollection();
            }

            // Prefer the URL that produced the response (post-redirect), fall
            // back to BaseUri so cookies are reachable before the first request.
            Uri uri = null;
            // A synthetic Response from setStatusCode has no RequestMessage, so after a failure
            // the lookup falls back to BaseUri.
            if (Response != null && Response.RequestMessage != null)
            {
                uri = Response.RequestMessage.RequestUri;
            }
            if (uri == null)
            {
                uri = this.BaseUri;
            }
            if (uri == null)
            {
                return new CookieCollection();
            }

            // The container returns only cookies whose domain, path and Secure flag match this
            // URI.
            return this.CookieContainer.GetCookies(uri);
        }

        /// <summary>
        /// Looks up a cookie by name, case-insensitively. Set-Cookie headers on the last Response
        /// are checked first, then the container. When nothing matches, it returns the name paired
        /// with a null value.
        /// </summary>
        public KeyValuePair<string, string> GetCookie(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return new KeyValuePair<string,string>(name, null);
            }

            // Scan Set-Cookie response headers directly first.
            if (Response != null && Response.Headers.TryGetValues("Set-Cookie", out var setCookieValues) && setCookieValues != null)
            {
                foreach (var header in setCookieValues)
                {
                    // The name plus "=" is matched as a prefix. For example, name "sid" matches
                    // "SID=abc; Path=/" but not "sidx=1".
                    if (header.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                    {
                        var result = SplitCookie(header);
                        onConsole?.Invoke($"GetCookie matched Set-Cookie header: {result.Key}");
                        return result;
                    }
                }
            }

            // Fall back to the client container.
            if (this._usecookies && this.CookieContainer != null)
            {
                // Uses GetCookies, so only cookies matching the last request URI or BaseUri are
                // considered.
                foreach (Cookie cookie in GetCookies())
                {
                    if (cookie.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        onConsole?.Invoke($"GetCookie matched container cookie: {cookie.Name}");
                        return new KeyValuePair<string,string>(cookie.Name, cookie.Value);
                    }
                }
            }

            return new KeyValuePair<string,string>(name, null);
        }

        /// <summary>
        /// Keeps the part before the first ';' and splits it at the first '=' only. For example,
        /// "tok=ab==; Path=/" becomes the key "tok" and the value "ab==". Null input throws from
        /// stripSemiColonFirst.
        /// </summary>
        public static KeyValuePair<string,string> SplitCookie(string cookie)
        {
            string cookieData = stripSemiColonFirst(cookie); 

            string[] cookieSplit = cookieData.Split(new char[] { '=' }, 2);  
            if (cookieSplit.Length != 2)
            {
                // Text with no '=' comes back untrimmed as the key, with a null value. For
                // example, "flag" becomes ("flag", null).
                return new KeyValuePair<string, string>(cookieData, null);
            }
            return new KeyValuePair<string, string>(cookieSplit[0].Trim(), cookieSplit[1].Trim());
        }

        /// <summary>
        /// Strip out any ";"-delimited substring after a string
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string stripSemiColonFirst (string data) 
        {
            // Text without ';' is returned whole. Null data throws NullReferenceException.
            return data.Split(new char[] { ';' })[0];
        }

        /// <summary>
        /// Sets or clears a header sent with every request from the current client. An empty key is
        /// ignored.
        /// </summary>
        public void AddDefaultHeader(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) { return; }

            // Idempotent upsert: drop any prior value before re-adding.
            HttpClient.DefaultRequestHeaders.Remove(key);

            // An empty or null value leaves the header removed. Use this to clear a single default
            // header.
            if (string.IsNullOrEmpty(value)) { return; }
            HttpClient.DefaultRequestHeaders.TryAddWithoutValidation(key, value);
        }

        /// <summary>
        /// Replaces Accept with a single media type. A value the header parser rejects, such as one
        /// with parameters, throws FormatException unless the caller is Link.
        /// </summary>
        public void AddAcceptHeader(string value = "application/json")
        {
            HttpClient.DefaultRequestHeaders.Accept.Clear();
            HttpClient.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(value));
        }

        /// <summary>
        /// Also removes Accept and any Authorization set through the authentication helpers.
        /// </summary>
        public void ClearDefaultHeaders()
        {
            HttpClient.DefaultRequestHeaders.Clear();
        }

        /// <summary>
        /// Adds an HTTP Basic Authorization default header.
        /// </summary>
        public void AddBasicAuthentication(string username, string password)
        {
            onConsole?.Invoke("Adding basic auth" + username);

            // The pair is encoded as UTF-8 and then Base64. AddDefaultHeader replaces any earlier
            // Authorization value, so basic and bearer auth overwrite each other.
            string pair = username + ":" + password;
            string encoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(pair));
            AddDefaultHeader("Authorization", "Basic " + encoded);
        }

        /// <summary>
        /// Adds an HTTP Bearer Authorization default header.
        /// </summary>
        public void AddBearerAuthentication(string token)
        {
            onConsole?.Invoke("Adding bearer auth");
            // A null or empty token still produces the non-empty value "Bearer ", so the header is
            // set either way.
            AddDefaultHeader("Authorization", "Bearer " + token);
        }

        /// <summary>
        /// Returns the secret, or "&lt;null&gt;" when it is null.
        /// </summary>
        public static string Mask(string secret, int keep = 4) => secret ?? "<null>";

        /// <summary>
        /// Returns the content output unchanged.
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        public static string MaskBody(string body) => body;
        #endregion
        
        #region GET
        /// <summary>
        /// Sends a GET without reading the body, so the content is left for the getContent helpers.
        /// Up to retries attempts are made, but only after timeouts or transport failures.
        /// </summary>
        public void getNoResponse(string url, int retries = 3) 
        {
            onConsole?.Invoke($"GET (Retries: {retries}) {url} ");

            int thisRetry = retries;
            bool runAgain = true;
            // Trace with retries 3 and repeated timeouts. handleException gets 3 and then 2 and
            // returns true, then gets 1 and returns false, so at most 3 sends happen. With retries
            // of 0 or less, nothing is sent.
            while (thisRetry > 0 & runAgain)
            {
                try
                {
                    HttpResponseMessage response = this.send(HttpMethod.Get, url, null, null);

                    onConsole?.Invoke($"GET (Retry: {thisRetry}) {response.RequestMessage.RequestUri.AbsoluteUri}");
                    
                    this.Response = response;
                    onConsole?.Invoke($"Status: {Response.StatusCode}");
                    runAgain = false;
                }
                catch (Exception ex)
                {
                    // Post-decrement passes the count for this attempt before lowering it. That is
                    // why a value of 1 marks the last attempt.
                    runAgain = handleException("GET Exception", ex, thisRetry--, true);
                }
            }
        }
        /// <summary>
        /// Returns the body with trailing CR/LF removed, optionally stripped of all line breaks. It
        /// returns an empty string when every attempt fails. Non-200 bodies are returned as well.
        /// </summary>
        public string getString(string url, int retries = 3) 
        {
            onConsole?.Invoke($"GET (Retries: {retries}) {url} ");

            string responseBody = string.Empty;
            int thisRetry = retries;
            bool runAgain = true;
            while (thisRetry > 0 & runAgain)
            {
                try
                {
                    HttpResponseMessage response = this.send(HttpMethod.Get, url, null, null);
                    onConsole?.Invoke($"GET (Retry: {thisRetry}) {response.RequestMessage.RequestUri.AbsoluteUri}");

                    this.Response = response;

                    var contentTask = response.Content.ReadAsStringAsync();
                    contentTask.Wait();

                    // With body "a\r\nb\r\n", the result is "a\r\nb", or "ab" when RemoveCRLF is
                    // set.
                    var responseText = contentTask.Result.TrimEnd(_crlfTrimChars);
                    var filteredText = RemoveCRLF
                        ? responseText.Replace("\n", string.Empty).Replace("\r", string.Empty)
                        : responseText;

                    onConsole?.Invoke($"Status: {Response.StatusCode} - {filteredText}");
                    responseBody = filteredText;
                    contentTask.Dispose();
                    runAgain = false;
                }
                catch (Exception ex)
                {
                    runAgain = handleException("GET Exception", ex, thisRetry--, true);
                }
            }
            return responseBody;
        }

        /// <summary>
        /// Classifies a failure and tells the loop whether to try again. Only timeouts, other
        /// cancellations and transport errors can be retried, and only when drop is true and this
        /// was not the last attempt.
        /// </summary>
        private bool handleException(string message, Exception ex, int retries, bool drop = false)
        {
            onConsole?.Invoke($"Retries: {retries}");

            // Retries passes the attempt's own count. With drop true, counts 3 and 2 allow a retry
            // and count 1 does not. With drop false, there is never a retry.
            bool retry = drop && retries != 1;

            Exception baseException = ex.GetBaseException();

            // This check must stay ahead of the OperationCanceledException branch, because
            // TaskCanceledException derives from it.
            if (baseException is TaskCanceledException
            || baseException is TimeoutException)
            {
                onTimeout?.Invoke();
                setStatusCode(HttpStatusCode.RequestTimeout);
                return retry;
            }
            else if (baseException is OperationCanceledException)
            {
                // Retried cancellations are not reported, so onException fires only on the final
                // failed attempt.
                if(retry) return true;
                onException?.Invoke($"getString - {message}", ex);
                setStatusCode(HttpStatusCode.RequestTimeout);
                return false;
            }
            else if (containsTransportException(ex))
            {
                // Transport failures are reported only once no retry remains, and then Response
                // becomes a synthetic 502.
                if (retry) return true;
                onException?.Invoke($"getString - {message}", ex);
                setStatusCode(HttpStatusCode.BadGateway);
                return false;
            }
            else
            {
                // Other errors, such as JSON parsing failures or a missing BaseUri, are reported
                // at once, never retried, and leave Response unchanged.
                onException?.Invoke(message, ex);
                return false;
            }
        }

        /// <summary>
        /// True when <paramref name="ex"/> is a network/transport failure (connection refused,
        /// host unreachable, pipe broken) rather than a poll cancellation or a programming error.
        /// </summary>
        private static bool containsTransportException(Exception ex)
        {
            // Walks the whole inner-exception chain rather than only the base exception, so a
            // wrapped socket or IO error is still found.
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                if (current is HttpRequestException
                 || current is WebException
                 || current is System.Net.Sockets.SocketException
                 || current is System.IO.IOException)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Deserializes the body into T only when the status is 200 OK. Other statuses, failures
        /// and retries of 0 or less return default(T).
        /// </summary>
        public T getJSON<T>(string url, int retries = 3) 
        {
            onConsole?.Invoke($"GET (Retries: {retries}) {url} ");

            T data = default;
            int thisRetry = retries;
            bool runAgain = true;
            while (thisRetry > 0 & runAgain)
            {
                try
                {
                    HttpResponseMessage response = this.send(HttpMethod.Get, url, null, null);
                    onConsole?.Invoke($"GET (Retry: {thisRetry}) {response.RequestMessage.RequestUri.AbsoluteUri}");

                    this.Response = response;

                    var contentTask = response.Content.ReadAsStringAsync();
                    contentTask.Wait();

                    var responseText = contentTask.Result.TrimEnd(_crlfTrimChars);
                    var filteredText = RemoveCRLF
                        ? responseText.Replace("\n", string.Empty).Replace("\r", string.Empty)
                        : responseText;

                    onConsole?.Invoke($"Status: {Response.StatusCode} - {filteredText}");
                    // Statuses such as 201 or 204 are treated as completed without data, so there
                    // is no retry and default(T) is returned.
                    if (Response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        // Parses the text after trailing CR/LF are trimmed but before RemoveCRLF
                        // filtering. A parse error reaches handleException's general branch and is
                        // not retried.
                        data = JsonConvert.DeserializeObject<T>(responseText, _jsonSettings);
                    }
                    contentTask.Dispose();
                    runAgain = false;
                }
                catch (Exception ex)
                {
                    runAgain = handleException("GET Exception", ex, thisRetry--, true);
                }
            }
            return data;
        }
        #endregion
        
        #region DELETE
        /// <summary>
        /// Sends DELETE with no body and leaves the response content unread. It retries timeouts
        /// and transport failures like the GET helpers.
        /// </summary>
        public void deleteNoResponse(string url, int retries = 3) 
        {
            onConsole?.Invoke($"DELETE (Retries: {retries}) {url} ");
            
            int thisRetry = retries;
            bool runAgain = true;
            while (thisRetry > 0 & runAgain)
            {
                try
                {
                    HttpResponseMessage response = this.send(HttpMethod.Delete, url, null, null);
                    onConsole?.Invoke($"GET (Retry: {thisRetry}) {response.RequestMessage.RequestUri.AbsoluteUri}");
                    
                    this.Response = response;
                    onConsole?.Invoke($"Status: {Response.StatusCode}");
                    runAgain = false;
                }
                catch (Exception ex)
                {
                    runAgain = handleException("DELETE Exception", ex, thisRetry--, true);
                }
            }
        }
        #endregion
        
        #region PUT
        /// <summary>
        /// Sends PUT with no body. Each attempt is limited by TimeOut.
        /// </summary>
        public void putNoResponse(string url, int retries = 3)
        {
            onConsole?.Invoke($"PUT (Retries: {retries}) {url} ");
            
            int thisRetry = retries;
            bool runAgain = true;
            while (thisRetry > 0 & runAgain)
            {
                try
                {
                    HttpResponseMessage response = this.send(HttpMethod.Put, url, null, null);
                    onConsole?.Invoke($"GET (Retry: {thisRetry}) {response.RequestMessage.RequestUri.AbsoluteUri}");
                    
                    this.Response = response;
                    onConsole?.Invoke($"Status: {Response.StatusCode}");
                    runAgain = false;
                }
                catch (Exception ex)
                {
                    runAgain = handleException("PUT Exception", ex, thisRetry--, true);
                }
            }
        }
        /// <summary>
        /// Sends the string as-is with a JSON content type, without re-serializing it. The full
        /// string is also logged.
        /// </summary>
        public void putNoResponseContent(string url, string content, int retries = 3)
        {
            onConsole?.Invoke($"PUT (Retries: {retries}) {url} Content: {content}");
            
            int thisRetry = retries;
            bool runAgain = true;
            while (thisRetry > 0 & runAgain)
            {
                // A fresh StringContent is built on each pass because the finally block disposes
                // it, and a disposed content cannot be sent again.
                StringContent stringContent = null;
                try
                {
                    stringContent = new StringContent(content,
                        System.Text.Encoding.UTF8,
                        "application/json");

                    HttpResponseMessage response = this.send(HttpMethod.Put, url, stringContent, null);
                    onConsole?.Invoke($"GET (Retry: {thisRetry}) {response.RequestMessage.RequestUri.AbsoluteUri}");
                    
                    this.Response = response;
                    onConsole?.Invoke($"Status: {Response.StatusCode}");
                    runAgain = false;
                }
                catch (Exception ex)
                {
                    runAgain = handleException("PUT Exception", ex, thisRetry--, true);
                }
                finally 
                {
                    stringContent?.Dispose();
                }
            }
        }
        /// <summary>
        /// Serializes body on each attempt. A null body is sent as the JSON text "null".
        /// </summary>
        public void putJSON(string url, object body, int retries = 3)
        {
            onConsole?.Invoke($"PUT (Retries: {retries}) {url} ");

            int thisRetry = retries;
            bool runAgain = true;
            while (thisRetry > 0 & runAgain)
            {
                StringContent bodyContent = null;
                try
                {
                    var bodyJson = JsonConvert.SerializeObject(body);
                    bodyContent = new StringContent(bodyJson,
                        System.Text.Encoding.UTF8,
                        "application/json");
                    onConsole?.Invoke("PUT with Body: " + bodyJson);

                    HttpResponseMessage response = this.send(HttpMethod.Put, url, bodyContent, null);
                    onConsole?.Invoke($"GET (Retry: {thisRetry}) {response.RequestMessage.RequestUri.AbsoluteUri}");

                    this.Response = response;
                    onConsole?.Invoke($"Status: {Response.StatusCode}");
                    runAgain = false;
                }
                catch (Exception ex)
                {
                    runAgain = handleException("PUT Exception", ex, thisRetry--, true);
                }
                finally
                {
                    bodyContent?.Dispose();
                }
            }
        }
        /// <summary>
        /// Like putJSON, but also reads the response and deserializes it into T when the status is
        /// 200 OK.
        /// </summary>
        public T putJSON<T>(string url, object body, int retries = 3) 
        {
            onConsole?.Invoke($"PUT (Retries: {retries}) {url} ");
            
            T data = default;
            int thisRetry = retries;
            bool runAgain = true;
            while (thisRetry > 0 & runAgain)
            {
                StringContent bodyContent = null;
                try
                {
                    var bodyJson = JsonConvert.SerializeObject(body);
                    bodyContent = new StringContent(bodyJson,
                        System.Text.Encoding.UTF8,
                        "application/json");
                    onConsole?.Invoke("PUT with Body: " + bodyJson);

                    HttpResponseMessage response = this.send(HttpMethod.Put, url, bodyContent, null);
                    onConsole?.Invoke($"GET (Retry: {thisRetry}) {response.RequestMessage.RequestUri.AbsoluteUri}");

                    this.Response = response;

                    var contentTask = Response.Content.ReadAsStringAsync();
                    contentTask.Wait();

                    var responseText = contentTask.Result.TrimEnd(_crlfTrimChars);
                    var filteredText = RemoveCRLF
                        ? responseText.Replace("\n", string.Empty).Replace("\r", string.Empty)
                        : responseText;

                    onConsole?.Invoke($"Status: {Response.StatusCode} - {filteredText}");
                    if (Response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        data = JsonConvert.DeserializeObject<T>(responseText, _jsonSettings);
                    }
                    contentTask.Dispose();
                    runAgain = false;
                }
                catch (Exception ex)
                {
                    runAgain = handleException("PUT Exception", ex, thisRetry--, true);
                }
                finally
                {
                    bodyContent?.Dispose();
                }
            }
            return data;
        }
        #endregion

        #region PATCH
        /// <summary>
        /// Sends PATCH through a custom HttpMethod and returns the 200 OK body as T.
        /// </summary>
        public T patchJSON<T>(string url, object body, int retries = 3) 
        {
            onConsole?.Invoke($"PATCH (Retries: {retries}) {url} ");
            
            T data = default;
            int thisRetry = retries;
            bool runAgain = true;
            while (thisRetry > 0 & runAgain)
            {
                StringContent bodyContent = null;
                try
                {
                    var bodyJson = JsonConvert.SerializeObject(body);
                    bodyContent = new StringContent(bodyJson,
                        System.Text.Encoding.UTF8,
                        "application/json");
                    onConsole?.Invoke("PUT with Body: " + bodyJson);

                    HttpResponseMessage response = this.send(new HttpMethod("PATCH"), url, bodyContent, null);
                    onConsole?.Invoke($"GET (Retry: {thisRetry}) {response.RequestMessage.RequestUri.AbsoluteUri}");

                    this.Response = response;

                    var contentTask = response.Content.ReadAsStringAsync();
                    contentTask.Wait();

                    var responseText = contentTask.Result.TrimEnd(_crlfTrimChars);
                    var filteredText = RemoveCRLF
                        ? responseText.Replace("\n", string.Empty).Replace("\r", string.Empty)
                        : responseText;

                    onConsole?.Invoke($"Status: {Response.StatusCode} - {filteredText}");
                    if (Response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        data = JsonConvert.DeserializeObject<T>(responseText, _jsonSettings);
                    }
                    contentTask.Dispose();
                    runAgain = false;
                }
                catch (Exception ex)
                {
                    // Drop is false, so a single attempt is made however large retries is.
                    runAgain = handleException("PATCH Exception", ex, thisRetry--, false);
                }
                finally
                {
                    bodyContent?.Dispose();
                }
            }
            return data;
        }
        #endregion
        #region POST
        /// <summary>
        /// Sends POST with no body and logs the response text. Drop is false, so there is only one
        /// attempt.
        /// </summary>
        public void postNoResponse(string url, int retries = 3)
        {
            onConsole?.Invoke($"POST (Retries: {retries}) {url} ");

            int thisRetry = retries;
            bool runAgain = true;
            while (thisRetry > 0 & runAgain)
            {
                try
                {
                    HttpResponseMessage response = this.send(HttpMethod.Post, url, null, null);
                    onConsole?.Invoke($"GET (Retry: {thisRetry}) {response.RequestMessage.RequestUri.AbsoluteUri}");

                    this.Response = response;

                    var contentTask = response.Content.ReadAsStringAsync();
                    contentTask.Wait();

                    var responseText = contentTask.Result.TrimEnd(_crlfTrimChars);

                    onConsole?.Invoke($"Status: {Response.StatusCode} - {responseText}");
                    contentTask.Dispose();
                    runAgain = false;
                }
                catch (Exception ex)
                {
                    runAgain = handleException("POST Exception", ex, thisRetry--, false);
                }
            }
        }
        /// <summary>
        /// Chooses the encoding from the body's runtime type. The response is logged but not
        /// returned. There is only one attempt.
        /// </summary>
        public void postNoResponseContent(string url, object body, int retries = 3) 
        {
            onConsole?.Invoke($"POST (Retries: {retries}) {url} ");
            
            int thisRetry = retries;
            bool runAgain = true;
            while (thisRetry > 0 & runAgain)
            {
                HttpContent content = null;
                try
                {
                    // Only an exact Dictionary<string, string> is sent as form-urlencoded. Other
                    // dictionary types are serialized as JSON.
                    if (body is System.Collections.Generic.Dictionary<string, string> dict)
                    {
                        content = new FormUrlEncodedContent(dict);
                    }
                    else
                    {
                        // A string body is sent verbatim. For example, "{\"a\":1}" is posted
                        // unchanged, while postJSON would wrap it as a quoted JSON string.
                        var bodyJson = body as string ?? JsonConvert.SerializeObject(body);
                        content = new StringContent(bodyJson,
                            System.Text.Encoding.UTF8,
                            "application/json");
                        onConsole?.Invoke("PUT with Body: " + bodyJson);
                    }

                    HttpResponseMessage response = this.send(HttpMethod.Post, url, content, null);
                    onConsole?.Invoke($"GET (Retry: {thisRetry}) {response.RequestMessage.RequestUri.AbsoluteUri}");

                    this.Response = response;

                    var contentTask = response.Content.ReadAsStringAsync();
                    contentTask.Wait();

                    var responseText = contentTask.Result.TrimEnd(_crlfTrimChars);

                    onConsole?.Invoke($"Status: {Response.StatusCode} - {responseText}");
                    contentTask.Dispose();
                    runAgain = false;
                }
                catch (Exception ex)
                {
                    runAgain = handleException("POST Exception", ex, thisRetry--, false);
                }
                finally
                {
                    content?.Dispose();
                }
            }
        }
        /// <summary>
        /// Posts form data or JSON in a single attempt and returns the 200 OK body as T.
        /// </summary>
        public T postJSON<T>(string url, object body, int retries = 3) 
        {
            onConsole?.Invoke($"POST (Retries: {retries}) {url} ");

            T data = default;
            int thisRetry = retries;
            bool runAgain = true;
            while (thisRetry > 0 & runAgain)
            {
                HttpContent content = null;
                try
                {
                    // Only determine cookies if we should
                    if(this._usecookies && this.CookieContainer != null) {
                        try 
                        {
                            // This logs the length of the Cookie header string, not a number of
                            // cookies. resolveUri failures are swallowed here and surface again
                            // from send.
                            string cookieHeader = this.CookieContainer.GetCookieHeader(this.resolveUri(url));
                            onConsole?.Invoke($"Cookies being sent (count): {cookieHeader.Length}");
                        } catch { }
                    }

                    if (body is System.Collections.Generic.Dictionary<string, string> dict)
                    {
                        content = new FormUrlEncodedContent(dict);
                    }
                    else
                    {
                        // Unlike postNoResponseContent, strings are serialized too, so the body
                        // "abc" is sent as "\"abc\"".
                        var bodyJson = JsonConvert.SerializeObject(body);
                        content = new StringContent(bodyJson,
                            System.Text.Encoding.UTF8,
                            "application/json");
                        onConsole?.Invoke("PUT with Body: " + bodyJson);
                    }

                    HttpResponseMessage response = this.send(HttpMethod.Post, url, content, null);
                    onConsole?.Invoke($"GET (Retry: {thisRetry}) {response.RequestMessage.RequestUri.AbsoluteUri}");

                    this.Response = response;

                    var contentTask = response.Content.ReadAsStringAsync();
                    contentTask.Wait();

                    var responseText = contentTask.Result.TrimEnd(_crlfTrimChars);
                    var filteredText = RemoveCRLF
                        ? responseText.Replace("\n", string.Empty).Replace("\r", string.Empty)
                        : responseText;

                    onConsole?.Invoke($"Status: {Response.StatusCode} - {filteredText}");
                    if (Response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        data = JsonConvert.DeserializeObject<T>(responseText, _jsonSettings);
                    }
                    contentTask.Dispose();
                    runAgain = false;
                }
                catch (Exception ex)
                {
                    runAgain = handleException("POST Exception", ex, thisRetry--, false);
                }
                finally
                {
                    content?.Dispose();
                }
            }
            return data;
        }

        /// <summary>
        /// POST raw bytes and return the raw response bytes.
        /// Returns null on failure.
        /// </summary>
        public byte[] postBytes(string url, byte[] body, Dictionary<string, string> headers = null, string mediaType = "application/octet-stream")
        {
            // Sends raw bytes once, with optional extra headers, and returns the response bytes
            // whatever the status code. It returns null on any failure.
            onConsole?.Invoke($"POST-bytes {url} ({(body != null ? body.Length : 0)} bytes body)");
            ByteArrayContent content = null;
            try
            {
                // A null body is sent as an empty payload. An unparsable mediaType throws here and
                // ends up reported as a failure.
                content = new ByteArrayContent(body ?? new byte[0]);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mediaType);

                HttpResponseMessage response = this.send(HttpMethod.Post, url, content, headers);
                onConsole?.Invoke($"POST-bytes (Retry: 1) {response.RequestMessage.RequestUri.AbsoluteUri}");
                this.Response = response;

                var bytesTask = response.Content.ReadAsByteArrayAsync();
                bytesTask.Wait();
                var bytes = bytesTask.Result;
                onConsole?.Invoke($"Status: {Response.StatusCode} ({bytes.Length} bytes)");
                bytesTask.Dispose();
                return bytes;
            }
            catch (Exception ex)
            {
                // Passing 1 as the attempt count makes handleException treat this as the last
                // attempt, so its result is ignored safely.
                handleException("POST-bytes Exception", ex, 1, false);
                return null;
            }
            finally
            {
                content?.Dispose();
            }
        }

        /// <summary>
        /// POST a UTF-8 string body and return the UTF-8 string response.
        /// </summary>
        public string postString(string url, string body, Dictionary<string, string> headers = null, string mediaType = "application/json")
        {
            onConsole?.Invoke($"POST-string {url} body={body}");
            // Encodes as UTF-8 and delegates to postBytes, so it inherits the single attempt and
            // the extra-header handling.
            var bytes = postBytes(url, System.Text.Encoding.UTF8.GetBytes(body ?? string.Empty), headers, mediaType);
            if (bytes == null) return string.Empty;
            // Always decodes as UTF-8, whatever charset the response declares. Only trailing CR/LF
            // are trimmed; RemoveCRLF is not applied.
            string response = System.Text.Encoding.UTF8.GetString(bytes).TrimEnd(_crlfTrimChars);
            onConsole?.Invoke($"POST-string response: {response}");
            return response;
        }
        #endregion

        #region Response Helpers
        /// <summary>
        /// Synchronously read the last response body as a string.
        /// </summary>
        public string getContentString()
        {
            // Reads whatever message Response holds, which may be the synthetic 408/502 left by a
            // failed call.
            if (Response == null) return string.Empty;
            var t = Response.Content.ReadAsStringAsync();
            t.Wait();
            var text = t.Result;
            t.Dispose();
            return text;
        }

        /// <summary>
        /// Synchronously read the last response body as raw bytes.
        /// </summary>
        public byte[] getContentBytes()
        {
            // Returns null, not an empty array, when no response is stored.
            if (Response == null) return null;
            var t = Response.Content.ReadAsByteArrayAsync();
            t.Wait();
            var bytes = t.Result;
            t.Dispose();
            return bytes;
        }

        /// <summary>
        /// Synchronously decode the last response body as JSON.
        /// </summary>
        public T getContentJSON<T>()
        {
            // Unlike getJSON, this does not check the status code, so an error body is parsed as T
            // as well.
            return JsonConvert.DeserializeObject<T>(getContentString(), _jsonSettings);
        }
        #endregion

        #region IP
        /// <summary>
        /// Returns the first non-loopback IPv4 address resolved for the local host name, in the
        /// order DNS returns them. Returns an empty string when there is none. DNS errors
        /// propagate.
        /// </summary>
        public static string getIPAddress()
        {
            foreach (IPAddress ip in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    if (!IPAddress.IsLoopback(ip))
                        return ip.ToString();
                }
            }
            return string.Empty;
        }
        #endregion

        #region Private Helpers
        /// <summary>
        /// Disposes the stored response and stores a body-less message carrying only the status
        /// code, so callers can read 408 or 502 from Response after a failed call.
        /// </summary>
        private void setStatusCode(HttpStatusCode statusCode) {
            Response?.Dispose();
            Response = new HttpResponseMessage(statusCode);
        }
        #endregion
    }
}
