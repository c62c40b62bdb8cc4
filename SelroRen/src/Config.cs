/*
 * Holds settings as public static fields, so the whole process shares one mutable copy with no
 * locking; most start null, zero or false until assigned.
 */
using Newtonsoft.Json;

namespace SelroRen
{
    public class Config
    {
        public static string jsonData;
        public static string version = "13.0.0.0";
        public static string loglevel = "0";
        public static string serverip;
        public static string servername;
        public static string username;
        /// <summary>
        /// Starts as an empty string rather than null, unlike the other uninitialized strings.
        /// </summary>
        public static string authToken = "";
        public static string orgkey;
        public static int scheduleinterval;
        public static int serverport;
        public static string tlsversion;
        public static string agentId;
        public static string calsalorAgentId;
        public static bool isAddedasComponent = false;
        public static string machineUuid;
    }
}
