/*
 * Wraps a REST client for a central host and groups its endpoints into four nested helpers (Tech,
 * Domain, Release, WordList), each holding a reference back to one CentralHost and sending its
 * calls through it. Request metadata lives in the shared name-value collection nvc: client and
 * domain GUIDs, a shared account GUID, and short-lived Signature and Time entries. Write calls
 * serialize a payload to JSON, sign that exact text with the domain RSA key, post it and then
 * remove the signature. Signed reads instead sign the host time plus the endpoint. Host time is
 * fetched once and then extrapolated from the local clock.
 */
using Telreria.Shared;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Net.Http;

namespace Telreria.Shared.REST
{
    /// <summary>
    /// Extends RESTClient and uses its Get, Post, Put, _Get, Deserialize and nvc members; both
    /// constructors build the four public helper fields, so every helper call goes through this
    /// instance and its metadata.
    /// </summary>
    public class CentralHost : RESTClient
    {
        public Tech tech;
        public Domain domain;
        public Release release;
        public WordList wordlist;
        /// <summary>
        /// Holds the domain key pair used by Sign and SignTheTime; each CentralHost, copies
        /// included, gets its own instance from this initializer.
        /// </summary>
        private RSA DomainRSA = new RSA();

        /// <summary>
        /// CH_Time is the host time from the first /management/time call and DS_Time is the local
        /// time when it was read; MinValue in CH_Time means the host time has not been fetched yet.
        /// </summary>
        private DateTime CH_Time = DateTime.MinValue;
        private DateTime DS_Time = DateTime.MinValue;

        /// <summary>
        /// Seeds DomainGuid with an empty string, so the DomainGuid getter yields Guid.Empty until
        /// it is set; the Domain calls that check it then return false or an empty string without a
        /// request.
        /// </summary>
        public CentralHost(string clientGuid) : base("")
        {
            string HostPart = GetHostAddress(clientGuid ?? "", "");
            Setup(HostPart, 10);
            nvc.Add("ClientGuid", clientGuid);
            nvc.Add("DomainGuid", "");
            tech = new Tech(this);
            domain = new Domain(this);
            release = new Release(this);
            wordlist = new WordList(this);
        }
        /// <summary>
        /// Clones the base address, metadata and cached time so a call can run with changed
        /// metadata, as GetOtherSetup does, without touching the source instance.
        /// </summary>
        public CentralHost(CentralHost ch) : base(ch.BaseAddress?.ToString() ?? "")
        {
            // Starts from an empty collection and copies each key; for a key holding several
            // values the indexer returns them comma-joined, so the copy holds one combined value.
            nvc = System.Web.HttpUtility.ParseQueryString(String.Empty);
            foreach (string key in ch.nvc.AllKeys)
            {
                nvc.Add(key, ch.nvc[key]);
            }
            tech = new Tech(this);
            domain = new Domain(this);
            wordlist = new WordList(this);
            release = new Release(this);
            // Copying both time fields lets the clone extrapolate time without a fresh
            // /management/time request.
            CH_Time = ch.CH_Time;
            DS_Time = ch.DS_Time;
        }

