/*
 * Loads agent settings from a JSON file beside the executable into static Config fields, checks
 * that the server answers, and sends install and other requests to the agent servlet over HTTPS.
 * loadConfiguration has to run first, because PerformPingTest and requestServer read the server
 * name, IP and port from Config. Every server response goes through
 * TryPersistCalsalorAgentIdFromResponse. When the response is JSON carrying a KMPAGENTID, that id
 * is stored in Config, in the registry and back into the same JSON file. installData is shared
 * static state that holds the parameters of the most recent install request.
 */
using System;
using System.Collections.Generic;
using SelroRen;
using System.IO;
using System.Diagnostics;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Net;
using Newtonsoft.Json;
using System.Management;
using AgentLibrary.utils;

namespace SelroRen
{
    public class Installer
    {
        /// <summary>
        /// Replaced as a whole on each InstallAgent call and null before the first one.
        /// </summary>
        public static Dictionary<string, string> installData;

        public static void loadConfiguration()
        {
            string jsonPath = AppDomain.CurrentDomain.BaseDirectory + "CALSALORData.json";
            Log.LogMessage("JSONPath is" + jsonPath,false);
            // The file on disk is rewritten with its leading whitespace removed, so
            // ReadAndStoreJson reads the trimmed copy back from disk rather than this string.
            string jsonText = File.ReadAllText(jsonPath);
            jsonText = jsonText.TrimStart();
            File.WriteAllText(jsonPath, jsonText);
            ReadAndStoreJson(jsonPath);
            Log.LogMessage("JSON Values Read",false);
        }

        /// <summary>
        /// Tries Config.servername first and then Config.serverip, and returns false only when both
        /// fail. The response must equal the expected token exactly after trimming, so any other
        /// body counts as a failure.
        /// </summary>
        public  static bool PerformPingTest()
        {
            Dictionary<string, string> data = new Dictionary<string, string> {
                {"RequestType", "PingTest" }
            };
            string response = requestServer(data, Config.servername);
            if (!response.Trim().Equals("PING_SUCCESSS"))
            {
                Log.LogMessage("Ping Test Failed. Trying IP...",false);
                response = requestServer(data, Config.serverip);
                if (!response.Trim().Equals("PING_SUCCESSS"))
                {
                    Log.LogMessage("Ping Test Failed failed with IP",false);
                    return false;
                }
                else
                {
                    // Switching to the IP here means every later requestServer(...,
                    // Config.servername) call goes to the IP for the rest of the run.
                    Config.servername = Config.serverip;
                }
            }

            return true;
        }

        /// <summary>
        /// The URL is built from the servername and serverport arguments, not from Config. The
        /// other arguments become query data, and the uuid and agentId keys are added only when
        /// they have values.
        /// </summary>
        public static string InstallAgent(string servername, int serverport, string installkey, string orgAgentKey, string username, string installType, string AgentId)
        {
            string machinename = GetFQDN();
            string caName = RegistryUtils.getCAServerName();
            string agentPath = AppDomain.CurrentDomain.BaseDirectory;
            string machineUuid = GetMachineUuid();

            // scheduleInt is always sent as 60, whatever ScheduleInterval the JSON file holds.
            installData = new Dictionary<string, string>
            { { "RequestType", installType },
                {"agentname", machinename },
                {"os", "Windows" },
                {"version", Config.version },
                {"agentPath", agentPath },
                {"scheduleInt", "60" },
                {"installKey", installkey },
                {"username", username },
                {"orgKey", orgAgentKey },
                {"caName", caName }
            };
            if (!string.IsNullOrWhiteSpace(machineUuid))
            {
                installData.Add("uuid", machineUuid);
                // Overwrites any UUID read from the JSON file with the value reported by WMI.
                Config.machineUuid = machineUuid;
                Log.LogMessage("Machine UUID added to install request: " + machineUuid, false);
            }

            // A null or empty AgentId leaves the agentId key out, so a value of "" sends nothing
            // rather than an empty field.
            if (AgentId != null && AgentId != "")
            {
                installData.Add("agentId", AgentId);
            }

            CALSALORWebRequest request = new CALSALORWebRequest();
            CookieContainer cookies = new CookieContainer();
            string requrl = request.BuildApiUrl(servername, serverport,"https", "/servlet/AgentServlet");
            // Each request gets a new cookie container, so no cookies carry over between calls.
            string response = request.CallRequest(requrl, CALSALORWebRequest.HttpRequestMethod.Get, installData, null, null, cookies, false);
            TryPersistCalsalorAgentIdFromResponse(response);
            return response;
        }

        public static string requestServer(Dictionary<string, string> data, string servername)
        {

            CALSALORWebRequest request = new CALSALORWebRequest();
            CookieContainer cookies = new CookieContainer();
            string requrl = request.BuildApiUrl(servername, Config.serverport, "https", "/servlet/AgentServlet");
            string response = request.CallRequest(requrl, CALSALORWebRequest.HttpRequestMethod.Get, data, null, null, cookies, false);
            TryPersistCalsalorAgentIdFromResponse(response);
            return response;

        }

