/*
 * Collects device security posture as a JSON object of ten flags keyed "q1.10.1" to "q1.10.10",
 * each 1 for pass and 0 otherwise. ExecuteOSQuery starts with every flag at 0 and runs the bundled
 * agent command. It turns the counts in the agent's JSON output into flags, using rules read from
 * the query file on disk. It also runs local registry and WMI checks for firewall, antivirus and
 * disk encryption, and these fill in four flags the counts left at 0. Every check logs its
 * exceptions and falls back to a default, so a failure comes back as 0 flags, not as an error.
 */
using AgentLibrary.ApplicationData;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

namespace AgentLibrary.utils
{
    public class ZeroTrustUtil
    {
        /// <summary>
        /// The path is placed inside the quotes around {0}, so a path containing spaces reaches the
        /// agent as a single argument.
        /// </summary>
        internal static readonly string zeroAgentCommand = "0Agent.exe -zagent_path=\"{0}\"";

        /// <summary>
        /// Holds ten queries with ids q1.10.1 to q1.10.10, the same ids that
        /// getDefaultOSQueryValues seeds. Firewall, secure boot, encryption and antivirus map to
        /// ids 1, 4, 5 and 6, the four that ExecuteOSQuery can fill from local checks.
        /// </summary>
        internal static readonly string queryWithoutCount = "[{\"query_id\": \"q1.10.1\",\"query_name\": \"firewall\",\"query_statement\": \"select firewall from windows_security_center;\"},{\"query_id\": \"q1.10.2\",\"query_name\": \"os_version\",\"query_statement\": \"select version FROM os_version ;\"},{\"query_id\": \"q1.10.3\",\"query_name\": \"listening_ports\",\"query_statement\": \"select port from listening_ports;\"},{\"query_id\": \"q1.10.4\",\"query_name\": \"secure_boot\",\"query_statement\": \"SELECT secure_boot from secureboot ;\"},{\"query_id\": \"q1.10.5\",\"query_name\": \"disk_encryption_enabled\",\"query_statement\": \"select protection_status from bitlocker_info where protection_status;\"},{\"query_id\": \"q1.10.6\",\"query_name\": \"antivirus\",\"query_statement\": \"select antivirus  from windows_security_center;\"},{\"query_id\": \"q1.10.7\",\"query_name\": \"chrome_extensions\",\"query_statement\": \"SELECT  identifier FROM users CROSS JOIN chrome_extensions USING (uid) ;\"},{\"query_id\": \"q1.10.8\",\"query_name\": \"firefox_addons\",\"query_statement\": \"SELECT identifier FROM users CROSS JOIN firefox_addons USING (uid);\"},{\"query_id\": \"q1.10.9\",\"query_name\": \"allowed_processes\",\"query_statement\": \"SELECT name FROM processes \"},{\"query_id\": \"q1.10.10\",\"query_name\": \"allowed_packages_win\",\"query_statement\": \"select name from Programs\"}]";

        public static string ZERO_AGENT_COMMAND_WITH_PATH(String path)
        {
            return string.Format(zeroAgentCommand, path);
        }
        /// <summary>
        /// Formatting id 3 gives "q1.10.3", which matches the query_id values in the query JSON.
        /// </summary>
        internal static readonly string osQueryKey = "q1.10.{0}";

        internal static String OSQUERY_KEY_WITH_ID(int id)
        {
            return string.Format(osQueryKey, id);
        }

        internal static JObject getDefaultOSQueryValues()
        {
            JObject osQueryResult = new JObject();
            // The range 1 to 10 matches the ten entries in queryWithoutCount, so every expected
            // key exists with value 0 before any result is merged in.
            for (int id = 1; id <= 10; id++)
            {
                //unique key for each os query
                string key = OSQUERY_KEY_WITH_ID(id);
                osQueryResult[key] = 0;
            }
            return osQueryResult;
        }

        internal static String getDefaultCustomQueryWithoutCount()
        {
            return queryWithoutCount;
        }

        /// <summary>
        /// Builds a one-key object holding 0 for the given key, the failing value for a single
        /// check.
        /// </summary>
        internal static JObject getDefaultOSQueryValue(String jsonkey)
        {
            JObject osQueryResult = new JObject();
            osQueryResult.Add(jsonkey, 0);
            return osQueryResult;
        }