        public Guid DomainGuid
        {
            // An entry that is missing, empty or not a GUID reads as Guid.Empty.
            get { Guid result; return Guid.TryParse(nvc.Get("DomainGuid"), out result) ? result : Guid.Empty; }
            // Removes before adding because NameValueCollection.Add appends to an existing key
            // rather than replacing it; the same pattern recurs below.
            set { nvc.Remove("DomainGuid"); nvc.Add("DomainGuid", value.ToString()); }
        }
        public string DomainPrivateKey
        {
            get { return DomainRSA.PrivateKey;  }
            set { DomainRSA.PrivateKey = value; }
        }
        public string DomainPublicKey
        {
            get { return DomainRSA.PublicKey; }
        }
        /// <summary>
        /// Signs the exact text that is then sent as the body, so callers must pass the same string
        /// they put in the StringContent and pair each Sign with RemoveSignature after the request.
        /// </summary>
        public void Sign(string content)
        {
            string Signature = DomainRSA.CreateSignature(content);

            nvc.Remove("Signature");
            nvc.Add("Signature", Signature);
        }
        /// <summary>
        /// For requests without a body, signs the host time joined to the lowercased endpoint, e.g.
        /// endpoint "/Domain/Setup" signs "&lt;time&gt; *** /domain/setup", and stores that same
        /// time string next to the signature.
        /// </summary>
        public void SignTheTime(string endpoint)
        {
            string time = GetTimeStr();
            string Signature = DomainRSA.CreateSignature(time + " *** " + endpoint.ToLower());

            nvc.Remove("Signature");
            nvc.Add("Signature", Signature);
            nvc.Remove("Time");
            nvc.Add("Time", time);
        }
        /// <summary>
        /// Clears both signing entries; Sign sets only Signature, so this also removes a Time left
        /// by an earlier SignTheTime.
        /// </summary>
        public void RemoveSignature()
        {
            nvc.Remove("Signature");
            nvc.Remove("Time");
        }
        public string SharedAccountGuid
        {
            // Returns an empty string when the entry is absent.
            get { return nvc?.Get("SharedAccountGuid") ?? ""; }
            set { nvc.Remove("SharedAccountGuid"); nvc.Add("SharedAccountGuid", value); }
        }

        public string GetTimeStr()
        {
            // The format puts spaces around the hyphens; the one string is both signed and stored
            // by SignTheTime, so the two always match.
            return GetTime().ToString("yyyy - MM - dd HH:mm:ss");
        }

        /// <summary>
        /// The first call makes a server round trip and throws if the reply does not parse as a
        /// DateTime; later calls add the local elapsed time, e.g. host time 12:00:00 read, then 90
        /// local seconds later this returns 12:01:30.
        /// </summary>
        public DateTime GetTime()
        {
            string sTime = "";
            if (CH_Time == DateTime.MinValue)
            {   // First load
                sTime = Get("/management/time");
                CH_Time = DateTime.Parse(sTime);
                DS_Time = DateTime.Now;
                return CH_Time;
            }
            else
            {   // Otherwise, extrapolate
                TimeSpan diff = DateTime.Now - DS_Time;
                return CH_Time + diff;
            }
        }
        /// <summary>
        /// Unlike GetTime, asks the server on every call and neither parses nor caches the reply.
        /// </summary>
        public string GetTimeFromServer()
        {
            return Get("/management/time");
        }


        /// <summary>
        /// Reads the word list and its hash through unsigned GETs returning raw text.
        /// </summary>
        public class WordList
        {
            CentralHost centralHost;
            public WordList (CentralHost ch)
            {
                centralHost = ch;
            }
            public string GetList()
            {
                return centralHost.Get("/wordlist/list");
            }
            public string GetListHash()
            {
                return centralHost.Get("/wordlist/hash");
            }
        }

