/*
 * Exercises the certificate component against the StandIn server and against an IIS configuration
 * kept in a JSON file, whose path is placed in the IIS_STANDIN_CONFIG environment variable. Before
 * every test the constructor writes a fresh one-site configuration and aims Config at the StandIn
 * port. The installer tests write CALSALORData.json into the test base folder and delete it at the
 * end. The component cycle runs in a separate application domain over a copied bin folder. Results
 * are checked through the StandIn state, its request log, the registry and the IIS configuration
 * itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AgentInstaller.Utils;
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;
using CALSALORJobsLibrary;
using Microsoft.Web.Administration;
using Newtonsoft.Json.Linq;
using SelroRen;
using Xunit;

namespace AgentTests
{
    /// <summary>
    /// The certificate component: its installer and settings, its cycle started as the agent starts it, and
    /// its IIS jobs against the IIS stand-in.
    /// </summary>
    [Collection("StandIn")]
    public class ComponentTests
    {
        private static readonly string dataPath = AppDomain.CurrentDomain.BaseDirectory + "CALSALORData.json";

        /// <summary>
        /// xUnit creates a new instance for every test, so each test starts with its own iis.json.
        /// That file holds only Default Web Site with one http binding on port 80.
        /// </summary>
        public ComponentTests()
        {
            // The variable is set before the file is written because the next line reads the path
            // back from the variable.
            Environment.SetEnvironmentVariable("IIS_STANDIN_CONFIG", Path.Combine(StandIn.NewFolder(), "iis.json"));
            File.WriteAllText(Environment.GetEnvironmentVariable("IIS_STANDIN_CONFIG"),
                "{\"sites\":[{\"name\":\"Default Web Site\",\"bindings\":[{\"protocol\":\"http\",\"bindingInformation\":\"*:80:\"}]}]}");
            Config.serverport = StandIn.Port;
            Config.servername = "localhost";
            Config.serverip = "127.0.0.1";
        }

        private static void WriteData(JObject configuration)
        {
            // The settings are nested as meagent.configuration, and the text is prefixed with a
            // newline and two spaces so that it does not start with "{". The settings test relies
            // on this to show that loading rewrites the file.
            File.WriteAllText(dataPath, "\n  " + new JObject { { "meagent", new JObject { { "configuration", configuration } } } });
        }

        private static JObject Configuration()
        {
            // Gives the baseline settings without CalsalorAgentId or UUID. ServerPort is the port
            // the StandIn server received, and AgentId "5" is the value the settings test reads
            // back.
            return new JObject { { "UserName", "admin" }, { "OrgAgentKey", "ORG" }, { "ServerName", "localhost" }, { "ScheduleInterval", 60 },
                { "TLSversion", "Tls12" }, { "ServerPort", StandIn.Port }, { "LogLevel", "1" }, { "ServerIP", "127.0.0.1" }, { "AgentId", "5" } };
        }

        [Fact]
        public void SettingsAreLoadedWithAndWithoutTheOptionalIds()
        {
            JObject configuration = Configuration();
            configuration["CalsalorAgentId"] = "c-1";
            configuration["UUID"] = "u-1";
            WriteData(configuration);

            Installer.loadConfiguration();

            Assert.Equal("c-1", Config.calsalorAgentId);
            Assert.Equal("u-1", Config.machineUuid);
            Assert.Equal(StandIn.Port, Config.serverport);
            Assert.Equal("5", Config.agentId);
            Assert.StartsWith("{", File.ReadAllText(dataPath));

            // The ids are cleared before the second load, so the nulls asserted below can only
            // come from loading a file that lacks them.
            Config.calsalorAgentId = null;
            Config.machineUuid = null;
            WriteData(Configuration());
            Installer.loadConfiguration();

            Assert.Null(Config.calsalorAgentId);
            Assert.Null(Config.machineUuid);
            File.Delete(dataPath);
        }

        [Fact]
        public void PingTriesTheNameThenTheIp()
        {
            Assert.True(Installer.PerformPingTest());
            Assert.Equal("localhost", Config.servername);

            Config.servername = "127.0.0.2";
            Assert.True(Installer.PerformPingTest());
            Assert.Equal("127.0.0.1", Config.servername);

            Config.servername = "127.0.0.2";
            Config.serverip = "127.0.0.3";
            Assert.False(Installer.PerformPingTest());
        }

        [Fact]
        public void InstallKeepsTheAgentIdTheServerReturns()
        {
            StandIn.SetUpAgent();
            string installKey = Guid.NewGuid().ToString("N");
            // Only queued install keys are accepted by the server, so this key is valid and any
            // other key is refused.
            StandIn.Queue(new { installKeys = new[] { installKey } });
            WriteData(Configuration());

            string response = Installer.InstallAgent("localhost", StandIn.Port, installKey, "ORG", "admin", "InstallAgent", "5");
            string agentId = (string)JObject.Parse(response)["KMPAGENTID"];

            // The KMPAGENTID in the response must be stored both in the registry and as
            // CalsalorAgentId in the data file.
            Assert.Equal(agentId, RegistryUtils.GetValueFromRegistry("KMPAGENTID"));
            Assert.Equal(agentId, (string)JObject.Parse(File.ReadAllText(dataPath))["meagent"]["configuration"]["CalsalorAgentId"]);

            // An unknown key with another host must return INVALID_INSTALL_KEY and leave the
            // stored id unchanged.
            Assert.Equal("INVALID_INSTALL_KEY", Installer.InstallAgent("localhost", StandIn.Port, "not-a-key", "ORG", "other-host", "InstallAgent", "5"));
            Assert.Equal(agentId, RegistryUtils.GetValueFromRegistry("KMPAGENTID"));
            File.Delete(dataPath);
        }

        [Fact]
        public void AgentInstallsTheComponentWithItsInstallKey()
        {
            StandIn.SetUpAgent();
            string installKey = Guid.NewGuid().ToString("N");
            StandIn.Queue(new { installKeys = new[] { installKey } });
            // The component installer takes its install key from InstallationData and its files
            // from the test base folder, with the trailing separator trimmed.
            InstallationData.InstallationKey = installKey;
            CALSALORManager.CALSALORFilesDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

            Assert.True(CALSALORManager.installCALSALORAgent());

            // The StandIn request log must contain an InstallAgent request that carries exactly
            // this key.
            Assert.Contains(File.ReadAllLines(StandIn.LogPath), line => line.Contains("InstallAgent") && line.Contains("installKey=" + installKey));
            // A port that is not a number must make the install return false; an exception would
            // fail the test.
            AgentDetails.ServerPort = "not-a-port";
            Assert.False(CALSALORManager.installCALSALORAgent());
        }

        /// <summary>
        /// Runs the component as the agent does, in an application domain whose base folder is a copy of the
        /// test output, since the component's cleanup deletes the files of its base folder.
        /// </summary>
        public class AgentRunner : MarshalByRefObject
        {
            /// <summary>
            /// Runs inside the new domain, where static fields start unset. For that reason the
            /// config path, port, agent settings, agent id and registry token are all set again
            /// before the cycle starts.
            /// </summary>
            public void InvokeComponent(int port, string token, string iisConfig)
            {
                Environment.SetEnvironmentVariable("IIS_STANDIN_CONFIG", iisConfig);
                StandIn.Port = port;
                StandIn.SetUpAgent();
                AgentDetails.AgentID = "1";
#pragma warning disable CS0618
                // The token goes into the registry, which is shared by the whole process, unlike
                // the statics of each domain.
                RegistryUtils.AddAgentAuthtokenInRegistry(new StringBuilder(), token);
#pragma warning restore CS0618
                CALSALORManager.CALSALORFilesDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                CALSALORManager.InvokeCALSALORComponent();
            }
        }

        /// <summary>
        /// Copies every file of the test output into a new bin folder and runs AgentRunner there in
        /// its own domain. It returns the folder so the caller can check what the cycle left
        /// behind.
        /// </summary>
        private static string InvokeComponentInOwnFolder(string token)
        {
            string folder = Path.Combine(StandIn.NewFolder(), "bin");
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            // Setting ApplicationBase to the copy makes that copy the base directory the component
            // sees in its domain.
            AppDomain domain = AppDomain.CreateDomain("component", null, new AppDomainSetup { ApplicationBase = folder });
            try
            {
                // Loads this test assembly into the new domain and returns a proxy. This works
                // because AgentRunner derives from MarshalByRefObject, so the method call below
                // runs in that domain.
                AgentRunner runner = (AgentRunner)domain.CreateInstanceAndUnwrap(typeof(AgentRunner).Assembly.FullName, typeof(AgentRunner).FullName);
                runner.InvokeComponent(StandIn.Port, token, Environment.GetEnvironmentVariable("IIS_STANDIN_CONFIG"));
            }
            finally
            {
                // Unloading in finally releases the domain and its assemblies even if the cycle
                // throws.
                AppDomain.Unload(domain);
            }
            return folder;
        }

        [Fact]
        public void ComponentCycleUploadsTheSitesBindings()
        {
            StandIn.SetUpAgent();
            string token = (string)StandIn.Register()["AUTHTOKEN"];
            // One ListIISSites job with id list-1 is queued; its upload is found below by that id.
            StandIn.Queue(new { componentJobs = new[] { new { jobId = "list-1", jobName = "ListIISSites" } } });

            string folder = InvokeComponentInOwnFolder(token);

            JToken upload = StandIn.State()["uploads"].Single(entry => (string)entry["jobId"] == "list-1");
            // Carriage returns are dropped and trailing whitespace is trimmed, then one newline is
            // appended, so the comparison ignores line endings. The expected tab-separated row is:
            // index 0, the site name, http, *:80:, an empty field and NO_CERT_FOUND.
            Assert.Equal("0\tDefault Web Site\thttp\t*:80:\t\tNO_CERT_FOUND\n", ((string)upload["content"]).Replace("\r", "").TrimEnd() + "\n");
            // The cycle must leave these three dependency files in its folder.
            foreach (string dependency in new[] { "System.Data.SQLite.dll", "System.Data.SQLite.dll.config", "Microsoft.Web.Administration.dll" })
            {
                Assert.True(File.Exists(Path.Combine(folder, dependency)), dependency);
            }
        }

        [Fact]
        public void RefusedAuthenticationStopsBeforeJobsAreFetched()
        {
            // The refused token must appear in an AuthenticateAgent request and in no FetchJobs
            // request.
            InvokeComponentInOwnFolder("not-issued");

            string[] requests = File.ReadAllLines(StandIn.LogPath).Where(line => line.Contains("not-issued")).ToArray();
            Assert.Contains(requests, line => line.Contains("AuthenticateAgent"));
            Assert.DoesNotContain(requests, line => line.Contains("FetchJobs"));
        }

        [Fact]
        public void BindingIsAddedThenReplacedWithTheStoreCertificate()
        {
            string pem = File.ReadAllText(Path.Combine(StandIn.RepoRoot, "stubs", "Server", "cert", "localhost.pem"));
            // The base64 lines between the "-----" header and footer are joined and decoded into
            // the DER bytes of the certificate.
            X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(string.Concat(pem.Split('\n').Where(line => !line.StartsWith("-----")))));
            // The certificate is added to the local machine My store so that the binding can refer
            // to it by thumbprint.
            X509Store store = new X509Store(Environment.MachineName + "\\My", StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            store.Close();
            IIS iis = new IIS();

            // With the sni flag the call must return 1. The same binding without the flag must
            // then return 4.
            Assert.Equal(1, iis.addorUpdateBinding("", "Default Web Site", "", "My", certificate.Thumbprint, "*:443:site.example", "", "sni"));
            Assert.Equal(4, iis.addorUpdateBinding("", "Default Web Site", "", "My", certificate.Thumbprint, "*:443:site.example", "", ""));

            // The single binding on *:443:site.example must be https, carry the certificate hash
            // and have sslFlags 0 once sni is dropped. Together with the port 80 binding there are
            // two bindings.
            Binding binding = new ServerManager().Sites["Default Web Site"].Bindings.Single(entry => entry.BindingInformation == "*:443:site.example");
            Assert.Equal("https", binding.Protocol);
            Assert.Equal(certificate.GetCertHash(), binding.CertificateHash);
            Assert.Equal(0, Convert.ToInt32(binding.GetAttributeValue("sslFlags")));
            Assert.Equal(2, new ServerManager().Sites["Default Web Site"].Bindings.Count);
        }

        [Fact]
        public void MissingSiteIsReported()
        {
            string result = Path.Combine(StandIn.NewFolder(), "result.txt");

            // A site missing from iis.json must write "Site not exists" to the result file.
            new IIS().ListNameBasedIISSites("No Such Site", "", result);

            Assert.Equal("Site not exists", File.ReadAllText(result).Trim());
        }
    }
}
