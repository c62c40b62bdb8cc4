/*
 * These helpers handle agent jobs. One reads a server jobs response to tell whether it asks the
 * agent to freeze. The other writes the default zero trust query configuration to disk and runs
 * the zero trust command that uses it.
 */
using AgentLibrary;
using AgentLibrary.ApplicationData;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace AgentLibrary.utils
{
    public class OperationUtil
    {
        /// <summary>
        /// The result stays (false, null) unless details holds a JOBS array with exactly one entry
        /// whose JSON text contains both "operation" and "disassociationTime". For example, a
        /// single job {operation: FREEZEAGENT, disassociationTime: t} gives (true, t), while the
        /// same job next to a second job gives (false, null).
        /// </summary>
        public static KeyValuePair<bool, string> isFreezeAgentOperation(PmpSdk.PMPResponse jobsResponse)
        {
            KeyValuePair<bool, string> result = new KeyValuePair<bool, string>(false, null);
            JObject detailsJobsResponse = (JObject)jobsResponse.details;
            LogUtil.Log(LogUtil.LOGLEVELDEBUG, detailsJobsResponse.ToString());
            if (detailsJobsResponse.ContainsKey("JOBS"))
            {
                JArray jobs = (JArray)detailsJobsResponse["JOBS"];
                if (jobs.Count == 1 && jobs[0].ToString().Contains("operation") && jobs[0].ToString().Contains("disassociationTime"))
                {
                    string operation = (string)jobs[0]["operation"];
                    string disassociationTime = (string)jobs[0]["disassociationTime"];
                    bool isFreezeOperation = "FREEZEAGENT".Equals(operation);
                    result = new KeyValuePair<bool, string>(isFreezeOperation, disassociationTime);
                }
            }
            return result;
        }

        public static void PrintDefaultOSqueryValues()
        {
            try
            {
                string defaultZTOsqueryConfig = ZeroTrustUtil.getDefaultCustomQueryWithoutCount();
                File.WriteAllText(AppData.AgentZTQueryJsonFilePath, defaultZTOsqueryConfig);

                // The command path is built from the parent of the installation folder, but the
                // command runs with the installation folder as its working directory. Its output
                // is logged only when the returned flag reports success, and any exception is only
                // logged.
                var isManualZTExecutionSuccess = WindowsUtils.ExecuteCommand(ZeroTrustUtil.ZERO_AGENT_COMMAND_WITH_PATH(Path.Combine(InstallationData.InstallationPath, "..")), InstallationData.InstallationPath, true);
                if (isManualZTExecutionSuccess.Key)
                {
                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, isManualZTExecutionSuccess.Value);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, ex.Message);
            }
        }
        public OperationUtil()
        {
        }
    }
}
