/*
 * Wraps a REST client with typed calls about one domain and its technicians, grouped in two nested
 * helper classes that share the outer client. Each call builds a JSON body or path, sends it
 * through the inherited Get, Post or Put methods, and turns the reply into a typed object with
 * Deserialize, passing an empty instance of the expected type. The domain GUID lives in the
 * inherited nvc entries next to the client GUID, and each domain request reads it when it is sent,
 * so setting DomainGuid affects later calls only.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Telreria;
using Telreria.RESTData;


namespace DomainService
{
    /// <summary>
    /// Inherits its transport and deserialization from RESTClient; the number passed to the base
    /// constructor is handed on as given.
    /// </summary>
    class CentralHost : RESTClient
    {
        /// <summary>
        /// Both helpers hold this same CentralHost, so they see the same nvc entries and
        /// DomainGuid.
        /// </summary>
        public Tech tech;
        public Domain domain;

        public CentralHost(string centralHostAddress, string clientGuid) :
            base(centralHostAddress, 30d)
        {
            // The client GUID is fixed here for the life of the object; only DomainGuid has a
            // setter.
            nvc.Add("ClientGuid", clientGuid);
            // An entry for DomainGuid is created up front so the getter has a key before any
            // caller sets it.
            nvc.Add("DomainGuid", "");

            // The helpers are built after nvc is filled, though they only read it when a request
            // runs.
            tech = new Tech(this);
            domain = new Domain(this);
        }

        public string DomainGuid
        {
            get
            {
                return nvc.Get("DomainGuid");
            }
            set
            {
                // The setter removes and then adds so the key ends up holding only the new value.
                nvc.Remove("DomainGuid");
                nvc.Add("DomainGuid", value);
            }
        }

        /// <summary>
        /// Domain-level calls, each stamped with the current DomainGuid and the machine's local
        /// time.
        /// </summary>
        public class Domain
        {
            private CentralHost centralHost;

            public Domain(CentralHost centralHost)
            {
                this.centralHost = centralHost;
            }


            /// <summary>
            /// Returns the Success flag of the server's SimpleReturn reply for a status report.
            /// </summary>
            public Boolean PostStatus(string status)
            {
                HttpContent postTarget = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(new
                    Telreria.RESTData.Domain { DomainGuid = centralHost.DomainGuid, Status = status, MachineDateTime = DateTime.Now }),
                        System.Text.Encoding.UTF8, "application/json");

                // Post and Deserialize result
                String result = centralHost.Post("/domain/status", postTarget);

                // deserialize ruris and return result back to caller. blank/empty value "new SimpleReturn()" expected to
                // tell deserializer what how to map the json to actual types

                return centralHost.Deserialize<SimpleReturn>(result, new SimpleReturn()).Success;

            }

            /// <summary>
            /// Async form of GetSetup, with the same path, flag and result type.
            /// </summary>
            public async Task<Telreria.RESTData.Domain> GetSetupAsync()
            {
                var result = await centralHost._Get("/domain/setup", true);
                return centralHost.Deserialize<Telreria.RESTData.Domain>(result, new Telreria.RESTData.Domain());

            }

            /// <summary>
            /// The empty Domain passed to Deserialize tells it which type to build from the reply.
            /// </summary>
            public Telreria.RESTData.Domain GetSetup()
            {
                var result = centralHost.Get("/domain/setup", true);
                return centralHost.Deserialize<Telreria.RESTData.Domain>(result, new Telreria.RESTData.Domain());

            }

            /// <summary>
            /// Every argument is optional, so a call with none still sends the GUID, time and
            /// Consts.Version with empty or false fields.
            /// </summary>
            public int PostInfo(String DomainName = "", String MachineName = "",
                            Boolean LocalMachineAccounts = false, String FriendlyName = "", String RmmName = "", String OU = "")
            {
                HttpContent postTarget = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(new
                    Telreria.RESTData.Domain { DomainGuid = centralHost.DomainGuid, MachineDateTime = DateTime.Now, 
                        MachineName = MachineName, Name = DomainName, LocalMachineAccounts = LocalMachineAccounts,
                        FriendlyName = FriendlyName, RmmName = RmmName, Version = Consts.Version, OU = OU}),
                        System.Text.Encoding.UTF8, "application/json");

                // Post and Deserialize result
                String result = centralHost.Post("/domain/info", postTarget);

                // deserialize ruris and return result back to caller. blank/empty value "new SimpleReturn()" expected to
                // tell deserializer what how to map the json to actual types

                if (!centralHost.Deserialize<SimpleReturn>(result, new SimpleReturn()).Success)
                {
                    // An unsuccessful reply becomes 0 and a successful one 1, so callers get an
                    // int instead of a bool.
                    return 0;
                }
                return 1;
            }

            /// <summary>
            /// Sends only the GUID and time, with the same 0 or 1 mapping of Success as PostInfo.
            /// </summary>
            public int PostNew()
            {
                HttpContent postTarget = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(new
                    Telreria.RESTData.Domain { DomainGuid = centralHost.DomainGuid, MachineDateTime = DateTime.Now }),
                        System.Text.Encoding.UTF8, "application/json");

                // Post and Deserialize result
                String result = centralHost.Post("/domain/new", postTarget);

                // deserialize ruris and return result back to caller. blank/empty value "new SimpleReturn()" expected to
                // tell deserializer what how to map the json to actual types

                if (!centralHost.Deserialize<SimpleReturn>(result, new SimpleReturn()).Success)
                {
                    return 0;
                }
                return 1;
            }

        } // Domain

        /// <summary>
        /// Technician calls; the list calls return whatever list Deserialize produces from the
        /// reply.
        /// </summary>
        public class Tech
        {
            private CentralHost centralHost;

            public Tech(CentralHost centralHost)
            {
                this.centralHost = centralHost;
            }

            /// <summary>
            /// Async form of GetList, reading the same path.
            /// </summary>
            public async Task<List<Telreria.RESTData.Tech>> GetListAsync()
            {
                var result = await centralHost._Get("/tech/list", true);
                return centralHost.Deserialize<List<Telreria.RESTData.Tech>>(result, new List<Telreria.RESTData.Tech>());
            }

            public List<Telreria.RESTData.Tech> GetList()
            {
                var result = centralHost.Get("/tech/list", true);
                return centralHost.Deserialize<List<Telreria.RESTData.Tech>>(result, new List<Telreria.RESTData.Tech>());
            }

            /// <summary>
            /// Same shape as GetList but reads the domain_specific_list path.
            /// </summary>
            public List<Telreria.RESTData.Tech> GetDomainSpecificList()
            {
                var result = centralHost.Get("/tech/domain_specific_list", true);
                return centralHost.Deserialize<List<Telreria.RESTData.Tech>>(result, new List<Telreria.RESTData.Tech>());
            }

            /// <summary>
            /// Serializes the whole AccountInfo as the body and sends it with PUT, returning the
            /// reply's Success flag.
            /// </summary>
            public async Task<bool> SaveAccountInfoAsync(AccountInfo ai)
            {
                HttpContent postTarget = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(ai),
                    System.Text.Encoding.UTF8, "application/json");

                // Post and Deserialize result
                var result = await centralHost._Put("/tech/account_info", postTarget);

                return centralHost.Deserialize<SimpleReturn>(result, new SimpleReturn()).Success;
            }

            /// <summary>
            /// Blocking form of SaveAccountInfoAsync, with the same path, body and result.
            /// </summary>
            public Boolean SaveAccountInfo(AccountInfo ai)
            {
                HttpContent postTarget = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(ai),
                    System.Text.Encoding.UTF8, "application/json");

                // Post and Deserialize result
                var result = centralHost.Put("/tech/account_info", postTarget);

                return centralHost.Deserialize<SimpleReturn>(result, new SimpleReturn()).Success;
            }

        } // Tech

    } // class

} // namespace