        /// <summary>
        /// Domain endpoints; most write calls follow the same order: serialize, Sign, Post,
        /// Deserialize, RemoveSignature, so calls that sign must not interleave on one instance.
        /// </summary>
        public class Domain
        {
            CentralHost centralHost;
            public Domain(CentralHost centralHost)
            {
                this.centralHost = centralHost;
            }
            /// <summary>
            /// Maps "unknown" or any non-integer reply to 9999, e.g. "15" gives 15 and "abc" gives
            /// 9999.
            /// </summary>
            public int GetMinutesSinceLastChange()
            {
                string min = centralHost.Get("/domain/lastchange");
                if (min == "unknown")
                {
                    return 9999;
                }
                int Result = 0;
                if (int.TryParse(min, out Result))
                {
                    return Result;
                }
                else
                {
                    return 9999;
                }
            }
            public bool PostStatus(string status, bool isError)
            {
                // Returns false when no domain GUID is set, before any request is made.
                if (centralHost.DomainGuid != Guid.Empty)
                {
                    // MachineDateTime is the local clock, not the extrapolated host time.
                    string content = JSON.Serialize(new RESTData.DomainStatus() { Status = status, MachineDateTime = DateTime.Now, IsError = isError });
                    HttpContent Data = new StringContent(content, Encoding.UTF8, "application/json");

                    centralHost.Sign(content);
                    string Result = centralHost.Post("/domain/status", Data);
                    var SimpleReturn = centralHost.Deserialize<RESTData.SimpleReturn>(Result, new RESTData.SimpleReturn());
                    centralHost.RemoveSignature();

                    return SimpleReturn.Success;
                }
                return false;
            }
            public bool PostCallURL(string CallURL)
            {
                if (centralHost.DomainGuid != Guid.Empty)
                {
                    // Sends the URL as plain text and signs that same text.
                    HttpContent Data = new StringContent(CallURL);

                    centralHost.Sign(CallURL);
                    string Result = centralHost.Post("/domain/callurl", Data);
                    var SimpleReturn = centralHost.Deserialize<RESTData.SimpleReturn>(Result, new RESTData.SimpleReturn());
                    centralHost.RemoveSignature();

                    return SimpleReturn.Success;
                }
                return false;
            }
            /// <summary>
            /// Link a secondary domain (FromDomainGuid) to a primary domain (ToDomainGuid)
            /// </summary>
            /// <param name="FromDomainGuid"></param>
            /// <param name="ToDomainGuid"></param>
            /// <returns></returns>
            public bool PostLink(string FromDomainGuid, string ToDomainGuid)
            {
                if (centralHost.DomainGuid != Guid.Empty)
                {
                    // Guid.Parse throws on either argument that is not a valid GUID, before
                    // anything is signed or sent.
                    string content = JSON.Serialize(new RESTData.DomainLink() { FromDomainGuid = Guid.Parse(FromDomainGuid), ToDomainGuid = Guid.Parse(ToDomainGuid) });
                    HttpContent Data = new StringContent(content, Encoding.UTF8, "application/json");

                    centralHost.Sign(content);
                    string Result = centralHost.Post("/domain/link", Data);
                    var SimpleReturn = centralHost.Deserialize<RESTData.SimpleReturn>(Result, new RESTData.SimpleReturn());
                    centralHost.RemoveSignature();

                    return SimpleReturn.Success;
                }
                return false;
            }
            /// <summary>
            /// Json is sent unchanged, so the signature covers the caller's exact string.
            /// </summary>
            public bool PostDataStorage(string Json)
            {
                if (centralHost.DomainGuid != Guid.Empty)
                {
                    HttpContent Data = new StringContent(Json, Encoding.UTF8, "application/json");
                    centralHost.Sign(Json);
                    string Result = centralHost.Post("/domain/datastorage", Data);
                    var SimpleReturn = centralHost.Deserialize<RESTData.SimpleReturn>(Result, new RESTData.SimpleReturn());
                    centralHost.RemoveSignature();

                    return SimpleReturn.Success;
                }
                return false;
            }
            /// <summary>
            /// Returns an empty string without a request when no domain GUID is set.
            /// </summary>
            public string GetDataStorage()
            {
                if (centralHost.DomainGuid != Guid.Empty)
                {
                    centralHost.SignTheTime("/domain/datastorage");
                    string Result = centralHost.Get("/domain/datastorage");
                    centralHost.RemoveSignature();
                    return Result;
                }
                return "";
            }
            /// <summary>
            /// Unlike the other domain reads, makes no DomainGuid check before signing and
            /// requesting.
            /// </summary>
            public RESTData.Domain GetSetup()
            {

                centralHost.SignTheTime("/domain/setup");
                string Result = centralHost.Get("/domain/setup");
                centralHost.RemoveSignature();

                return centralHost.Deserialize<RESTData.Domain>(Result, new RESTData.Domain());
            }

