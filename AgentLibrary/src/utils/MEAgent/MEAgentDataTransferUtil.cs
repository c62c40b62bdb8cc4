using AgentLibrary.constants;
using Newtonsoft.Json.Linq;

namespace AgentLibrary.utils.MEAgent
{
    /// <summary>
    /// Fills the native HTTP configuration struct and hands it to the agent under the fixed
    /// configuration, container and server ids.
    /// </summary>
    public class MEAgentDataTransferUtil
    {

        /// <summary>
        /// Description : This function will invoke the ME Agent HTTP Interface for appplication to set HTTP configurations
        /// </summary>
        /// <param name="queryParam">
        /// Sample Data - { "orgAgentKey": "value"}
        /// </param>
        /// <param name="headerParam">Header parameters passed to the ME Agent as JSON.</param>
        /// <param name="overrideCertificateValidation">Whether the ME Agent should skip server certificate validation.</param>
        ///
        public static bool SetAppServerHTTPConfigurationsInvoker ( JObject queryParam ,JObject headerParam ,bool overrideCertificateValidation )
        {
            var sHC = new MeAgentInterface.MEA_INTERFACE_SERVER_HTTP_CONFIGURATIONS();
            sHC.shc_configID = MEAgentInterfaceConstants.configurationID;
            // A null headerParam leaves shc_headerParamJson null. Otherwise the JSON is sent on
            // one line, without indentation.
            if (headerParam != null)
            {
                sHC.shc_headerParamJson = headerParam.ToString(Newtonsoft.Json.Formatting.None);
            }
            sHC.shc_override_server_certificate_validation = overrideCertificateValidation;

            // true is the server activation flag, and "NULL" and 0 fill the reserved arguments.
            // Only status 0 counts as success.
            return MeAgentInterface.SetAppServerHTTPConfigurationsInvoker(MEAgentInterfaceConstants.containerID, MEAgentInterfaceConstants.serverUUID, sHC, true, "NULL", 0) == 0;
        }
    }
}
