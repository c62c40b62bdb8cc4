/*
 * Tests elevation and delegate jobs, their audit records on the StandIn server, the service pipe's
 * client check and the companion agent token. Most tests register a new agent and store its token
 * in the registry first. Their reports are then picked out of the jobStatuses list by an account
 * name that includes the agent id, so records left by earlier tests do not match.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;
using AgentLibrary.utils.MEAgent;
using Newtonsoft.Json.Linq;
using PmpSdk;
using Xunit;

namespace AgentTests
{
    /// <summary>
    /// Elevation and its audit, the service-to-tray pipe and the companion agent's token.
    /// </summary>
    [Collection("StandIn")]
    public class ElevationTests
    {
        /// <summary>
        /// Sets up a fresh agent, registers it, stores the token in the registry and returns it for
        /// direct server calls.
        /// </summary>
        private static string RegisterWithStoredToken()
        {
            StandIn.SetUpAgent();
            string token = (string)StandIn.Register()["AUTHTOKEN"];
#pragma warning disable CS0618
            RegistryUtils.AddAgentAuthtokenInRegistry(new StringBuilder(), token);
#pragma warning restore CS0618
            return token;
        }

        [Fact]
        public void DueElevationIsRevertedAuditedAndDeleted()
        {
            RegisterWithStoredToken();
            // UsageType is USER only for this run and is set back to DEVICE afterwards, because
            // AgentDetails is static and shared with later tests.
            AgentDetails.UsageType = "USER";
            string user = Environment.MachineName + "\\tester" + AgentDetails.AgentID;
            // The due time is one second in the past in Unix milliseconds, so the elevation is
            // already due. ElevationStatus returns that time while the record exists and -1 once
            // it is deleted.
            long due = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1000;
            SqlLiteUtil.insertDelegateDetails(user, "Administrators", due);
            Assert.Equal(due, ElevateTrayUtil.ElevationStatus(user));

            ElevateTrayUtil.DoElevateAndDelegateJobs();
            AgentDetails.UsageType = "DEVICE";

            Assert.Equal(-1, ElevateTrayUtil.ElevationStatus(user));
            JToken audit = StandIn.State()["jobStatuses"].Single(entry => entry.ToString().Contains("completeDelegateJob") && entry.ToString().Contains("tester" + AgentDetails.AgentID));
            // The reverted group must appear in the ErrorGrps field of the delegate audit.
            Assert.Contains("Administrators", audit.SelectToken("..ErrorGrps").ToString());
        }

        [Fact]
        public void ElevationWithoutConfiguredGroupsIsReported()
        {
            string token = RegisterWithStoredToken();
            // With no groups configured nothing can be granted, so the report must carry
            // NoGroupElevate 1.
            AgentDetails.ElevateGroups = new string[0];
            StandIn.Queue(new { jobs = new[] { new { operation = "ELEVATE", loginName = "host\\elevated" + AgentDetails.AgentID, disassociationTime = "30" } } });

            WindowsUtils.ProcessJobString(AgentDetails.AgentID, ServerUtilsWithJSONResponse.FetchJobs(token, AgentDetails.AgentID), token);

            JToken report = StandIn.State()["jobStatuses"].Single(entry => entry.ToString().Contains("completeElevateJob") && entry.ToString().Contains("elevated" + AgentDetails.AgentID));
            Assert.Equal(1, (int)report.SelectToken("..NoGroupElevate"));
        }

        [Fact]
        public void ElevationThatAddsNoGroupIsNotAnnounced()
        {
            string token = RegisterWithStoredToken();
            AgentDetails.ElevateGroups = new[] { "Administrators" };
            string account = "host\\failed" + AgentDetails.AgentID;
            StandIn.Queue(new { jobs = new[] { new { operation = "ELEVATE", loginName = account, disassociationTime = "30" } } });
            // A pipe server takes the notification pipe name for this account. If no client
            // connects within 500 ms, the failed elevation was not announced.
            using (NamedPipeServerStream tray = new NamedPipeServerStream("PAM360ElevateNotifyPipe@" + account, PipeDirection.In))
            {
                IAsyncResult notified = tray.BeginWaitForConnection(null, null);

                WindowsUtils.ProcessJobString(AgentDetails.AgentID, ServerUtilsWithJSONResponse.FetchJobs(token, AgentDetails.AgentID), token);

                Assert.False(notified.AsyncWaitHandle.WaitOne(500));
            }
            JToken report = StandIn.State()["jobStatuses"].Single(entry => entry.ToString().Contains("completeElevateJob") && entry.ToString().Contains("failed" + AgentDetails.AgentID));
            // The group that could not be added must be reported in ErrorGrps.
            Assert.Contains("Administrators", report.SelectToken("..ErrorGrps").ToString());
        }

        [Fact]
        public void ElevationThatCannotBeRecordedFails()
        {
            StandIn.SetUpAgent();
            // A folder is created at the database file path, so recording the elevation is
            // expected to throw.
            Directory.CreateDirectory(AppData.AgentDBPath);

            Assert.ThrowsAny<Exception>(() => SqlLiteUtil.insertDelegateDetails("host\\user", "Administrators", 1));
        }

        [Fact]
        public void PipeRefusesAClientOutsideTheAgentFolder()
        {
            RegisterWithStoredToken();
            // The pipe runs in the test process, whose client is outside the agent folder. Both
            // requests must be refused and the refusal logged.
            ServerPipe serverPipe = new ServerPipe();
            try
            {
                Assert.Null(AgentUtil.GetAuthTokenKeyFromService());
                Assert.Equal("Agent service not running", ElevateTrayUtil.ElevateUserJob("T1"));
                Assert.Contains("[ServerPipe] Client process validation failed", File.ReadAllText(AppData.LogFilePath));
            }
            finally
            {
                // Stopped in finally so the pipe is not left open for later tests.
                serverPipe.Stop();
            }
        }

        [Fact]
        public void CompanionAgentTokenIsGeneratedOnlyForAKnownToken()
        {
            string token = RegisterWithStoredToken();

            // A registered token must give a successful response whose meAgentId starts with
            // "ME-".
            PMPResponse response = MEAgentServerUtilWithJSONResponse.GenerateMEAgentAuthtoken(token, AgentDetails.AgentID);

            Assert.True(response.IsSuccess);
            Assert.StartsWith("ME-", (string)response.details["meAgentId"]);
            // An unknown token must give a two-line output ending in AUTHENTICATION_FAILED,
            // compared after carriage returns are removed.
            Assert.Equal("Installing ME Agent\nAUTHENTICATION_FAILED\n", MEAgentUtil.GenerateAndSetMEAgentAuthentication("not-issued", AgentDetails.AgentID).Replace("\r", ""));
        }
    }
}