            /// <summary>
            /// Applies only option strings that parse and fall in range and leaves pc unchanged
            /// otherwise, e.g. length "7" or "abc" is ignored while "16" sets Length to 16; word
            /// count must be 2 to 20.
            /// </summary>
            public void UpdatePasswordCriteriaFromOptions(RESTData.PasswordCriteria pc, string sPasswordLength, string sWordCount, string sStyle) 
            {                
                int pw_length;
                if (sPasswordLength != "" && int.TryParse(sPasswordLength, out pw_length) && pw_length >= 8 && pw_length <= 128)
                {
                    // Limited to length 128 in Phoenix
                    pc.Length = pw_length;
                }
                int pw_wordcount;
                if (sWordCount != "" && int.TryParse(sWordCount, out pw_wordcount) && pw_wordcount >= 2 && pw_wordcount <= 20)
                {
                    // Limited to 20 words in Phoenix
                    pc.WordCount = pw_wordcount;
                }
                // Any non-empty style is taken as is; a null style also passes this check and is
                // assigned.
                if (sStyle != "")
                {
                    pc.Style = sStyle;
                }
            }

            /// <summary>
            /// Queries another domain's setup through a clone so the shared instance's DomainGuid
            /// is not overwritten; Guid.Parse throws on a malformed DomainGuid.
            /// </summary>
            public RESTData.Domain GetOtherSetup(string DomainGuid)
            {
                CentralHost DomainCH = new CentralHost(centralHost)
                {
                    DomainGuid = Guid.Parse(DomainGuid)
                };
                string Result = DomainCH.Get("/domain/setup");

                return DomainCH.Deserialize<RESTData.Domain>(Result, new RESTData.Domain());
            }
            /// <summary>
            /// Returns 1 only when the reply echoes the same Name and Value that were sent, else 0;
            /// the host time comes from GetTime, so this may trigger the first /management/time
            /// request.
            /// </summary>
            public int PostOption(string Name, string Value)
            {
                var domainOption = new RESTData.DomainOption() {
                    Name = Name,
                    Value = Value,
                    CentralHostDateTime = centralHost.GetTime(),
                    MachineDateTime = DateTime.Now
                };
                string content = JSON.Serialize(domainOption);
                HttpContent Data = new StringContent(content, Encoding.UTF8, "application/json");

                centralHost.Sign(content);
                string Result = centralHost.Post("/domain/info/option", Data);
                var results = centralHost.Deserialize<RESTData.DomainOption>(Result, new RESTData.DomainOption());
                centralHost.RemoveSignature();
                if (results.Name == domainOption.Name && results.Value == domainOption.Value)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }

            /// <summary>
            /// LocalMachineAccounts is true only when AccountType equals
            /// Consts.AccountType.LocalMachine; returns 1 when the reply reports success, else 0.
            /// </summary>
            public int PostInfo(string DomainName, string MachineName, string AccountType, string FriendlyName, string RmmName, string OU, string UserName, string DisplayName, string AccountDescription, string AgentType, string DomainPublicKey)
            {
                string content = JSON.Serialize(new RESTData.Domain() { DomainGuid = centralHost.DomainGuid, MachineDateTime = DateTime.Now, MachineName = MachineName, Name = DomainName, LocalMachineAccounts = (AccountType == Consts.AccountType.LocalMachine), AccountType = AccountType, FriendlyName = FriendlyName, RmmName = RmmName, Version = Consts.Version, OU = OU, UserName = UserName, DisplayName = DisplayName, AccountDescription = AccountDescription, AgentType = AgentType, PublicKey = DomainPublicKey });
                HttpContent Data = new StringContent(content, Encoding.UTF8, "application/json");

                centralHost.Sign(content);
                string Result = centralHost.Post("/domain/info", Data);
                var SimpleReturn = centralHost.Deserialize<RESTData.SimpleReturn>(Result, new RESTData.SimpleReturn());
                centralHost.RemoveSignature();

                return SimpleReturn.Success ? 1 : 0;
            }

