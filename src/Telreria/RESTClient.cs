/*
 * Wraps HttpClient in a blocking and an awaitable REST client whose every request appends a shared
 * query string (machine name and version) to the path. Each verb method runs the same pattern:
 * skip requests while the connection flag is false, try the call TryCount times, and on failure
 * record the exception and return an empty string instead of throwing. Failures are kept under a
 * lock as the "last exception" for callers to poll or rethrow. CheckConnection probes a time
 * endpoint to reset the connection flag. Static caches map a client GUID or an email to a host
 * address fetched from the central host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Web;

namespace Telreria
{
    /// <summary>
    /// HttpClient subclass, so BaseAddress, Timeout and DefaultRequestHeaders set in Setup apply to
    /// every verb method below; the connection flag, skip counter and last-exception state are per
    /// instance, while TryCount, the host caches and LoggingFunction are static and shared by all
    /// instances.
    /// </summary>
    public class RESTClient : System.Net.Http.HttpClient
    {
        /// <summary>
        /// Guards the three last-exception fields together, so a reader never sees an exception
        /// paired with another failure's time or location.
        /// </summary>
        private object _LastExceptionLock = new object();
        private DateTime _LastExceptionDateTime = DateTime.MinValue;
        private string _LastExceptionLocation = "";
        /// <summary>
        /// When true, any failed request clears the connected flag, and later calls on this
        /// instance are skipped until the skip counter passes 200 and a reconnect is tried; when
        /// false, a failure never clears the flag.
        /// </summary>
        public bool use_connection_skip = false;
        /// <summary>
        /// Counts calls made while disconnected; reset to 0 on each failure that clears the flag,
        /// and never reset by CheckConnection.
        /// </summary>
        public int connection_skip_count = 0;

        /// <summary>
        /// Called by every verb method after a successful status and body read, so the timestamp
        /// marks the last completed request in local time.
        /// </summary>
        public void SetSuccess()
        {
            LastSuccessDateTime = DateTime.Now;
        }

        public DateTime GetLastSuccessDateTime()
        {
            return LastSuccessDateTime;
        }

        /// <summary>
        /// DateTime.MinValue means no request on this instance has succeeded yet.
        /// </summary>
        private DateTime LastSuccessDateTime = DateTime.MinValue;

        private Exception _LastException;
        /// <summary>
        /// The stored exception keeps e as its InnerException and prefixes the location, so
        /// "Get[/x)" with message "timeout" becomes "Get[/x):timeout"; it replaces any earlier
        /// stored exception.
        /// </summary>
        public void SetLastException(Exception e, string location)
        {
            lock (_LastExceptionLock)
            {
                _LastException = new Exception(location + ":" + e.Message, e);
                _LastExceptionDateTime = DateTime.Now;
                _LastExceptionLocation = location;
            }
            if (e != null)
            {
                // Logged outside the lock, at Error level, with the full exception text including
                // its stack trace.
                LogMessage(
                    "Exception: " + DateTime.Now.ToString() + " @ " + location +
                       Environment.NewLine + e.ToString(),
                        BasicLogger.LogLevels.Error
                    );
            }
        }

        /// <summary>
        /// Resets to the same empty state as a new instance, so HasLastException returns false
        /// until the next failure.
        /// </summary>
        public void ClearLastException()
        {
            lock (_LastExceptionLock)
            {
                _LastException = null;
                _LastExceptionDateTime = DateTime.MinValue;
                _LastExceptionLocation = "";
            }
        }

        public bool HasLastException()
        {
            lock (_LastExceptionLock)
            {
                return (_LastException != null);
            }
        }

        /// <summary>
        /// Rethrows the stored exception without clearing it, so every call throws again until
        /// ClearLastException runs; the lock is released as the exception leaves the block.
        /// </summary>
        public void ThrowIfLastException()
        {
            lock (_LastExceptionLock)
            {
                if (_LastException != null)
                {
                    throw _LastException;
                }
            }
        }

        /// <summary>
        /// Attempts per request for every instance; with the default of 1 a single failure returns
        /// an empty string.
        /// </summary>
        public static int TryCount = 1;
        /// <summary>
        /// Starts true, so the first request is always attempted; set false only by CheckConnection
        /// or by a failure while use_connection_skip is on.
        /// </summary>
        public bool connected = true;
        /// <summary>
        /// Time of the last CheckConnection probe; MinValue makes the first call probe at once.
        /// </summary>
        public DateTime connected_last_check = DateTime.MinValue;
        /// <summary>
        /// An HttpUtility query collection, whose ToString gives URL-encoded
        /// "key=value&amp;key=value" text; every verb method puts it after the '?', so keys added
        /// here reach every request.
        /// </summary>
        public NameValueCollection nvc = System.Web.HttpUtility.ParseQueryString(string.Empty);

        /// <summary>
        /// Base address and timeout are applied only through Setup; an empty base address leaves
        /// headers, timeout and nvc untouched.
        /// </summary>
        public RESTClient(string base_address, double sec_timeout = 10, bool use_connection_skip = false)
        {
            this.use_connection_skip = use_connection_skip;
            Setup(base_address, sec_timeout);
        }

        /// <summary>
        /// Builds a client with no base address, so relative paths fail and nvc stays empty until
        /// Setup is called with a real address.
        /// </summary>
        public RESTClient(bool use_connection_skip = false)
            : this("", 10, use_connection_skip)
        { }

        /// <summary>
        /// Must run before the first request, since HttpClient rejects changes to BaseAddress and
        /// Timeout once a request has been sent; an empty or null address makes it do nothing.
        /// </summary>
        public void Setup(string base_address, double sec_timeout = 10)
        {
            if (!string.IsNullOrEmpty(base_address))
            {
                try
                {
                    // If the address is not a valid absolute URI this throws first, so the
                    // headers, timeout and nvc entries after it are skipped and only the recorded
                    // exception remains.
                    BaseAddress = new Uri(base_address);
                    DefaultRequestHeaders.Accept.Clear();
                    DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    DefaultRequestHeaders.Add("User-Agent", "TelreriaRESTClient.NET");
                    Timeout = TimeSpan.FromSeconds(sec_timeout);
                    nvc["MachineName"] = Environment.MachineName;
                    nvc["Version"] = Consts.Version;
                }
                catch (Exception e)
                {
                    SetLastException(e, "RESTClient()");
                }
            }
        }

        /// <summary>
        /// Returns the cached flag unless more than 5 seconds have passed since the last probe; a
        /// probe at 12:00:00 followed by a call at 12:00:03 returns the old result without any
        /// network traffic.
        /// </summary>
        public bool CheckConnection(bool throwOnError = true)
        {
            if ((DateTime.Now.Subtract(connected_last_check) > TimeSpan.FromSeconds(5)))
            {
                // Stamped before probing, so a slow or failing probe still counts toward the 5
                // second window.
                connected_last_check = DateTime.Now;
                try
                {
                    // A separate client with a 2 second timeout, so a probe failure is recorded on
                    // that client and not in this instance's last exception; with no BaseAddress
                    // it gets an empty address and the relative probe fails.
                    RESTClient client = new RESTClient(BaseAddress?.ToString() ?? "", 2);
                    // The probe's Get returns an empty string on any failure, so both an error and
                    // an empty body mark the connection as down.
                    if (string.IsNullOrEmpty(client.Get("/management/time")))
                    {
                        this.connected = false;
                    }
                    else
                    {
                        this.connected = true;
                    }
                }
                catch (Exception e)
                {
                    this.connected = false;
                }
            }
            // Throws even when the flag comes from the cached result and no probe ran on this
            // call.
            if (connected == false && throwOnError)
            {
                throw new Exception("Not connected");
            }
            return this.connected;
        }

        /// <summary>
        /// Static lock shared by all instances; it is held across the network lookup, so concurrent
        /// GUID lookups wait for each other for up to the 10 second timeout.
        /// </summary>
        public static System.Object HostAddressClientGuidCacheLock = new System.Object();
        public static Dictionary<string, string> HostAddressClientGuidCache = new Dictionary<string, string>();

        /// <summary>
        /// Same pattern as the GUID cache, keyed by the email exactly as passed.
        /// </summary>
        public static System.Object HostAddressEmailCacheLock = new System.Object();
        public static Dictionary<string, string> HostAddressEmailCache = new Dictionary<string, string>();


        /// <summary>
        /// Returns a cached host, or asks the central host and caches a non-empty answer; on an
        /// empty answer or any exception it returns CentralHostAddress without caching, so the next
        /// call asks again.
        /// </summary>
        public string GetHostAddressFromClientGuid(string clientGuid)
        {
            string retval = Telreria.Consts.CentralHostAddress;
            lock (HostAddressClientGuidCacheLock)
            {
                // The key is the GUID as given, while the query sends it upper-cased, so "ab" and
                // "AB" are cached as separate entries that come from the same lookup.
                if (HostAddressClientGuidCache.ContainsKey(clientGuid))
                {
                    retval = HostAddressClientGuidCache[clientGuid];
                    return retval;
                }
                try
                {
                    // A fresh client pointed at the central host, so this instance's base address,
                    // connection flag and nvc do not affect the lookup.
                    RESTClient client = new RESTClient(Telreria.Consts.CentralHostAddress, 10);
                    client.nvc["ClientGuid"] = clientGuid.ToUpper();

                    string ip = client.Get("/management/host/clientguid");

                    if (ip != null && ip != "")
                    {
                        retval = ip;
                        HostAddressClientGuidCache.Add(clientGuid, retval);
                    }
                }
                catch (Exception e)
                {
                }
            }
            return retval;
        }

        /// <summary>
        /// Same flow as the GUID lookup: cache hit, else query the central host with the
        /// upper-cased email, and cache only a non-empty answer.
        /// </summary>
        public string GetHostAddressFromEmail(string email)
        {
            string retval = Telreria.Consts.CentralHostAddress;
            lock (HostAddressEmailCacheLock)
            {
                if (HostAddressEmailCache.ContainsKey(email))
                {
                    retval = HostAddressEmailCache[email];
                    return retval;
                }
                try
                {
                    RESTClient client = new RESTClient(Telreria.Consts.CentralHostAddress, 10);
                    client.nvc["Email"] = email.ToUpper();
                    string ip = client.Get("/management/host/email");
                    if (ip != null && ip != "")
                    {
                        retval = ip;
                        HostAddressEmailCache.Add(email, retval);
                    }
                }
                catch (Exception e)
                {
                }
            }
            return retval;
        }
        /// <summary>
        /// A non-empty ClientGuid takes precedence and Email is never consulted; with neither value
        /// it returns the central host without any request.
        /// </summary>
        public string GetHostAddress(string ClientGuid, string Email)
        {
            if (ClientGuid != null && ClientGuid != "")
            {
                return GetHostAddressFromClientGuid(ClientGuid);
            }
            if (Email != null && Email != "")
            {
                return GetHostAddressFromEmail(Email);
            }
            return Telreria.Consts.CentralHostAddress;
        }

        /// <summary>
        /// Blocking GET that returns the response body, or an empty string when skipped as
        /// disconnected or when all TryCount attempts fail; callers tell failure from an empty body
        /// through HasLastException.
        /// </summary>
        public string Get(string address, NameValueCollection options = null)
        {
            // While disconnected, each call only counts until the 201st, and from then on every
            // call asks CheckConnection, which probes at most every 5 seconds because the counter
            // is not reset here.
            if (!this.connected)
            {
                this.connection_skip_count++;
                if (this.connection_skip_count > 200)
                {
                    this.CheckConnection(false);
                }
            }
            if (this.connected)
            {
                // Attempts continue even if a failure has just cleared the connected flag, since
                // the loop does not check the flag again.
                for (int i = 0; i < TryCount; i++)
                {
                    try
                    {
                        // The options' ToString text follows an '&'; for a collection from
                        // HttpUtility.ParseQueryString, a path "/items" with options holding Id=5
                        // becomes "/items?" plus nvc's pairs plus "&Id=5".
                        string api = address + "?" + nvc.ToString() + (options != null ? '&' + options.ToString() : "");
                        LogMessage(
                            "GET -> " + api,
                                BasicLogger.LogLevels.Debug);
                        var t = GetAsync(api);  

                        // Blocks the calling thread; a network failure or timeout surfaces as an
                        // AggregateException caught below.
                        t.Wait();

                        HttpResponseMessage result = t.Result;
                        
                        // A non-success status is turned into an exception so it goes through the
                        // same recording and retry path as a network failure.
                        if (!result.IsSuccessStatusCode)
                        {
                            throw new Exception(result.StatusCode.ToString() + ":" + result.ReasonPhrase);
                        }

                        var holder = result.Content.ReadAsStringAsync();

                        holder.Wait();
						this.SetSuccess();

                        LogMessage(
                            "RESULT -> " + holder.Result,
                                BasicLogger.LogLevels.Trace);
                        return holder.Result;
                    }
                    catch (Exception e)
                    {
                        // Clears the flag and restarts the 200-call skip count, so the following
                        // calls return empty strings without touching the network.
                        if (use_connection_skip)
                        {
                            this.connected = false;
                            this.connection_skip_count = 0;
                        }
                        this.SetLastException(e, "Get[" + address + ")");
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Awaitable GET with the same result rules as Get; it takes no extra options.
        /// </summary>
        public async Task<string> AsyncGet(string address)
        {
            return await _Get(address);
        }

        /// <summary>
        /// Same flow as Get but awaited, so exceptions reach the catch unwrapped and the stored
        /// message is the inner error's own message.
        /// </summary>
        public async Task<string> _Get(string address)
        {
            if (!this.connected)
            {
                this.connection_skip_count++;
                if (this.connection_skip_count > 200)
                {
                    this.CheckConnection(false);
                }
            }
            if (this.connected)
            {
                for (int i = 0; i < TryCount; i++)
                {
                    try
                    {
                        // Only nvc is appended here, unlike Get, which can also add options.
                        string api = address + "?" + nvc.ToString();
                        LogMessage(
                            "GET -> " + api,
                                BasicLogger.LogLevels.Debug);
                        var result = await GetAsync(api);

                        if (!result.IsSuccessStatusCode)
                        {
                            throw new Exception(result.StatusCode.ToString() + ":" + result.ReasonPhrase);
                        }

                        var holder = await result.Content.ReadAsStringAsync();

                        this.SetSuccess();

                        LogMessage(
                            "RESULT -> " + holder,
                                BasicLogger.LogLevels.Trace);
                        return holder;

                    }
                    catch (Exception e)
                    {
                        if (use_connection_skip)
                        {
                            this.connected = false;
                            this.connection_skip_count = 0;
                        }
                        this.SetLastException(e, "Get[" + address + ")");
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Blocking POST with the same skip, retry and empty-string-on-failure rules as Get; the
        /// same content object is passed to every attempt.
        /// </summary>
        public string Post(string address, HttpContent content)
        {
            if (!this.connected)
            {
                this.connection_skip_count++;
                if (this.connection_skip_count > 200)
                {
                    this.CheckConnection(false);
                }
            }
            if (this.connected)
            {
                for (int i = 0; i < TryCount; i++)
                {
                    try
                    {
                        string api = address + "?" + nvc.ToString();
                        LogMessage(
                            "POST -> " + api,
                                BasicLogger.LogLevels.Debug);

                        var t = PostAsync(api,content);

                        t.Wait();

                        HttpResponseMessage result = t.Result;

                        if (!result.IsSuccessStatusCode)
                        {
                            throw new Exception(result.StatusCode.ToString() + ":" + result.ReasonPhrase);
                        }

                        var holder = result.Content.ReadAsStringAsync();

                        holder.Wait();
                        this.SetSuccess();

                        LogMessage(
                            "RESULT -> " + holder.Result,
                                BasicLogger.LogLevels.Trace);
                        return holder.Result;
                    }
                    catch (Exception e)
                    {
                        if (use_connection_skip)
                        {
                            this.connected = false;
                            this.connection_skip_count = 0;
                        }
                        this.SetLastException(e, "Post[" + address + ")");
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Awaitable counterpart of Post, with the same skip, retry and recording steps.
        /// </summary>
        public async Task<string> _Post(string address, HttpContent content)
        {
            if (!this.connected)
            {
                this.connection_skip_count++;
                if (this.connection_skip_count > 200)
                {
                    this.CheckConnection(false);
                }
            }
            if (this.connected)
            {
                for (int i = 0; i < TryCount; i++)
                {
                    try
                    {
                        string api = address + "?" + nvc.ToString();
                        LogMessage(
                            "POST -> " + api,
                                BasicLogger.LogLevels.Debug);

                        var result = await PostAsync(api, content);

                        if (!result.IsSuccessStatusCode)
                        {
                            throw new Exception(result.StatusCode.ToString() + ":" + result.ReasonPhrase);
                        }

                        var holder = await result.Content.ReadAsStringAsync();

                        this.SetSuccess();

                        LogMessage(
                            "RESULT -> " + holder,
                                BasicLogger.LogLevels.Trace);
                        return holder;
                    }
                    catch (Exception e)
                    {
                        if (use_connection_skip)
                        {
                            this.connected = false;
                            this.connection_skip_count = 0;
                        }
                        this.SetLastException(e, "Post[" + address + ")");
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Blocking PUT, following the same pattern as Post.
        /// </summary>
        public string Put(string address, HttpContent content)
        {
            if (!this.connected)
            {
                this.connection_skip_count++;
                if (this.connection_skip_count > 200)
                {
                    this.CheckConnection(false);
                }
            }
            if (this.connected)
            {
                for (int i = 0; i < TryCount; i++)
                {
                    try
                    {
                        string api = address + "?" + nvc.ToString();
                        LogMessage(
                            "PUT -> " + api,
                                BasicLogger.LogLevels.Debug);

                        var t = PutAsync(api, content);

                        t.Wait();

                        HttpResponseMessage result = t.Result;

                        if (!result.IsSuccessStatusCode)
                        {
                            throw new Exception(result.StatusCode.ToString() + ":" + result.ReasonPhrase);
                        }

                        var holder = result.Content.ReadAsStringAsync();

                        holder.Wait();
                        this.SetSuccess();

                        LogMessage(
                            "RESULT -> " + holder.Result,
                                BasicLogger.LogLevels.Trace);
                        return holder.Result;
                    }
                    catch (Exception e)
                    {
                        if (use_connection_skip)
                        {
                            this.connected = false;
                            this.connection_skip_count = 0;
                        }
                        this.SetLastException(e, "Put[" + address + ")");
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Awaitable PUT, following the same pattern as _Post.
        /// </summary>
        public async Task<string> _Put(string address, HttpContent content)
        {
            if (!this.connected)
            {
                this.connection_skip_count++;
                if (this.connection_skip_count > 200)
                {
                    this.CheckConnection(false);
                }
            }
            if (this.connected)
            {
                for (int i = 0; i < TryCount; i++)
                {
                    try
                    {
                        string api = address + "?" + nvc.ToString();
                        LogMessage(
                            "PUT -> " + api,
                                BasicLogger.LogLevels.Debug);

                        var result = await PutAsync(api, content);

                        if (!result.IsSuccessStatusCode)
                        {
                            throw new Exception(result.StatusCode.ToString() + ":" + result.ReasonPhrase);
                        }

                        var holder = await result.Content.ReadAsStringAsync();

                        this.SetSuccess();

                        LogMessage(
                            "RESULT -> " + holder,
                                BasicLogger.LogLevels.Trace);
                        return holder;
                    }
                    catch (Exception e)
                    {
                        if (use_connection_skip)
                        {
                            this.connected = false;
                            this.connection_skip_count = 0;
                        }
                        this.SetLastException(e, "Put[" + address + ")");
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Blocking DELETE with no body, following the same pattern as Get without options.
        /// </summary>
        public string Delete(string address)
        {
            if (!this.connected)
            {
                this.connection_skip_count++;
                if (this.connection_skip_count > 200)
                {
                    this.CheckConnection(false);
                }
            }
            if (this.connected)
            {
                for (int i = 0; i < TryCount; i++)
                {
                    try
                    {
                        string api = address + "?" + nvc.ToString();
                        LogMessage(
                            "DELETE -> " + api,
                                BasicLogger.LogLevels.Debug);

                        var t = DeleteAsync(api);

                        t.Wait();

                        HttpResponseMessage result = t.Result;

                        if (!result.IsSuccessStatusCode)
                        {
                            throw new Exception(result.StatusCode.ToString() + ":" + result.ReasonPhrase);
                        }

                        var holder = result.Content.ReadAsStringAsync();

                        holder.Wait();
                        this.SetSuccess();

                        LogMessage(
                            "RESULT -> " + holder.Result,
                                BasicLogger.LogLevels.Trace);
                        return holder.Result;
                    }
                    catch (Exception e)
                    {
                        if (use_connection_skip)
                        {
                            this.connected = false;
                            this.connection_skip_count = 0;
                        }
                        this.SetLastException(e, "Delete[" + address + ")");
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Awaitable DELETE, following the same pattern as _Get.
        /// </summary>
        public async Task<string> _Delete(string address)
        {
            if (!this.connected)
            {
                this.connection_skip_count++;
                if (this.connection_skip_count > 200)
                {
                    this.CheckConnection(false);
                }
            }
            if (this.connected)
            {
                for (int i = 0; i < TryCount; i++)
                {
                    try
                    {
                        string api = address + "?" + nvc.ToString();
                        LogMessage(
                            "DELETE -> " + api,
                                BasicLogger.LogLevels.Debug);

                        var result = await DeleteAsync(api);

                        if (!result.IsSuccessStatusCode)
                        {
                            throw new Exception(result.StatusCode.ToString() + ":" + result.ReasonPhrase);
                        }

                        var holder = await result.Content.ReadAsStringAsync();

                        this.SetSuccess();

                        LogMessage(
                            "RESULT -> " + holder,
                                BasicLogger.LogLevels.Trace);
                        return holder;
                    }
                    catch (Exception e)
                    {
                        if (use_connection_skip)
                        {
                            this.connected = false;
                            this.connection_skip_count = 0;
                        }
                        this.SetLastException(e, "Delete[" + address + ")");
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Shared by all instances; when null, LogMessage writes to the console instead.
        /// </summary>
        public static Action<string, BasicLogger.LogLevels> LoggingFunction = null;

        /// <summary>
        /// Sends one request and lets every failure, including a non-success status, propagate to
        /// the caller; it does not check or change the connected flag and makes no retries.
        /// </summary>
        public string SendTry(string address, HttpContent content, Dictionary<string, string> additionalHeaders = null, HttpMethod method = null)
        {
            string api = address + "?" + this.nvc.ToString();
            // The method defaults to GET; disposing the request message at the end also disposes
            // the caller's content, whether the send succeeds or throws.
            using (var requestMessage = new HttpRequestMessage(method != null ? method : HttpMethod.Get, api))
            {
                if (additionalHeaders != null && additionalHeaders.Count > 0)
                {
                    // Headers are added to the request headers, not the content headers, and
                    // extend the client's default headers for this request only.
                    foreach (var (key, value) in additionalHeaders.Select(dic => (dic.Key, dic.Value)))
                        requestMessage.Headers.Add(key, value);
                }

                if (content != null)
                {
                    requestMessage.Content = content;
                }

                // With a null method the log shows "SEND ()" even though GET is sent.
                LogMessage(
                    $"SEND ({method}) -> " + api,
                        BasicLogger.LogLevels.Debug
                );

                // ResponseContentRead buffers the whole body before the task completes, so the
                // read below works from memory.
                var t = SendAsync(requestMessage, HttpCompletionOption.ResponseContentRead);

                t.Wait();

                HttpResponseMessage result = t.Result;

                if (!result.IsSuccessStatusCode)
                {
                    throw new Exception(result.StatusCode.ToString() + ":" + result.ReasonPhrase);
                }

                var holder = result.Content.ReadAsStringAsync();

                holder.Wait();
                this.SetSuccess();

                LogMessage(
                    $"RESULT -> " + holder.Result,
                        BasicLogger.LogLevels.Trace
                    );
                return holder.Result;
            }
        }

        /// <summary> Will send only if the client is properly connected. </summary> Use <see cref="CheckConnection"/> to reconnect.
        public string SendConnected(string address, HttpContent content, Dictionary<string, string> additionalHeaders = null, HttpMethod method = null)
        {
            // Unlike the other verb methods, this never probes: after 200 skipped calls it sets
            // the flag to true, and the next real send serves as the test.
            if (!this.connected)
            {
                this.connection_skip_count++;

                if (this.connection_skip_count > 200)
                {
                    this.connected = true;
                }
            }
            if (this.connected)
            {
                for (int i = 0; i < TryCount; i++)
                {
                    try
                    {
                        // SendTry throws on a bad status or network error, so the catch here
                        // records it and the loop moves on to the next attempt.
                        return SendTry(address, content, additionalHeaders, method);
                    }
                    catch (Exception e)
                    {
                        if (use_connection_skip)
                        {
                            this.connected = false;
                            this.connection_skip_count = 0;
                        }
                        this.SetLastException(e, "Send[" + address + ")");
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Copies all three fields under one lock, so the exception, time and location always
        /// belong to the same failure; with no failure it yields null, MinValue and "".
        /// </summary>
        public void GetLastException(out Exception e, out DateTime datetime, out string location)
        {
            lock (_LastExceptionLock)
            {
                e = _LastException;
                datetime = _LastExceptionDateTime;
                location = _LastExceptionLocation;
            }
        }

        public class AddressCacheEntry
        {
            public string Host = "";
            public DateTime LastValid = DateTime.MinValue;
        }

        /// <summary>
        /// Returns Default for a null or empty string, such as an empty result from a failed Get,
        /// and also when deserializing throws, in which case the exception is recorded with the
        /// input text.
        /// </summary>
        public T Deserialize<T>(string s, T Default)
        {
            try
            {
                if (s != null && s != "")
                {
                    return JSON.Deserialize<T>(s);
                }
            }
            catch (Exception e)
            {
                this.SetLastException(e, "Deserialize(" + s + ")");
            }
            return Default;
        }

        /// <summary>
        /// Routes every request and result log through LoggingFunction if one is set; with none, an
        /// Error message prints as "Log (Error): text" on the console.
        /// </summary>
        public void LogMessage(string msg, BasicLogger.LogLevels level = BasicLogger.LogLevels.Unspecified)
        {
            if (LoggingFunction == null)
            {
                Console.WriteLine(String.Format("Log ({0}): {1}", level, msg));
            }
            else
            {
                LoggingFunction(msg, level);
            }
        }
    }
}
