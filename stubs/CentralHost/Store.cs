// Stand-in for the central host: its data. Small copies of the client's REST data shapes (only the
// fields used here), the hand-written data file (clients keyed by ClientGuid, re-read whenever its
// modification time or size changes) and the state file (registered domains and what they posted,
// rewritten after every change, loaded at start when it exists).
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CentralHostStandIn;

public class Tech
{
    public string Name = "", FirstName = "", LastName = "", Email = "", Phone = "", PublicKey = "",
        Status = "", UserNameAddon = "";
    public List<string> ADGroups = new(), Groups = new();
    public bool ForcePasswordRotation;
    public int TechId;
    public Guid TechGuid;
}

// A just-in-time request in the data file, and the JITAccountRequestInfo shape answered.
public class JITRequest
{
    public int JITAccountRequestId;
    public Guid DomainGuid;
    public string Username = "";
    public DateTime EnableCentralHostDateTime, DisableCentralHostDateTime, CentralHostDateTime;
}

public class PasswordCriteria
{
    public int Length = 16, WordCount = 5;
    public bool IncludeSimilarCharacters, IncludeSymbols = true, IncludeNumbers = true,
        IncludeUpperCase = true, IncludeLowerCase = true, IncludeDashes;
    public string Style = "";
}

public class DomainStatus
{
    public DateTime MachineDateTime, CentralHostDateTime;
    public bool IsError;
    public string Status = "", IPAddress = "";
}

public class SimpleReturn
{
    public string Status = "", Message = "", Data = "";
    public bool Success;
    public int Error, Id;
}

// Parts of request bodies read here: a Domain's key, a DomainOption, an AccountInfo's or Tech's TechId.
public class DomainKey { public Guid DomainGuid; public string PublicKey = ""; }
public class NameValue { public string Name = "", Value = ""; }
public class TechRef { public int TechId; }

public class ClientData
{
    public List<Tech> Techs = new();
    public List<JITRequest> JITRequests = new();
    public PasswordCriteria PasswordCriteria;
    public string WordListFile = "";
}

public class DataFile { public Dictionary<string, ClientData> Clients = new(); }

public class DomainRecord
{
    public string ClientGuid = "", PublicKey = "";
    public DateTime Registered;
    public JsonNode Info;                                    // last Domain posted to /domain/info2
    public Dictionary<string, string> Options = new();       // option name -> value
    public Dictionary<string, string> Setup = new();         // setup fields set by options
    public List<DomainStatus> Statuses = new();
    public Dictionary<int, JsonNode> AccountInfos = new();   // TechId -> last AccountInfo PUT
}

public class StateFile { public Dictionary<string, DomainRecord> Domains = new(); }

public class Store
{
    public static readonly JsonSerializerOptions Json = new()
    {
        IncludeFields = true, PropertyNameCaseInsensitive = true, PropertyNamingPolicy = null,
        DictionaryKeyPolicy = null, AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip
    };
    static readonly JsonSerializerOptions Pretty = new(Json) { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    readonly string dataPath, statePath;
    DataFile data = new();
    DateTime dataStamp = DateTime.MinValue;  // UTC write time of the data file last read
    long dataLength = -1;
    public StateFile State = new();

    public Store(string dataPath, string statePath)
    {
        this.dataPath = Path.GetFullPath(dataPath);
        this.statePath = Path.GetFullPath(statePath);
        if (File.Exists(this.statePath))
        {
            State = JsonSerializer.Deserialize<StateFile>(File.ReadAllText(this.statePath), Json) ?? new();
            State.Domains = State.Domains.ToDictionary(kv => Key(kv.Key), kv => kv.Value);
        }
        Refresh();
    }

    // Guids compare case-insensitively (and with or without braces).
    public static string Key(string s) =>
        Guid.TryParse(s, out var g) ? g.ToString() : (s ?? "").Trim().ToLowerInvariant();

    public void Refresh()
    {
        var fi = new FileInfo(dataPath);
        if (!fi.Exists) { data = new(); dataStamp = DateTime.MinValue; dataLength = -1; return; }
        if (fi.LastWriteTimeUtc == dataStamp && fi.Length == dataLength) return;
        try
        {
            var read = JsonSerializer.Deserialize<DataFile>(File.ReadAllText(dataPath), Json) ?? new();
            read.Clients = (read.Clients ?? new()).ToDictionary(kv => Key(kv.Key), kv => kv.Value ?? new ClientData());
            data = read;
            dataStamp = fi.LastWriteTimeUtc;
            dataLength = fi.Length;
        }
        catch (Exception e)
        {   // perhaps half written: keep the old data and try again on the next request
            Console.Error.WriteLine("data file not read: " + e.Message);
        }
    }

    public ClientData Client(string clientGuid) => data.Clients.GetValueOrDefault(Key(clientGuid));

    public int MinutesSinceDataChange() => Math.Max(0, (int)(DateTime.UtcNow - dataStamp).TotalMinutes);

    public string WordList(string clientGuid)
    {
        var file = Client(clientGuid)?.WordListFile;
        if (string.IsNullOrEmpty(file)) return "";
        var path = Path.Combine(Path.GetDirectoryName(dataPath), file);
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    public static string Sha256Hex(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    public void Save()
    {
        var tmp = statePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(State, Pretty));
        File.Move(tmp, statePath, true);
    }
}
