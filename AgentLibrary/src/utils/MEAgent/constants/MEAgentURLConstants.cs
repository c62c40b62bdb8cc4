/*
 * Builds the relative server path for requesting an ME Agent authtoken by placing the agent ID in
 * the template; agent ID 42 gives /agents/42/generate-me-agent-authtoken.
 */
using System;

namespace AgentLibrary.utils.MEAgent.constants
{
    public class MEAgentURLConstants
    {
        /// <summary>
        /// Url constant to generate auth token
        /// </summary>
        private static readonly string GENERATE_ME_AGENT_AUTHTOKEN = "/agents/{0}/generate-me-agent-authtoken";

        public static string GENERATE_ME_AGENT_AUTHTOKENS_WITH_ID(string agentId) { return String.Format(GENERATE_ME_AGENT_AUTHTOKEN, agentId); }

    }
}