        internal static bool IsStorageEncrypted()
        {
            bool flag = false;
            try
            {
                using ManagementObjectSearcher search = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftVolumeEncryption",
                    "SELECT * FROM Win32_EncryptableVolume");
                using ManagementObjectCollection volumes = search.Get();
                // Returns true only if at least one volume is found and every volume reports a
                // nonzero ProtectionStatus. The first volume with status 0 returns false at once,
                // and finding no volumes leaves the flag false.
                foreach (ManagementObject queryObj in volumes)
                {
                    using ManagementObject volume = queryObj;
                    int protectionStatus = Convert.ToInt32(queryObj["ProtectionStatus"]);
                    if (protectionStatus != 0)
                    {
                        flag = true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here returns whatever flag had been reached. If an earlier volume
                // was protected, that can be true.
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Exception in getting storage status " + ex.Message);
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Exception " + ex.StackTrace);
            }
            return flag;
        }

        internal static bool IsAntivirusInstalled()
        {
            bool flag = false;
            // Only whether one of these HKLM subkeys exists is checked. The first key found
            // returns true, and the product's running state is not examined.
            string[] antivirusKeys =
            {
                @"SOFTWARE\Microsoft\Windows Defender",
              @"SOFTWARE\AVAST Software",
              @"SOFTWARE\AVG",
              @"SOFTWARE\Bitdefender",
              @"SOFTWARE\KasperskyLab",
              @"SOFTWARE\McAfee",
              @"SOFTWARE\Sophos",
              @"SOFTWARE\Symantec",
              @"SOFTWARE\TrendMicro"
          };

            try
            {
                foreach (string key in antivirusKeys)
                {
                    using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key))
                    {
                        if (registryKey != null)
                        {
                            return true;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Exception in getting Antivirus status " + ex.Message);
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Exception " + ex.StackTrace);
            }
            return flag;
        }

        internal static bool IsFirewallEnabled()
        {
            bool isFirewallStandardProfileEnabled = false;
            bool isFirewallPublicProfileEnabled = false;
            bool isFirewallDomainProfileEnabled = false;

            try
            {
                // All three firewall profiles must have a nonzero EnableFirewall. An exception on
                // any read leaves the domain flag false, because the domain profile is read last,
                // so the result is false.
                isFirewallStandardProfileEnabled = (int)RegistryUtils.GetValueFromRegistry(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile", "EnableFirewall") != 0;
                isFirewallPublicProfileEnabled = (int)RegistryUtils.GetValueFromRegistry(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\PublicProfile", "EnableFirewall") != 0;
                isFirewallDomainProfileEnabled = (int)RegistryUtils.GetValueFromRegistry(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\DomainProfile", "EnableFirewall") != 0;
            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Exception in getting Firewall status " + ex.Message);
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Exception " + ex.StackTrace);
            }
            return isFirewallDomainProfileEnabled && isFirewallStandardProfileEnabled && isFirewallPublicProfileEnabled;
        }


        public static JObject ExecuteOSQuery()
        {
            JObject defaultOsQueryValues = getDefaultOSQueryValues();
            // If either agent file is missing, all ten flags come back as 0 and no command is run.
            if (!File.Exists(AppData.Agent0AgentFilePath) || !File.Exists(AppData.AgentOsQueryFilePath))
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Zero agent files missing");
                return defaultOsQueryValues;
            }
            // The agent receives the parent of the installation directory as its path, while the
            // command itself runs in the installation directory.
            String path = Path.Combine(InstallationData.InstallationPath, "..");
            String queryJsonFilePath = AppData.AgentZTQueryJsonFilePath;
            try
            {
                KeyValuePair<bool, string> response = WindowsUtils.ExecuteCommand(ZERO_AGENT_COMMAND_WITH_PATH(path), InstallationData.InstallationPath, true);
                if (response.Key)
                {
                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, response.Value);
                    JObject queryResponse = JObject.Parse(response.Value);
                    int isAvEnabled = 0;
                    int isFirewallEnabled = 0;
                    int isDiskEncrypted = 0;
                    int isSecureBootEnabled = 0;

                    // The antivirus flag is only checked locally on Windows Server. On other
                    // editions it stays 0 and comes only from the agent's count for q1.10.6.
                    if (WindowsUtils.IsWindowsServer())
                    {
                        isAvEnabled = IsAntivirusInstalled() ? 1 : 0;
                    }
                    isFirewallEnabled = IsFirewallEnabled() ? 1 : 0;
                    isDiskEncrypted = (IsStorageEncrypted()) ? 1 : 0;

                    if (queryResponse.ContainsKey("device_health_info"))
                    {
                        try
                        {
                            // A missing has_secure_boot token or a value that is not a boolean is
                            // logged, and secure boot stays 0.
                            isSecureBootEnabled = ((JObject)queryResponse["device_health_info"]).SelectToken("has_secure_boot").Value<bool>() ? 1 : 0;
                        }
                        catch (Exception ex)
                        {
                            LogUtil.Log(LogUtil.LOGLEVELINFO, ex.Message);
                        }
                    }

                    if (queryResponse.ContainsKey("custom_query_answers"))
                    {
                        // Maps each query_id to whether its name contains "zero" in any letter
                        // case. Such queries pass when their count is 0, and all other queries
                        // pass when their count is nonzero. A repeated query_id makes Add throw,
                        // and the outer catch then returns the flags as they stand.
                        Dictionary<string, bool> conditionMap = new Dictionary<string, bool>();
                        if (File.Exists(queryJsonFilePath))
                        {
                            JArray queryjson = JArray.Parse(File.ReadAllText(queryJsonFilePath));

                            foreach (JObject obj in queryjson)
                            {
                                String query_name = obj.GetValue("query_name").ToString();
                                String query_index = obj.GetValue("query_id").ToString();
                                if (query_name.ToLower().Contains("zero"))
                                {
                                    conditionMap.Add(query_index, true);
                                }
                                else
                                {
                                    conditionMap.Add(query_index, false);
                                }
                            }

                            JObject customQueryAnswers = (JObject)queryResponse["custom_query_answers"];

                            foreach (KeyValuePair<string, JToken> pair in customQueryAnswers)
                            {
                                string queryKey = pair.Key;
                                // Only the first answer row's count is read. An empty answer array
                                // leaves the key unchanged.
                                if (((JArray)pair.Value).Count > 0)
                                {
                                    String query_count = (string)customQueryAnswers[queryKey][0]["count"];
                                    bool passesOnZero = false;
                                    // An id missing from the condition map gets false, so it is
                                    // treated as passing on a nonzero count.
                                    conditionMap.TryGetValue(queryKey, out passesOnZero);

                                    query_count = query_count.Trim();
                                    // Example: for a "zero" query, a count of "0" sets the flag to
                                    // 1 and "2" leaves it 0. For any other query, "2" sets 1 and
                                    // "0" leaves 0. A blank count leaves the flag as it was. An
                                    // answer key outside q1.10.1 to q1.10.10 that passes is added
                                    // to the result as a new key.
                                    if (query_count != "")
                                    {
                                        if (passesOnZero)
                                        {
                                            if (query_count == "0")
                                            {
                                                defaultOsQueryValues[queryKey] = 1;
                                            }
                                        }
                                        else
                                        {
                                            if (query_count != "0")
                                            {
                                                defaultOsQueryValues[queryKey] = 1;
                                            }
                                        }
                                    }
                                }
                            }

                            // Local checks only raise flags that the agent counts left at 0, and
                            // never lower a 1. These overrides run only when both
                            // custom_query_answers and the query file exist. Otherwise ids 1, 4, 5
                            // and 6 keep their default 0.
                            defaultOsQueryValues["q1.10.1"] = (int)defaultOsQueryValues["q1.10.1"] == 0 ? isFirewallEnabled : defaultOsQueryValues["q1.10.1"];
                            defaultOsQueryValues["q1.10.4"] = (int)defaultOsQueryValues["q1.10.4"] == 0 ? isSecureBootEnabled : defaultOsQueryValues["q1.10.4"];
                            defaultOsQueryValues["q1.10.5"] = (int)defaultOsQueryValues["q1.10.5"] == 0 ? isDiskEncrypted : defaultOsQueryValues["q1.10.5"];
                            defaultOsQueryValues["q1.10.6"] = (int)defaultOsQueryValues["q1.10.6"] == 0 ? isAvEnabled : defaultOsQueryValues["q1.10.6"];
                            LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("customQueryAnswers {0}", customQueryAnswers.ToString()));
                            LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("Condition map {0}", string.Join(",", conditionMap.OrderBy(kv => kv.Key))));
                            LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("queryjson {0}", defaultOsQueryValues.ToString()));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures such as unparseable agent output or a malformed query file are logged.
                // The flags set before the failure are returned, which at worst is all zeros.
                LogUtil.Log(LogUtil.LOGLEVELINFO, ex.Message);
            }
            return defaultOsQueryValues;
        }
    }
}
