using System;

namespace AgentLibrary.constants
{
    /// <summary>
    /// Relative server routes for agent calls. Each {0} is the agent id, inserted as-is by
    /// String.Format without escaping. The private templates are exposed through the internal
    /// methods, which fill in the id.
    /// </summary>
    class URLConstants
    {
        /// <summary>
        /// Url constant to register agt
        /// </summary>
        internal static readonly string REGISTER = "/agents/register";

        /// <summary>
        /// url to authenticate agent
        /// </summary>
        private static readonly string AUTHENTICATE_AGENT = "/agents/{0}/authenticate-agent";
        internal static string AUTHENTICATE_AGENT_WITH_ID(string agentId) { return String.Format(AUTHENTICATE_AGENT, agentId); }



        /// <summary>
        /// url to send collected data
        /// </summary>
        private static readonly string ADD_ACCOUNTS = "/agents/{0}/add-accounts";
        internal static string ADD_ACCOUNTS_WITH_ID(string agentId) { return String.Format(ADD_ACCOUNTS, agentId); }

        /// <summary>
        /// Url to update hostname
        /// </summary>
        private static readonly string UPDATE_HOSTNAME = "/agents/{0}/update-hostname";
        internal static string UPDATE_HOSTNAME_WITH_ID(string agentId) { return String.Format(UPDATE_HOSTNAME, agentId); }



        /// <summary>
        /// Url constant to fetch jobs
        /// </summary>
        private static readonly string FETCH_JOBS = "/agents/{0}/fetch-job";
        internal static string FETCH_JOBS_WITH_ID(string agentId) { return String.Format(FETCH_JOBS, agentId); }


        /// <summary>
        /// Url constant to get sspe configuration
        /// </summary>
        private static readonly string GET_SSPE_CONFIGURATION = "/agents/{0}/get-sspe-configuration";
        internal static string GET_SSPE_CONFIGURATION_WITH_ID(string agentId) { return String.Format(GET_SSPE_CONFIGURATION, agentId); }


        /// <summary>
        /// Url constant to send zero trust values
        /// </summary>
        private static readonly string UPDATE_ZEROTRUST_VALUES = "/agents/{0}/update-zerotrust-values";
        internal static string UPDATE_ZEROTRUST_VALUES_WITH_ID(string agentId) { return String.Format(UPDATE_ZEROTRUST_VALUES, agentId); }

        /// <summary>
        /// Url constant to update job
        /// </summary>
        private static readonly string UPDATE_JOB_STATUS = "/agents/{0}/update-job-status";
        internal static string UPDATE_JOB_STATUS_WITH_ID(string agentId) { return String.Format(UPDATE_JOB_STATUS, agentId); }

        /// <summary>
        /// Url constant to delte agent
        /// </summary>
        private static readonly string DELETE_AGENT = "/agents/{0}/delete-agent";
        internal static string DELETE_AGENT_WITH_ID(string agentId) { return String.Format(DELETE_AGENT, agentId); }


        /// <summary>
        /// Url constant to add the MEUID of the agent
        /// </summary>
        private static readonly string ADD_MEUID = "/agents/{0}/add-meuid/{1}";
        /// <summary>
        /// Example: agent "42" and MEUID "abc" give /agents/42/add-meuid/abc. Because the MEUID
        /// sits in the path, an empty one leaves a trailing slash.
        /// </summary>
        internal static string ADD_MEUID_WITH_ID(string agentId,string meuId) { return String.Format(ADD_MEUID, agentId, meuId); }


        /// <summary>
        /// Urlconstant to Get Elevate User Accounts
        /// </summary>
        private static readonly string GET_ELEVATE_USER = "/agents/{0}/get-elevate-user";
        internal static string GET_ELEVATE_USER_WITH_ID(string agentId) { return String.Format(GET_ELEVATE_USER, agentId); }

        /// <summary>
        /// Urlconstant to Get Initial Passwords
        /// </summary>
        private static readonly string GET_INITIAL_PASSWORDS = "/agents/{0}/get-initial-passwords";
        internal static string GET_INITIAL_PASSWORDS_WITH_ID(string agentId) { return String.Format(GET_INITIAL_PASSWORDS, agentId); }
    }
}
