/*
 * Drives the agent's server paths against the StandIn server: the JSON API, the operations fetched
 * through it, and the servlet calls that exchange a plain job string. Each test sets up a fresh
 * agent and registers it when it needs a token. It queues server answers with StandIn.Queue and
 * then checks the StandIn records, the agent configuration file, the registry or the returned
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;
using Newtonsoft.Json.Linq;
using PmpSdk;
using Xunit;

namespace AgentTests
{
    /// <summary>
    /// The agent's calls to the server stand-in: the JSON API, its jobs and the servlet flow.
    /// </summary>
    [Collection("StandIn")]
    public class ServerFlowTests
    {
        /// <summary>
        /// Returns the first matching entry of the named StandIn state list, or null, which the
        /// callers check with NotNull.
        /// </summary>
        private static JToken Recorded(string list, Func<JToken, bool> match)
        {
            return StandIn.State()[list].FirstOrDefault(entry => match(entry));
        }

        [Fact]
        public void AuthenticationIsAcceptedOnlyForTheIssuedToken()
        {
            StandIn.SetUpAgent();
            JObject registration = StandIn.Register();

            Assert.True(ServiceUtils.AuthenticateAgent((string)registration["AUTHTOKEN"], AgentDetails.AgentID));
            Assert.False(ServiceUtils.AuthenticateAgent("not-issued", AgentDetails.AgentID));
        }

        [Fact]
        public void AccountsAreAddedWithAndWithoutPasswords()
        {
            StandIn.SetUpAgent();
            string token = (string)StandIn.Register()["AUTHTOKEN"];

            // Accounts are sent once as a plain list and once as a name-to-password map. bob must
            // be recorded for this agent, carol with her password, and a host name entry must
            // mention the agent id.
            Assert.True(ServiceUtils.AddAccounts(token, AgentDetails.AgentID, new List<string> { "alice", "bob" }));
            Assert.True(ServiceUtils.AddAccounts(token, AgentDetails.AgentID, new Dictionary<string, string> { { "carol", "secret" } }));

            JArray accounts = (JArray)StandIn.State()["accounts"];
            Assert.Contains(accounts, entry => (string)entry["agent"] == AgentDetails.AgentID && (string)entry["account"] == "bob");
            Assert.Contains(accounts, entry => (string)entry["agent"] == AgentDetails.AgentID && (string)entry["account"] == "carol" && (string)entry["password"] == "secret");
            Assert.Contains(StandIn.State()["hostnames"], entry => entry.ToString().Contains(AgentDetails.AgentID));
        }

        [Fact]
        public void InitialPasswordsAreMappedToAccountsSkippingNull()
        {
            StandIn.SetUpAgent();
            string token = (string)StandIn.Register()["AUTHTOKEN"];
            // Passwords are matched to accounts by position: a gets p1, b is left out because its
            // value is null, and c gets p3.
            StandIn.Queue(new { initialPasswords = new[] { "p1", null, "p3" } });

            Dictionary<string, string> passwords = ServiceUtils.GetInitialPasswords(token, AgentDetails.AgentID, new List<string> { "a", "b", "c" });

            Assert.Equal(new Dictionary<string, string> { { "a", "p1" }, { "c", "p3" } }, passwords);
            // An unknown token must give null rather than an empty map.
            Assert.Null(ServiceUtils.GetInitialPasswords("not-issued", AgentDetails.AgentID, new List<string> { "a" }));
        }

        [Fact]
        public void ServletFlowReloadsConfigurationThenEndsOnNoJobs()
        {
            StandIn.SetUpAgent();
            string installKey = Guid.NewGuid().ToString("N");
            // The servlet job string separates its fields with #___#; the status check below looks
            // for 77 from its second field.
            StandIn.Queue(new { installKeys = new[] { installKey }, servletJobs = new[] { "RELOADAGENTCONF#___#77#___#x" } });
            InstallationData.InstallationKey = installKey;
            // ScheduleInterval=15 in the conf file is the value the reload job must copy into
            // AgentDetails.
            File.WriteAllText(AppData.AgentConfFilePath, "ScheduleInterval=15\n");

            string token = ServerUtils.getAuthtoken("InstallAgent");
            Assert.True(ServerUtils.AuthenticateAgent(token));
            Assert.False(ServerUtils.AuthenticateAgent("not-issued"));
            // Fetching and processing the job must reload the conf file and record a
            // CompleteReloadConfJob status for 77.
            WindowsUtils.ProcessJobString(ServerUtils.FetchJobString(token), token);

            Assert.Equal("15", AgentDetails.ScheduleInterval);
            Assert.NotNull(Recorded("statuses", entry => entry.ToString().Contains("CompleteReloadConfJob") && entry.ToString().Contains("77")));
            // With the one queued job used up, the servlet answers NO_JOBS.
            Assert.Equal("NO_JOBS", ServerUtils.FetchJobString(token));

            // Processing GARBAGE must not throw. The next fetch must return the second string, so
            // each fetch takes one queued entry.
            StandIn.Queue(new { servletJobs = new[] { "GARBAGE", "RELOADAGENTCONF#___#78#___#x" } });
            WindowsUtils.ProcessJobString(ServerUtils.FetchJobString(token), token);
            Assert.Equal("RELOADAGENTCONF#___#78#___#x", ServerUtils.FetchJobString(token));
            // Fetching and processing with an unknown token must not throw either.
            WindowsUtils.ProcessJobString(ServerUtils.FetchJobString("not-issued"), "not-issued");
        }

        /// <summary>
        /// Queues the objects as the jobs array and fetches them through the JSON API for the
        /// current agent.
        /// </summary>
        private static PMPResponse FetchQueuedJobs(string token, params object[] jobs)
        {
            StandIn.Queue(new { jobs });
            return ServerUtilsWithJSONResponse.FetchJobs(token, AgentDetails.AgentID);
        }

        [Fact]
        public void ConfigurationAndModuleJobsAreSavedAndReported()
        {
            StandIn.SetUpAgent();
            string token = (string)StandIn.Register()["AUTHTOKEN"];
            // Zero trust is switched on so that a zero trust report is expected after the jobs.
            Features.isZTEnabled = true;
            // op-1b also contains "op-1", so either status matches the check below. The batch
            // job's batchNumber "two" is not a number, and the conf file is expected to show
            // batchNumber=-1.
            PMPResponse jobs = FetchQueuedJobs(token,
                new { operation = "UPDATE_CONFIGURATION", operationId = "op-1", configuration = new { jobScheduleInterval = "30", accountDiscoveryScheduleInterval = "12", sslCertificateEnabled = "true" } },
                new { operation = "UPDATE_CONFIGURATION", operationId = "op-1b", configuration = new { jobScheduleInterval = "30" } },
                new { operation = "UPDATE_MODULE", operationId = "op-2", changedModule = new { isSspeEnabled = false } },
                new { operation = "batchProcessing", batchNumber = "two", totalBatchCount = "5", AGENT_BATCH_VERSION = "1" });

            Assert.False(OperationUtil.isFreezeAgentOperation(jobs).Key);
            WindowsUtils.ProcessJobString(AgentDetails.AgentID, jobs, token);

            string conf = File.ReadAllText(AppData.AgentConfFilePath);
            // jobScheduleInterval maps to ScheduleInterval, accountDiscoveryScheduleInterval to
            // userAddScheduleInterval, and sslCertificateEnabled "true" to TrustedCertificate=yes.
            Assert.Contains("ScheduleInterval=30", conf);
            Assert.Contains("userAddScheduleInterval=12", conf);
            Assert.Contains("TrustedCertificate=yes", conf);
            Assert.Contains("batchNumber=-1", conf);
            // Disabling the module must clear the feature flag and store False in the registry.
            Assert.False(Features.isSSPEEnabled);
            Assert.Equal("False", RegistryUtils.GetObjectFromRegistry("ISSSPEENABLED").ToString());
            Assert.NotNull(Recorded("jobStatuses", entry => entry.ToString().Contains("updateChangeConfigurationJobStatus") && entry.ToString().Contains("op-1")));
            Assert.NotNull(Recorded("jobStatuses", entry => entry.ToString().Contains("updateChangeModuleJobStatus") && entry.ToString().Contains("op-2")));
            Assert.NotNull(Recorded("zeroTrustValues", entry => entry.ToString().Contains("q1.10.10")));
            // Reset because Features is static and shared with later tests.
            Features.isSSPEEnabled = true;
        }

        [Fact]
        public void BatchJobIsSavedWhenItsNumbersAreValid()
        {
            StandIn.SetUpAgent();
            string token = (string)StandIn.Register()["AUTHTOKEN"];

            WindowsUtils.ProcessJobString(AgentDetails.AgentID, FetchQueuedJobs(token, new { operation = "batchProcessing", batchNumber = "2", totalBatchCount = "5", AGENT_BATCH_VERSION = "3" }), token);

            // Valid numbers are saved as three lines in this order.
            Assert.Contains("batchNumber=2\ntotalBatchCount=5\nAGENT_BATCH_VERSION=3", File.ReadAllText(AppData.AgentConfFilePath));
        }

        [Fact]
        public void FreezeJobStopsProcessingBeforeTheZeroTrustReport()
        {
            StandIn.SetUpAgent();
            string token = (string)StandIn.Register()["AUTHTOKEN"];
            Features.isZTEnabled = true;
            // The count is taken before processing so the test can show that a freeze job adds no
            // zero trust report.
            int reportsBefore = StandIn.State()["zeroTrustValues"].Count();

            PMPResponse jobs = FetchQueuedJobs(token, new { operation = "FREEZEAGENT", disassociationTime = "1700000000000" });
            WindowsUtils.ProcessJobString(AgentDetails.AgentID, jobs, token);

            // The check must return true together with the disassociationTime string unchanged.
            Assert.Equal(new KeyValuePair<bool, string>(true, "1700000000000"), OperationUtil.isFreezeAgentOperation(jobs));
            Assert.Equal(reportsBefore, StandIn.State()["zeroTrustValues"].Count());
        }

        [Fact]
        public void ListenerIsDownloadedRunAndReported()
        {
            StandIn.SetUpAgent();
            string token = (string)StandIn.Register()["AUTHTOKEN"];
            // The file is placed in the folder the StandIn server serves listeners from. Its text
            // "echo reset" is ten characters, which matches fileSize "10" below.
            File.WriteAllText(Path.Combine(StandIn.ListenersDir, "reset.bat"), "echo reset");

            PMPResponse jobs = FetchQueuedJobs(token, new { operation = "EXECUTELISTENER", resourceId = "r-9", accountId = "a-9", accountName = "svc", listenerName = "reset.bat", listenerId = "l-9", preCommand = "", parameter = "", fileSize = "10" });
            WindowsUtils.ProcessJobString(AgentDetails.AgentID, jobs, token);

            // The download status must contain SUCCESS and an execution status must follow.
            // Afterwards the listener must be gone from the agent's listener folder.
            JToken download = Recorded("statuses", entry => entry.ToString().Contains("UpdateListenerDownloadStatus") && entry.ToString().Contains("r-9"));
            Assert.Contains("SUCCESS", download.ToString());
            Assert.NotNull(Recorded("statuses", entry => entry.ToString().Contains("UpdateListenerExecutionStatus") && entry.ToString().Contains("r-9")));
            Assert.False(File.Exists(Path.Combine(AppData.ListenerPath, "reset.bat")));
        }

        [Fact]
        public void UnreachableServerGivesNoResponse()
        {
            StandIn.SetUpAgent();
            // With port 1 the server cannot be reached. The JSON API call must give null, both
            // checks false, and the listener download an empty string.
            AgentDetails.ServerPort = "1";

            Assert.Null(ServerUtilsWithJSONResponse.AuthenticateAgent("t", "1"));
            Assert.False(ServiceUtils.AuthenticateAgent("t", "1"));
            Assert.False(ServerUtils.AuthenticateAgent("t"));
            Assert.Equal("", ServerUtils.DownloadPwdResetListener("1", "svc", "t", "reset.bat", "l", "", "", "10", ""));
        }
    }
}
