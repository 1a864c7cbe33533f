/*
 * Runs as a Windows service that registers this domain with a central host, sends it the locally
 * stored options, and creates, updates or deactivates accounts for the techs the host lists.
 * OnStart picks one of two worker threads from the stored DirectScan value. MainThread does the
 * work in this process and hands each pass to UniqueUserWork or SharedUserWork. RunnerThread
 * instead starts this same executable again for the base scan and for each stored SharedUser and
 * DomainService category, waiting for each in turn. The volatile run flag is shared by OnStop and
 * every worker loop and is what ends them; Runner lets a console launch do a single pass or run
 * until a key is pressed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using System.ServiceProcess;
using System.Configuration.Install;
using System.IO;
using System.Threading;
using System.Net.Http;
using Telreria;
using static Telreria.RESTData;
using Telreria.Shared.REST;
using Microsoft.Win32.TaskScheduler;

namespace DomainService
{
    /// <summary>
    /// Service whose single worker thread is chosen in OnStart and ended through the run flag; the
    /// logger is static so the static Log and RetrieveLogLevel helpers share it with every
    /// instance.
    /// </summary>
    public class ServiceDS : ServiceBase
    {
        /// <summary>
        /// Set only by Runner; makes MainThread treat the pass as due, force the defined-time
        /// update, and return after one pass.
        /// </summary>
        private bool force_update_and_exit = false;
        /// <summary>
        /// Set only by Runner; makes MainThread return after one pass without forcing the
        /// defined-time update.
        /// </summary>
        private bool run_one_scan_and_exit = false;

        public static BasicLogger BasicLogger { get; set; } = new BasicLogger("DomainService", BasicLogger.LogLevels.Trace, "", true);
        /// <summary>
        /// Written by OnStart and OnStop and read by the worker thread, hence volatile; clearing it
        /// is how every worker loop is told to end.
        /// </summary>
        private volatile bool run = true;
        private Thread thread = null;
        private IContainer components = null;

        public ServiceDS()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Console entry point. With either flag set, MainThread runs on the calling thread, run is
        /// still true, and the call returns after one pass. Otherwise it behaves like the service:
        /// start the worker, block until a key is pressed, then stop it.
        /// </summary>
        public void Runner(bool force_update_and_exit, bool run_one_scan_and_exit)
        {
            this.force_update_and_exit = force_update_and_exit;
            this.run_one_scan_and_exit = run_one_scan_and_exit;

            if (force_update_and_exit || run_one_scan_and_exit)
            {
                MainThread();
            }
            else
            {
                // OnStart never reads its arguments, so an empty array is enough.
                OnStart(new string[0]);
                Console.ReadKey();
                OnStop();
            }
        }

        protected override void OnStart(string[] args)
        {
            // Log level and retention are read first so the messages below already follow the
            // stored settings.
            RetrieveLogLevel();
            Log("Service Starting");

            // A second start stops the existing worker first, so at most one worker thread runs.
            if (thread != null)
                OnStop();
            string dirscan = LocalDataStore.GetStringValue("DirectScan");
            Log("DirectScan = " + (dirscan == null ? "null" : dirscan), BasicLogger.LogLevels.Error);
            // Only the exact string "1" selects the in-process MainThread; null, empty or any
            // other value selects RunnerThread, which launches child processes.
            if (dirscan == "1")
            {
                this.thread = new Thread(MainThread);
            }
            else
            {
                this.thread = new Thread(RunnerThread);
            }

            // Reset because an earlier OnStop, including the one just above, leaves it false.
            run = true;
            this.thread.Start();
            Log("Service Started");
        }

        protected override void OnStop()
        {
            Log("Service Stopping");

            // Cleared before interrupting, so the worker's catch blocks see run as false and end
            // quietly instead of logging or retrying.
            run = false;
            if (thread != null)
            {
                // Up to 20 attempts 100 ms apart, about two seconds in all. Interrupt throws
                // ThreadInterruptedException into a worker blocked in Sleep, Join or a wait such
                // as WaitForExit; the worker's catch blocks then see run false and fall out of
                // their loop.
                for (int i = 0; i < 20; ++i)
                {
                    if (thread.IsAlive)
                    {
                        thread.Interrupt();
                        Thread.Sleep(100);
                    }
                }
                // Abort is only reached if the worker is still alive after the interrupt attempts.
                if (thread.IsAlive)
                {
                    thread.Abort();
                }
                // Waits for the worker to end; then the field is cleared so OnStart can create a
                // fresh thread.
                thread.Join();
                thread = null;
            }
            Log("Service Stopped");
        }

        /// <summary>
        /// Starts a hidden copy of this executable with the given arguments and waits up to ten
        /// minutes for it. Returns true only when the child exited in time; a timeout kills the
        /// child and returns false, and an exception kills it if it was started. The process handle
        /// is disposed in every case.
        /// </summary>
        private bool RunAndWaitForExit(string args)
        {
            Process proc = null;
            bool process_exited = false;
            try
            {
                // The child is this same program, so the argument string selects which console
                // scan it performs.
                string process_path = System.Reflection.Assembly.GetExecutingAssembly().Location;
                ProcessStartInfo psi = new ProcessStartInfo(process_path, args);
                psi.WorkingDirectory = Path.GetDirectoryName(process_path);
                psi.ErrorDialog = false;
                // UseShellExecute must be false for CreateNoWindow to take effect and for the
                // executable to be started directly.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                proc = Process.Start(psi);
                // 10 * 60 * 1000 = 600000 ms, that is ten minutes per child process.
                process_exited = proc.WaitForExit(10 * 60 * 1000);
                if (!process_exited)
                {
                    Log("Killing scan because of timeout", BasicLogger.LogLevels.Fatal);
                    proc.Kill();
                }
            }
            catch (Exception ex)
            {
                // When run is false the exception is expected, usually the Interrupt sent by
                // OnStop, so it is not logged as a failure.
                if (run)
                {
                    process_exited = false;
                    Log("Error in RunnerThread: " + ex.ToString(), BasicLogger.LogLevels.Fatal);
                }
                // also when the service stops while it waits, so no scan outlives it
                if (proc != null)
                {
                    Log("Killing scan because of exception", BasicLogger.LogLevels.Fatal);
                    proc.Kill();
                }
            }
            finally
            {
                if (proc != null)
                {
                    // Dispose only releases this process's handle; killing the child is done by
                    // the branches above.
                    proc.Dispose();
                }
            }
            return process_exited;
        }

        /// <summary>
        /// Loop used when DirectScan is not "1": each pass runs the base scan, then one child per
        /// SharedUser category and one per DomainService category, strictly one after another, then
        /// pauses one minute. Child results are not checked; only an exception here triggers the
        /// 15-minute back-off.
        /// </summary>
        private void RunnerThread()
        {
            while (run)
            {
                bool process_failed = false;
                try
                {
                    // Re-read every pass so a changed LogLevel takes effect without restarting the
                    // service.
                    RetrieveLogLevel();
                    Log("Starting scan", BasicLogger.LogLevels.Trace);
                    RunAndWaitForExit("scan");
                    Log("Done with scan", BasicLogger.LogLevels.Trace);

                    // The base category set here determines which categories GetCategories lists
                    // next, so each foreach walks the entries under that base.
                    LocalDataStore.SetBaseCategory("SharedUser");
                    foreach (string su in LocalDataStore.GetCategories())
                    {
                        Log("Starting scan su " + su, BasicLogger.LogLevels.Trace);
                        // The category name is quoted so a name with spaces stays one argument;
                        // for a category Sales the child gets: shareduser "Sales" scan.
                        RunAndWaitForExit("shareduser \"" + su + "\" scan");
                        Log("Done with scan su " + su, BasicLogger.LogLevels.Trace);
                    }

                    // Switching the base again makes the second loop list DomainService entries
                    // instead of SharedUser ones.
                    LocalDataStore.SetBaseCategory("DomainService");
                    foreach (string ds in LocalDataStore.GetCategories())
                    {
                        Log("Starting scan ds " + ds, BasicLogger.LogLevels.Trace);
                        RunAndWaitForExit("instance \"" + ds + "\" scan");
                        Log("Done with scan ds " + ds, BasicLogger.LogLevels.Trace);
                    }

                    // One-minute pause between passes, skipped once a stop is requested.
                    var cycle = new TimeSpan(0, 1, 0);
                    if (run)
                        Thread.Sleep(cycle);
                }
                catch (Exception ex)
                {
                    // During a stop the interrupt surfaces here and is ignored, so process_failed
                    // stays false and no back-off wait starts.
                    if (run)
                    {
                        process_failed = true;
                        Log("Error in RunnerThread: " + ex.ToString(), BasicLogger.LogLevels.Fatal);
                    }
                }
                // After a real failure wait 15 minutes before the next pass; an Interrupt during
                // that sleep lands in the empty catch and the loop then ends because run is false.
                if (run && process_failed)
                {
                    try
                    {
                        Thread.Sleep(new TimeSpan(0, 15, 0));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// One pass of the in-process work, repeated every DelayMinutes while run is true. Each
        /// pass reads settings, ensures the domain is registered with the central host, decides
        /// from timestamps whether anything is due, posts domain info and options, works out
        /// whether a scheduled password update is due, and runs the unique-user or shared-user
        /// work. Several outcomes leave the loop for good rather than skipping a pass: DoNotRun, an
        /// error from GetMinutesSinceLastChange, and no work being due.
        /// </summary>
        private void MainThread()
        {
            // Starts true but is set to false before the hour checks on every pass that gets that
            // far, so only the schedule and the force flag decide it.
            bool ForceRun_WithDefinedTimes = true;
            bool failed = false;

            while (run)
            {
                failed = false;

                bool work_to_do = false;

                RetrieveLogLevel();

                // Returning ends the worker thread entirely, not just this pass; the service
                // itself stays started.
                if (LocalDataStore.GetStringValue("DoNotRun") == "1")
                {
                    Log("Not running", BasicLogger.LogLevels.Trace);
                    return;
                }

                // A stored host address overrides the default before CentralHost is built; null
                // and empty values leave it unchanged.
                var url = LocalDataStore.GetStringValue("CentralHostAddress");
                if (url != null && url != "")
                    Consts.CentralHostAddress = url;

                //force things if we are updating DC
                if (LocalDataStore.GetStringValue("Version") != Consts.Version)
                {
                    // The new version is stored at once, so only the first pass after a version
                    // change is forced by this check.
                    LocalDataStore.SetStringValue("Version", Consts.Version);
                    work_to_do = true;
                }

                // Mode comes from the base category prefix: SharedUser\ categories take the
                // shared-account path and every other category, including DomainService\ ones,
                // takes the unique-user path.
                bool IsSharedUser = LocalDataStore.GetBaseCategory().StartsWith(@"SharedUser\");
                bool UniqueUser = !IsSharedUser;
                Log("Running " + (IsSharedUser ? "RunSharedUser" : "RunUniqueUser") + " version " + Consts.Version + " on " + (Environment.Is64BitOperatingSystem?"x64":"x86"), BasicLogger.LogLevels.Trace);
                CentralHost centralHost = null;
                string clientGuid = "";
                string domainGuid = "";
                string domainPrivateKey = "";
                try
                {
                    //get clientguid
                    clientGuid = LocalDataStore.GetStringValue("", "ClientGuid", true);
                    // A missing ClientGuid terminates the whole process with exit code 1, not just
                    // this thread.
                    if (clientGuid == "" || clientGuid == null)
                    {
                        Log("ERROR: No ClientGuid. This must be set to run.", BasicLogger.LogLevels.Fatal);
                        Environment.Exit(1);
                    }
                    centralHost = new CentralHost(clientGuid);

                    Log("using host " + centralHost.BaseAddress.ToString(), BasicLogger.LogLevels.Trace);
                    // The address actually used is stored so the next pass starts from it.
                    LocalDataStore.SetStringValue("CentralHostAddress", centralHost.BaseAddress.ToString());

                    // An error from building CentralHost is only logged here; the calls below
                    // decide whether the pass fails.
                    if(centralHost.HasLastException())
                    {
                        centralHost.GetLastException(out System.Exception e, out DateTime _, out string _);
                        Log("Error in contacting " + centralHost.BaseAddress.ToString() + " " + e.ToString(), BasicLogger.LogLevels.Fatal);
                    }

                    //get domain guid
                    domainGuid = LocalDataStore.GetStringValue("DomainGuid");
                    // The stored private key is read before the branch so an existing key is kept
                    // when the DomainGuid already exists.
                    var kh = new DomainKeyHelper();
                    domainPrivateKey = kh.DomainPrivateKey;
                    RSA rsa = new RSA();
                    // First run for this domain: a new guid and 2048-bit key are registered with
                    // PostNew. Both are stored locally only after registration succeeds, so a
                    // failed registration throws and the next pass tries again with fresh values.
                    if (domainGuid == "" || domainGuid == null)
                    {
                        //DomainGuid NOT found, generate a new DomainGuid/Key, and communicate this to the central host
                        Log("DomainGuid NOT found", BasicLogger.LogLevels.Trace);
                        domainGuid = Guid.NewGuid().ToString(); //we are telling the central host this is our Guid
                        rsa.CreateKey(2048);

                        centralHost.DomainGuid = Guid.Parse(domainGuid);
                        centralHost.DomainPrivateKey = rsa.PrivateKey;

                        if (!centralHost.domain.PostNew().Success)
                        {
                            Log("Error registring Domain with CentralHost", BasicLogger.LogLevels.Fatal);
                            throw new Exception("Error registring Domain with CentralHost.");
                        }

                        //prepare for a new register if we get an exception after this
                        LocalDataStore.SetStringValue("DomainGuid", domainGuid);
                        // Saved both to the helper, which persists it, and to the local variable
                        // used for the rest of the pass.
                        kh.DomainPrivateKey = domainPrivateKey = rsa.PrivateKey;
                    }
                    // A known DomainGuid without a stored key gets a new local key; it is not
                    // re-registered with PostNew, and its public key reaches the host through
                    // PostInfo later in the pass.
                    if(string.IsNullOrEmpty(domainPrivateKey))
                    {
                        rsa.CreateKey(2048);
                        kh.DomainPrivateKey = domainPrivateKey = rsa.PrivateKey;
                    }
                    // Loading the chosen private key makes the derived public key match the key
                    // actually in use, whichever branch produced it.
                    rsa.PrivateKey = domainPrivateKey;
                    var domain_public_key = rsa.PublicKey;

                    centralHost.DomainGuid = Guid.Parse(domainGuid);
                    centralHost.DomainPrivateKey = domainPrivateKey;
                    // Clears errors left from construction or registration, so the check below
                    // reflects only GetMinutesSinceLastChange.
                    centralHost.ClearLastException();

                    //get time since last change so we know if we should contact server
                    int minutesSinceLastChange = centralHost.domain.GetMinutesSinceLastChange();
                    if (centralHost.HasLastException())
                    {
                        centralHost.GetLastException(out System.Exception ex, out DateTime _, out string _);
                        Log("Error contacting CentralHost: " + ex.ToString(), BasicLogger.LogLevels.Fatal);
                        // break leaves the while loop, so MainThread returns and this thread does
                        // no further passes.
                        break; //exit the infinite while loop b/c of error.
                    }
                    // The host reports minutes since its last change; work is due when that change
                    // is newer than the last local check. At 12:00 with 10 minutes reported, a
                    // last check at 11:45 gives 11:50 > 11:45 and work is due, while a last check
                    // at 11:55 does not.
                    var LastUpdateRunTime = LocalDataStore.GetDateTimeValue("LastUpdateRunTime");
                    var LastCheckRunTime = LocalDataStore.GetDateTimeValue("LastCheckRunTime");
                    var DelayTime = LocalDataStore.GetStringValue("DelayTime");
                    // Stored DelayTime is accepted only from 16 to 59 minutes: "30" gives 30, "15"
                    // or "60" log an error and give 45, and a non-numeric value silently keeps 45.
                    // With 45 minutes, a last check at 11:10 makes 12:00 due because 11:15 >=
                    // 11:10.
                    int DelayMinutes = 45;
                    if (!string.IsNullOrEmpty(DelayTime))
                    {
                        if (int.TryParse(DelayTime, out int parsedDelay))
                        {
                            DelayMinutes = parsedDelay;
                            if (DelayMinutes <= 15 || DelayMinutes >= 60)
                            {
                                Log("Invalid DelayTime found (" + DelayTime + "), defaulting to 45 minutes", BasicLogger.LogLevels.Error);
                                DelayMinutes = 45;
                            }
                        }
                    }
                    //if the central host thinks there has been a change since the last time we ran, run now
                    if (DateTime.Now.AddMinutes(-minutesSinceLastChange) > LastCheckRunTime)
                        work_to_do = true;

                    //if we are passed the delay time, run now
                    if (DateTime.Now.AddMinutes(-DelayMinutes) >= LastCheckRunTime)
                        work_to_do = true;

                    if (force_update_and_exit)
                        work_to_do = true;

                    // With nothing due, break leaves the while loop and MainThread returns instead
                    // of sleeping for another pass.
                    if (work_to_do == false)
                    {
                        Log("No reason to keep going, so we are stopping", BasicLogger.LogLevels.Trace);
                        break;
                    }

                    // Stamped before the work, so a pass that later fails still counts as a check
                    // for the timing tests above.
                    LocalDataStore.SetDateTimeValue("LastCheckRunTime", DateTime.Now);

                    // These static setups must run before User.AD_MachineAccount and
                    // User.AD_Domain are read below.
                    User.SetupStaticValues();
                    SharedUser.SetupStaticValues();

                    string UserName = LocalDataStore.GetStringValue("UserName");
                    // Combines the shared marker (empty for unique users) with either the
                    // local-machine or the domain marker.
                    string currentAccountType = (IsSharedUser ? Consts.AccountType.Shared : "") + (User.AD_MachineAccount ? Consts.AccountType.LocalMachine : Consts.AccountType.Domain) ;
                    string savedAccountType = LocalDataStore.GetStringValue("AccountType");
                    // The first pass records the account type; any later mismatch throws, so the
                    // pass fails rather than switching between shared and unique or machine and
                    // domain accounts.
                    if(currentAccountType != savedAccountType)
                    {
                        if (string.IsNullOrEmpty(savedAccountType))
                        {
                            Log("Saving AccountType as " + currentAccountType, BasicLogger.LogLevels.Trace);
                            LocalDataStore.SetStringValue("AccountType", currentAccountType);
                        }
                        else
                        {
                            throw new Exception("SavedAccountType (" + savedAccountType + ") does not match current AccountType (" + currentAccountType + ").");
                        }
                    }

                    // Builds the domain string posted to the host: for SharedUser it is the AD
                    // domain plus a backslash and UserName; for DomainService\Sales the substring
                    // starts at the backslash, giving the AD domain followed by \Sales.
                    var domain = User.AD_Domain;
                    var category = LocalDataStore.GetBaseCategory();
                    if (category.StartsWith(@"SharedUser\"))
                    {
                        if (UserName == null || UserName.Trim() == "")
                            throw new Exception("SharedUser " + category + " must have a \"SharedUser\" value set. Can't share an account for which we don't know the name.");
                        domain += @"\" + UserName;
                    }
                    if (category.StartsWith(@"DomainService\"))
                    {
                        // With no UserName stored, a default is stored from the category text
                        // after the first backslash, e.g. Sales.{user}.{company}; the local
                        // UserName variable keeps its old value for the rest of this pass.
                        if (UserName == null || UserName.Trim() == "")
                            if (string.IsNullOrEmpty(LocalDataStore.GetStringValue("UserName")))
                                LocalDataStore.SetStringValue("UserName", category.Substring(category.IndexOf(@"\") + 1).Trim() + @".{user}.{company}");
                        var name = category.Substring(category.IndexOf(@"\"));
                        domain += name;
                    }

                    //send domain information to centralhost
                    if (centralHost.domain.PostInfo(domain, Environment.MachineName, domain_public_key) == 0)
                        throw new System.Exception("Error posting information about Domain with CentralHost.");

                    // Stored before the options loop below, so the host receives it with the other
                    // options.
                    LocalDataStore.SetStringValue("CanForcePasswordRotation", "Yes");

                    //send central host our options
                    foreach(var pair in LocalDataStore.GetStringNamesAndValues(""))
                    {
                        // Every stored option is posted except bookkeeping and identity values;
                        // ThrowIfLastException after each post ends the pass at the first failed
                        // post.
                        if(pair.Item1 != "LastCheckRunTime" && pair.Item1 != "LastUpdateRunTime" && pair.Item1 != "DomainGuid" &&
                           pair.Item1 != "ClientGuid" && pair.Item1 != "CentralHostAddress" && pair.Item1 != "Version")
                        {
                            centralHost.domain.PostOption(pair.Item1, pair.Item2);
                            centralHost.ThrowIfLastException();
                        }
                    }

                    //get remote domain setup for wordlists
                    var domain_setup = centralHost.domain.GetSetup();
                    // Local password settings are applied onto the host's criteria here, before
                    // either work method builds a PasswordGenerator from them.
                    centralHost.domain.UpdatePasswordCriteriaFromOptions(domain_setup.PasswordCriteria,
                        LocalDataStore.GetStringValue("PasswordLength"),
                        LocalDataStore.GetStringValue("PasswordWordCount"),
                        LocalDataStore.GetStringValue("PasswordStyle"));

                    //do update?
                    ForceRun_WithDefinedTimes = false;
                    // HourToRun is a comma- or space-separated list of hours, defaulting to "0".
                    var HourToRun = LocalDataStore.GetStringValue("HourToRun");
                    if (string.IsNullOrEmpty(HourToRun))
                        HourToRun = "0";

                    // An entry that does not parse or lies outside 0 to 23 becomes hour 0, so "3,
                    // 25,x" yields 3, 0, 0.
                    List<int> HoursToRun = new List<int>();
                    foreach (var s in HourToRun.Split(new[]{',',' '}, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int hour = 0;
                        if (s != "")
                            if (int.TryParse(s, out int h))
                                if (h >= 0 && h < 24)
                                    hour = h;
                        HoursToRun.Add(hour);
                    }

                    var runafterMiss = LocalDataStore.GetStringValue("RunAfterMiss");

                    // Empty or yes-like values are normalised to "1"; any other value selects
                    // exact-hour mode below.
                    if (string.IsNullOrEmpty(runafterMiss) || Consts.IsStringYesOneTrue(runafterMiss))
                    {
                        runafterMiss = "1";
                    }

                    DateTime now = DateTime.Now;
                    // Catch-up mode runs if any listed hour has passed since the last update. With
                    // hours 2 and 14 and the last update yesterday, 09:00 triggers through hour 2.
                    // With the last update today at 03:00, 15:00 triggers through hour 14 but
                    // 13:00 does not.
                    foreach (var HourToRunInList in HoursToRun)
                    {
                        if (runafterMiss == "1")
                        {
                            if (now.Date != LastUpdateRunTime.Date)
                            {
                                //we didn't run today at all, and it is time to run and catchup
                                if (HourToRunInList <= now.Hour)
                                {
                                    ForceRun_WithDefinedTimes |= true;
                                }
                            }
                            else if (now.Date == LastUpdateRunTime.Date)
                            {
                                //We ran today, see if we missed a required hour
                                if (HourToRunInList > LastUpdateRunTime.Hour)
                                {
                                    if (HourToRunInList <= now.Hour)
                                    {
                                        ForceRun_WithDefinedTimes |= true;
                                    }
                                    else if (HourToRunInList > now.Hour)
                                    {
                                        //its not time to run yet
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without catch-up the update runs only during a listed hour itself
                            // and only if none has run yet today.
                            if (HourToRunInList == now.Hour)
                            {
                                if (now.Date != LastUpdateRunTime.Date)
                                {
                                    ForceRun_WithDefinedTimes = true; //just run one as needed
                                }
                            }
                        }
                    }

                    // A forced update always runs the scheduled update, whatever the hours say.
                    ForceRun_WithDefinedTimes |= force_update_and_exit;

                    // IsSharedUser and UniqueUser are complements, so exactly one of the two work
                    // methods runs.
                    if (UniqueUser)
                        UniqueUserWork(centralHost, ForceRun_WithDefinedTimes, domain_setup);

                    if (IsSharedUser)
                        SharedUserWork(centralHost, ForceRun_WithDefinedTimes, domain_setup);

                    // Advanced only when the scheduled update ran, so the hour checks measure from
                    // the last real update rather than the last check.
                    if (ForceRun_WithDefinedTimes)
                        LocalDataStore.SetDateTimeValue("LastUpdateRunTime", DateTime.Now);

                    Log("done", BasicLogger.LogLevels.Trace);
                    // Single-pass modes leave here after a successful pass.
                    if (force_update_and_exit || run_one_scan_and_exit)
                        break;
                    // An Interrupt during this sleep lands in the catch below, where run is false,
                    // so nothing is logged.
                    Thread.Sleep( new TimeSpan(0,DelayMinutes,0));
                }
                catch (Exception ex)
                {
                    // On failure all stored options are logged and the error is posted to the host
                    // when one was built; errors while reporting are ignored.
                    if (run)
                    {
                        string msg = "Error: MainThread : " + ex.ToString();
                        Log(msg, BasicLogger.LogLevels.Fatal);
                        try
                        {
                            Log("Current Options:", BasicLogger.LogLevels.Fatal);
                            foreach (var pair in LocalDataStore.GetStringNamesAndValues(""))
                                Log("  " + pair.Item1 + ": " + pair.Item2, BasicLogger.LogLevels.Fatal);
                            Log("End of options", BasicLogger.LogLevels.Fatal);
                            if(centralHost != null)
                                centralHost.domain.PostStatus(msg, true);
                        }
                        catch (Exception)
                        {
                        }
                        failed = true;
                    }
                }

                // Single-pass modes return even after a failure, skipping log maintenance and the
                // retry wait.
                if (force_update_and_exit || run_one_scan_and_exit)
                    return;

                // Log rotation, compression and cleanup run once per pass of the long-running
                // loop.
                BasicLogger.RotateLogs();
                BasicLogger.CompressOlderLogs();
                BasicLogger.DeleteOlderLogs();

                // A failed pass waits an extra 15 minutes before the next one.
                if (failed && run)
                {
                    try
                    {
                        Thread.Sleep(new TimeSpan(0, 15, 0));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Records under the tech category that this tech name was given this AD account name.
        /// </summary>
        private void SaveCreatedUserName(string username, string companyuniqueusername)
        {
            LocalDataStore.SetStringValue("tech", username, companyuniqueusername);
        }

        /// <summary>
        /// Moves an entry from tech to old_tech so GetCreatedUserNames still lists it; an entry
        /// with an empty value is dropped rather than moved.
        /// </summary>
        private void RemoveCreatedUserName(string username)
        {
            string tmp = LocalDataStore.GetStringValue("tech", username, false);
            LocalDataStore.RemoveStringValue("tech", username);
            if (tmp != "")
            {
                LocalDataStore.SetStringValue("old_tech", username, tmp);
            }
        }

        /// <summary>
        /// Returns (tech name, AD name) pairs from both categories, current entries first, followed
        /// by old ones.
        /// </summary>
        private List<Tuple<string, string>> GetCreatedUserNames()
        {
            var techs = LocalDataStore.GetStringNamesAndValues("tech");
            var old_techs = LocalDataStore.GetStringNamesAndValues("old_tech");
            techs.AddRange(old_techs);
            return techs;
        }

        /// <summary>
        /// Maintains one shared account for all listed techs. With just-in-time enabled, each tech
        /// is matched case-insensitively to a request by name: an active request for an active or
        /// already jit-enabled tech makes it jit_enable; otherwise an active tech becomes
        /// jit_disable and any other tech becomes disable.
        /// </summary>
        private void SharedUserWork(CentralHost centralHost, bool update, Telreria.RESTData.Domain domain_setup)
        {
            //get the techs we are supposed to manage
            List<Tech> techs = centralHost.tech.GetDomainSpecificList();
            centralHost.ThrowIfLastException();
            List<JITAccountRequestInfo> jitaccountrequestlist = null;
            if(User.JustInTime)
            {
                jitaccountrequestlist = centralHost.domain.GetJITAccountRequestList();
                centralHost.ThrowIfLastException();
                foreach (var tech in techs)
                {
                    JITAccountRequestInfo jitar = null;
                    foreach (var jitarloop in jitaccountrequestlist)
                    {
                        if (tech.Name.ToLower() == jitarloop.Username.ToLower())
                        {
                            jitar = jitarloop;
                            break;
                        }
                    }
                    if (jitar != null && jitar.Active)
                    {
                        if (tech.Status == Consts.TechStatus.active || tech.Status == Consts.AccountStatus.jit_enable)
                        {
                            tech.Status = Consts.AccountStatus.jit_enable;
                            continue;
                        }
                    }
                    if (tech.Status == Consts.TechStatus.active)
                        tech.Status = Consts.AccountStatus.jit_disable;
                    else
                        tech.Status = Consts.TechStatus.disable;
                }
            }

            //Some techs are requesting a rotation of the password
            bool ForceCurrentAccountUpdate = false;
            // A rotation request from any single tech forces an update of the shared account for
            // all of them.
            foreach (var t in techs)
            {
                ForceCurrentAccountUpdate |= t.ForcePasswordRotation;
            }

            //Password generator
            var pg = new PasswordGenerator(domain_setup.PasswordCriteria);

            //WordList from Central Host
            pg.GetWordList = centralHost.wordlist.GetList;
            pg.GetWordListHash = centralHost.wordlist.GetListHash;

            // The shared account is named by the host's setup and carries every tech; update
            // combines the schedule with any rotation request.
            var su = new SharedUser(domain_setup.UserName, techs);
            su.update = update | ForceCurrentAccountUpdate;
            su.pg = pg;

            su.UpdateUserAccount(centralHost);
        }

        /// <summary>
        /// Builds a User for each tech, rejects name collisions, then creates, updates or
        /// deactivates each account. Every account name it handles is removed from the list of
        /// earlier-created names; whatever remains is deactivated at the end, but only if the pass
        /// had no error, so an incomplete pass cannot remove accounts.
        /// </summary>
        private void UniqueUserWork(CentralHost centralHost, bool update, Telreria.RESTData.Domain domain_setup)
        {
            //get the techs we are supposed to manage
            List<Tech> techs = centralHost.tech.GetDomainSpecificList();
            centralHost.ThrowIfLastException();
            List<JITAccountRequestInfo> jitaccountrequestlist = null;
            // Same just-in-time status mapping as in SharedUserWork.
            if (User.JustInTime)
            {
                jitaccountrequestlist = centralHost.domain.GetJITAccountRequestList();
                centralHost.ThrowIfLastException();
                foreach (var tech in techs)
                {
                    JITAccountRequestInfo jitar = null;
                    foreach (var jitarloop in jitaccountrequestlist)
                    {
                        if (tech.Name.ToLower() == jitarloop.Username.ToLower())
                        {
                            jitar = jitarloop;
                            break;
                        }
                    }
                    if (jitar != null && jitar.Active)
                    {
                        if (tech.Status == Consts.TechStatus.active || tech.Status == Consts.AccountStatus.jit_enable)
                        {
                            tech.Status = Consts.AccountStatus.jit_enable;
                            continue;
                        }
                    }
                    if (tech.Status == Consts.TechStatus.active)
                        tech.Status = Consts.AccountStatus.jit_disable;
                    else
                        tech.Status = Consts.TechStatus.disable;
                }
            }

            //Password generator
            var pg = new PasswordGenerator(domain_setup.PasswordCriteria);

            //WordList from Central Host
            pg.GetWordList = centralHost.wordlist.GetList;
            pg.GetWordListHash = centralHost.wordlist.GetListHash;

            //AD Helper
            var adh = new ActiveDirectoryHelper();

            //List of user names we created under us - so we can delete old users that are no longer around
            List<Tuple<string, string>> user_names_created = GetCreatedUserNames();

            //Create users from techs
            bool has_error = false;
            List<User> users = new List<User>();
            // A tech whose User cannot be built is logged and left out, and the error blocks the
            // final deactivation step.
            foreach (var tech in techs)
            {
                try
                {
                    var user = new User(tech);
                    user.AD_OU = domain_setup.OU;
                    user.pg = pg;
                    user.adh = adh;
                    users.Add(user);
                }
                catch (Exception ex)
                {
                    Log(string.Format("Error with user setup (\"{0}\" first:\"{1}\" last:\"{2}\"): {3}", tech.Name, tech.FirstName, tech.LastName, ex), BasicLogger.LogLevels.Fatal);
                    has_error = true;
                }
            }

            //Are there uesr names that are identical?
            List<User> DeActiveDuplicateNames = new List<User>();
            // Every pair is compared both ways, so each colliding pair is recorded twice, which
            // Contains below tolerates. Inactive users whose name was built with null are left
            // out; both the full AD name and the 20-character short name must be unique across
            // different users.
            foreach (var u1 in users)
            {
                if (!u1.active && u1.AD_UserName_BuiltWithNull)
                    continue;
                foreach (var u2 in users)
                {
                    if (!u2.active && u2.AD_UserName_BuiltWithNull)
                        continue;
                    if (u1.AD_UserName == u2.AD_UserName && u1.user_name != u2.user_name)
                    {
                        string err = "Error: Username format string seems to have an error that results in non-unique short names for \"" + u1.user_name + "\" and \"" + u2.user_name + "\" as \"" + u1.AD_UserName + "\"";
                        centralHost.domain.PostStatus(err, true);
                        Log(err, BasicLogger.LogLevels.Fatal);
                        has_error = true;
                        DeActiveDuplicateNames.Add(u1);
                        DeActiveDuplicateNames.Add(u2);
                    }
                    else if (u1.AD_ShortUserName == u2.AD_ShortUserName && u1.user_name != u2.user_name)
                    {
                        string err = "Error: Username format string seems to have an error that results in non-unique short names (first 20 characters) for \"" + u1.user_name + "\" and \"" + u2.user_name + "\" as \"" + u1.AD_ShortUserName + "\"";
                        centralHost.domain.PostStatus(err, true);
                        Log(err, BasicLogger.LogLevels.Fatal);
                        has_error = true;
                        DeActiveDuplicateNames.Add(u1);
                        DeActiveDuplicateNames.Add(u2);
                    }
                }
                // A blank AD name is also treated as a collision and keeps that user out of the
                // update loop.
                if (u1.AD_UserName == "")
                {
                    Log("Username format string seems to have an error that results in a blank username for " + u1.user_name, BasicLogger.LogLevels.Fatal);
                    has_error = true;
                    DeActiveDuplicateNames.Add(u1);
                }
            }

            //Update the user accounts...create or destroy if needed
            foreach (var user in users)
            {
                try
                {
                    // Users with no name are skipped without touching any account.
                    if (user.user_name == "")
                    {
                        Log("Skipping user no name:\"" + user.user_name + "\" first:\"" + user.first_name + "\" last:\"" + user.last_name + "\"", BasicLogger.LogLevels.Error);
                        continue;
                    }
                    if (DeActiveDuplicateNames.Contains(user))
                    {
                        Log("Skipping user duplicate name:\"" + user.user_name + "\" first:\"" + user.first_name + "\" last:\"" + user.last_name + "\"", BasicLogger.LogLevels.Error);
                        continue;
                    }
                    if (user.active)
                    {
                        Log("Working on user:\"" + user.user_name + "\" first:\"" + user.first_name + "\" last:\"" + user.last_name + "\"", BasicLogger.LogLevels.Trace);
                        // An entry found in an older data section forces an update; the name
                        // mapping is saved and both the previous and current AD names are taken
                        // off the deletion list.
                        user.update = update || user.OlderDSDataStoreFound; //Update if user record was found in an older DC section
                        user.CreateOrUpdateUserAccount(centralHost);
                        user.VerifyActiveVsEnable();
                        SaveCreatedUserName(user.user_name, user.AD_UserName);
                        if (user.AD_PreviousUserName != "")
                            user_names_created.RemoveAll(x => x.Item2.ToLower() == user.AD_PreviousUserName.ToLower());
                        if (user.AD_UserName != "")
                            user_names_created.RemoveAll(x => x.Item2.ToLower() == user.AD_UserName.ToLower());
                        // The old entry keyed by the previous AD name is moved to old_tech, and
                        // list entries whose tech name equals it are dropped too.
                        if (user.OlderDSDataStoreFound)
                        {
                            RemoveCreatedUserName(user.AD_PreviousUserName);
                            user_names_created.RemoveAll(x => x.Item1.ToLower() == user.AD_PreviousUserName.ToLower());
                        }
                    }
                    else if (user.jit && !user.active)
                    {
                        // Inactive just-in-time users are handled by DeactivateJITUser, and their
                        // names are taken off the deletion list so the cleanup below does not
                        // handle them again.
                        Log("Deactivating jit user:\"" + user.AD_UserName + "\" user:\"" + user.user_name + "\" first:\"" + user.first_name + "\" last:\"" + user.last_name + "\"", BasicLogger.LogLevels.Trace);
                        user.update = update;
                        user.DeactivateJITUser(centralHost);
                        if (user.AD_PreviousUserName != "")
                            user_names_created.RemoveAll(x => x.Item2.ToLower() == user.AD_PreviousUserName.ToLower());
                        if (user.AD_UserName != "")
                            user_names_created.RemoveAll(x => x.Item2.ToLower() == user.AD_UserName.ToLower());
                    }
                    else
                    {
                        // Any other inactive user is deactivated directly and likewise removed
                        // from the deletion list.
                        Log("Deactivating user because they have been deactivated: " + user.AD_PreviousUserName + " user:\"" + user.user_name + "\" first:\"" + user.first_name + "\" last:\"" + user.last_name + "\"", BasicLogger.LogLevels.Verbose);
                        user.DeactivateUser(centralHost);
                        if (user.AD_PreviousUserName != "")
                            user_names_created.RemoveAll(x => x.Item2.ToLower() == user.AD_PreviousUserName.ToLower());
                        if (user.AD_UserName != "")
                            user_names_created.RemoveAll(x => x.Item2.ToLower() == user.AD_UserName.ToLower());
                    }
                    // An error recorded inside User also blocks the final deactivation step.
                    if (user.ErrorCreatingOrUpdating)
                        has_error = true;
                }
                catch (Exception ex)
                {
                    // A failure for one user is logged and posted, and the loop continues with the
                    // next user.
                    string err = "Error Creating/Deleting Account(\"" + user.user_name + "\" first:\"" + user.first_name + "\" last:\"" + user.last_name + "\"): " + ex.Message;
                    Log(err, BasicLogger.LogLevels.Fatal);
                    centralHost.domain.PostStatus(err, true);
                    has_error = true;
                }
            }

            //Delete no longer needed user accounts
            if (has_error)
            {
                // Any earlier error skips deactivation, so accounts are not removed because of a
                // user list that may be incomplete.
                Log("NOT Deactivating users because an error occured in creating accounts", BasicLogger.LogLevels.Error);
                return;
            }
            // Leftover names belong to accounts created earlier that match no current user; each
            // is deactivated by its AD name.
            foreach (var name in user_names_created)
            {
                try
                {
                    Log("Deactivating user because it was once created and is now unknown: " + name, BasicLogger.LogLevels.Verbose);
                    if (!adh.DeactivateUserAccount(name.Item2, pg))
                        throw new Exception("failure to deactivate account");
                    // Only after a successful deactivation is the tracking entry moved; a failure
                    // keeps it, so the next clean pass tries again.
                    RemoveCreatedUserName(name.Item1);
                }
                catch (Exception ex)
                {
                    string msg = string.Format("Error Deactivating Account ({0}): {1}", name, ex.Message);
                    Log(msg, BasicLogger.LogLevels.Fatal);
                    centralHost.domain.PostStatus(msg, true);
                }
            }
        }

        /// <summary>
        /// Applies the stored LogLevel when it is a non-numeric string; a numeric string, or a
        /// string mapping to Verbose, leaves the current level as it is. Retention settings are
        /// reset on every call.
        /// </summary>
        public static void RetrieveLogLevel()
        {
            var loglevel = LocalDataStore.GetStringValue("LogLevel");
            if (loglevel != "" && !int.TryParse(loglevel, out _))
            {
                var log_levels = BasicLogger.LogLevelFromString(loglevel);
                if (log_levels != BasicLogger.LogLevels.Verbose)
                    BasicLogger.CurrentLogLevel = log_levels;
            }

            // Logs stay uncompressed for 5 days and compressed for 90, with a file size limit of
            // 25000000.
            BasicLogger.DaysToKeepLogsUncompressed = 5;
            BasicLogger.DaysToKeepLogsCompressed = 90;
            BasicLogger.MaxLogFileSize = 25000000;
        }

        /// <summary>
        /// Shared logging helper; messages default to Trace level.
        /// </summary>
        public static void Log(string message, BasicLogger.LogLevels level = BasicLogger.LogLevels.Trace)
        {
            BasicLogger.Log(message, level, false);
        }

        /// <summary>
        /// Standard component disposal, then the ServiceBase cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName is how the service control manager identifies this service, so it must match
        /// the name the service is installed under.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "TelreriaDomainService";
        }
    }
}
