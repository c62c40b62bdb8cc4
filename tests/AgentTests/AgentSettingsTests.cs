/*
 * Xunit tests that drive AgentLibrary's settings code against local files. They cover saving and
 * reloading the conf file, storing the token encrypted, registering from a server response, and
 * reading configuration from an installer's tail. Most tests start from StandIn.SetUpAgent. Being
 * in the "StandIn" collection keeps them from running in parallel with each other, since
 * AgentDetails and the other settings are static and shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;
using AgentLibrary.utils.MEAgent;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AgentTests
{
    /// <summary>
    /// Settings, the stored token and the local files of the agent.
    /// </summary>
    [Collection("StandIn")]
    public class AgentSettingsTests
    {
        [Fact]
        public void AgentConfIsSavedAndLoadedBack()
        {
            StandIn.SetUpAgent();
            AgentDetails.ServerName = "server.example";
            AgentDetails.ServerPort = "9443";
            AgentDetails.AgentID = "42";
            AgentDetails.UserName = @"domain\admin";
            AgentDetails.ElevateGroups = new[] { "Administrators", "Backup Operators" };
            AgentUtil.SaveAgentDetailsinConfFile();

            // These values are overwritten before loading, so the asserts prove the values came
            // back from the file and not from memory.
            AgentDetails.ServerName = "other";
            AgentDetails.AgentID = null;
            AgentDetails.ElevateGroups = new string[0];
            AgentUtil.LoadAgentConf();

            Assert.Equal("server.example", AgentDetails.ServerName);
            Assert.Equal("https://server.example:9443", ServerData.BaseUri);
            Assert.Equal("42", AgentDetails.AgentID);
            Assert.Equal(@"domain\admin", AgentDetails.UserName);
            Assert.Equal(new[] { "Administrators", "Backup Operators" }, AgentDetails.ElevateGroups);
            Assert.False(ServiceData.IsPMPServer);
        }

        [Fact]
        public void BadLogLevelFallsBackAndEmptyGroupsGiveNone()
        {
            StandIn.SetUpAgent();
            Directory.CreateDirectory(Path.GetDirectoryName(AppData.AgentConfFilePath));
            // Each line feeds one assert below: pmp type, an unknown log level, an empty group
            // list and a non-yes trust flag.
            File.WriteAllText(AppData.AgentConfFilePath, "agentType=pmp\nAgentLogLevel=verbose\nElevateGroups=\nTrustedCertificate=no\n");
            // The groups are set non-empty first, so Assert.Empty shows that loading replaces
            // them.
            AgentDetails.ElevateGroups = new[] { "Administrators" };

            AgentUtil.LoadAgentConf();

            Assert.Equal(LogUtil.LOGLEVELINFO, AgentDetails.AgentLogLevel);
            Assert.Empty(AgentDetails.ElevateGroups);
            Assert.False(AgentDetails.isTrustedCert);
            Assert.True(ServiceData.IsPMPServer);
        }

        [Fact]
        public void TokenIsStoredEncryptedAndReadBack()
        {
            StandIn.SetUpAgent();
#pragma warning disable CS0618
            Assert.True(RegistryUtils.AddAgentAuthtokenInRegistry(new StringBuilder(), "token-1").Key);
#pragma warning restore CS0618

            Assert.Equal(new KeyValuePair<bool, string>(true, "token-1"), RegistryUtils.GetAuthtokenFromRegistry());
            // The stored bytes differ from the plain UTF-8 token, which shows the token is not
            // kept in clear text.
            Assert.NotEqual(Encoding.UTF8.GetBytes("token-1"), (byte[])RegistryUtils.GetObjectFromRegistry("AGENT_VALUE2"));
        }

        [Fact]
        public void RegistrationWithoutAgentIdIsRefused()
        {
            StandIn.SetUpAgent();
            JObject response = new JObject { { "AUTHTOKEN", "t" }, { "ISMAPPED", true }, { "RESOURCEID", "1" } };

            KeyValuePair<bool, StringBuilder> result = RegistryUtils.AddAgentValuesInRegistry(new StringBuilder(), response);

            Assert.False(result.Key);
            // The message is compared character for character, so it must follow the library's
            // text exactly.
            Assert.Equal("Unable to get agent identity whilee registering device. Check for the configurations.", result.Value.ToString());
            // A null response, as RunAgent passes after a failed registration, is refused too.
            Assert.False(RegistryUtils.AddAgentValuesInRegistry(new StringBuilder(), null).Key);
        }

        [Fact]
        public void RegistrationKeepsAgentIdAndToken()
        {
            StandIn.SetUpAgent();
            JObject response = new JObject { { "AUTHTOKEN", "t-7" }, { "AGENTID", "7" }, { "ISMAPPED", true }, { "RESOURCEID", "1" } };

            RegistryUtils.AddAgentValuesInRegistry(new StringBuilder(), response);

            Assert.Equal("7", AgentDetails.AgentID);
            // The token is kept in TemporaryTokenStore, the fallback that RunCycle reads when the
            // registry has none.
            Assert.Equal("t-7", InstallationData.TemporaryTokenStore);
            Assert.Contains("agentId=7", File.ReadAllText(AppData.AgentConfFilePath));
        }

        [Fact]
        public void CertificateModuleFirstInstallIsSeenOnce()
        {
            StandIn.SetUpAgent();
#pragma warning disable CS0618
            RegistryUtils.AddAgentAuthtokenInRegistry(new StringBuilder(), "token-1");
#pragma warning restore CS0618
            // The flag is cleared first, so the first check with true reports a fresh install and
            // the next one does not.
            Assert.True(RegistryUtils.updateValueInRegistry("ISCERTIFICATEMODULEENABLEDPREVIOUSLY", false));

            Assert.True(RegistryUtils.isCertificateModuleFreshInstall(true));
            Assert.False(RegistryUtils.isCertificateModuleFreshInstall());
        }

        [Fact]
        public void ZeroTrustChecksFailWithoutTheZeroTrustAgent()
        {
            StandIn.SetUpAgent();

            JObject values = ZeroTrustUtil.ExecuteOSQuery();

            // With no zero-trust agent present, all ten checks come back as 0.
            Assert.Equal(10, values.Count);
            Assert.All(values.Properties(), value => Assert.Equal(0, (int)value.Value));
        }

        [Fact]
        public void ConfigurationIsReadFromTheInstallerTail()
        {
            string installer = Path.Combine(StandIn.NewFolder(), "installer.exe");
            // The JSON sits at the tail after 9000 NULs and 100 spaces, so it can only be found by
            // reading from the end. The short file holds too little for that and gives "".
            File.WriteAllText(installer, new string('\0', 9000) + new string(' ', 100) + "{\"meagent\":{\"configuration\":{\"ServerName\":\"host.example\",\"ServerPort\":\"8443\",\"ServerUrl\":\"https://host.example:8443\"}}}\n");
            string shortFile = Path.Combine(StandIn.NewFolder(), "short.exe");
            File.WriteAllText(shortFile, "{\"meagent\":{}}");

            string json = MEAgentUtil.GetConfFromPEHeader(installer);

            // The configuration keys come out as key=value lines, each ending in \n, and text that
            // isn't JSON gives "".
            Assert.Equal("ServerName=host.example\nServerPort=8443\nServerUrl=https://host.example:8443\n", MEAgentUtil.ParseConfFromPEHeader(json));
            Assert.Equal("", MEAgentUtil.GetConfFromPEHeader(shortFile));
            Assert.Equal("", MEAgentUtil.ParseConfFromPEHeader("not json"));
        }

        [Fact]
        public void CompanionAgentConfigurationNamesTheServer()
        {
            StandIn.SetUpAgent();
            AgentDetails.ServerName = "server.example";
            AgentDetails.ServerPort = "9443";
            MEAgentUtil.MEAgentInstallationDirectory = StandIn.NewFolder();

            // InstallMEAgent returns -1 here, yet the asserts below show it has already written
            // its three JSON files.
            Assert.Equal(-1, MEAgentUtil.InstallMEAgent());

            JObject register = JObject.Parse(File.ReadAllText(MEAgentUtil.MEAgentInstallationDirectory + @"\app-server-register.json"));
            JToken serverInfo = register["meagent"]["application_server_register"]["serverinfo"];
            Assert.Equal("server.example", (string)serverInfo["servername"]);
            Assert.Equal("9443", (string)serverInfo["serverport"]);
            Assert.True(File.Exists(MEAgentUtil.MEAgentInstallationDirectory + @"\mea-install-configuration.json"));
            Assert.True(File.Exists(MEAgentUtil.MEAgentInstallationDirectory + @"\offline-agent-provisioning.json"));
        }
    }
}
