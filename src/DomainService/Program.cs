/*
 * Entry point for a Windows service that either runs under the service control manager or acts as
 * a command-line tool for configuring, installing and driving it. With a usable first argument,
 * Main walks the arguments once. Most options are written straight into LocalDataStore under
 * whatever base category is current, and service actions are only recorded as flags. After the
 * loop it runs those actions in a fixed order: stop, uninstall, clear run times, install, start,
 * an in-process scan, then the GUI. With no usable argument, it hands a ServiceDS to
 * ServiceBase.Run when not interactive or when NoArgIsService is set, and prints help otherwise;
 * the show, sysprep and clear routines walk the default settings, each DomainService instance and
 * each SharedUser, moving the shared base category as they go.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Diagnostics;

using Telreria;
using static Telreria.RESTData;

using Microsoft.Win32;
using System.Security.Principal;
using System.Configuration.Install;
using System.Runtime.CompilerServices;
using System.CodeDom;
using System.Windows;
using System.Management;


namespace DomainService
{
    /// <summary>
    /// Holds no instance state; the only field is the executable path. All option state lives in
    /// LocalDataStore, whose current base category is shared by every method here and decides which
    /// category each read or write in this class addresses.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Full path of this assembly on disk, passed to the installer helper so it installs or
        /// uninstalls this very executable, and printed by Help.
        /// </summary>
        static readonly string _exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// Runs the service's work loop directly in this console process rather than under the
        /// service control manager. The two flags come from the scan option, which sets
        /// run_one_scan_and_exit, and also force_update_and_exit when a FORCE marker was stored
        /// earlier.
        /// </summary>
        private static void CmdLineMain(bool force_update_and_exit, bool run_one_scan_and_exit)
        {
            ServiceDS s = new ServiceDS();
            s.Runner(force_update_and_exit, run_one_scan_and_exit);
        }

        /// <summary>
        /// Forwards to the service's logger so command-line messages and service messages share one
        /// log; messages default to Trace level.
        /// </summary>
        public static void Log(string message, BasicLogger.LogLevels level = BasicLogger.LogLevels.Trace)
        {
            ServiceDS.Log(message, level);
        }

        /// <summary>
        /// STAThread is needed because the gui option creates a WPF Application on this thread, and
        /// WPF only runs on a single-threaded apartment. Main has two modes, chosen by the first
        /// argument: configuration and control from the command line, or running as the service.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Loads the stored log level before anything is logged, so even the command-line echo
            // below is filtered by it; the loglevel option calls this again after storing a new
            // value.
            ServiceDS.RetrieveLogLevel();

            // Captures the host address in effect when Main starts, so host reset can put
            // Consts.CentralHostAddress back to it in memory after the stored override is removed.
            string defaulthost = Consts.CentralHostAddress;

            // Command-line mode needs a first argument of at least two characters. An empty list,
            // or a first argument of one character such as a lone dash, falls to the service/help
            // branch at the bottom. Later arguments have no length rule.
            if (args != null && (args.Length > 0) && (args[0].Length > 1))
            {
                // Parsing only records intent in these flags; the matching actions run after the
                // loop in a fixed order, so argument order does not change them. For example,
                // start stop and stop start both stop first and then start.
                bool force_update_and_exit = false;
                bool run_one_scan_and_exit = false;
                bool do_install = false;
                bool do_uninstall = false;
                bool do_start = false;
                bool do_stop = false;
                bool run_cmdline = false;
                // Set by options that change stored settings. Once parsing ends it causes
                // LastCheckRunTime to be removed and a notice about delayed application to be
                // printed. Not every setting option sets it.
                bool has_param_been_processed = false;
                bool run_gui = false;
                // Set by force, forceonly and resetlastchecked, and by jit or static when they
                // change the mode; it makes the second phase remove the stored last update and
                // last check times.
                bool clear_the_lastvalues = false;
                bool do_clear_all = false;

                try
                {
                    // The command line is echoed to the log unless it contains scan, is a bare
                    // version or build_version query, or carries the private key or a service
                    // password, so those values are not echoed. The scan test is an exact,
                    // case-sensitive match on whole arguments, while the key and password tests
                    // lower-case and trim each argument first.
                    bool command_line_is_being_logged = true;
                    if (args.Contains("scan"))
                    {
                        command_line_is_being_logged = false;
                    }
                    if ((args.Length == 1) && (args[0] == "version"))
                    {
                        command_line_is_being_logged = false;
                    }
                    if ((args.Length == 1) && (args[0] == "build_version"))
                    {
                        command_line_is_being_logged = false;
                    }
                    if (args.Any(arg => arg.ToLower().Trim() == "setdomainprivatekey"))
                    {
                        command_line_is_being_logged = false;
                    }
                    if (args.Any(arg => arg.ToLower().Trim() == "set_service_password"))
                    {
                        command_line_is_being_logged = false;
                    }
                    if (command_line_is_being_logged)
                    {
                        Log("command line: " + String.Join(" ", args), BasicLogger.LogLevels.Trace);
                    }

                    // Each argument is lower-cased and trimmed before matching, so INSTALL and
                    // install behave the same. Options that take a value read it with ++i, which
                    // also skips that value on the next pass; when no value follows they throw,
                    // which ends parsing. Settings are written to LocalDataStore at once, into
                    // whatever base category was last selected.
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (args[i].ToLower().Trim() == "install")
                        {
                            do_install = true;
                        }
                        else if (args[i].ToLower().Trim() == "installlamsonly" || args[i].ToLower().Trim() == "installlams" || args[i].ToLower().Trim() == "install_lams" || args[i].ToLower().Trim() == "installlapsonly" || args[i].ToLower().Trim() == "installlaps" || args[i].ToLower().Trim() == "install_laps")
                        {
                            // These aliases install the service and, working in the default
                            // category, mark the default instance as DoNotRun, but only when that
                            // category holds no values yet; an existing configuration is left set
                            // to run. The base category stays at the default afterwards, so later
                            // options on the same line land there.
                            do_install = true;
                            LocalDataStore.ResetBaseCategory();
                            // An empty list here means the default category has nothing stored,
                            // which is treated as a fresh setup.
                            if (LocalDataStore.GetStringNamesAndValues("").Count == 0)
                            {
                                LocalDataStore.SetStringValue("DoNotRun", "1");
                                Log("Default Unique User Instance set to NOT run", BasicLogger.LogLevels.Trace);
                                Log("", BasicLogger.LogLevels.Trace);
                            }
                            else
                            {
                                Log("Default Unique User Instance already has options set. Leaving it set to run.", BasicLogger.LogLevels.Trace);
                            }
                        }
                        else if (args[i].ToLower().Trim() == "uninstall")
                        {
                            do_uninstall = true;
                        }
                        else if (args[i].ToLower().Trim() == "start")
                        {
                            do_start = true;
                        }
                        else if (args[i].ToLower().Trim() == "stop")
                        {
                            do_stop = true;
                        }
                        else if (args[i].ToLower().Trim() == "update")
                        {
                            // update is a full reinstall: the second phase stops the service,
                            // uninstalls, installs and starts again. A stop that times out skips
                            // the rest, and a failed install skips the start.
                            do_stop = true;
                            do_uninstall = true;
                            do_install = true;
                            do_start = true;
                        }
                        else if (args[i].ToLower().Trim() == "cmdline")
                        {
                            run_cmdline = true;
                        }
                        else if (args[i].ToLower().Trim() == "help")
                        {
                            // Help only prints; parsing continues with the remaining arguments.
                            Help();
                        }
                        else if (args[i].ToLower().Trim() == "forceonly")
                        {
                            // forceonly stores the FORCE marker and clears the last-run times
                            // without touching the service, so the marker waits for the next scan
                            // to consume it.
                            clear_the_lastvalues = true;
                            LocalDataStore.SetStringValue("FORCE", "1");
                        }
                        else if (args[i].ToLower().Trim() == "force")
                        {
                            // force does the same and also restarts the service: it is stopped
                            // before, and started after, the last-run times are cleared.
                            do_stop = true;
                            clear_the_lastvalues = true;
                            LocalDataStore.SetStringValue("FORCE", "1");
                            do_start = true;
                        }
                        else if (args[i].ToLower().Trim() == "resetlastchecked")
                        {
                            clear_the_lastvalues = true;
                        }
                        else if (args[i].ToLower().Trim() == "scan")
                        {
                            // A scan runs one pass in this process and then exits. FORCE is
                            // one-shot: if force or forceonly stored it, this scan becomes a
                            // forced update, and the marker is removed either way so later scans
                            // run normally.
                            run_cmdline = true;
                            run_one_scan_and_exit = true;
                            if (LocalDataStore.GetStringValue("FORCE") == "1")
                            {
                                force_update_and_exit = true;
                            }
                            LocalDataStore.RemoveStringValue("FORCE");
                        }
                        else if (args[i].ToLower().Trim() == "instance")
                        {
                            // instance switches the base category to DomainService\<name> for
                            // every option after it. So instance Lab friendlyname Pc1 writes
                            // FriendlyName for Lab, while friendlyname Pc1 instance Lab writes it
                            // to the default category. Nothing checks that the instance already
                            // exists.
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {Instance} after " + args[i] + " on commandline");
                            }
                            string instance = args[++i];

                            LocalDataStore.SetBaseCategory($"DomainService\\{instance}");
                        }
                        else if (args[i].ToLower().Trim() == "removeshareduser")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {username} after " + args[i] + " on commandline");
                            }
                            var username = args[++i];

                            // Deletes the whole SharedUser\<name> category, with every option
                            // stored for that user, without asking for confirmation.
                            LocalDataStore.RemoveCategory($"SharedUser\\{username}");
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "removeinstance")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {Instance} after " + args[i] + " on commandline");
                            }
                            string instance = args[++i];

                            // Deletes the whole DomainService\<name> category, with every option
                            // stored for that instance, without asking for confirmation.
                            LocalDataStore.RemoveCategory($"DomainService\\{instance}");
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "reset_all")
                        {
                            // Only an answer of y, in either case, proceeds; anything else logs
                            // NOT CLEARING and changes nothing. On yes it removes the default
                            // category's values and the DomainService, SharedUser, tech and
                            // old_tech categories, then clears the private key.
                            Console.WriteLine("This is catastrophic and permanent. Are you sure? (y/n)");
                            if (Console.ReadLine().ToLower() == "y")
                            {
                                Log("Clearing EVERYTHING ...", BasicLogger.LogLevels.Trace);
                                LocalDataStore.RemoveCategoryValues("");
                                LocalDataStore.RemoveCategory("DomainService");
                                LocalDataStore.RemoveCategory("SharedUser");
                                LocalDataStore.RemoveCategory("tech");
                                LocalDataStore.RemoveCategory("old_tech");
                                Log("Clearing DomainPrivateKey ...", BasicLogger.LogLevels.Trace);
                                DomainKeyHelper kh = new DomainKeyHelper();
                                kh.DomainPrivateKey = "";

                                has_param_been_processed = true;
                            }
                            else
                            {
                                Log("NOT CLEARING", BasicLogger.LogLevels.Trace);
                            }

                        }
                        else if (args[i].ToLower().Trim() == "clientguid" || args[i].ToLower().Trim() == "clientid")
                        {
                            // Accepts the GUID with or without braces: one leading { and one
                            // trailing } are stripped before Guid.TryParse, so a braced GUID is
                            // stored bare. A value that fails to parse throws, naming the option
                            // through args[i - 1] because i already points at the value.
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {ClientGuid} after " + args[i] + " on commandline");
                            }
                            string guid = args[++i];
                            if (guid.StartsWith("{"))
                            {
                                guid = guid.Substring(1);
                            }
                            if (guid.EndsWith("}"))
                            {
                                guid = guid.Substring(0, guid.Length - 1);
                            }
                            // TryParse only validates; the stripped text itself is stored, so
                            // letter case is kept as typed.
                            if (!Guid.TryParse(guid, out _))
                            {
                                throw new System.Exception("Bad {ClientGuid} after " + args[i - 1] + " on commandline");
                            }
                            LocalDataStore.SetStringValue("ClientGuid", guid);
                            Log("ClientGUID set to " + guid, BasicLogger.LogLevels.Trace);
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "domainguid" || args[i].ToLower().Trim() == "domainid")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {DomainGuid} after " + args[i] + " on commandline");
                            }
                            string guid = args[++i];
                            if (guid.StartsWith("{"))
                            {
                                guid = guid.Substring(1);
                            }
                            if (guid.EndsWith("}"))
                            {
                                guid = guid.Substring(0, guid.Length - 1);
                            }
                            // reset is compared after brace stripping and in any case; it removes
                            // the stored DomainGuid and requests a stop. A real GUID is stored
                            // bare, as with clientguid. Neither branch sets
                            // has_param_been_processed.
                            if (guid.ToLower() == "reset")
                            {

                                LocalDataStore.RemoveStringValue("DomainGuid");
                                do_stop = true;
                            }
                            else if (!Guid.TryParse(guid, out _))
                            {
                                throw new System.Exception("Bad {DomainGuid} after " + args[i - 1] + " on commandline");
                            }
                            else
                            {
                                LocalDataStore.SetStringValue("DomainGuid", guid);
                            }

                        }
                        else if (args[i].ToLower().Trim() == "friendlyname")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {FriendlyName} after " + args[i] + " on commandline");
                            }
                            string name = args[++i];
                            // The name is trimmed before storing. friendlyname and rmmname have no
                            // reset keyword, so the word reset would be stored literally.
                            LocalDataStore.SetStringValue("FriendlyName", name.Trim());
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "rmmname")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {RmmName} after " + args[i] + " on commandline");
                            }
                            string name = args[++i];
                            LocalDataStore.SetStringValue("RmmName", name.Trim());
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "phone")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {phone} after " + args[i] + " on commandline");
                            }
                            string phone = args[++i];
                            // Only the exact lowercase word reset clears the phone number to an
                            // empty string; any other value is trimmed and stored.
                            if (phone == "reset")
                            {
                                LocalDataStore.SetStringValue("Phone", "");
                            }
                            else
                            {
                                LocalDataStore.SetStringValue("Phone", phone.Trim());
                            }
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "email")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {email} after " + args[i] + " on commandline");
                            }
                            string email = args[++i];
                            // Same rule as phone: exact lowercase reset empties the value,
                            // anything else is trimmed and stored.
                            if (email == "reset")
                            {
                                LocalDataStore.SetStringValue("Email", "");
                            }
                            else
                            {
                                LocalDataStore.SetStringValue("Email", email.Trim());
                            }
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "local")
                        {
                            // Accepted and logged as ignored with nothing stored, yet it still
                            // counts as a processed option, so the options notice prints.
                            Log("legacy option (" + args[i] + "), ignored", BasicLogger.LogLevels.Trace);
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "nonlocal")
                        {
                            Log("legacy option (" + args[i] + "), ignored", BasicLogger.LogLevels.Trace);
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "clearlocal")
                        {
                            Log("legacy option (" + args[i] + "), ignored", BasicLogger.LogLevels.Trace);
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "clearaccounttype")
                        {
                            // AccountType is removed rather than emptied, so the next run finds it
                            // absent.
                            Log("Clearing AccountType. Next run will update it with currently found value.", BasicLogger.LogLevels.Trace);
                            LocalDataStore.RemoveStringValue("AccountType");
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "justintime" || args[i].ToLower().Trim() == "jit")
                        {
                            // Switching to just-in-time mode forces an update and clears last-run
                            // times only when the stored mode is not already 1, including when it
                            // was never set. Repeating jit on a system already in that mode does
                            // not force a new update.
                            if (LocalDataStore.GetStringValue("JustInTime") != "1")
                            {
                                clear_the_lastvalues = true;
                                LocalDataStore.SetStringValue("FORCE", "1");
                            }
                            LocalDataStore.SetStringValue("JustInTime", "1");
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "static" || args[i].ToLower().Trim() == "notjit" || args[i].ToLower().Trim() == "notjustintime" || args[i].ToLower().Trim() == "managed")
                        {
                            // The opposite switch: these aliases store 0, forcing an update only
                            // when the stored mode was anything other than 0, unset included.
                            if (LocalDataStore.GetStringValue("JustInTime") != "0")
                            {
                                clear_the_lastvalues = true;
                                LocalDataStore.SetStringValue("FORCE", "1");
                            }
                            LocalDataStore.SetStringValue("JustInTime", "0");
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "spawnscan")
                        {
                            // spawnscan and directscan only flip the stored DirectScan flag
                            // between 0 and 1. They set no action flag, so the service is not
                            // restarted.
                            LocalDataStore.SetStringValue("DirectScan", "0");
                            Log("TelreriaDomainService scan style change will take effect on the next scan.", BasicLogger.LogLevels.Trace);
                        }
                        else if (args[i].ToLower().Trim() == "directscan")
                        {
                            LocalDataStore.SetStringValue("DirectScan", "1");
                            Log("TelreriaDomainService scan style change will take effect on the next scan.", BasicLogger.LogLevels.Trace);
                            Log("This type of scan has known issues and is NOT recommended", BasicLogger.LogLevels.Trace);
                        }
                        else if (args[i].ToLower().Trim() == "host" || args[i].ToLower().Trim() == "centralhostaddress")
                        {
                            // host updates Consts.CentralHostAddress in memory as well as in
                            // storage, so a scan later on the same command line uses the new
                            // address at once. reset, in any case, removes the stored value and
                            // restores the address captured at the start of Main.
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {host} after " + args[i] + " on commandline");
                            }
                            string host = args[++i];
                            if (host.ToLower() == "reset")
                            {
                                Consts.CentralHostAddress = defaulthost;
                                LocalDataStore.RemoveStringValue("CentralHostAddress");
                            }
                            else
                            {
                                Consts.CentralHostAddress = host;
                                LocalDataStore.SetStringValue("CentralHostAddress", Consts.CentralHostAddress);
                            }
                        }
                        else if (args[i].ToLower().Trim() == "domain")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {domain} after " + args[i] + " on commandline");
                            }
                            string domain = args[++i];
                            if (domain.ToLower() == "reset")
                            {
                                // reset empties Domain rather than removing it. Unlike most
                                // setting options, this one leaves has_param_been_processed unset.
                                LocalDataStore.SetStringValue("Domain", "");
                            }
                            else
                            {
                                LocalDataStore.SetStringValue("Domain", domain);
                            }
                        }
                        else if (args[i].ToLower().Trim() == "ou")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {OU} after " + args[i] + " on commandline");
                            }
                            string ou = args[++i];
                            // The OU must be a bare name, not a distinguished name. After spaces
                            // are removed and the text lower-cased, any = or , is rejected, so
                            // OU=Techs,DC=corp fails while Tech Accounts passes. The check runs
                            // before reset is tested; reset passes it.
                            string compact_ou = ou.Replace(" ", "").ToLower();
                            if (compact_ou.Contains("=") || compact_ou.Contains(",") || compact_ou.Contains("dc="))
                            {
                                throw new System.Exception("OU appears to be of the wrong format (" + ou + "). It should be the name of the OU to create or use. Please see the documentation for an example.");
                            }
                            if (ou.ToLower() == "reset")
                            {
                                LocalDataStore.SetStringValue("OU", "");
                            }
                            else
                            {
                                LocalDataStore.SetStringValue("OU", ou);
                            }
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "accountdescription")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {AccountDescription} after " + args[i] + " on commandline");
                            }
                            // accountdescription, username, displayname and company all store a
                            // format string as given, untrimmed. reset, in any case, stores an
                            // empty string.
                            string fmt = args[++i];
                            if (fmt.ToLower() == "reset")
                            {
                                LocalDataStore.SetStringValue("AccountDescription", "");
                            }
                            else
                            {
                                LocalDataStore.SetStringValue("AccountDescription", fmt);
                            }
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "username")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {UserNameFormat} after " + args[i] + " on commandline");
                            }
                            string fmt = args[++i];
                            if (fmt.ToLower() == "reset")
                            {
                                LocalDataStore.SetStringValue("UserName", "");
                            }
                            else
                            {
                                LocalDataStore.SetStringValue("UserName", fmt);
                            }
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "displayname")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {DisplayNameFormat} after " + args[i] + " on commandline");
                            }
                            string fmt = args[++i];
                            if (fmt.ToLower() == "reset")
                            {
                                LocalDataStore.SetStringValue("DisplayName", "");
                            }
                            else
                            {
                                LocalDataStore.SetStringValue("DisplayName", fmt);
                            }
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "company")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {CompanyFormat} after " + args[i] + " on commandline");
                            }
                            string fmt = args[++i];
                            if (fmt.ToLower() == "reset")
                            {
                                LocalDataStore.SetStringValue("Company", "");
                            }
                            else
                            {
                                LocalDataStore.SetStringValue("Company", fmt);
                            }
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "show")
                        {
                            // show prints every stored option across all categories: first the
                            // default category, then each DomainService instance, then each
                            // SharedUser. It leaves the base category at the default, so an
                            // instance or shareduser selected earlier on the line no longer
                            // applies to later options.
                            LocalDataStore.SetBaseCategory("");
                            Console.WriteLine("Current options:");
                            Console.WriteLine("");

                            Console.WriteLine("Options for default DomainService");
                            List<Tuple<string, string>> options = LocalDataStore.GetStringNamesAndValues("");
                            // The tuples sort by name and then by value. Each prints as (name,
                            // value), followed in parentheses by a date form whenever
                            // ConvertStringToDateTimeString returns a non-empty string for the
                            // value.
                            options.Sort();
                            foreach (Tuple<string, string> t in options)
                            {
                                string val = LocalDataStore.ConvertStringToDateTimeString(t.Item2);
                                Console.WriteLine("   " + t + ((val != "") ? " (" + val + ")" : ""));
                            }
                            // Only whether a private key is set is printed here, never the key; a
                            // fresh DomainKeyHelper is read for each category.
                            if (String.IsNullOrEmpty(new DomainKeyHelper().DomainPrivateKey))
                            {
                                Console.WriteLine("   DomainPrivateKey is NOT set");
                            }
                            else
                            {
                                Console.WriteLine("   DomainPrivateKey is set");
                            }
                            Console.WriteLine("End Instance options");
                            Console.WriteLine();

                            LocalDataStore.SetBaseCategory("DomainService");
                            // Under the DomainService base, GetCategories yields the instance
                            // names. Each one is then selected as DomainService\<name> so its own
                            // values can be listed.
                            List<string> categories = LocalDataStore.GetCategories("");
                            categories.Sort();
                            foreach (string category in categories)
                            {
                                Console.WriteLine("Options for DomainService Instance: " + category);
                                LocalDataStore.SetBaseCategory($"DomainService\\{category}");
                                List<Tuple<string, string>> options2 = LocalDataStore.GetStringNamesAndValues("");
                                options2.Sort();
                                foreach (Tuple<string, string> t in options2)
                                {
                                    string val = LocalDataStore.ConvertStringToDateTimeString(t.Item2);
                                    Console.WriteLine("   " + t + ((val != "") ? " (" + val + ")" : ""));
                                }
                                if (String.IsNullOrEmpty(new DomainKeyHelper().DomainPrivateKey))
                                {
                                    Console.WriteLine("   DomainPrivateKey is NOT set");
                                }
                                else
                                {
                                    Console.WriteLine("   DomainPrivateKey is set");
                                }
                                Console.WriteLine("End Instance options");
                                Console.WriteLine();
                            }
                            LocalDataStore.SetBaseCategory("SharedUser");
                            // The same walk for shared users, selecting SharedUser\<name> for each
                            // name found.
                            List<string> users = LocalDataStore.GetCategories("");
                            users.Sort();
                            foreach (string user in users)
                            {
                                Console.WriteLine("Options for SharedUser: " + user);
                                LocalDataStore.SetBaseCategory($"SharedUser\\{user}");
                                List<Tuple<string, string>> options3 = LocalDataStore.GetStringNamesAndValues("");
                                options3.Sort();
                                foreach (Tuple<string, string> t in options3)
                                {
                                    string val = LocalDataStore.ConvertStringToDateTimeString(t.Item2);
                                    Console.WriteLine("   " + t + ((val != "") ? " (" + val + ")" : ""));
                                }
                                if (String.IsNullOrEmpty(new DomainKeyHelper().DomainPrivateKey))
                                {
                                    Console.WriteLine("   DomainPrivateKey is NOT set");
                                }
                                else
                                {
                                    Console.WriteLine("   DomainPrivateKey is set");
                                }
                                Console.WriteLine("End SharedUser options");
                                Console.WriteLine();
                            }

                            Console.WriteLine("End of options");
                            LocalDataStore.SetBaseCategory("");
                        }
                        else if (args[i].ToLower().Trim() == "loglevel")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {loglevel} after " + args[i] + " on commandline");
                            }
                            string loglevel = args[++i];

                            // The level string is stored as given and re-read at once, so messages
                            // logged later in this run already use the new level.
                            LocalDataStore.SetStringValue("LogLevel", loglevel);
                            ServiceDS.RetrieveLogLevel();
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "delaytime")
                        {
                            // delaytime always throws. That ends parsing and cancels any stop,
                            // uninstall, install or start requested on the same line.
                            throw new System.Exception("DelayTime is not longer a supported option, nothing changed");
                        }
                        else if (args[i].ToLower().Trim() == "hourtorun")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {hourtorun} after " + args[i] + " on commandline");
                            }

                            string hourtorun = args[++i];
                            // Hours may be separated by commas, spaces or both, and each must be
                            // an integer from 0 to 23, or the whole option fails. For 2, 14 the
                            // split gives 2 and 14, both valid, and the original text 2, 14 is
                            // stored unchanged; 7,24 throws on 24.
                            string[] hours = hourtorun.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                            foreach (string hour in hours)
                            {
                                int temphour = 0;
                                if ((int.TryParse(hour, out temphour)))
                                {
                                    if ((temphour < 0) || (temphour >= 24))
                                    {
                                        throw new System.Exception(args[i - 1] + " outside acceptable range (0-23) on commandline");
                                    }
                                }
                                else
                                {
                                    throw new System.Exception("Bad {hourtorun} (" + hour + ") after " + args[i - 1] + " on commandline");
                                }
                            }
                            LocalDataStore.SetStringValue("HourToRun", hourtorun);
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "passwordlength")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {passwordlength} after " + args[i] + " on commandline");
                            }
                            string length = args[++i];
                            if (length == "reset")
                            {
                                LocalDataStore.SetStringValue("PasswordLength", "");
                            }
                            else
                            {
                                int ilength = 0;
                                if ((int.TryParse(length, out ilength)))
                                {
                                    // Lengths from 8 to 128 inclusive are stored as the original
                                    // text, and values outside that range throw. reset, matched
                                    // exactly in lowercase, stores an empty string.
                                    if ((ilength >= 8) && (ilength <= 128))
                                    {
                                        LocalDataStore.SetStringValue("PasswordLength", length);
                                    }
                                    else
                                    {
                                        throw new System.Exception(args[i - 1] + " outside acceptable range (8-128) on commandline");
                                    }
                                }
                            }
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "passwordwordcount")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {wordcount} after " + args[i] + " on commandline");
                            }
                            string count = args[++i];
                            if (count == "reset")
                            {
                                LocalDataStore.SetStringValue("PasswordWordCount", "");
                            }
                            else
                            {
                                int icount = 0;
                                if ((int.TryParse(count, out icount)))
                                {
                                    // A word count from 2 to 20 also switches PasswordStyle to
                                    // word, so setting the count alone selects word-list
                                    // passwords; 1 or 21 throw.
                                    if ((icount >= 2) && (icount <= 20))
                                    {
                                        LocalDataStore.SetStringValue("PasswordWordCount", count);
                                        LocalDataStore.SetStringValue("PasswordStyle", "word");
                                    }
                                    else
                                    {
                                        throw new System.Exception(args[i - 1] + " outside acceptable range (2-20) on commandline");
                                    }
                                }
                            }
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "usewordlistpassword")
                        {
                            // The three style options each overwrite PasswordStyle with word,
                            // random or default, so the last one on the line wins.
                            LocalDataStore.SetStringValue("PasswordStyle", "word");
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "userandompassword")
                        {
                            LocalDataStore.SetStringValue("PasswordStyle", "random");
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "usedefaultpassword")
                        {
                            LocalDataStore.SetStringValue("PasswordStyle", "default");
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "forceshortnames")
                        {
                            // ForceShortNames is turned off by storing an empty string, not by
                            // removing the value.
                            LocalDataStore.SetStringValue("ForceShortNames", "1");
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "allowlongnames")
                        {
                            LocalDataStore.SetStringValue("ForceShortNames", "");
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "runaftermiss")
                        {
                            // RunAfterMiss is 1 for runaftermiss and 0 for runinwindow. shareduser
                            // writes 1 for a user only while the value is still unset.
                            LocalDataStore.SetStringValue("RunAfterMiss", "1");
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "runinwindow")
                        {
                            LocalDataStore.SetStringValue("RunAfterMiss", "0");
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "version")
                        {
                            // With no recorded last-run version, or a matching one, only the bare
                            // version is printed. When they differ, both are printed so the
                            // mismatch is visible. build_version always prints just the bare
                            // version.
                            string current_version = Consts.Version;
                            string previous_version = LocalDataStore.GetStringValue("Version");
                            if ((previous_version == "") || (previous_version == current_version))
                            {
                                Console.WriteLine(Consts.Version);
                            }
                            else
                            {
                                Console.WriteLine("This executable is version: " + Consts.Version);
                                Console.WriteLine("The last run was version: " + ((previous_version == "") ? " unknown " : previous_version));
                            }
                        }
                        else if (args[i].ToLower().Trim() == "build_version")
                        {
                            Console.WriteLine(Consts.Version);
                        }
                        else if (args[i].ToLower().Trim() == "gui")
                        {
                            run_gui = true;
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "hideonloginscreen")
                        {
                            // HideUserNamesOnLogin is 1 for hideonloginscreen and 0 for
                            // showonloginscreen, written to the current base category.
                            LocalDataStore.SetStringValue("HideUserNamesOnLogin", "1");
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "showonloginscreen")
                        {
                            LocalDataStore.SetStringValue("HideUserNamesOnLogin", "0");
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "shareduser")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {username} after " + args[i] + " on commandline");
                            }
                            // The user name is trimmed, and stored SharedUser names are normalised
                            // by FixSpacingInNames before the base category moves to
                            // SharedUser\<name>. It stays there for the rest of the command line,
                            // and UserName is rewritten on every call.
                            string username = args[++i].Trim();

                            LocalDataStore.FixSpacingInNames("SharedUser");

                            LocalDataStore.SetBaseCategory($"SharedUser\\{username}");
                            LocalDataStore.SetStringValue("UserName", username);
                            if (LocalDataStore.GetStringValue("RunAfterMiss") == "")
                            {
                                LocalDataStore.SetStringValue("RunAfterMiss", "1");
                            }
                            // The account lookup happens only while ExistanceConfirmed is empty. A
                            // found account records Yes and is not checked again until the value
                            // is cleared, as sysprep does. A missing account is logged as fatal
                            // and leaves the value empty, so the next shareduser call checks
                            // again.
                            if (LocalDataStore.GetStringValue("ExistanceConfirmed") == "")
                            {
                                // The SharedUser is built with an empty tech list only to ask
                                // whether the account exists.
                                SharedUser user = new SharedUser(username, new List<Tech>());
                                if (user.UserExists())
                                {
                                    LocalDataStore.SetStringValue("ExistanceConfirmed", "Yes");
                                    Log("Found user (" + username + ")", BasicLogger.LogLevels.Trace);
                                }
                                else
                                {
                                    Log("ERROR: User (" + username + ") does not exist. No account will be controled by this shareduser instance", BasicLogger.LogLevels.Fatal);
                                }
                            }
                        }
                        else if (args[i].ToLower().Trim() == "donotrun")
                        {
                            // DoNotRun is written to the current base category, so instance Lab
                            // donotrun stops only that instance. An empty base category is
                            // labelled Default Unique User in the log.
                            LocalDataStore.SetStringValue("DoNotRun", "1");
                            string instance = LocalDataStore.GetBaseCategory();
                            if (instance == "")
                            {
                                instance = "Default Unique User";
                            }
                            Log("Instance (" + instance + ") set to NOT run", BasicLogger.LogLevels.Trace);
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "dorun")
                        {
                            LocalDataStore.SetStringValue("DoNotRun", "0");
                            string instance = LocalDataStore.GetBaseCategory();
                            if (instance == "")
                            {
                                instance = "Default Unique User";
                            }
                            Log("Instance (" + instance + ") set to run", BasicLogger.LogLevels.Trace);
                            has_param_been_processed = true;
                        }

                        else if (args[i].ToLower().Trim() == "lamsonly")
                        {
                            // lamsonly always targets the default category. It remembers the
                            // current base category, writes DoNotRun to the default, then restores
                            // the remembered one, so an instance selected earlier still applies to
                            // later options.
                            string category = LocalDataStore.GetBaseCategory();

                            LocalDataStore.ResetBaseCategory();
                            LocalDataStore.SetStringValue("DoNotRun", "1");
                            Log("Instance (Default Unique User) set to NOT run, other instances will still run", BasicLogger.LogLevels.Trace);

                            LocalDataStore.SetBaseCategory(category);
                        }
                        else if (args[i].ToLower().Trim() == "noargisservice")
                        {
                            // NoArgIsService makes a launch without arguments run as the service
                            // even from an interactive session. checkargsforservice removes it,
                            // returning to the Environment.UserInteractive test.
                            LocalDataStore.SetStringValue("NoArgIsService", "1");
                        }
                        else if (args[i].ToLower().Trim() == "checkargsforservice")
                        {
                            LocalDataStore.RemoveStringValue("NoArgIsService");
                        }
                        else if (args[i].ToLower().Trim() == "autologon")
                        {
                            // autologon stores 1, and removeautologon stores 0 rather than
                            // removing the value.
                            LocalDataStore.SetStringValue("AutoLogon", "1");
                        }
                        else if (args[i].ToLower().Trim() == "removeautologon")
                        {
                            LocalDataStore.SetStringValue("AutoLogon", "0");
                        }
                        else if (args[i].ToLower().Trim() == "servicename")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {servicename} after " + args[i] + " on commandline");
                            }
                            string name = args[++i];
                            // ServiceName is stored as given. StartMe and StopMe here do not read
                            // it; they always address one fixed service name.
                            LocalDataStore.SetStringValue("ServiceName", name);
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "removeservicename")
                        {
                            LocalDataStore.RemoveStringValue("ServiceName");
                        }
                        else if (args[i].ToLower().Trim() == "showdomainprivatekey")
                        {
                            // Prints the stored private key between two dashed lines on the
                            // console.
                            DomainKeyHelper kh = new DomainKeyHelper();
                            Console.WriteLine("DomainPrivateKey:");
                            Console.WriteLine("-----");
                            Console.WriteLine(kh.DomainPrivateKey);
                            Console.WriteLine("-----");
                        }
                        else if (args[i].ToLower().Trim() == "setdomainprivatekey")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {key} after " + args[i] + " on commandline");
                            }
                            // The key is taken verbatim from the next argument. Only a fixed
                            // message is logged, and the command-line echo is suppressed whenever
                            // this option appears.
                            string key = args[++i];

                            Log("Setting DomainPrivateKey ...", BasicLogger.LogLevels.Trace);
                            DomainKeyHelper kh = new DomainKeyHelper();
                            kh.DomainPrivateKey = key;
                        }
                        else if (args[i].ToLower().Trim() == "export" || args[i].ToLower().Trim() == "import")
                        {
                        }
                        else if (args[i].ToLower().Trim() == "clearmsdssupportedencryptiontypes")
                        {
                            // Clearing stores an empty string. The set option below stores the
                            // next argument as given, with no check, and logs it.
                            LocalDataStore.SetStringValue("msDSSupportedEncryptionTypes", "");
                            Log("Cleared msDSSupportedEncryptionTypes", BasicLogger.LogLevels.Trace);
                        }
                        else if (args[i].ToLower().Trim() == "setmsdssupportedencryptiontypes")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {password} after " + args[i] + " on commandline");
                            }
                            string value = args[++i];

                            LocalDataStore.SetStringValue("msDSSupportedEncryptionTypes", value);
                            Log("Set msDSSupportedEncryptionTypes to " + value, BasicLogger.LogLevels.Trace);
                        }
                        else if (args[i].ToLower().Trim() == "agentgroup")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {agentgroup} after " + args[i] + " on commandline");
                            }
                            // agentgroup, leaf and guaranteedright share one shape: the exact
                            // lowercase word reset stores an empty string, and anything else is
                            // trimmed and stored.
                            string name = args[++i];
                            if (name == "reset")
                            {
                                LocalDataStore.SetStringValue("AgentGroup", "");
                            }
                            else
                            {
                                LocalDataStore.SetStringValue("AgentGroup", name.Trim());
                            }
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "leaf")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {path} after " + args[i] + " on commandline");
                            }
                            string path = args[++i];
                            if (path == "reset")
                            {
                                LocalDataStore.SetStringValue("Leaf", "");
                            }
                            else
                            {
                                LocalDataStore.SetStringValue("Leaf", path.Trim());
                            }
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "guaranteedright")
                        {
                            if (args.Length <= i + 1)
                            {
                                throw new System.Exception("Missing {key} after " + args[i] + " on commandline");
                            }
                            string groups = args[++i];
                            if (groups == "reset")
                            {
                                LocalDataStore.SetStringValue("GuaranteedRight", "");
                            }
                            else
                            {
                                LocalDataStore.SetStringValue("GuaranteedRight", groups.Trim());
                            }
                            has_param_been_processed = true;
                        }
                        else if (args[i].ToLower().Trim() == "sysprep")
                        {
                            // sysprep stops the service before touching settings but does not act
                            // on whether the stop succeeded. It then walks the same categories as
                            // show, removing DomainGuid and clearing the private key in each; for
                            // shared users it also removes ExistanceConfirmed. The base category
                            // ends at the default.
                            StopMe();

                            LocalDataStore.SetBaseCategory("");
                            Console.WriteLine("SysPrepping:");
                            Console.WriteLine();

                            Console.WriteLine("sysprep for default DomainService");
                            LocalDataStore.RemoveStringValue("DomainGuid");
                            DomainKeyHelper kh = new DomainKeyHelper();
                            kh.DomainPrivateKey = "";
                            Console.WriteLine("End Instance sysprep");
                            Console.WriteLine();

                            LocalDataStore.SetBaseCategory("DomainService");
                            List<string> categories = LocalDataStore.GetCategories("");
                            categories.Sort();
                            foreach (string category in categories)
                            {
                                Console.WriteLine("sysprep for DomainService Instance: " + category);
                                LocalDataStore.SetBaseCategory($"DomainService\\{category}");
                                LocalDataStore.RemoveStringValue("DomainGuid");
                                DomainKeyHelper kh2 = new DomainKeyHelper();
                                kh2.DomainPrivateKey = "";
                                Console.WriteLine("End Instance sysprep");
                                Console.WriteLine();
                            }
                            LocalDataStore.SetBaseCategory("SharedUser");
                            List<string> users = LocalDataStore.GetCategories("");
                            users.Sort();
                            foreach (string user in users)
                            {
                                Console.WriteLine("sysprep for SharedUser: " + user);
                                LocalDataStore.SetBaseCategory($"SharedUser\\{user}");
                                LocalDataStore.RemoveStringValue("ExistanceConfirmed");
                                LocalDataStore.RemoveStringValue("DomainGuid");
                                DomainKeyHelper kh2 = new DomainKeyHelper();
                                kh2.DomainPrivateKey = "";
                                Console.WriteLine("End SharedUser sysprep");
                                Console.WriteLine();
                            }
                            Console.WriteLine("End of sysprep");
                            LocalDataStore.SetBaseCategory("");
                        }
                        else
                        {
                            // Any unrecognised argument throws, ending parsing; options before it
                            // have already been stored.
                            throw new System.Exception("Invalid commandline parameter \"" + args[i] + "\"");
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Settings written before the failure stay written. clear_the_lastvalues,
                    // run_cmdline, run_gui and has_param_been_processed keep their values, so the
                    // rest of the second phase still runs. For friendlyname Pc1 bogus,
                    // FriendlyName is stored, the error is logged, and the options notice is still
                    // printed.
                    Log("Error:" + ex.Message, BasicLogger.LogLevels.Fatal);
                    // a command line with an error does not stop, uninstall, install or start the service
                    do_stop = false;
                    do_uninstall = false;
                    do_install = false;
                    do_start = false;
                }
                try
                {
                    // StopMe returns false only when the stop times out, so a service that is
                    // missing or already stopped lets the sequence continue.
                    if (do_stop && !StopMe())
                    {
                        // the service is still running, so it is neither reinstalled nor started
                        do_uninstall = false;
                        do_install = false;
                        do_start = false;
                    }
                    // Uninstall runs whenever it was requested and stopping did not time out. Its
                    // result is not checked, so a failed uninstall does not prevent the install.
                    if (do_uninstall)
                    {
                        UninstallMe();
                    }

                    // Run times are cleared between uninstall and install, in the base category
                    // the last option left selected.
                    if (clear_the_lastvalues)
                    {
                        LocalDataStore.RemoveDateTimeValue("LastUpdateRunTime");
                        LocalDataStore.RemoveDateTimeValue("LastCheckRunTime");
                    }
                    // A failed install cancels the start; InstallMe has already logged the reason.
                    if (do_install && !InstallMe())
                    {
                        do_start = false;
                    }
                    if (do_start)
                    {
                        StartMe();
                    }
                    // A requested scan runs after any restart, inside this process, and this call
                    // blocks until Runner returns.
                    if (run_cmdline)
                    {
                        CmdLineMain(force_update_and_exit, run_one_scan_and_exit);
                    }
                    if (run_gui)
                    {
                        // The GUI runs after any scan and blocks until its window closes.
                        CallGUI();
                    }
                    if (do_clear_all)
                    {
                        ClearAllLastRuns();
                    }
                    if (has_param_been_processed)
                    {
                        // Only the base category selected at the end of parsing has its
                        // LastCheckRunTime removed here.
                        LocalDataStore.RemoveDateTimeValue("LastCheckRunTime");
                        Console.WriteLine("Options changes can take up to 1 hour to be applied and for tech account changes to occur.");
                        Console.WriteLine("Some options changes are only applied once a day.");
                    }
                }
                catch (System.Exception ex)
                {
                    // Errors in this phase go to the console with the full exception text rather
                    // than to the log, unlike parsing errors.
                    Console.WriteLine("Error: " + ex.ToString());
                }
            }
            else
            {
                // Reached with no arguments, or when the first argument is shorter than two
                // characters.
                bool is_user_interactive = Environment.UserInteractive;
                bool is_no_arg_service = (LocalDataStore.GetStringValue("NoArgIsService") == "1");

                try
                {
                    // The service control manager launches the process non-interactively, so that
                    // case always runs the service. An interactive launch runs it only when
                    // NoArgIsService is 1, and otherwise just prints help.
                    if (is_no_arg_service || !is_user_interactive)
                    {
                        ServiceBase.Run(
                            new ServiceBase[]
                            {
                                new ServiceDS()
                            }
                        );
                    }
                    else
                    {
                        Help();
                    }
                }
                catch (System.Exception ex)
                {
                    Console.WriteLine("Error: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Prints only the executable path and a pointer to external documentation; no options are
        /// listed.
        /// </summary>
        private static void Help()
        {
            Console.WriteLine(_exePath);
            Console.WriteLine("Complete documentation is available on https://docs.example");
        }

        /// <summary>
        /// Runs the .NET installer classes in this executable, as installutil would, and then adds
        /// the watchdog scheduled task. If either step throws, the error is logged as fatal and
        /// false is returned. So a service that installed but whose task could not be created still
        /// reports failure, and Main does not start it.
        /// </summary>
        public static bool InstallMe()
        {
            try
            {
                ManagedInstallerClass.InstallHelper(new string[] { _exePath });

                // adds the watchdog scheduled task
                Telreria.ServiceHelper sh = new Telreria.ServiceHelper("TelreriaDomainService", ServiceDS.BasicLogger);
                sh.CreateWatchDogScheduledTask();

            }
            catch (System.Exception ex)
            {
                Log("Error installing service: " + ex.Message, BasicLogger.LogLevels.Fatal);
                return false;
            }
            return true;

        }

        /// <summary>
        /// Creates a WPF Application and runs its message loop with DomainServiceGUI as the main
        /// window. This needs the STA thread Main provides and blocks until the window closes.
        /// </summary>
        public static void CallGUI()
        {
            Application app = new Application();
            app.Run(new DomainServiceGUI());
        }

        /// <summary>
        /// Deletes the watchdog task first, ignoring any failure so a missing task does not block
        /// the uninstall, then runs the installers with /u. Returns false only if that uninstall
        /// throws.
        /// </summary>
        public static bool UninstallMe()
        {
            try
            {
                // removes the watchdog scheduled task
                Telreria.ServiceHelper sh = new Telreria.ServiceHelper("TelreriaDomainService", ServiceDS.BasicLogger);
                sh.DeleteWatchDogScheduledTask();
            }
            catch
            {
            }

            try
            {
                ManagedInstallerClass.InstallHelper(new string[] { "/u", _exePath });
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts the fixed-name service if it is not already running and waits up to five seconds
        /// for Running. Any failure, including that wait timing out, lands in the catch and prints
        /// the not-installed message. The controller is disposed in every case.
        /// </summary>
        public static void StartMe()
        {
            ServiceController service = new ServiceController("TelreriaDomainService");
            try
            {
                // Checking Status first avoids calling Start on a running service, which
                // ServiceController rejects with an exception.
                if (service.Status != ServiceControllerStatus.Running)
                {
                    Console.WriteLine("Starting: " + service.ServiceName);
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 5));
                }
                Console.WriteLine("Service status: " + service.Status.ToString());
            }
            catch
            {
                Console.WriteLine("Unable to start service, probably because it is not installed.");
            }
            finally
            {
                service.Dispose();
            }
        }

        /// <summary>
        /// Stops the service unless it is already stopped, waiting up to five seconds. Only a
        /// timeout returns false, which makes Main skip uninstall, install and start. Any other
        /// failure, such as a missing service, prints a message and returns true so the rest can go
        /// on.
        /// </summary>
        public static bool StopMe()
        {
            ServiceController service = new ServiceController("TelreriaDomainService");
            try
            {
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    Console.WriteLine("Stopping: " + service.ServiceName);
                    service.Stop();
                    // A TimeoutException from this wait is what the first catch turns into false.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 5));
                }
                Console.WriteLine("Service status: " + service.Status.ToString());
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                Console.WriteLine("Service did not stop in time: " + service.ServiceName);
                return false;
            }
            catch
            {
                Console.WriteLine("Unable to stop service, probably because it is not installed.");
            }
            finally
            {
                service.Dispose();
            }
            return true;
        }

        /// <summary>
        /// Removes LastUpdateRunTime and LastCheckRunTime from the default category, each
        /// DomainService instance and each SharedUser, walking them in the same order as show.
        /// </summary>
        public static void ClearAllLastRuns()
        {
            LocalDataStore.SetBaseCategory("");
            LocalDataStore.RemoveStringValue("LastUpdateRunTime");
            LocalDataStore.RemoveStringValue("LastCheckRunTime");
            LocalDataStore.SetBaseCategory("DomainService");
            List<string> categories = LocalDataStore.GetCategories("");
            categories.Sort();
            foreach (string category in categories)
            {
                LocalDataStore.SetBaseCategory($"DomainService\\{category}");
                LocalDataStore.RemoveStringValue("LastUpdateRunTime");
                LocalDataStore.RemoveStringValue("LastCheckRunTime");
            }
            LocalDataStore.SetBaseCategory("SharedUser");
            List<string> users = LocalDataStore.GetCategories("");
            users.Sort();
            foreach (string user in users)
            {
                LocalDataStore.SetBaseCategory($"SharedUser\\{user}");
                LocalDataStore.RemoveStringValue("LastUpdateRunTime");
                LocalDataStore.RemoveStringValue("LastCheckRunTime");
            }
            // Ends at the default category, as show and sysprep do, so later reads and writes are
            // not left pointing at the last shared user.
            LocalDataStore.SetBaseCategory("");
        }
    }
}