        /// <summary>
        /// Uses the DNS-resolved host name when the lookup succeeds, and the plain local host name
        /// when it throws.
        /// </summary>
        private static string GetFQDN()
        {
            try {
                IPHostEntry hostEntry = Dns.GetHostEntry(Dns.GetHostName());
                return hostEntry.HostName;
            } catch {
                return Dns.GetHostName();
            }
        }

        private static void ReadAndStoreJson(string filePath)
        {
            try
            {
                Config.jsonData = File.ReadAllText(filePath);
                dynamic root = JsonConvert.DeserializeObject(Config.jsonData);

                // Access configuration details from the JSON
                Config.username = root.meagent.configuration.UserName;
                Config.orgkey = root.meagent.configuration.OrgAgentKey;
                Config.servername = root.meagent.configuration.ServerName;
                Config.scheduleinterval = root.meagent.configuration.ScheduleInterval;
                Config.tlsversion = root.meagent.configuration.TLSversion;
                Config.serverport = root.meagent.configuration.ServerPort;
                Config.loglevel = root.meagent.configuration.LogLevel;
                Config.serverip = root.meagent.configuration.ServerIP;

                // AgentId is assigned only when present, so a missing key keeps whatever
                // Config.agentId already held.
                if (root.meagent.configuration.AgentId != null)
                {
                    Config.agentId = root.meagent.configuration.AgentId;
                }

                // The indexer yields null for a missing key, so CalsalorAgentId and UUID are optional
                // in the file.
                if (root.meagent.configuration["CalsalorAgentId"] != null)
                {
                    Config.calsalorAgentId = root.meagent.configuration["CalsalorAgentId"].ToString();
                }

                if (root.meagent.configuration["UUID"] != null)
                {
                    Config.machineUuid = root.meagent.configuration["UUID"].ToString();
                }
            }
            catch (Exception ex)
            {
                // A parse failure is printed and passed on, so loadConfiguration fails with it.
                // Fields assigned before the failure keep their new values.
                Console.WriteLine("Error reading or parsing JSON: " + ex.Message + "- " + ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Returns the first non-blank, trimmed UUID from the WMI query, or null when there are no
        /// rows, every value is blank, or the query throws. A failure is logged and not passed on.
        /// </summary>
        public static string GetMachineUuid()
        {
            try {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    foreach (ManagementObject managementObject in searcher.Get())
                    {
                        object value = managementObject["UUID"];
                        if (value != null)
                        {
                            string uuid = value.ToString().Trim();
                            if (!string.IsNullOrWhiteSpace(uuid))
                            {
                                return uuid;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogMessage("Unable to read machine UUID: " + ex.Message, false);
            }

            return null;
        }

        public static void PersistCalsalorAgentId(string calsalorAgentId)
        {
            // A null or blank id changes nothing anywhere.
            if (string.IsNullOrWhiteSpace(calsalorAgentId))
            {
                return;
            }

            // Config and the registry are updated outside the try, so a failure writing the file
            // below leaves both of them already set to the new id.
            Config.calsalorAgentId = calsalorAgentId;
            RegistryUtils.AddValueToRegistry("KMPAGENTID", calsalorAgentId);

            try
            {
                string jsonPath = AppDomain.CurrentDomain.BaseDirectory + "CALSALORData.json";
                var root = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(jsonPath));
                var config = root["meagent"]?["configuration"] as Newtonsoft.Json.Linq.JObject;
                // If meagent.configuration is missing or is not an object, the file is left
                // unchanged.
                if (config != null)
                {
                    config["CalsalorAgentId"] = calsalorAgentId;
                    // The whole file is re-serialized with indentation, so its original layout is
                    // replaced.
                    File.WriteAllText(jsonPath, root.ToString(Formatting.Indented));
                }
            }
            catch (Exception ex)
            {
                Log.LogMessage("Could not persist CalsalorAgentId to CALSALORData.json: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Any exception inside, including one thrown by PersistCalsalorAgentId's registry write,
        /// is swallowed. A response that is not JSON, or that has no KMPAGENTID, leaves the stored
        /// id as it was.
        /// </summary>
        private static void TryPersistCalsalorAgentIdFromResponse(string response)
        {
            try
            {
                var json = Newtonsoft.Json.Linq.JObject.Parse(response);
                string calsalorAgentId = json.Value<string>("KMPAGENTID");
                if (!string.IsNullOrWhiteSpace(calsalorAgentId))
                {
                    PersistCalsalorAgentId(calsalorAgentId);
                }
            }
            catch (Exception)
            {
                // Not all responses are JSON; ignore.
            }
        }

    }
}
