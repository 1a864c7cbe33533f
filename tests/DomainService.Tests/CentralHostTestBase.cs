using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using Telreria;

namespace DomainService.Tests
{
    /// <summary>
    /// A program with its own stand-in state, and a central host stand-in that serves one client
    /// with technicians whose private keys the test keeps.
    /// </summary>
    public abstract class CentralHostTestBase : IDisposable
    {
        protected const string ClientGuid = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";
        protected readonly ProgramRunner program = new ProgramRunner();
        protected readonly Dictionary<int, string> privateKeys = new Dictionary<int, string>();
        protected readonly JsonArray techs = new JsonArray();
        protected readonly JsonObject client = new JsonObject();
        protected readonly JsonObject data = new JsonObject();
        protected CentralHostRunner host;

        protected CentralHostTestBase()
        {
            File.WriteAllText(program.AccountStore, "group\tscope=machine\tsAMAccountName=Administrators\n");
            AddTech(1, "jdoe", "John", "Doe", "Administrators");
            AddTech(2, "asmith", "Anna", "Smith");
            AddTech(3, "bwong", "Bo", "Wong");
            // client holds the same techs array, so later AddTech calls, removals or edits on
            // techs appear in the data written on the next Scan.
            client["Techs"] = techs;
            data["Clients"] = new JsonObject { [ClientGuid] = client };
        }

        protected void AddTech(int id, string name, string first, string last, params string[] groups)
        {
            var rsa = new RSA();
            rsa.CreateKey(1024);
            privateKeys[id] = rsa.PrivateKey;
            var adGroups = new JsonArray();
            foreach (string group in groups)
                adGroups.Add(group);
            techs.Add(new JsonObject
            {
                ["TechId"] = id, ["Name"] = name, ["FirstName"] = first, ["LastName"] = last, ["UserNameAddon"] = "msp",
                ["Status"] = "active", ["PublicKey"] = rsa.PublicKey, ["ADGroups"] = adGroups
            });
        }

        protected JsonObject Tech(int id)
        {
            // The lookup is by position, so id 1 is techs[0]; after techs.RemoveAt(1), Tech(2)
            // returns the entry added with id 3.
            return (JsonObject)techs[id - 1];
        }

        /// <summary>
        /// The instance that Scan acts on, e.g. "shareduser", "shared"; the default one when empty.
        /// </summary>
        protected string[] Where = new string[0];

        protected string RunHere(params string[] args)
        {
            // Every command is prefixed with Where, so options and the scan apply to the selected
            // instance or shared user.
            var all = new List<string>(Where);
            all.AddRange(args);
            return program.Run(all.ToArray());
        }

        protected string Scan(params string[] options)
        {
            // On the first call the client guid is set without the Where prefix, but the host
            // address is set for the selected instance.
            if (host == null)
            {
                host = new CentralHostRunner(program.Folder, data);
                program.Run("clientguid", ClientGuid);
                RunHere("host", host.Address);
            }
            else
            {
                host.WriteData(data);
            }
            // Options are stored by a separate run before the scan run, which then uses them.
            if (options.Length > 0)
                RunHere(options);
            return RunHere("scan");
        }

        protected JsonNode AccountInfo(int techId)
        {
            foreach (var domain in host.State()["Domains"].AsObject())
                return domain.Value["AccountInfos"][techId.ToString()];
            return null;
        }

        protected string PasswordAtHost(int techId)
        {
            // Throws when AccountInfo returns null, so it is called only where the technician is
            // expected to have an entry.
            return new RSA() { PrivateKey = privateKeys[techId] }.DecryptS((string)AccountInfo(techId)["EncryptedPassword"]);
        }

        public void Dispose()
        {
            // host is still null when the test never called Scan.
            host?.Dispose();
            program.Dispose();
        }

    }
}
