// Stand-in for the central host: the HTTP side. Listens on http://127.0.0.1:PORT/ only, answers the
// endpoints the service's client calls, checks request signatures (RSA PKCS#1 v1.5 over SHA-256 with
// the key registered for the domain) and keeps what domains post in the state file (see Store.cs).
// Usage: CentralHostStandIn PORT DATAFILE STATEFILE. Runs until killed; when its stdin is a pipe it
// also stops once that pipe is closed.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace CentralHostStandIn;

record Reply(int Code, string Text, string ContentType = "text/plain; charset=utf-8");

static class Program
{
    static readonly object Gate = new();
    static Store store;
    static string baseUrl;

    // Options that set a field of the domain's setup (string fields of the client's Domain shape).
    static readonly string[] SetupFields = { "FriendlyName", "RmmName", "Name", "Status", "MachineName",
        "AccountType", "AgentType", "Version", "OU", "UserName", "DisplayName", "AccountDescription",
        "IPAddress", "AccountLeaf" };

    static readonly HashSet<string> Signed = new() { "POST /domain/info2", "POST /domain/info/option",
        "GET /domain/setup", "GET /tech/domain_specific_type_specific_list", "GET /domain/account_request/list",
        "PUT /tech/account_info", "PUT /tech/clear_all_others_account_info", "POST /domain/status" };

    static int Main(string[] args)
    {
        if (args.Length != 3 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: CentralHostStandIn PORT DATAFILE STATEFILE");
            return 2;
        }
        store = new Store(args[1], args[2]);
        baseUrl = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        WatchStdinPipe();
        Console.WriteLine("listening on " + baseUrl);
        Console.Out.Flush();
        while (true)
        {
            var ctx = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
        }
    }

    // A test that starts this with a piped stdin can stop it by closing the pipe (or by dying).
    // Stdin from /dev/null, a file or a terminal is left alone: then only killing stops it.
    static void WatchStdinPipe()
    {
        try
        {
            if (new FileInfo("/proc/self/fd/0").LinkTarget?.StartsWith("pipe:") != true) return;
            new Thread(() => { while (Console.In.Read() >= 0) { } Environment.Exit(0); }) { IsBackground = true }.Start();
        }
        catch (Exception) { }
    }

