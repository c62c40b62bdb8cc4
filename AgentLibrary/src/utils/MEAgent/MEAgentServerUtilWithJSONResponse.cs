using AgentLibrary.ApplicationData;
using AgentLibrary.utils.MEAgent.constants;
using Newtonsoft.Json.Linq;
using PmpSdk;
using PmpSdk.Enumerators;
using System.Collections.Generic;
using PmpSdk.Execeptions;

namespace AgentLibrary.utils.MEAgent
{
    /// <summary>
    /// Server call that issues an authtoken for the companion agent.
    /// </summary>
    public class MEAgentServerUtilWithJSONResponse
    {
        /// <summary>
        /// Generates a Remote Access Plugin authentication token for the specified authentication token and agent ID.
        /// </summary>
        /// <param name="authtoken">The authentication token.</param>
        /// <param name="agentId">The ID of the agent.</param>
        /// <returns>The server response, or null if the server could not be reached.</returns>
        public static PMPResponse GenerateMEAgentAuthtoken(string authtoken, string agentId)
        {
            PMPResponse response = null;
            string url = MEAgentURLConstants.GENERATE_ME_AGENT_AUTHTOKENS_WITH_ID(agentId);
            // ServerPort must parse as an int. A non-numeric value throws FormatException here,
            // before the try, and that exception reaches the caller.
            PMPServices zserver = new PMPServices(AgentDetails.ServerName, int.Parse(AgentDetails.ServerPort), "dummy");

            Dictionary<string, string> postdata = new Dictionary<string, string>();
            postdata.Add("authtoken", authtoken);
            postdata.Add("orgAgentKey", AgentDetails.OrgAgentKey);

            Dictionary<string, string> headerParams = new Dictionary<string, string>();
            headerParams.Add("username", AgentDetails.UserName);

            try
            {
                // The trust setting must be applied before the request is sent.
                zserver.rest.InitiateSSLTrust(AgentDetails.isTrustedCert);
                //The third parameter in the callRequest function the header_params that need to be passed in the request headers
                response = zserver.rest.callRequest(url, HttpRequestMethod.POST, headerParams, null, postdata);
            
                zserver.close();
                return response;
            }
            catch (SDKConnectionException ex)
            {
                // Only connection failures are caught, and they turn into a null response. Other
                // exceptions reach the caller.
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Unable to connect to the server ");
                LogUtil.Log(LogUtil.LOGLEVELINFO, ex.Message);
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, ex.ToString());
            }

            zserver.close();
            return response;
        }
    }
}