            /// <summary>
            /// Shorter variant that posts only name, machine and key to /domain/info2, passing a
            /// SimpleFailure instead of a plain SimpleReturn as Deserialize's second argument.
            /// </summary>
            public int PostInfo(string Name, string MachineName, string DomainPublicKey)
            {
                string content = JSON.Serialize(new RESTData.Domain() { DomainGuid = centralHost.DomainGuid, MachineDateTime = DateTime.Now, MachineName = MachineName, Name = Name, Version = Consts.Version, PublicKey = DomainPublicKey });
                HttpContent Data = new StringContent(content, Encoding.UTF8, "application/json");
                centralHost.Sign(content);
                string Result = centralHost.Post("/domain/info2", Data);
                var SimpleReturn = centralHost.Deserialize<RESTData.SimpleReturn>(Result, new RESTData.SimpleFailure("Fail"));
                centralHost.RemoveSignature();

                return SimpleReturn.Success ? 1 : 0;
            }

            /// <summary>
            /// Registers the domain with this instance's own public key and hands the caller the
            /// whole SimpleReturn rather than a flag.
            /// </summary>
            public RESTData.SimpleReturn PostNew()
            {
                string content = JSON.Serialize(new RESTData.Domain() { DomainGuid = centralHost.DomainGuid, MachineDateTime = DateTime.Now, PublicKey = centralHost.DomainRSA.PublicKey });
                HttpContent Data = new StringContent(content, Encoding.UTF8, "application/json");

                centralHost.Sign(content);
                string Result = centralHost.Post("/domain/new", Data);
                var SimpleReturn = centralHost.Deserialize<RESTData.SimpleReturn>(Result, new RESTData.SimpleFailure("Fail"));
                centralHost.RemoveSignature();

                return SimpleReturn;
            }

            /// <summary>
            /// Signs the time and endpoint, then reads the request list; the signature is removed
            /// only after deserializing.
            /// </summary>
            public List<RESTData.JITAccountRequestInfo> GetJITAccountRequestList()
            {
                centralHost.SignTheTime("/domain/account_request/list");
                string Result = centralHost.Get("/domain/account_request/list");
                var ReturnList = centralHost.Deserialize<List<RESTData.JITAccountRequestInfo>>(Result, new List<RESTData.JITAccountRequestInfo>());
                centralHost.RemoveSignature();

                return ReturnList;
            }


            /// <summary>
            /// The two Azure primary reads are plain unsigned GETs that return raw text.
            /// </summary>
            public string GetAzurePrimaryPublicKey()
            {
                return centralHost.Get("/domain/azureprimary/publickey");
            }
            public string GetAzurePrimaryCallURL()
            {
                return centralHost.Get("/domain/azureprimary/callurl");
            }
            /// <summary>
            /// Posts the primary agent's call URL and key with no Sign step, so no signature entry
            /// is set or cleared here.
            /// </summary>
            public RESTData.SimpleReturn PostAzurePrimary(string BaseCallURL, string PrimaryPublicKey)
            {
                string content = JSON.Serialize(new RESTData.AzurePrimaryAgent() { BaseCallURL = BaseCallURL, PublicKey = PrimaryPublicKey });
                HttpContent Data = new StringContent(content, Encoding.UTF8, "application/json");

                string Result = centralHost.Post("/domain/azureprimary", Data);
                var SimpleReturn = centralHost.Deserialize<RESTData.SimpleReturn>(Result, new RESTData.SimpleDefault());
                return SimpleReturn;
            }
        }
        /// <summary>
        /// Technician list reads and account-info updates, sent through the same CentralHost.
        /// </summary>
        public class Tech
        {
            CentralHost centralHost;
            public Tech(CentralHost centralHost)
            {
                this.centralHost = centralHost;
            }

