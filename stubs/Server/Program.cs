// Stand-in for the management server that the agent (AgentLibrary) and the certificate component
// (SelroRen, CALSALORJobsLibrary) talk to. It replaces the real server for local runs: it answers
// /servlet/AgentServlet, /servlet/AgentPasswordResetServlet, the REST /agents/... paths and its own
// /stub/... paths, and keeps all state in memory (nothing is written back except the request log).
// Usage: Server --port N --cert FILE --key FILE [--log FILE] [--state FILE] [--listeners DIR]

using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var opts = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    opts[args[i].TrimStart('-')] = args[i + 1];
}
int port = int.Parse(opts["port"]);
string? logFile = opts.GetValueOrDefault("log");
string? listenersDir = opts.GetValueOrDefault("listeners");
var jsonOpts = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

// Held: what the state file and /stub/queue put in. Recorded: what the clients sent.
var state = new JsonObject
{
    ["installKeys"] = new JsonArray(),
    ["tokens"] = new JsonArray(),
    ["componentJobs"] = new JsonArray(),
    ["servletJobs"] = new JsonArray(),
    ["jobs"] = new JsonArray(),
    ["initialPasswords"] = new JsonArray(),
    ["elevateTickets"] = new JsonArray(),
    ["sspe"] = new JsonObject(),
    ["agents"] = new JsonObject(),
    ["accounts"] = new JsonArray(),
    ["statuses"] = new JsonArray(),
    ["uploads"] = new JsonArray(),
    ["meuids"] = new JsonArray(),
    ["hostnames"] = new JsonArray(),
    ["zeroTrustValues"] = new JsonArray(),
    ["jobStatuses"] = new JsonArray(),
};
if (opts.TryGetValue("state", out var stateFile))
{
    Merge(state, JsonNode.Parse(File.ReadAllText(stateFile))!.AsObject());
}
int nextAgentId = 1;
int nextMeId = 1;
object gate = new object();

using var pem = X509Certificate2.CreateFromPemFile(opts["cert"], opts["key"]);
var cert = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
var app = builder.Build();
((IApplicationBuilder)app).Run(Handle);
app.Run();

async Task Handle(HttpContext ctx)
{
    var req = ctx.Request;
    var fields = new List<KeyValuePair<string, string>>();
    foreach (var q in req.Query)
    {
        foreach (var v in q.Value)
        {
            fields.Add(new(q.Key, v ?? ""));
        }
    }
    string? fileName = null;
    string? fileText = null;
    string body = "";
    if (req.HasFormContentType)
    {
        var form = await req.ReadFormAsync();
        foreach (var f in form)
        {
            foreach (var v in f.Value)
            {
                fields.Add(new(f.Key, v ?? ""));
            }
        }
        var file = form.Files.GetFile("file") ?? form.Files.FirstOrDefault();
        if (file != null)
        {
            using var reader = new StreamReader(file.OpenReadStream(), Encoding.UTF8);
            fileName = file.FileName;
            fileText = await reader.ReadToEndAsync();
        }
    }
    else
    {
        body = await new StreamReader(req.Body, Encoding.UTF8).ReadToEndAsync();
    }
    var p = new Dictionary<string, string>();
    foreach (var f in fields)
    {
        p.TryAdd(f.Key, f.Value);
    }

    Reply reply;
    lock (gate)
    {
        Log(req, p.GetValueOrDefault("RequestType") ?? p.GetValueOrDefault("requestType"), fields, fileName, fileText, body);
        reply = Route(req, p, fileName, fileText, body);
    }
    ctx.Response.StatusCode = reply.Status;
    ctx.Response.ContentType = reply.Type;
    await ctx.Response.Body.WriteAsync(reply.Body);
}

