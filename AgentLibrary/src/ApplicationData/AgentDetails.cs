using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AgentLibrary.ApplicationData
{
    /// <summary>
    /// Process-wide agent settings held in static properties. The defaults below apply until loaded
    /// values replace them.
    /// </summary>
    public class AgentDetails
    {

        /// <summary>
        /// Schedule the agent interval
        /// </summary>
        public static string ScheduleInterval { get; set; } = "60";


        /// <summary>
        /// Minute/Hours for the schedule
        /// </summary>
        public static int ScheduleIntervalType { get; set; } = 1;


        /// <summary>
        /// Schedule User Add
        /// </summary>
        public static string UserAddScheduleInterval { get; set; } = "24";

        /// <summary>
        /// username
        /// </summary>
        public static string UserName { get; set; } = "admin";

        /// <summary>
        /// incase of windows it is windows_10, Linux it is os_version
        /// Can contain linux-4.5 , windows-7, windows-8, windows-8.1, windows-10, windows-11 
        /// </summary>
        public static string OSType { get; set; } = "Windows";

        /// <summary>
        /// included in the header in post request
        /// </summary>
        public static string OrgAgentKey { get; set; } = "";

        /// <summary>
        /// Current Agent Version
        /// </summary>
        public static string Version { get; set; } = "4004";

        /// <summary>
        /// Log Level. refer LogUtil Class for loglevels Logutil.loglevelinfo . . It is case senitive , do not change
        /// </summary>
        public static int AgentLogLevel { get; set; } = utils.LogUtil.LOGLEVELINFO;

        /// <summary>
        /// to fetch disabled account or not
        /// </summary>
        public static bool FetchDisabledAccount { get; set; } = true;

        /// <summary>
        /// to filter account while scanning, based on SID or account name
        /// </summary>
        public static string AccountFilter { get; set; } = "";


        /// <summary>
        /// Timeout in seconds
        /// </summary>
        public static string ListenerTimeout { get; set; } = "15";

        /// <summary>
        /// Server AgentType
        /// </summary>
        /// Modified for using BaseUri
        private static string agentType = "PAM360";
        /// <summary>
        /// AgentType is also written as server_display_name in the companion agent's install
        /// config.
        /// </summary>
        public static string AgentType
        {
            get => agentType;
            set
            {
                agentType = value;
            }
        }


        /// <summary>
        /// Agent Feature - Set whether it is PM, EP or core. By default it is core
        /// </summary>
        public static int Feature { get; set; } = 3;

        /// <summary>
        /// Trusted Certificate - Purpose to connect to server
        /// </summary>
        public static string TrustedCertificate { get; set; } = "yes";
        /// <summary>
        /// Independent of the TrustedCertificate string, and setting one does not change the other.
        /// The code shown reads only isTrustedCert, both for SSL trust and for the certificate
        /// override passed to the agent.
        /// </summary>
        public static bool isTrustedCert { get; set; } = true;

        /// <summary>
        /// Usage Type
        /// </summary>
        public static string UsageType { get; set; } = "DEVICE";
        
        /// <summary>
        /// Time osquery got updated
        /// </summary>
        public static string OsQueryUpdateTime { get; set; } = "";

        /// <summary>
        /// Server Name
        /// </summary>
        /// Modified for using BaseUri
        private static string serverName = "localhost";
        /// <summary>
        /// The base URI is rebuilt with the new name and the current port before the field is
        /// stored. Example: setting name "a" and then port "9000" calls UpdateBaseUri("a","8282")
        /// and then UpdateBaseUri("a","9000").
        /// </summary>
        public static string ServerName
        {
            get => serverName;
            set
            {
                ServerData.UpdateBaseUri(value, ServerPort);
                serverName = value;
            }
        }

        /// <summary>
        /// Server Port
        /// </summary>
        /// Modified for using BaseUri
        private static string serverPort = "8282";
        /// <summary>
        /// Kept as a string but must parse as an int for server calls. It is written unchanged into
        /// both port fields of the register JSON.
        /// </summary>
        public static string ServerPort
        {
            get => serverPort;
            set
            {
                ServerData.UpdateBaseUri(ServerName, value);
                serverPort = value;
            }
        }
        
        /// <summary>
        /// Flag to enable or disable SSPE via Terminal
        /// </summary>
        public static string ExecuteSSPEviaTerminal { get; set; } = "false";
        
        /// <summary>
        /// Fetch Hostname sent explicitly from server at the time of registration.
        /// </summary>
        public static string Hostname { get; internal set; } = "";

        /// <summary>
        /// MEAgent TenantUUID
        /// </summary>
        public static string MeTenantUUID { get; set; }

        /// <summary>
        /// Information about the associated the user and the resource.
        /// </summary>
        public static string AssociatedUser { get; set; }

        /// <summary>
        /// Used for MEDeviceListener only - Stores CALSALOR Data sent by the Server
        /// </summary>
        public static JObject CALSALORData { get; internal set; } = null;

        /// <summary>
        /// Used for MEDeviceListener only - Stores ELevate Groups sent by the Server. Currently only 1 group is supported.
        /// </summary>
        public static String[] ElevateGroups { get; internal set; } = new String[0];

        /// <summary>
        /// Key to whether perform intial password reset on logoff
        /// </summary>
        public static string RotateAgentPassword { get; internal set; } = "False";
        /// <summary>
        /// Batch Number of an Agent
        /// </summary>
        public static int BatchNumber { get; set; } = -1;
        public static int TotalBatchCount { get; set; } = -1;

        public static int AgentBatchVersion { get; set; } = -1;

        /// <summary>
        /// Gets or sets the unique identifier for this agent.
        /// </summary>
        public static string AgentID { get; internal set; }

    }
}