    static void Handle(HttpListenerContext ctx)
    {
        Reply reply;
        try
        {
            var req = ctx.Request;
            string raw = req.RawUrl ?? "/";
            int qi = raw.IndexOf('?');
            var query = HttpUtility.ParseQueryString(qi >= 0 ? raw[(qi + 1)..] : "");
            string path = req.Url.AbsolutePath.ToLowerInvariant();
            using var ms = new MemoryStream();
            req.InputStream.CopyTo(ms);
            lock (Gate)
            {
                store.Refresh();
                reply = Route(req.HttpMethod.ToUpperInvariant(), path, query, ms.ToArray(), req.RemoteEndPoint?.Address.ToString() ?? "");
            }
        }
        catch (Exception e) { reply = new Reply(500, "error: " + e.Message); }
        if (reply.Code >= 400) Console.Error.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url?.AbsolutePath} -> {reply.Code} {reply.Text}");
        try
        {
            var bytes = new UTF8Encoding(false).GetBytes(reply.Text);
            ctx.Response.StatusCode = reply.Code;
            if (reply.Code >= 400) ctx.Response.StatusDescription = new string(reply.Text.Where(c => c >= ' ' && c < 127).ToArray());
            ctx.Response.ContentType = reply.ContentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }
        catch (Exception) { }
    }

    static Reply Text(string s) => new(200, s);
    static Reply Json<T>(T o) => new(200, JsonSerializer.Serialize(o, Store.Json), "application/json; charset=utf-8");
    static Reply Ok(string message = "Success") =>
        Json(new SimpleReturn { Success = true, Status = "Success", Message = message });
    static T Parse<T>(byte[] body) => JsonSerializer.Deserialize<T>(body, Store.Json);
    static DateTime Now() => DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Unspecified);
    static DateTime Local(DateTime d) =>
        DateTime.SpecifyKind(d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d, DateTimeKind.Unspecified);

    static bool Verify(string publicKeyXml, byte[] data, string signature)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(publicKeyXml);
            return rsa.VerifyData(data, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception) { return false; }
    }

    static Reply Route(string method, string path, System.Collections.Specialized.NameValueCollection q, byte[] body, string ip)
    {
        string clientGuid = Store.Key(q["ClientGuid"]), domainGuid = Store.Key(q["DomainGuid"]);
        string route = method + " " + path;
        switch (route)
        {
            case "GET /management/host/clientguid": return Text(baseUrl);
            case "GET /management/time": return Text(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            case "GET /domain/lastchange":
                return Text(store.Client(clientGuid) == null ? "unknown" : store.MinutesSinceDataChange().ToString());
            case "GET /wordlist/list": return Text(store.WordList(clientGuid));
            case "GET /wordlist/hash":
                string words = store.WordList(clientGuid);
                return Text(words == "" ? "" : Store.Sha256Hex(words));
            case "POST /domain/new": return NewDomain(clientGuid, domainGuid, q["Signature"], body);
        }
        if (!Signed.Contains(route)) return new Reply(404, "not found");

        if (!store.State.Domains.TryGetValue(domainGuid, out var d)) return new Reply(401, "unknown domain");
        if (d.ClientGuid != clientGuid) return new Reply(403, "domain belongs to another client");
        if (string.IsNullOrEmpty(q["Signature"])) return new Reply(401, "missing signature");
        if (method == "GET" && string.IsNullOrEmpty(q["Time"])) return new Reply(401, "missing time");
        byte[] signedData = method == "GET" ? Encoding.UTF8.GetBytes(q["Time"] + " *** " + path) : body;
        if (!Verify(d.PublicKey, signedData, q["Signature"])) return new Reply(403, "bad signature");

        var client = store.Client(clientGuid) ?? new ClientData();
        switch (route)
        {
            case "POST /domain/info2":
                d.Info = JsonNode.Parse(body);
                break;
            case "POST /domain/info/option":
                var option = Parse<NameValue>(body);
                if (string.IsNullOrEmpty(option?.Name)) return new Reply(400, "option without a name");
                d.Options[option.Name] = option.Value ?? "";
                var field = SetupFields.FirstOrDefault(f => f.Equals(option.Name, StringComparison.OrdinalIgnoreCase));
                if (field != null) d.Setup[field] = option.Value ?? "";
                store.Save();
                return new Reply(200, Encoding.UTF8.GetString(body), "application/json; charset=utf-8");
            case "GET /domain/setup":
                var setup = new JsonObject();
                foreach (var kv in d.Setup) setup[kv.Key] = kv.Value;
                setup["DomainGuid"] = domainGuid;
                setup["PasswordCriteria"] = JsonSerializer.SerializeToNode(client.PasswordCriteria ?? new PasswordCriteria(), Store.Json);
                return new Reply(200, setup.ToJsonString(), "application/json; charset=utf-8");
            case "GET /tech/domain_specific_type_specific_list":
                return Json(client.Techs ?? new List<Tech>());
            case "GET /domain/account_request/list":
                var now = Now();
                return Json((client.JITRequests ?? new()).Select((r, i) => new JITRequest
                {
                    JITAccountRequestId = r.JITAccountRequestId != 0 ? r.JITAccountRequestId : i + 1,
                    DomainGuid = Guid.Parse(domainGuid), Username = r.Username ?? "",
                    EnableCentralHostDateTime = Local(r.EnableCentralHostDateTime),
                    DisableCentralHostDateTime = Local(r.DisableCentralHostDateTime),
                    CentralHostDateTime = now
                }).ToList());
            case "PUT /tech/account_info":
                var techRef = Parse<TechRef>(body) ?? new TechRef();
                d.AccountInfos[techRef.TechId] = JsonNode.Parse(body);
                break;
            case "PUT /tech/clear_all_others_account_info":
                var keep = (Parse<List<TechRef>>(body) ?? new()).Select(t => t.TechId).ToHashSet();
                int removed = 0;
                foreach (var id in d.AccountInfos.Keys.Where(id => !keep.Contains(id)).ToList())
                    removed += d.AccountInfos.Remove(id) ? 1 : 0;
                store.Save();
                return Ok($"Removed {removed}");
            case "POST /domain/status":
                var status = Parse<DomainStatus>(body) ?? new DomainStatus();
                status.CentralHostDateTime = Now();
                status.IPAddress = ip;
                d.Statuses.Add(status);
                break;
        }
        store.Save();
        return Ok();
    }

    static Reply NewDomain(string clientGuid, string queryDomainGuid, string signature, byte[] body)
    {
        var nd = Parse<DomainKey>(body);
        if (nd == null || nd.DomainGuid == Guid.Empty || string.IsNullOrWhiteSpace(nd.PublicKey))
            return new Reply(400, "DomainGuid and PublicKey are required");
        string domainGuid = nd.DomainGuid.ToString();
        if (queryDomainGuid != "" && queryDomainGuid != domainGuid) return new Reply(400, "DomainGuid differs from the query");
        if (store.Client(clientGuid) == null) return new Reply(403, "unknown client");
        if (string.IsNullOrEmpty(signature)) return new Reply(401, "missing signature");
        if (!Verify(nd.PublicKey, body, signature)) return new Reply(403, "bad signature");
        if (store.State.Domains.TryGetValue(domainGuid, out var old) && (old.ClientGuid != clientGuid || old.PublicKey != nd.PublicKey))
            return new Reply(409, "domain already registered with another key");
        if (old == null)
        {
            store.State.Domains[domainGuid] = new DomainRecord { ClientGuid = clientGuid, PublicKey = nd.PublicKey, Registered = Now() };
            store.Save();
        }
        return Ok();
    }
}