void Log(HttpRequest req, string? type, List<KeyValuePair<string, string>> fields, string? fileName, string? fileText, string body)
{
    if (logFile == null)
    {
        return;
    }
    var line = new StringBuilder();
    line.Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")).Append('\t').Append(req.Method).Append('\t').Append(req.Path.Value);
    if (type != null)
    {
        line.Append("\ttype=").Append(type);
    }
    foreach (var h in new[] { "username", "authtoken" })
    {
        if (req.Headers.TryGetValue(h, out var hv))
        {
            line.Append("\theader ").Append(h).Append('=').Append(OneLine(hv.ToString()));
        }
    }
    foreach (var f in fields)
    {
        line.Append('\t').Append(f.Key).Append('=').Append(OneLine(f.Value));
    }
    if (fileName != null)
    {
        line.Append("\tfile=").Append(fileName).Append("\tcontent=").Append(OneLine(fileText ?? ""));
    }
    if (body != "")
    {
        line.Append("\tbody=").Append(OneLine(body));
    }
    File.AppendAllText(logFile, line.Append('\n').ToString());
}

Reply Route(HttpRequest req, Dictionary<string, string> p, string? fileName, string? fileText, string body)
{
    string path = req.Path.Value ?? "/";
    string[] parts = path.Trim('/').Split('/');
    if (path == "/")
    {
        return Text("management server stand-in");
    }
    if (path == "/servlet/AgentServlet")
    {
        return AgentServlet(p, fileName, fileText);
    }
    if (path == "/servlet/AgentPasswordResetServlet")
    {
        return ResetServlet(p, req.Headers["authtoken"].ToString());
    }
    if (path == "/stub/queue" && req.Method == "POST")
    {
        Merge(state, JsonNode.Parse(body)!.AsObject());
        return Text("queued");
    }
    if (path == "/stub/state")
    {
        return Json(state);
    }
    if (parts[0] == "agents" && req.Method == "POST")
    {
        return Rest(parts, p);
    }
    return NotFound();
}

// A. Certificate component.
Reply AgentServlet(Dictionary<string, string> p, string? fileName, string? fileText)
{
    bool known = Has("tokens", p.GetValueOrDefault("authToken"));
    if (fileName != null)
    {
        if (!known)
        {
            return Text("AUTHENTICATION_FAILED");
        }
        var upload = Fields(p);
        upload["fileName"] = fileName;
        upload["content"] = fileText;
        Rec("uploads").Add(upload);
        return Text("");
    }
    switch (p.GetValueOrDefault("RequestType"))
    {
        case "PingTest":
            return Text("PING_SUCCESSS");
        case "InstallAgent":
            string key = p.GetValueOrDefault("installKey") ?? "";
            if (!Has("installKeys", key) && !Has("tokens", key))
            {
                return Text("INVALID_INSTALL_KEY");
            }
            var agents = state["agents"]!.AsObject();
            string name = p.GetValueOrDefault("agentname") ?? "";
            if (!agents.ContainsKey(name))
            {
                agents[name] = (nextAgentId++).ToString();
            }
            return Text(new JsonObject { ["KMPAGENTID"] = agents[name]!.ToString(), ["status"] = "INSTALLED" }.ToJsonString(jsonOpts));
        case "AuthenticateAgent":
            return Text(known ? "AUTHENTICATED" : "AUTHENTICATION_FAILED");
        case "FetchJobs":
            if (!known)
            {
                return Text("AUTHENTICATION_FAILED");
            }
            var job = Take("componentJobs");
            return Text(job == null ? "No_Jobs" : job is JsonValue ? job.ToString() : job.ToJsonString(jsonOpts));
    }
    return Text("");
}

