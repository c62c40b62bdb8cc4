using System.Collections.Generic;
using AgentLibrary.ApplicationData;
using AgentLibrary.constants;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PmpSdk;
using PmpSdk.Enumerators;
using PmpSdk.Execeptions;

namespace AgentLibrary.utils
{
    /// <summary>
    /// Server calls on the REST routes of URLConstants. Each posts its fields together with
    /// orgAgentKey and returns the server response, or null if the server could not be reached.
    /// Every call except RegisterAgent posts the token as authtoken.
    /// </summary>
    public class ServerUtilsWithJSONResponse
    {
        /// <summary>
        /// Registers this machine with the install key. On success details holds AGENTID,
        /// AUTHTOKEN, ISMAPPED and RESOURCEID (USERID for the USER usage type).
        /// </summary>
        public static PMPResponse RegisterAgent(string installKey)
        {
            Dictionary<string, string> postdata = new Dictionary<string, string>();
            postdata.Add("installKey", installKey);
            postdata.Add("agentName", DNSUtil.GetFqdn());
            postdata.Add("dnsName", WindowsUtils.getDNSNameOfLocalMachine());
            postdata.Add("domainName", WindowsUtils.getDomainNameOfLocalMachine());
            postdata.Add("uuid", WindowsUtils.getUUIDOfLocalMachine());
            postdata.Add("serviceTag", WindowsUtils.getServiceTagOfLocalMachine());
            postdata.Add("softwareElementId", WindowsUtils.getSoftwareElementId());
            postdata.Add("os", AgentDetails.OSType);
            postdata.Add("version", AgentDetails.Version);
            postdata.Add("usageType", AgentDetails.UsageType);
            postdata.Add("associatedUser", AgentDetails.AssociatedUser);
            postdata.Add("serverName", AgentDetails.ServerName);
            postdata.Add("serverPort", AgentDetails.ServerPort);
            return Call(URLConstants.REGISTER, postdata);
        }

        public static PMPResponse AuthenticateAgent(string authtoken, string agentId)
        {
            Dictionary<string, string> postdata = new Dictionary<string, string>();
            postdata.Add("authtoken", authtoken);
            return Call(URLConstants.AUTHENTICATE_AGENT_WITH_ID(agentId), postdata);
        }

        /// <summary>
        /// Sends the account names as a JSON array in the field accounts.
        /// </summary>
        public static PMPResponse AddAccounts(string authtoken, string agentId, List<string> accounts)
        {
            Dictionary<string, string> postdata = new Dictionary<string, string>();
            postdata.Add("authtoken", authtoken);
            postdata.Add("accounts", JArray.FromObject(accounts).ToString(Formatting.None));
            return Call(URLConstants.ADD_ACCOUNTS_WITH_ID(agentId), postdata);
        }

        /// <summary>
        /// Sends the accounts with their passwords as a JSON object name -> password in the field
        /// accounts.
        /// </summary>
        public static PMPResponse AddAccounts(string authtoken, string agentId, Dictionary<string, string> accountPasswordMap)
        {
            Dictionary<string, string> postdata = new Dictionary<string, string>();
            postdata.Add("authtoken", authtoken);
            postdata.Add("accounts", JObject.FromObject(accountPasswordMap).ToString(Formatting.None));
            return Call(URLConstants.ADD_ACCOUNTS_WITH_ID(agentId), postdata);
        }

        public static PMPResponse UpdateHostName(string authtoken, string agentId)
        {
            Dictionary<string, string> postdata = new Dictionary<string, string>();
            postdata.Add("authtoken", authtoken);
            postdata.Add("hostname", DNSUtil.GetFqdn());
            postdata.Add("dnsName", WindowsUtils.getDNSNameOfLocalMachine());
            postdata.Add("domainName", WindowsUtils.getDomainNameOfLocalMachine());
            return Call(URLConstants.UPDATE_HOSTNAME_WITH_ID(agentId), postdata);
        }

        /// <summary>
        /// On success details holds JOBS, and QUERYJSON and JSONUPDATEDTIME when the server has
        /// them.
        /// </summary>
        public static PMPResponse FetchJobs(string authtoken, string agentId)
        {
            Dictionary<string, string> postdata = new Dictionary<string, string>();
            postdata.Add("authtoken", authtoken);
            return Call(URLConstants.FETCH_JOBS_WITH_ID(agentId), postdata);
        }

