/*
 * Fixed identifiers used by the native calls, the uninstall arguments and the written
 * configuration files. Some JSON literals in MEAgentUtil repeat these values and must stay equal
 * to them.
 */
namespace AgentLibrary.constants
{
    public class MEAgentInterfaceConstants
    {
        /// <summary>
        /// Default constructor for MEAgentInterfaceConstants.
        /// </summary>
        public MEAgentInterfaceConstants()
        {
        }

        public static readonly string serverUUID = "SVR-02-PAMOP1";
        public static readonly string containerID = "CTR-02-PAMOP1";
        public static readonly string agentUUID = "AGT-02-PAMOP1";
        public static readonly string configurationID = "PAM360ServerConfiguration";
    }
}