// B. Password reset servlet; the token comes in the authtoken header.
Reply ResetServlet(Dictionary<string, string> p, string authtoken)
{
    if (p.TryGetValue("installKey", out var installKey))
    {
        return Text(Has("installKeys", installKey) ? NewToken() : "");
    }
    if (!Has("tokens", authtoken))
    {
        return Text("AUTHENTICATION_FAILED");
    }
    switch (p.GetValueOrDefault("requestType"))
    {
        case "AuthenticateAgent":
            return Text("AUTHENTICATED");
        case "AddUserAccount":
            Rec("accounts").Add(new JsonObject { ["agent"] = p.GetValueOrDefault("resourceName"), ["account"] = p.GetValueOrDefault("userAccount") });
            return Text("");
        case "UpdateUserAddTime":
        case "CompleteVerifyJob":
        case "CompleteResetJob":
        case "CompleteSAResetJob":
        case "CompleteReloadConfJob":
        case "UpdateListenerDownloadStatus":
        case "UpdateListenerExecutionStatus":
        case "UpdateApplicationElevationStatus":
            Rec("statuses").Add(Fields(p));
            return Text("");
        case "FetchJob":
            return Text(Take("servletJobs")?.ToString() ?? "NO_JOBS");
        case "DownloadPasswordResetListener":
            string file = Path.Combine(listenersDir ?? "", p.GetValueOrDefault("listenerName") ?? "");
            if (listenersDir == null || !File.Exists(file))
            {
                return NotFound();
            }
            return new Reply(200, "application/octet-stream", File.ReadAllBytes(file));
        case "IsAgentDisassociated":
            return Text("ASSOCIATED");
    }
    return Text("");
}

// C. REST paths.
Reply Rest(string[] parts, Dictionary<string, string> p)
{
    if (parts.Length == 2 && parts[1] == "register")
    {
        if (!Has("installKeys", p.GetValueOrDefault("installKey")))
        {
            return Result(false, "Invalid install key");
        }
        string id = (nextAgentId++).ToString();
        var details = new JsonObject { ["AGENTID"] = id, ["AUTHTOKEN"] = NewToken(), ["ISMAPPED"] = true };
        details[p.GetValueOrDefault("usageType") == "USER" ? "USERID" : "RESOURCEID"] = id;
        return Result(true, "Agent registered", details);
    }
    if (!Has("tokens", p.GetValueOrDefault("authtoken")))
    {
        return Result(false, "AUTHENTICATION_FAILED");
    }
    if (parts.Length == 4 && parts[2] == "add-meuid")
    {
        Rec("meuids").Add(new JsonObject { ["agentId"] = parts[1], ["meuid"] = parts[3] });
        return Result(true, "MEUID added");
    }
    if (parts.Length != 3)
    {
        return NotFound();
    }
    string agentId = parts[1];
    switch (parts[2])
    {
        case "authenticate-agent":
            return Result(true, "Agent authenticated");
        case "add-accounts":
            int count = 0;
            var accounts = Parse(p.GetValueOrDefault("accounts"));
            if (accounts is JsonArray names)
            {
                foreach (var n in names)
                {
                    Rec("accounts").Add(new JsonObject { ["agent"] = agentId, ["account"] = n?.ToString() });
                    count++;
                }
            }
            else if (accounts is JsonObject pairs)
            {
                foreach (var (n, pw) in pairs)
                {
                    Rec("accounts").Add(new JsonObject { ["agent"] = agentId, ["account"] = n, ["password"] = pw?.DeepClone() });
                    count++;
                }
            }
            return Result(true, count + " accounts added");
        case "update-hostname":
            Rec("hostnames").Add(new JsonObject { ["agentId"] = agentId, ["hostname"] = p.GetValueOrDefault("hostname"), ["dnsName"] = p.GetValueOrDefault("dnsName"), ["domainName"] = p.GetValueOrDefault("domainName") });
            return Result(true, "Hostname updated");
        case "fetch-job":
            var jobs = state["jobs"]!.AsArray();
            var fetched = new JsonObject { ["JOBS"] = new JsonArray(jobs.Select(j => j?.DeepClone()).ToArray()) };
            jobs.Clear();
            if (state["queryJson"] != null)
            {
                fetched["QUERYJSON"] = state["queryJson"]!.DeepClone();
            }
            if (state["jsonUpdatedTime"] != null)
            {
                fetched["JSONUPDATEDTIME"] = state["jsonUpdatedTime"]!.DeepClone();
            }
            return Result(true, "Jobs fetched", fetched);
        case "update-job-status":
            Rec("jobStatuses").Add(new JsonObject { ["agentId"] = agentId, ["operation"] = p.GetValueOrDefault("operation"), ["data"] = Parse(p.GetValueOrDefault("data")) });
            return Result(true, "Job status updated");
        case "update-zerotrust-values":
            Rec("zeroTrustValues").Add(new JsonObject { ["agentId"] = agentId, ["values"] = Parse(p.GetValueOrDefault("values")) });
            return Result(true, "Zero trust values updated");
        case "get-initial-passwords":
            int wanted = int.Parse(p.GetValueOrDefault("count") ?? "0");
            return Result(true, "Initial passwords", new JsonArray(Rec("initialPasswords").Take(wanted).Select(n => n?.DeepClone()).ToArray()));
        case "get-elevate-user":
            var tickets = Rec("elevateTickets");
            var ticket = tickets.FirstOrDefault(t => t?.ToString() == p.GetValueOrDefault("ticketId"));
            if (ticket == null)
            {
                return Result(false, "Invalid ticket");
            }
            tickets.Remove(ticket);
            return Result(true, "Elevated");
        case "get-sspe-configuration":
            var config = state["sspe"]![p.GetValueOrDefault("exeName") ?? ""];
            return config == null ? Result(false, "No configuration") : Result(true, "Configuration found", config.DeepClone());
        case "generate-me-agent-authtoken":
            return Result(true, "Token generated", new JsonObject { ["meAgentId"] = "ME-" + nextMeId++, ["authtoken"] = NewToken() });
    }
    return NotFound();
}

