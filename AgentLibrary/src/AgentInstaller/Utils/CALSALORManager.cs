using System;
using System.Reflection;
using AgentLibrary.ApplicationData;
using AgentLibrary.utils;
using Newtonsoft.Json.Linq;

namespace AgentInstaller.Utils
{
    public class CALSALORManager
    {
        internal static string CALSALORFilesDir = @"C:\Program Files (x86)\WelreRel\PAM360AgentInstaller\bin";
        /// <summary>
        /// Loads the add-on installer from CALSALORFilesDir by reflection and runs it. Any failure
        /// returns false, including a missing DLL, a missing type or method, or a non-numeric
        /// ServerPort.
        /// </summary>
        public static bool installCALSALORAgent(String authtoken = "")
        {
            try
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, CALSALORFilesDir + @"\SelroRen.dll");
                Assembly selroRenAssemblyDll = Assembly.LoadFrom(CALSALORFilesDir + @"\SelroRen.dll");

                // The type list must match InstallAgent's parameters exactly. Otherwise GetMethod
                // returns null and the Invoke below throws.
                MethodInfo calsalorInstaller = selroRenAssemblyDll.GetType("SelroRen.Installer").GetMethod("InstallAgent",
                            new Type[] { typeof(string), typeof(int), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string) });
                // Only an empty string falls back to the installation key. A null token is passed
                // through unchanged.
                string finalAuthToken = (authtoken == "") ? InstallationData.InstallationKey : authtoken;
                // Order must follow the type list above: server name, port as int, token, org key,
                // user name, action name, agent id.
                object[] args = new object[] { AgentDetails.ServerName, int.Parse(AgentDetails.ServerPort), finalAuthToken, AgentDetails.OrgAgentKey, AgentDetails.UserName, "InstallAgent", AgentDetails.AgentID };
                calsalorInstaller.Invoke(null, args);
                return true;
            }
            catch (Exception)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Failed to install kmpagent");
                return false;
            }
        }

        /// <summary>
        /// Starts the add-on job handler with the cached CALSALORData, building it first when it is
        /// absent. Exceptions are not caught here.
        /// </summary>
        public static void InvokeCALSALORComponent()
        {
            LogUtil.Log(LogUtil.LOGLEVELINFO, CALSALORFilesDir + @"\CALSALORJobsLibrary.dll");
            Assembly jobsLibraryAssembly = Assembly.LoadFrom(CALSALORFilesDir + @"\CALSALORJobsLibrary.dll");
            MethodInfo calsalorStart = jobsLibraryAssembly.GetType("CALSALORJobsLibrary.JobHandler").GetMethod("CALSALORStart",
                    new Type[] { typeof(JObject), typeof(string) });

            JObject calsalorData = AgentDetails.CALSALORData;
            if (calsalorData == null)
            {
                constructCALSALORAgentData();
                calsalorData = AgentDetails.CALSALORData;
            }
            LogUtil.Log(LogUtil.LOGLEVELDEBUG, calsalorData.ToString());
            // The log path is relative to the bin directory, so it lands in the sibling logs
            // folder.
            object[] args = new object[] { calsalorData, CALSALORFilesDir + @"\..\logs\CALSALORLog.txt" };
            calsalorStart.Invoke(null, args);
        }

        /// <summary>
        /// Builds the JSON passed to CALSALORStart and caches it in AgentDetails.CALSALORData. int.Parse
        /// throws if ScheduleInterval or ServerPort is null or non-numeric.
        /// </summary>
        public static void constructCALSALORAgentData()
        {
            JObject calsalorData = new JObject{
                    { "UserName", AgentDetails.UserName },
                    { "OrgAgentKey", AgentDetails.OrgAgentKey },
                    { "ServerName", AgentDetails.ServerName },
                    { "ScheduleInterval", int.Parse(AgentDetails.ScheduleInterval) },
                    { "TLSversion", "" },
                    { "ServerPort", int.Parse(AgentDetails.ServerPort) },
                    { "LogLevel", "1" },
                    { "ServerIP", "" },
                    { "isAddedasComponent", true },
                    { "AgentId", AgentDetails.AgentID }
                };
            calsalorData.Add("authToken", RegistryUtils.GetAuthtokenFromRegistry().Value);
            AgentDetails.CALSALORData = calsalorData;
        }

    }
}
