/*
 * Loads the agent's key=value configuration file into the static AgentDetails settings, writes
 * those settings back to the same file, and asks a local service for a key through a shared pipe
 * client. LoadAgentConf and SaveAgentDetailsinConfFile share AgentDetails and
 * AppData.AgentConfFilePath, so a save followed by a load round-trips every key the save writes.
 * Saving fills some empty fields in AgentDetails with defaults before writing, so it changes
 * in-memory state as well as the file. Errors are logged rather than thrown, except in
 * getParsedMessage.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using AgentLibrary.ApplicationData;
using Newtonsoft.Json.Linq;


namespace AgentLibrary.utils
{
    public class AgentUtil
    {
        /// <summary>
        /// One static client shared by every GetAuthTokenKeyFromService call for the life of the
        /// process.
        /// </summary>
        private static ClientPipe _pipeClient = new ClientPipe();

        /// <summary>
        /// Reads key=value lines from agent.conf into AgentDetails. Lines without '=' and unknown
        /// keys are skipped, and a repeated key overwrites the earlier value. Any exception stops
        /// loading at that line. Keys applied before it stay applied, and the failure is logged with
        /// its cause.
        /// </summary>
        public static void LoadAgentConf()
        {
            try
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "The agent.conf path " + AppData.AgentConfFilePath);
                // A missing or unreadable file throws here and reaches the outer catch, so nothing
                // is loaded and AgentDetails keeps its earlier values.
                string[] configData = File.ReadAllLines(AppData.AgentConfFilePath);

                foreach (string eachprop in configData)
                {
                    if (eachprop.Contains("="))
                    {
                        // The split limit of 2 keeps any later '=' inside the value, so
                        // "accountFilter=a=b" gives key "accountFilter" and value "a=b". Keys are
                        // matched case-sensitively and are not trimmed, so " ServerPort=8282"
                        // falls to the default case.
                        string[] data = eachprop.Split(new[] { '=' }, 2);
                        switch (data[0])
                        {
                            case "agentType":
                                AgentDetails.AgentType = data[1];
                                // The comparison ignores case, and any other value, including an
                                // empty one, selects the PAM server set.
                                if (AgentDetails.AgentType.Equals("PMP", StringComparison.OrdinalIgnoreCase))
                                {
                                    ServiceData.SetServerasPMP();
                                }
                                else
                                {
                                    ServiceData.SetServerasPAM();
                                }
                                break;
                            case "ServerName":
                                AgentDetails.ServerName = data[1];
                                // UpdateBaseUri uses whatever ServerPort holds at this moment,
                                // which may still be unset if ServerPort comes later in the file;
                                // the ServerPort case calls it again with both values.
                                ServerData.UpdateBaseUri(AgentDetails.ServerName, AgentDetails.ServerPort);
                                break;
                            case "ServerPort":
                                AgentDetails.ServerPort = data[1];
                                ServerData.UpdateBaseUri(AgentDetails.ServerName, AgentDetails.ServerPort);
                                break;
                            case "ScheduleInterval":
                                AgentDetails.ScheduleInterval = data[1];
                                break;
                            case "userAddScheduleInterval":
                                AgentDetails.UserAddScheduleInterval = data[1];
                                break;
                            case "UserName":
                                // Collapses each doubled backslash to one, so the file text
                                // CORP\\admin becomes CORP\admin.
                                AgentDetails.UserName = data[1].Replace("\\\\", "\\");
                                break;
                            case "OSType":
                                AgentDetails.OSType = data[1];
                                break;
                            case "OrgAgentKey":
                                AgentDetails.OrgAgentKey = data[1];
                                break;
                            case "Version":
                                AgentDetails.Version = data[1];
                                break;
                            case "AgentLogLevel":
                                // A non-numeric level falls back to the info level instead of
                                // aborting the load.
                                try { AgentDetails.AgentLogLevel = int.Parse(data[1]); } catch { AgentDetails.AgentLogLevel = LogUtil.LOGLEVELINFO; }
                                break;
                            case "fetchDisabledAccount":
                                // The value is lowercased first, so "True" and "FALSE" parse;
                                // anything that is not true or false becomes true.
                                try { AgentDetails.FetchDisabledAccount = bool.Parse(data[1].ToLower()); } catch { AgentDetails.FetchDisabledAccount = true; }
                                break;
                            case "accountFilter":
                                AgentDetails.AccountFilter = data[1];
                                break;
                            case "ListenerTimeout":
                                AgentDetails.ListenerTimeout = data[1];
                                break;
                            case "TrustedCertificate":
                                AgentDetails.TrustedCertificate = data[1];
                                // Only the exact lowercase "no" marks the certificate untrusted;
                                // "No", "false" or an empty value all count as trusted.
                                if ("no".Equals(AgentDetails.TrustedCertificate))
                                {
                                    AgentDetails.isTrustedCert = false;
                                }
                                else
                                {
                                    AgentDetails.isTrustedCert = true;
                                }
                                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "The agent.conf prop TrustedCert loaded " + AgentDetails.isTrustedCert);
                                break;
                            case "agentId":
                                AgentDetails.AgentID = data[1];
                                break;
                            case "usageType":
                                AgentDetails.UsageType = data[1];
                                break;
                            case "associatedUser":
                                AgentDetails.AssociatedUser = data[1];
                                break;
                            case "executeSSPEviaCMD":
                            // Both key spellings fill the same field, but the save writes only the
                            // executeSSPEviaTerminal spelling.
                            case "executeSSPEviaTerminal":
                                AgentDetails.ExecuteSSPEviaTerminal = data[1];
                                break;
                            case "hostname":
                                AgentDetails.Hostname = data[1];
                                break;
                            // For Metenant
                            case "TenantUUID":
                                AgentDetails.MeTenantUUID = data[1];
                                break;

                            case "ElevateGroups":
                                // Reset first so an empty value clears groups from an earlier
                                // line. Items are not trimmed, so "a, b" yields "a" and " b".
                                AgentDetails.ElevateGroups = new string[] { };
                                if (!string.IsNullOrEmpty(data[1]))
                                {
                                    AgentDetails.ElevateGroups = data[1].Split(',');
                                }
                                break;
                            case "RotateAgentPassword":
                                AgentDetails.RotateAgentPassword = data[1];
                                break;
                            case "batchNumber":
                                // These three int.Parse calls have no local catch, so a
                                // non-numeric value throws to the outer catch and every line after
                                // it is skipped.
                                AgentDetails.BatchNumber = int.Parse(data[1]);
                                break;
                            case "totalBatchCount":
                                AgentDetails.TotalBatchCount = int.Parse(data[1]);
                                break;
                            case "AGENT_BATCH_VERSION":
                                AgentDetails.AgentBatchVersion = int.Parse(data[1]);
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("The agent.conf file at {0} could not be loaded: {1}", AppData.AgentConfFilePath, e.Message));
            }
        }

        /// <summary>
        /// Rewrites the whole file from AgentDetails. Empty ServerName, ServerPort,
        /// ScheduleInterval, UserAddScheduleInterval and UserName are first set to defaults in
        /// AgentDetails itself. Only the keys built below are written, so loaded values such as
        /// AgentLogLevel, ListenerTimeout and RotateAgentPassword are not kept in the file.
        /// </summary>
        public static void SaveAgentDetailsinConfFile()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(AgentDetails.ServerName))
                {
                    AgentDetails.ServerName = "localhost";
                }
                if (string.IsNullOrWhiteSpace(AgentDetails.ServerPort))
                {
                    AgentDetails.ServerPort = "8282";
                }
                if (string.IsNullOrWhiteSpace(AgentDetails.ScheduleInterval))
                {
                    AgentDetails.ScheduleInterval = "60";
                }
                if (string.IsNullOrWhiteSpace(AgentDetails.UserAddScheduleInterval))
                {
                    AgentDetails.UserAddScheduleInterval = "24";
                }
                if (string.IsNullOrWhiteSpace(AgentDetails.UserName))
                {
                    AgentDetails.UserName = "admin";
                }
                // The booleans and integers format through string.Format, so FetchDisabledAccount
                // is written as "True" or "False", which the load accepts after lowercasing. Null
                // string fields are written as empty values, for example "agentId=".
                string confFileContent = "agentType=" + AgentDetails.AgentType +
                            "\nServerName=" + AgentDetails.ServerName +
                            "\nServerPort=" + AgentDetails.ServerPort +
                            "\nScheduleInterval=" + AgentDetails.ScheduleInterval +
                            "\nuserAddScheduleInterval=" + AgentDetails.UserAddScheduleInterval +
                            "\nUserName=" + AgentDetails.UserName +
                            "\nOSType=" + AgentDetails.OSType +
                            "\nOrgAgentKey=" + AgentDetails.OrgAgentKey +
                            "\nVersion=" + AgentDetails.Version +
                            "\n" + string.Format("fetchDisabledAccount={0}\n", AgentDetails.FetchDisabledAccount) +
                            "accountFilter=" + AgentDetails.AccountFilter +
                            "\nTrustedCertificate=" + AgentDetails.TrustedCertificate +
                            "\nusageType=" + AgentDetails.UsageType +
                            "\nassociatedUser=" + AgentDetails.AssociatedUser +
                            "\nagentId=" + AgentDetails.AgentID +
                            "\nexecuteSSPEviaTerminal=" + AgentDetails.ExecuteSSPEviaTerminal +
                            "\nTenantUUID=" + AgentDetails.MeTenantUUID +
                            "\n" + string.Format("batchNumber={0}\n", AgentDetails.BatchNumber) +
                            string.Format("totalBatchCount={0}\n", AgentDetails.TotalBatchCount) +
                            string.Format("AGENT_BATCH_VERSION={0}", AgentDetails.AgentBatchVersion);
                // Hostname and ElevateGroups are appended only when present, so a load of this
                // file leaves their earlier in-memory values untouched if they are absent.
                if (!string.IsNullOrEmpty(AgentDetails.Hostname))
                {
                    confFileContent += string.Format("\nhostname={0}", AgentDetails.Hostname);
                }
                if (AgentDetails.ElevateGroups != null && AgentDetails.ElevateGroups.Length > 0)
                {
                    // Groups are joined with a bare comma, matching the comma split in the load.
                    confFileContent += string.Format("\nElevateGroups={0}", string.Join(",", AgentDetails.ElevateGroups));
                }

                // Replaces the existing file; a write failure is logged and the in-memory defaults
                // set above remain.
                File.WriteAllText(AppData.AgentConfFilePath, confFileContent);
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Exception occured writing in conf file : {0}.", e.Message));
            }
        }

        /// <summary>
        /// Doubles every backslash and turns double quotes into single quotes, so C:\a "x" becomes
        /// C:\\a 'x'. A null message throws.
        /// </summary>
        public static string getParsedMessage(string message)
        {
            message = message.Replace("\\", @"\\");
            message = message.Replace("\"", "\'");

            return message;
        }

        public static string GetAuthTokenKeyFromService()
        {
            string authTokenKey = null;
            // The request is started outside the try, so an exception raised while starting it
            // reaches the caller rather than the catch.
            Task<string> task = _pipeClient.RequestAsync("/elevate-key", "", 1000);
            try
            {
                // Blocks the calling thread until the request finishes; a faulted task throws here
                // and is caught below.
                task.Wait();
                var jsonObj = JObject.Parse(task.Result);
                // Expects a reply shaped like {"data":{"details":...}}; a missing key, a
                // non-object "data" or non-JSON text throws and leaves the result null.
                authTokenKey = ((JObject)jsonObj["data"])["details"].ToString();
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Failed to parse response. Exception : {0}", e.Message));
            }
            finally
            {
                task.Dispose();
            }
            // Null when the request or parsing failed, otherwise the text of data.details.
            return authTokenKey;
        }
    }
}