// Arrays are appended to, objects get the new keys, anything else is replaced.
void Merge(JsonObject into, JsonObject from)
{
    foreach (var (k, v) in from)
    {
        if (into[k] is JsonArray a && v is JsonArray b)
        {
            foreach (var x in b)
            {
                a.Add(x?.DeepClone());
            }
        }
        else if (into[k] is JsonObject o && v is JsonObject n)
        {
            foreach (var (nk, nv) in n)
            {
                o[nk] = nv?.DeepClone();
            }
        }
        else
        {
            into[k] = v?.DeepClone();
        }
    }
}

JsonArray Rec(string name) => state[name]!.AsArray();

bool Has(string list, string? value) => value != null && Rec(list).Any(n => n?.ToString() == value);

JsonNode? Take(string list)
{
    var queue = Rec(list);
    if (queue.Count == 0)
    {
        return null;
    }
    var first = queue[0];
    queue.RemoveAt(0);
    return first;
}

string NewToken()
{
    string token = Guid.NewGuid().ToString("N");
    Rec("tokens").Add(token);
    return token;
}

JsonObject Fields(Dictionary<string, string> p) => new JsonObject(p.Select(f => KeyValuePair.Create(f.Key, (JsonNode?)f.Value)));

// JSON text as sent becomes a JSON value; text that is not JSON is kept as a string.
JsonNode? Parse(string? text)
{
    try
    {
        return JsonNode.Parse(text ?? "");
    }
    catch (JsonException)
    {
        return text;
    }
}

string OneLine(string s) => s.Replace("\r", "\\r").Replace("\n", "\\n");

Reply Text(string s) => new Reply(200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(s));

Reply Json(JsonNode node) => new Reply(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(node.ToJsonString(jsonOpts)));

Reply NotFound() => new Reply(404, "text/plain; charset=utf-8", Array.Empty<byte>());

Reply Result(bool ok, string message, JsonNode? details = null)
{
    var reply = new JsonObject { ["status"] = ok ? "Success" : "Failed", ["message"] = message };
    if (details != null)
    {
        reply["details"] = details;
    }
    return Json(reply);
}

record Reply(int Status, string Type, byte[] Body);