        /// <summary>
        /// On success details is a JSON array of up to count passwords, matched to accounts by
        /// position.
        /// </summary>
        public static PMPResponse GetInitialPasswords(string authtoken, string agentId, int count)
        {
            Dictionary<string, string> postdata = new Dictionary<string, string>();
            postdata.Add("authtoken", authtoken);
            postdata.Add("count", count.ToString());
            return Call(URLConstants.GET_INITIAL_PASSWORDS_WITH_ID(agentId), postdata);
        }

        /// <summary>
        /// Reports the outcome of a job. data is sent as JSON text in the field data.
        /// </summary>
        public static PMPResponse UpdateJobStatus(string authtoken, string agentId, string operation, JObject data)
        {
            Dictionary<string, string> postdata = new Dictionary<string, string>();
            postdata.Add("authtoken", authtoken);
            postdata.Add("operation", operation);
            postdata.Add("data", data.ToString(Formatting.None));
            return Call(URLConstants.UPDATE_JOB_STATUS_WITH_ID(agentId), postdata);
        }

        public static PMPResponse GetElevateUserResponse(string authtoken, string agentId, string ticketId, string machineName, string loggedInUser)
        {
            Dictionary<string, string> postdata = new Dictionary<string, string>();
            postdata.Add("authtoken", authtoken);
            postdata.Add("ticketId", ticketId);
            postdata.Add("machineName", machineName);
            postdata.Add("loggedInUser", loggedInUser);
            return Call(URLConstants.GET_ELEVATE_USER_WITH_ID(agentId), postdata);
        }

        /// <summary>
        /// On success details is the configuration object for exeName.
        /// </summary>
        public static PMPResponse GetSSPEConfiguration(string authtoken, string agentId, string reason, string exeName, string hashValue, string loggedinuser)
        {
            Dictionary<string, string> postdata = new Dictionary<string, string>();
            postdata.Add("authtoken", authtoken);
            postdata.Add("reason", reason);
            postdata.Add("exeName", exeName);
            postdata.Add("hashValue", hashValue);
            postdata.Add("loggedinuser", loggedinuser);
            return Call(URLConstants.GET_SSPE_CONFIGURATION_WITH_ID(agentId), postdata);
        }

        /// <summary>
        /// Sends the collected values as JSON text in the field values.
        /// </summary>
        public static PMPResponse UpdateZeroTrustValues(string authtoken, string agentId, JObject values)
        {
            Dictionary<string, string> postdata = new Dictionary<string, string>();
            postdata.Add("authtoken", authtoken);
            postdata.Add("values", values.ToString(Formatting.None));
            return Call(URLConstants.UPDATE_ZEROTRUST_VALUES_WITH_ID(agentId), postdata);
        }

        /// <summary>
        /// The MEUID travels in the path, not in the body.
        /// </summary>
        public static PMPResponse addMEUIDInServer(string authtoken, string agentId, string meuid)
        {
            Dictionary<string, string> postdata = new Dictionary<string, string>();
            postdata.Add("authtoken", authtoken);
            return Call(URLConstants.ADD_MEUID_WITH_ID(agentId, meuid), postdata);
        }

        /// <summary>
        /// Posts postdata plus orgAgentKey to url with the username header, as
        /// MEAgentServerUtilWithJSONResponse.GenerateMEAgentAuthtoken does. Returns null when the
        /// server could not be reached; other exceptions reach the caller.
        /// </summary>
        private static PMPResponse Call(string url, Dictionary<string, string> postdata)
        {
            PMPResponse response = null;
            // A non-numeric ServerPort throws FormatException here, before the try.
            PMPServices zserver = new PMPServices(AgentDetails.ServerName, int.Parse(AgentDetails.ServerPort), "dummy");

            postdata.Add("orgAgentKey", AgentDetails.OrgAgentKey);

            Dictionary<string, string> headerParams = new Dictionary<string, string>();
            headerParams.Add("username", AgentDetails.UserName);

            try
            {
                zserver.rest.InitiateSSLTrust(AgentDetails.isTrustedCert);
                response = zserver.rest.callRequest(url, HttpRequestMethod.POST, headerParams, null, postdata);
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Response for {0} : [{1}]", url, response.Message));
            }
            catch (SDKConnectionException ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Unable to connect to the server ");
                LogUtil.Log(LogUtil.LOGLEVELINFO, ex.Message);
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, ex.ToString());
            }

            zserver.close();
            return response;
        }
    }
}
