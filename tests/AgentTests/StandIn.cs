/*
 * Starts the StandIn server process once per test collection on a free port, and gives the tests
 * helpers for reaching it and for pointing the agent at it. The assembly attribute turns off
 * parallel runs, so the static fields here and the agent's static settings are used by one test at
 * a time. Tests queue answers with Queue, read recorded calls with State, and call SetUpAgent
 * before Register.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AgentTests
{
    /// <summary>
    /// Starts the server stand-in (stubs/Server) once for the tests of the "StandIn" collection and points
    /// the agent's settings at it, with an installation folder of the test's own.
    /// </summary>
    public class StandIn : IDisposable
    {
        /// <summary>
        /// Evaluated on every read by walking up from the test output folder.
        /// </summary>
        public static string RepoRoot => FindRepoRoot();
        /// <summary>
        /// Set by the constructor; AgentRunner sets it again in its own application domain.
        /// </summary>
        public static int Port;
        public static string LogPath;
        public static string ListenersDir;
        private readonly Process server;

        public StandIn()
        {
            string work = NewFolder();
            LogPath = Path.Combine(work, "server.log");
            ListenersDir = Path.Combine(work, "listeners");
            Directory.CreateDirectory(ListenersDir);
            // Port 0 lets the system pick a free port. The listener is stopped again so the server
            // can bind the port that was just freed.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The server build is chosen to match the test output: Release if the output path
            // contains it, otherwise Debug.
            string configuration = AppDomain.CurrentDomain.BaseDirectory.Contains("Release") ? "Release" : "Debug";
            string cert = Path.Combine(RepoRoot, "stubs", "Server", "cert");
            server = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" --port {1} --cert \"{2}\" --key \"{3}\" --log \"{4}\" --listeners \"{5}\"",
                Path.Combine(RepoRoot, "stubs", "Server", "bin", configuration, "net10.0", "Server.dll"), Port,
                Path.Combine(cert, "localhost.pem"), Path.Combine(cert, "localhost.key"), LogPath, ListenersDir)) { UseShellExecute = false });
            // Polls up to 100 times at 300 ms intervals, about 30 seconds in all. If the server
            // never answers, the constructor still returns and later requests fail.
            for (int attempt = 0; attempt < 100 && !Answers(); attempt++)
            {
                Thread.Sleep(300);
            }
        }

        /// <summary>
        /// Stops the stand-in and removes the agent's registry key that the tests wrote.
        /// </summary>
        public void Dispose()
        {
            server.Kill();
            // Everything up to the first backslash of RegistryPath is cut off, so the key is
            // opened relative to ClassesRoot; false means a missing key raises no error.
            Registry.ClassesRoot.DeleteSubKeyTree(AppData.RegistryPath.Substring(AppData.RegistryPath.IndexOf('\\') + 1), false);
        }

        /// <summary>
        /// A request counts as an answer only if it returns a success status; a refused connection
        /// or error status throws and means not up yet.
        /// </summary>
        private static bool Answers()
        {
            try
            {
                Http("GET", "/", null);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends one blocking HTTPS request to the server on localhost. A non-success status
        /// throws, so callers get either the body or an exception.
        /// </summary>
        public static string Http(string method, string path, string json)
        {
            using (HttpClient client = new HttpClient())
            {
                HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), string.Format("https://localhost:{0}{1}", Port, path));
                if (json != null)
                {
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }
                return client.SendAsync(request).Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
            }
        }

        public static void Queue(object state)
        {
            Http("POST", "/stub/queue", JObject.FromObject(state).ToString());
        }

        public static JObject State()
        {
            return JObject.Parse(Http("GET", "/stub/state", null));
        }

        /// <summary>
        /// Each call creates a new uniquely named folder under the temp path, so tests never share
        /// files.
        /// </summary>
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "agenttests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Points the agent at the stand-in with a fresh installation folder (its bin folder) and returns it.
        /// </summary>
        public static string SetUpAgent()
        {
            // A new installation folder on every call keeps agent files from earlier tests out of
            // the way.
            string bin = Path.Combine(NewFolder(), "bin");
            Directory.CreateDirectory(bin);
            InstallationData.InstallationPath = bin;
            AgentDetails.AgentType = "PAM";
            ServiceData.SetServerasPAM();
            AgentDetails.ServerName = "localhost";
            AgentDetails.ServerPort = Port.ToString();
            AgentDetails.OrgAgentKey = "ORG";
            AgentDetails.isTrustedCert = true;
            AgentDetails.AgentLogLevel = LogUtil.LOGLEVELDEBUG;
            return bin;
        }

        /// <summary>
        /// Registers an agent with a new install key and returns its registration details.
        /// </summary>
        public static JObject Register()
        {
            // A fresh install key is queued first so the server accepts this registration; the
            // returned AGENTID becomes the current agent id.
            string installKey = Guid.NewGuid().ToString("N");
            Queue(new { installKeys = new[] { installKey } });
            JObject details = (JObject)ServerUtilsWithJSONResponse.RegisterAgent(installKey).details;
            AgentDetails.AgentID = (string)details["AGENTID"];
            return details;
        }

        private static string FindRepoRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up until a folder holds Agent.slnx. If none does, GetDirectoryName eventually
            // gives null and Path.Combine throws.
            while (!File.Exists(Path.Combine(folder, "Agent.slnx")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            }
            return folder;
        }
    }

    /// <summary>
    /// Every class marked Collection("StandIn") shares one StandIn instance, which is created
    /// before its first test and disposed after its last.
    /// </summary>
    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }
}