            /// <summary>
            /// Async variant awaiting _Get; the synchronous GetList hits the same endpoint and
            /// deserializes the same way.
            /// </summary>
            public async Task<List<RESTData.Tech>> GetListAsync()
            {
                string Result = await centralHost._Get("/tech/list");
                return centralHost.Deserialize<List<RESTData.Tech>>(Result, new List<RESTData.Tech>());
            }
            public List<RESTData.Tech> GetList()
            {
                string Result = centralHost.Get("/tech/list");
                return centralHost.Deserialize<List<RESTData.Tech>>(Result, new List<RESTData.Tech>());
            }
            /// <summary>
            /// Both domain-specific reads sign time plus endpoint and differ only in the path,
            /// which is itself part of the signed text.
            /// </summary>
            public List<RESTData.Tech> GetDomainSpecificList_old()
            {
                centralHost.SignTheTime("/tech/domain_specific_list");
                string Result = centralHost.Get("/tech/domain_specific_list");
                centralHost.RemoveSignature();
                return centralHost.Deserialize<List<RESTData.Tech>>(Result, new List<RESTData.Tech>());
            }
            public List<RESTData.Tech> GetDomainSpecificList()
            {
                centralHost.SignTheTime("/tech/domain_specific_type_specific_list");
                string Result = centralHost.Get("/tech/domain_specific_type_specific_list");
                centralHost.RemoveSignature();
                return centralHost.Deserialize<List<RESTData.Tech>>(Result, new List<RESTData.Tech>());
            }

            /// <summary>
            /// Updates use PUT, and the body is signed and cleared the same way as in the Domain
            /// posts.
            /// </summary>
            public bool SaveAccountInfo(RESTData.AccountInfo ai)
            {
                string content = JSON.Serialize(ai);
                HttpContent Data = new StringContent(content, Encoding.UTF8, "application/json");
                centralHost.Sign(content);
                string Result = centralHost.Put("/tech/account_info", Data);
                var SimpleReturn = centralHost.Deserialize<RESTData.SimpleReturn>(Result, new RESTData.SimpleDefault());
                centralHost.RemoveSignature();

                return SimpleReturn.Success;
            }
            public bool ClearAllOthersAccountInfo(List<RESTData.Tech> Techs)
            {
                string content = JSON.Serialize(Techs);
                HttpContent Data = new StringContent(content, Encoding.UTF8, "application/json");
                centralHost.Sign(content);
                string Result = centralHost.Put("/tech/clear_all_others_account_info", Data);
                var SimpleReturn = centralHost.Deserialize<RESTData.SimpleReturn>(Result, new RESTData.SimpleDefault());
                centralHost.RemoveSignature();

                return SimpleReturn.Success;
            }
        }
        public class Release
        {
            CentralHost centralHost;
            public Release(CentralHost centralHost)
            {
                this.centralHost = centralHost;
            }
            /// <summary>
            /// Checks platform, then product, then stability, throwing on the first invalid one
            /// before building "/release/latest/{product}/{platform}/{stability}"; product comes
            /// first in the path though it is checked second.
            /// </summary>
            public RESTData.ReleaseInformation GetLatestVersion(string product, string platform, string stability)
            {
                if (!Consts.ReleasePlatform.Valid(platform))
                {
                    throw new Exception("Invalid platform (" + platform + ")");
                }
                if (!Consts.ReleaseProduct.Valid(product))
                {
                    throw new Exception("Invalid product (" + product + ")");
                }
                if (!Consts.ReleaseStability.Valid(stability))
                {
                    throw new Exception("Invalid stability (" + stability + ")");
                }

                string Result = centralHost.Get("/release/latest/" + product + "/" + platform + "/" + stability);
                return centralHost.Deserialize<RESTData.ReleaseInformation>(Result, new RESTData.ReleaseInformation());
            }
        }
    }
}
