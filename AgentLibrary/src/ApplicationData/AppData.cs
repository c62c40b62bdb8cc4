using System.IO;

namespace AgentLibrary.ApplicationData
{
    /// <summary>
    /// Locations of the agent's files. The agent's binaries sit in InstallationData.InstallationPath (its
    /// bin folder); configuration, logs, the listener folder and the database sit beside that folder, so the
    /// component's cleanup of the bin folder never removes them.
    /// </summary>
    public class AppData
    {
        public static readonly string RegistryPath = @"HKEY_CLASSES_ROOT\WelreRel\AgentService";

        private static string InstallationFolder => InstallationData.InstallationPath ?? Directory.GetCurrentDirectory();

        private static string RootFolder => Path.GetFullPath(Path.Combine(InstallationFolder, ".."));

        public static string AgentConfFilePath => Path.Combine(RootFolder, "agent.conf");

        public static string LogFilePath => Path.Combine(RootFolder, "logs", "agentlog.txt");

        public static string ListenerPath => Path.Combine(RootFolder, "listener");

        public static string ListenerLogFilePath => Path.Combine(RootFolder, "logs", "listenerlog.txt");

        public static string AgentDBPath => Path.Combine(RootFolder, "OPDBData.db");

        public static string AgentDBConnString => string.Format("Data Source={0};Version=3;", AgentDBPath);

        public static string AgentZTQueryJsonFilePath => Path.Combine(RootFolder, "custom-query.json");

        public static string Agent0AgentFilePath => Path.Combine(InstallationFolder, "0Agent.exe");

        public static string AgentOsQueryFilePath => Path.Combine(InstallationFolder, "osqueryd.exe");
    }

    public class ServerData
    {
        /// <summary>
        /// The server's https address, rebuilt whenever the server name or port changes.
        /// </summary>
        public static string BaseUri { get; private set; } = "https://localhost:8282";

        public static void UpdateBaseUri(string serverName, string serverPort)
        {
            BaseUri = string.Format("https://{0}:{1}", serverName, serverPort);
        }
    }

    public class InstallationData
    {
        public static string InstallationKey { get; set; }

        /// <summary>
        /// The token of this run, kept when registration returns it.
        /// </summary>
        public static string TemporaryTokenStore { get; set; }

        public static string InstallationPath { get; set; }
    }

    public class ServiceData
    {
        /// <summary>
        /// True when agent.conf names the servlet kind of server (agentType PMP).
        /// </summary>
        public static bool IsPMPServer { get; private set; }

        public static void SetServerasPMP()
        {
            IsPMPServer = true;
        }

        public static void SetServerasPAM()
        {
            IsPMPServer = false;
        }
    }
}
