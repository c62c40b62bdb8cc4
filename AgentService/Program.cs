// The agent service's start: a console program standing in for the Windows service that loads AgentLibrary
// and, through CALSALORManager, the certificate component's SelroRen.dll and CALSALORJobsLibrary.dll.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AgentInstaller.Utils;
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;
using CALSALORJobsLibrary;
using Newtonsoft.Json.Linq;
using PmpSdk;
using SelroRen;

namespace AgentService
{
    /// <summary>
    /// The first argument picks the mode: installer, component, elevate, or by default the agent's
    /// polling loop.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // With no arguments, command is empty, so the default branch runs the agent loop with
            // a null install key.
            string command = args.Length > 0 ? args[0] : "";
            switch (command)
            {
                case "installer":
                    Installer.loadConfiguration();
                    if (!Installer.PerformPingTest())
                    {
                        Console.WriteLine("The server did not answer the ping test.");
                        return;
                    }
                    // A second argument, when given, replaces Config.authToken as the key sent to
                    // the server.
                    Console.WriteLine(Installer.InstallAgent(Config.servername, Config.serverport, args.Length > 1 ? args[1] : Config.authToken, Config.orgkey, Config.username, "InstallAgent", Config.agentId));
                    break;
                case "component":
                    // The JSON is read from the program's base directory. A missing file or a
                    // missing meagent key throws here, and nothing catches it.
                    JObject data = JObject.Parse(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "CALSALORData.json"));
                    JobHandler.CALSALORStart((JObject)data["meagent"]["configuration"]);
                    break;
                case "elevate":
                    RegistryUtils.GetInstallationPathinRegistry();
                    AgentUtil.LoadAgentConf();
                    // This mode needs args[1]; "elevate" alone throws IndexOutOfRangeException.
                    Console.WriteLine(ElevateTrayUtil.ElevateUserJob(args[1]));
                    break;
                default:
                    // "--once" anywhere means a single cycle, and the first other argument is the
                    // install key. For example, "abc --once" gives once=true and key "abc", while
                    // "--once" alone gives a null key.
                    RunAgent(args.Contains("--once"), args.FirstOrDefault(arg => arg != "--once"));
                    break;
            }
        }

        private static void RunAgent(bool once, string installKey)
        {
            RegistryUtils.GetInstallationPathinRegistry();
            AgentUtil.LoadAgentConf();
            // TrimEnd drops the trailing separator, so a base directory of C:\Agent\ becomes
            // C:\Agent.
            CALSALORManager.CALSALORFilesDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // Registration is tried only when the loaded conf holds no agent id, so an already
            // registered agent skips it.
            if (string.IsNullOrEmpty(AgentDetails.AgentID))
            {
                InstallationData.InstallationKey = installKey;
                PMPResponse registration = ServerUtilsWithJSONResponse.RegisterAgent(installKey);
                // A failed or missing response passes null, and AddAgentValuesInRegistry refuses
                // null, so nothing is stored.
                KeyValuePair<bool, StringBuilder> stored = RegistryUtils.AddAgentValuesInRegistry(new StringBuilder(), registration != null && registration.IsSuccess ? (JObject)registration.details : null);
                // Prints the server's message when the server reported failure; otherwise it
                // prints the text the store step wrote.
                Console.WriteLine(registration != null && !registration.IsSuccess ? registration.Message : stored.Value.ToString());
                Console.WriteLine(string.IsNullOrEmpty(AgentDetails.AgentID) ? "Agent not registered." : "Agent registered with id " + AgentDetails.AgentID);
            }
            ServerPipe serverPipe = new ServerPipe();
            while (true)
            {
                RunCycle();
                if (once)
                {
                    break;
                }
                // The interval is in minutes and is parsed on every pass. A value that isn't a
                // number throws here, outside Step, and ends the loop.
                Thread.Sleep(TimeSpan.FromMinutes(int.Parse(AgentDetails.ScheduleInterval)));
            }
            // Reached only with --once, since the loop has no other exit.
            serverPipe.Stop();
        }

        private static void RunCycle()
        {
            // Falls back to the token that registration left in TemporaryTokenStore when the
            // registry gives no value.
            string authtoken = RegistryUtils.GetAuthtokenFromRegistry().Value ?? InstallationData.TemporaryTokenStore;
            if (ServiceData.IsPMPServer)
            {
                Step("servlet jobs", () =>
                {
                    if (ServerUtils.AuthenticateAgent(authtoken))
                    {
                        WindowsUtils.ProcessJobString(ServerUtils.FetchJobString(authtoken), authtoken);
                    }
                });
            }
            else
            {
                Step("jobs", () =>
                {
                    if (ServiceUtils.AuthenticateAgent(authtoken, AgentDetails.AgentID))
                    {
                        PMPResponse jobsResponse = ServerUtilsWithJSONResponse.FetchJobs(authtoken, AgentDetails.AgentID);
                        // A freeze returns from this step only, so the elevation and certificate
                        // steps still run in this cycle.
                        KeyValuePair<bool, string> freeze = OperationUtil.isFreezeAgentOperation(jobsResponse);
                        if (freeze.Key)
                        {
                            LogUtil.Log(LogUtil.LOGLEVELINFO, "Agent frozen until " + freeze.Value);
                            return;
                        }
                        WindowsUtils.ProcessJobString(AgentDetails.AgentID, jobsResponse, authtoken);
                    }
                });
            }
            // Runs whether or not authentication above succeeded.
            Step("elevation", ElevateTrayUtil.DoElevateAndDelegateJobs);
            if (Features.isCertificateModuleEnabled)
            {
                Step("certificate component", CALSALORManager.InvokeCALSALORComponent);
            }
        }

        /// <summary>
        /// A step that throws is logged and the cycle goes on.
        /// </summary>
        private static void Step(string name, Action step)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                // The console gets only the message, while the log gets e.ToString() with its
                // stack trace.
                Console.WriteLine(string.Format("{0} failed: {1}", name, e.Message));
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("{0} failed: {1}", name, e));
            }
        }
    }
}
