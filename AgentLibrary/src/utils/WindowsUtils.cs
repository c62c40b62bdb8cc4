/*
 * Runs server-issued jobs on a Windows machine and reports the results back. Jobs arrive either as
 * a single text string with fields split by "#___#" or as a JSON "JOBS" array, and each job is
 * dispatched by its operation name. The work is done locally through WMI, the Net API, PowerShell
 * or cmd.exe, and status goes back through ServerUtils or ServerUtilsWithJSONResponse. The static
 * _authtoken and the global AgentDetails and Features settings are shared by all methods, so the
 * token must be set before a handler that posts with it runs. The text flow keeps fetching and
 * recursing until the server sends something that is not a job; the JSON flow handles one whole
 * response and then runs the zero-trust step.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.DirectoryServices.AccountManagement;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using AgentLibrary.ApplicationData;
using System.Management;
using System.Management.Automation;
using System.Diagnostics;
using PmpSdk;
using System.Text.RegularExpressions;
using Microsoft.PowerShell;
using System.IO;
using System.Net;
using System.Text;
using AgentInstaller.Utils;
using System.Linq;
using System.Threading;

namespace AgentLibrary.utils
{
    /// <summary>
    /// Stateless except for the static _authtoken field, so every member is static and all callers
    /// share the same token.
    /// </summary>
    public class WindowsUtils
    {
        #region DLL imports
        /// <summary>
        /// Logon provider value passed as dwLogonProvider to LogonUser.
        /// </summary>
        const int LOGON32_PROVIDER_DEFAULT = 0;
        /// <summary>
        /// Logon type value passed as dwLogonType to LogonUser.
        /// </summary>
        const int LOGON32_LOGON_INTERACTIVE = 2;
        
        /// <summary>
        /// On success LogonUser writes a token handle into phToken; the caller owns that handle and
        /// must release it with CloseHandle. SetLastError lets the failure code be read through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError=true)]
        public static extern bool LogonUser(String pszUsername, String pszDomain, String pszPassword,        int dwLogonType, int dwLogonProvider, ref IntPtr phToken);
       
        /// <summary>
        /// Releases a handle such as the token returned by LogonUser.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);
       
        /// <summary>
        /// Called by ChangePassword at level 1003 with a USER_INFO_1003 buffer, which sets only the
        /// account's password; a return of 0 means success.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 NetUserSetInfo
        (
            /// <summary>
            /// [in] String pointer that specifies the DNS or the NetBIOS name of the
            /// remote server on which the function is to execute. If this parameter is
            /// null, the local computer is used.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)] string servername,

            /// <summary>
            /// [in] String pointer that specifies the name of the user account for which
            /// to set the passowrd.
            /// </summary>
            string username,

            /// <summary>
            /// [in] Specifies the information level of the data.
            /// </summary>
            int level,

            /// <summary>
            /// [in] Pointer to the buffer that specifies the user's new (encrypted) password.
            /// </summary>
            ref USER_INFO_1003 buf,

            /// <summary>
            /// [out] Pointer to a variable that receives the 1-based index of the parameter in
            /// error when ERROR_INVALID_PARAMETER is returned. If this parameter is null, 
            /// the index is not returned on error.
            /// </summary>
            out uint parm_err
        );

        /// <summary>
        /// Bound by ordinal rather than by name, as the EntryPoint value shows.
        /// </summary>
        [DllImport("shlwapi.dll", SetLastError = true, EntryPoint = "#437")]
        private static extern bool IsOS(int os);
        #endregion
        /// <summary>
        /// Passed to IsOS by IsWindowsServer.
        /// </summary>
        const int OS_ANYSERVER = 29;

        public static bool IsWindowsServer()
        {
            // Returns shlwapi's answer for OS_ANYSERVER as it is, with no caching, so each call
            // goes back to the OS.
            return IsOS(OS_ANYSERVER);
        }

        /// <summary>
        /// Fetch all the local users of the machine
        /// </summary>
        /// <returns>All the accounts existing in the local system</returns>
        public static List<string> GetUserAccountsofLocalMachine()
        {
            // Declared outside the try, so if WMI fails partway through enumeration the catch
            // falls through and returns the names gathered so far, without the regex filter.
            List<string> accounts = new List<string>();
            try
            {
                // The default query lists only local accounts, whose WMI Domain equals the machine
                // name.
                ManagementObjectSearcher mgmtObjSearcher = new ManagementObjectSearcher("select * from Win32_UserAccount Where Domain=\"" + Environment.MachineName + "\"");

                // The query moves to the user's domain only when the agent runs in domain mode and
                // an account filter is set; without a filter, domain mode still lists local
                // accounts only.
                if ("WindowsDomain".Equals(AgentDetails.OSType))
                {
                    if (!string.IsNullOrEmpty(AgentDetails.AccountFilter))
                    {
                        mgmtObjSearcher = new ManagementObjectSearcher("select * from Win32_UserAccount Where Domain=\"" + Environment.UserDomainName + "\"");
                    }
                }

                // Read once before the loop, so a change to the setting during enumeration has no
                // effect on this call.
                bool fetchDisabledAccount = AgentDetails.FetchDisabledAccount;
                foreach (ManagementObject mgmtObj in mgmtObjSearcher.Get())
                {
                    string accountName = mgmtObj["Name"].ToString();
                    if (!fetchDisabledAccount)
                    {
                        // Disabled accounts are dropped unless FetchDisabledAccount is true; in
                        // that case every account is added without reading Disabled.
                        bool isDisabled = (bool)mgmtObj["Disabled"];
                        if (!isDisabled)
                        {
                            accounts.Add(accountName);
                        }
                    }
                    else
                    {
                        accounts.Add(accountName);
                    }
                }

                // The count logged here is taken before the regex filter runs.
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Fetched Win32_UserAccount successfully. Users Count : {0}.", accounts.Count));

                // An empty or null filter returns the list unfiltered; an invalid pattern throws
                // in FilterAccounts, and the catch then returns the unfiltered list.
                if (!string.IsNullOrEmpty(AgentDetails.AccountFilter))
                {
                    // Filtering happens after the disabled check, so an account must pass both
                    // tests to be returned.
                    List<string> filteredAccounts = FilterAccounts(accounts);
                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Filtered Win32_UserAccount successfully. Users Count : {0}.", filteredAccounts.Count));

                    return filteredAccounts;
                }
                else
                {
                    return accounts;
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so callers cannot tell a failed query from one
                // that found no accounts; both yield the list as it stood.
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Fetch Win32_UserAccount failed. Exception: " + e.Message + ".");
            }
            return accounts;
        }
        /// <summary>
        /// Keeps the names that match the AgentDetails.AccountFilter regex, in their original
        /// order.
        /// </summary>
        public static List<string> FilterAccounts(List<string> userList)
        {
            string userFilter = AgentDetails.AccountFilter;
            // The pattern is compiled on every call and is not anchored unless the filter itself
            // anchors it, so the filter "svc" keeps both "svc_backup" and "mysvc", while "^svc"
            // keeps only "svc_backup".
            Regex regex = new Regex(userFilter);
            // A null list throws here; an empty list returns an empty list.
            List<string> filteredAccounts = userList.Where(i => regex.IsMatch(i)).ToList();

            return filteredAccounts;
        }

        /// <summary>
        /// Process the fetched jobs string
        /// </summary>
        public static void ProcessJobString(String FetchJobString, String authtoken)
        {
            // The trimmed token is stored in the static field because ProcessPasswordJobString and
            // ChangeServiceAccountPassword read _authtoken, not a parameter, when they report
            // back.
            _authtoken = authtoken.Trim();
            // A null response is treated as empty, so it reaches the "" case and is logged instead
            // of throwing.
            FetchJobString = (FetchJobString ?? "").Trim();
            // Plain status words from the server end the cycle here, because only the default
            // branch fetches the next job.
            switch (FetchJobString)
            {                
                case "":
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Empty Response during fetch job.");
                    break;
                case "AUTHENTICATION_FAILED":
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "AUTHENTICATION_FAILED");                    
                    break;
                case "NO_JOBS":
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "NO_JOBS");
                    break;                
                case "Invalid_Org_AgentKey":
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Invalid_Org_AgentKey");
                    break;
                // The account list is sent only when it has entries, but the user-add time is
                // updated even when nothing was found.
                case "ADD_USER_ACCOUNT":
                    List<string> userList = WindowsUtils.GetUserAccountsofLocalMachine();
                    if(userList.Count != 0){
                        ServerUtils.AddAccounts(userList, authtoken);
                    }
                    ServerUtils.UpdateuserAddTime(authtoken);
                    break;
                // Any text that is not one of the status words above is treated as a delimited job
                // string.
                default:
                    ProcessPasswordJobString(FetchJobString);
                    break;              
            }

        }

        /// <summary>
        /// Process the job string for the password requests
        /// </summary>
        public static void ProcessPasswordJobString(string FetchJobString)
        {
            // Jobs are split on this exact delimiter with empty fields kept, so "A#___##___#B"
            // gives three fields with an empty middle one.
            string[] delimiter = { "#___#",};
            string[] job = FetchJobString.Split(delimiter, StringSplitOptions.None);
            // Password jobs need at least four fields: operation, account, password and job id.
            // For example, "VERIFYPASSWORD#___#admin#___#p1#___#42" verifies admin with p1 and
            // reports the result under job id 42.
            if(job.Count() >= 4)
            {
                string operation = job[0].Trim();
                string accountName = job[1].Trim();
                string password = job[2].Trim();
                string verifyPasswordJobId = job[3].Trim();
                // With only four or five fields, isRestart and domain stay null, so a service
                // account change never restarts services and matches services with an empty domain
                // part.
                string isRestart = null, domain = null;
                if (job.Count() >= 6)
                {
                    isRestart = job[4].Trim();
                    domain = job[5].Trim();
                }

                // Operations not listed here do nothing in this switch; the same string is then
                // checked against the switch below.
                switch (operation)
                {
                    case "SA_CHANGE_PASSWORD":
                        ChangeServiceAccountPassword(accountName, password, isRestart, domain, verifyPasswordJobId);
                        break;
                    case "VERIFYPASSWORD":
                        {
                            // Status is reported as 0 for success and 1 for failure.
                            int status = VerifyPassword(accountName, password) ? 0 : 1;
                            ServerUtils.UpdateVerifyPasswordStatusinServer(status, verifyPasswordJobId, _authtoken);
                            break;
                        }
                    case "CHANGEPASSWORD":
                        {
                            // Same 0/1 status convention as VERIFYPASSWORD, reported to a
                            // different server endpoint.
                            int status = ChangePassword(accountName, password)?0:1; 
                            ServerUtils.UpdateChangeLocalAccountPasswordStatusinServer(status, verifyPasswordJobId, _authtoken);
                            break;
                        }

                }
            }
            // Runs for every string with three or more fields, including password jobs that were
            // already handled above; those operation names match none of the cases below, so they
            // fall through to the next fetch.
            if (job.Count() >= 3)
            {
                string operation = job[0].Trim();
                string agentId = job[1].Trim();

                // In this format, field 1 holds the agent id, not an account name.
                switch (operation)
                {
                    // Returns without fetching again, so a freeze job stops the fetch cycle.
                    case "FREEZEAGENT":
                        return;
                    // Reloads agent.conf before confirming to the server, so the confirmation
                    // means the reload has already run.
                    case "RELOADAGENTCONF":

                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Reloading Agent Conf");
                        AgentUtil.LoadAgentConf();
                        ServerUtils.UpdateReloadAgentConf(agentId, _authtoken);
                        break;

                    // A listener job needs at least nine fields: operation, agent id, resource id,
                    // account, listener name, listener id, pre-command, parameter and file size.
                    case "EXECUTELISTENER":
                        string FILESIZE = "0";
                        try
                        {
                            // With fewer than nine fields the job is skipped silently, and the
                            // fetch below still runs.
                            if (job.Count() > 8)
                            {
                                string resId = job[2].Trim();
                                string accountName = job[3].Trim();
                                string listenerName = job[4].Trim();
                                string listenerId = job[5].Trim();
                                string preCommand = job[6].Trim();
                                string parameter = job[7].Trim();

                                FILESIZE = job[8].Trim();
                                // The download target is always the agent's listener folder and
                                // never comes from the job.
                                string folderPath = AppData.ListenerPath;

                                string downloadStatus = ServerUtils.DownloadPwdResetListener(agentId, accountName, _authtoken, listenerName, listenerId, preCommand, parameter, FILESIZE, folderPath);
                                // Only the exact string "SUCCESS" counts as a completed download;
                                // any other status text is passed on to the server as the failure
                                // reason.
                                bool isDownloaded = string.Equals("SUCCESS", downloadStatus);

                                // The download outcome is reported whether or not the download
                                // succeeded.
                                bool updateStatus = ServerUtils.UpdateListenerDownloadStatusinServer(agentId, resId, accountName, listenerId, _authtoken, isDownloaded, downloadStatus);

                                // The listener runs only when the download succeeded and the
                                // server accepted the download status.
                                if(isDownloaded && updateStatus)
                                {
                                    ExecuteListener(agentId, resId, accountName, listenerId, listenerName, preCommand, parameter, folderPath, true, _authtoken);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Any exception while parsing or running the listener is logged here,
                            // so the cycle continues with the next fetch.
                            LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Execption while parsing the Job {0}  exception {1}", "EXECUTELISTENER", e));
                        }
                        break;

                }
            }
            // Text that is no job ends the cycle, so a server that keeps sending it is not asked again.
            if (job.Count() < 3)
            {
                return;
            }
            // Asks for the next job with the same token and recurses, so a run of jobs is handled
            // one per nested call until the server answers with a status word or a string with
            // fewer than three fields.
            string fetchJobString = ServerUtils.FetchJobString(_authtoken);
            ProcessJobString(fetchJobString, _authtoken);

        }

        /// <summary>
        /// Process the request based on operation
        /// </summary>
        public static void ProcessJobString(string agentId, PMPResponse jobResponse, String authtoken)
        {
            // Handles one JSON response: every job in the JOBS array in order, then the zero-trust
            // step. An exception anywhere ends the whole response, so later jobs and the
            // zero-trust step are skipped.
            try
            {
                // The cast throws if details is not a JSON object; the outer catch logs it.
                JObject details = (JObject)jobResponse.details;

                // When JOBS is missing the method only logs it, and the zero-trust step below
                // still runs.
                if (details.ContainsKey("JOBS"))
                {
                    JArray jobs = (JArray)details["JOBS"];

                    if (jobs == null)
                    {

                        LogUtil.Log(LogUtil.LOGLEVELINFO, "JOBS not available in the job request.");
                        return;
                    }
                    else if (jobs.Count == 0)
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "NO_JOBS");
                    }
                    else
                    {
                        // Each entry is cast to JObject, so a non-object entry throws and stops
                        // processing of the rest of the array.
                        foreach (JObject jobJson in jobs)
                        {
                            // A missing or unknown operation matches no case, and the loop moves
                            // on to the next job.
                            string operation = (string)jobJson["operation"];
                            // A fresh payload per job, so fields added for one job never leak into
                            // the next.
                            JObject postDataJObject = new JObject();
                            switch (operation)
                            {
                                case "SA_CHANGE_PASSWORD":
                                    {
                                        string accountName = (string)jobJson["accountName"];
                                        string password = (string)jobJson["password"];
                                        string isRestart = (string)jobJson["isRestart"];
                                        string domain = (string)jobJson["domainName"];
                                        string accountId = (string)jobJson["accountId"];
                                        // Password-related jobs run only while the password reset
                                        // feature is on; otherwise they are only logged, and
                                        // nothing is reported back.
                                        if (Features.isPasswordResetenabled)
                                        {
                                            // ChangeServiceAccountPassword posts with the static
                                            // _authtoken, so the field has to be set before the
                                            // call. This is the only place in the JSON flow that
                                            // sets it.
                                            _authtoken = authtoken;
                                            ChangeServiceAccountPassword(accountName, password, isRestart, domain, accountId.ToString(), agentId);
                                        }else
                                        {
                                            LogUtil.Log(LogUtil.LOGLEVELINFO, "Manage Passwords Disabled");
                                        }
                                       break;
                                    }
                                case "VERIFYPASSWORD":
                                    {
                                      // A missing accountId makes ToString below throw, which ends
                                      // the whole response in the outer catch.
                                      if (Features.isPasswordResetenabled)
                                      {
                                        string accountName = (string)jobJson["accountName"];
                                        string password = (string)jobJson["password"];
                                        string accountId = (string)jobJson["accountId"];
                                        // 0 means the credentials validated and 1 means they did
                                        // not or could not be checked; the server receives the
                                        // value under the accountId.
                                        int status = VerifyPassword(accountName, password) ? 0 : 1;
                                        postDataJObject.Add("accountId", accountId.ToString());
                                        postDataJObject.Add("value", status);
                                        ServerUtilsWithJSONResponse.UpdateJobStatus(authtoken, agentId, "completeVerifyJob", postDataJObject);
                                      }else
                                      {
                                          LogUtil.Log(LogUtil.LOGLEVELINFO, "Manage Passwords Disabled");
                                      }
                                        break;
                                    }
                                case "CHANGEPASSWORD":
                                    {
                                        if (Features.isPasswordResetenabled)
                                        {
                                            string accountName = (string)jobJson["accountName"];
                                            string password = (string)jobJson["password"];
                                            string accountId = (string)jobJson["accountId"];
                                            // Status follows the 0 success, 1 failure convention,
                                            // reported through "completeResetJob".
                                            int status = ChangePassword(accountName, password)? 0 : 1; 
                                            postDataJObject = new JObject();
                                            postDataJObject.Add("accountId", accountId.ToString());
                                            postDataJObject.Add("value", status);
                                            ServerUtilsWithJSONResponse.UpdateJobStatus(authtoken, agentId, "completeResetJob", postDataJObject);
                                        }else
                                        {
                                            LogUtil.Log(LogUtil.LOGLEVELINFO, "Manage Passwords Disabled");
                                        }
                                        break;
                                    }
                                // Leaves the method at once, so jobs after the freeze in the same
                                // array and the zero-trust step are skipped.
                                case "FREEZEAGENT":
                                    return;
                                case "RELOADAGENTCONF":
                                    {
                                        // Read but never sent, because this path reports nothing
                                        // back to the server.
                                        string agentJobId = (string)jobJson["resourceId"];
                                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Reloading Agent Conf");
                                        AgentUtil.LoadAgentConf();
                                        // The username from the job replaces the configured one
                                        // only when it is non-blank after trimming; an empty value
                                        // keeps the current name, although the log line still
                                        // shows the empty value.
                                        string userName = (string)jobJson["userName"];
                                        if (userName != null)
                                        {
                                            userName = userName.Trim();
                                            AgentDetails.UserName = userName == "" ? AgentDetails.UserName : userName;
                                            LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Changed Username in agent.conf to {0}", userName));
                                        }
                                        // Written after LoadAgentConf, so the freshly loaded
                                        // settings plus any new username are saved back to
                                        // agent.conf.
                                        AgentUtil.SaveAgentDetailsinConfFile();
                                        break;
                                    }
                                case "EXECUTELISTENER":
                                    // Starts at "0" so the variable has a value before the job
                                    // field is read; a missing fileSize field then sets it to
                                    // null.
                                    string FILESIZE = "0";
                                    try
                                    {
                                        string resId = (string)jobJson["resourceId"];
                                        string accountId = (string)jobJson["accountId"];
                                        string accountName = (string)jobJson["accountName"];
                                        string listenerName = (string)jobJson["listenerName"];
                                        string listenerId = (string)jobJson["listenerId"];
                                        string preCommand = (string)jobJson["preCommand"];
                                        string parameter = (string)jobJson["parameter"];
                                        FILESIZE = (string)jobJson["fileSize"];
                                        string folderPath = AppData.ListenerPath;
                                        string downloadStatus = ServerUtils.DownloadPwdResetListener(resId, accountName, authtoken, listenerName, listenerId, preCommand, parameter, FILESIZE, folderPath);
                                        // Same rule as the text flow: only the exact status
                                        // "SUCCESS" means the listener file arrived.
                                        bool isDownloaded = string.Equals("SUCCESS", downloadStatus);
                                        bool updateStatus = ServerUtils.UpdateListenerDownloadStatusinServer(resId, accountId, accountName, listenerId, authtoken, isDownloaded, downloadStatus);

                                        // The listener runs only when the download succeeded and
                                        // the server acknowledged it.
                                        if (isDownloaded && updateStatus)
                                        {
                                            ExecuteListener(resId, accountId, accountName, listenerId, listenerName, preCommand, parameter, folderPath, true, authtoken);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Execption while parsing the Job {0}  exception {1}", "EXECUTELISTENER", e));
                                    }
                                    break;
                                // Gathers local accounts with the current filter settings and
                                // sends them to the server for the resource.
                                case "DISCOVER_ACCOUNTS":
                                    try
                                    {
                                        string resId = (string)jobJson["resourceId"];

                                        if (Features.isPasswordResetenabled)
                                        {
                                            List<string> userList = WindowsUtils.GetUserAccountsofLocalMachine();
                                            // When no account is found the user-add time is not
                                            // sent, unlike ADD_USER_ACCOUNT in the text flow.
                                            if (userList.Count == 0)
                                            {
                                                LogUtil.Log(LogUtil.LOGLEVELINFO, "NO accounts found for the given criteria.");
                                            }
                                            else
                                            {
                                                // A partial failure is only logged; the schedule
                                                // update below still goes out.
                                                if (!ServiceUtils.AddAccounts(authtoken, agentId, userList))
                                                {
                                                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Some accounts failed to add into the resource.");
                                                }
                                                // Reports the configured discovery interval back for
                                                // the resource after the accounts have been sent.
                                                postDataJObject = new JObject();
                                                postDataJObject.Add("userScheduleTime", AgentDetails.UserAddScheduleInterval);
                                                postDataJObject.Add("resourceId", resId);
                                                ServerUtilsWithJSONResponse.UpdateJobStatus(authtoken, agentId, "updateUserAddTime", postDataJObject);
                                            }
                                        }
                                        else
                                        {
                                            LogUtil.Log(LogUtil.LOGLEVELINFO, "ADD ACCOUNT DISABLED.");
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Execption while parsing the Job {0}  exception {1}", "EXECUTELISTENER", e));
                                    }
                                    break;
                                // Applies only the configuration keys that are present; a missing
                                // key leaves that setting unchanged. The job is acknowledged with
                                // value 0 only when a configuration object exists.
                                case "UPDATE_CONFIGURATION":
                                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Executing {0} job", "UPDATE_CONFIGURATION"));
                                    JObject data = (JObject)jobJson["configuration"];
                                    postDataJObject = new JObject();
                                    // Without a configuration object nothing is saved or
                                    // acknowledged, but the completion is still logged.
                                    if (data != null)
                                    {
                                        var operationId = (string)jobJson["operationId"];
                                        var userScheduleTime = (string)data["accountDiscoveryScheduleInterval"];
                                        var listenerTimeout = (string)data["listenerTimeout"];
                                        var includeDisabledAccounts = (string)data["includeDisabledAccounts"];
                                        var jobScheduleTime = (string)data["jobScheduleInterval"];
                                        // Maps the flag to the stored form: "true" becomes "yes",
                                        // any other present value becomes "no", and a missing key
                                        // gives null, which leaves the certificate setting
                                        // unchanged.
                                        var trustedCertificate = (string)data["sslCertificateEnabled"] == null ? null : "true" == (string)data["sslCertificateEnabled"] ? "yes" : "no";
                                        var accountFilter = (string)data["accountFilter"];

                                        if (userScheduleTime != null)
                                        {
                                            AgentDetails.UserAddScheduleInterval = userScheduleTime;
                                        }
                                        if (listenerTimeout != null)
                                        {
                                            AgentDetails.ListenerTimeout = listenerTimeout;
                                        }
                                        if (includeDisabledAccounts != null)
                                        {
                                            // bool.Parse accepts only "true" or "false" in any
                                            // letter case; any other text throws and ends the
                                            // whole response in the outer catch, so nothing from
                                            // this job is saved.
                                            AgentDetails.FetchDisabledAccount = bool.Parse(includeDisabledAccounts);
                                        }
                                        if (jobScheduleTime != null)
                                        {
                                            AgentDetails.ScheduleInterval = jobScheduleTime;
                                        }

                                        if (accountFilter != null)
                                        {
                                            AgentDetails.AccountFilter = accountFilter;
                                        }

                                        // The certificate setting is applied only when a request
                                        // to ServerData.BaseUri returns a non-empty body;
                                        // otherwise it is left as it was and no error is raised.
                                        if (trustedCertificate != null)
                                        {
                                            try
                                            {
                                                if (!string.IsNullOrEmpty(RequestCallManager.GetRequest(ServerData.BaseUri, "")))
                                                {
                                                    AgentDetails.TrustedCertificate =
                                                        trustedCertificate;
                                                    // "yes" turns trust on. The MEAgent call gets the
                                                    // opposite value, so for example "yes" passes false
                                                    // to SetAppServerHTTPConfigurationsInvoker.
                                                    AgentDetails.isTrustedCert =
                                                        trustedCertificate.Equals("yes");
                                                    // Its result is only logged, so a failure here does
                                                    // not change what is saved or reported.
                                                    bool sslCertificateStatus =
                                                        AgentLibrary.utils.MEAgent.MEAgentDataTransferUtil
                                                            .SetAppServerHTTPConfigurationsInvoker(null, null,
                                                                !AgentDetails.isTrustedCert);
                                                    LogUtil.Log(LogUtil.LOGLEVELINFO,
                                                        string.Format(
                                                            "Trusted Certificate validation set to {0} in MEAgent. Result - {1}",
                                                            AgentDetails.isTrustedCert, sslCertificateStatus));
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Failed to update Trusted Certificate to {0}\n Exception: {1}", trustedCertificate, ex));
                                            }
                                        }
                                       
                                        // Saved before the acknowledgement, so the server is told
                                        // of success only after the new settings are on disk. A
                                        // missing operationId throws on the next line, after the
                                        // save.
                                        AgentUtil.SaveAgentDetailsinConfFile();
                                        postDataJObject.Add("operationId", operationId.ToString());
                                        postDataJObject.Add("value", 0);
                                        ServerUtilsWithJSONResponse.UpdateJobStatus(authtoken, agentId, "updateChangeConfigurationJobStatus", postDataJObject);
                                    }

                                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("{0} job completed successfully.", "UPDATE_CONFIGURATION"));

                                    break;

                                // Updates the feature flags that are present in changedModule,
                                // saves them to the registry, and reports 0 if the save succeeded
                                // or 1 if it failed.
                                case "UPDATE_MODULE":
                                    var operationIdStr = (string)jobJson["operationId"];
                                    var responseObject = new JObject();
                                    responseObject.Add("operationId", operationIdStr.ToString());
                                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Executing {0} job", "UPDATE_MODULE"));
                                    JObject featureData = (JObject)jobJson["changedModule"];
                                    // Nullable reads keep "key absent" separate from false, so an
                                    // absent flag leaves that feature as it is.
                                    var isCertificateModuleEnabled = (bool?)featureData["isCertificateModuleEnabled"];
                                    var isZeroTrustEnabled = (bool?)featureData["isZeroTrustEnabled"];
                                    var isPasswordResetEnabled = (bool?)featureData["isPasswordResetEnabled"];
                                    var isSSPEEnabled = (bool?)featureData["isSspeEnabled"];
                                    
                                     var isSensorAgentEnabled = (bool?)featureData["isSensorAgentEnabled"];
                                    var isSensorKeyLoggingEnabled = (bool?)featureData["isSensorKeyLoggingEnabled"];
                                    
                                    if (isCertificateModuleEnabled.HasValue)
                                    {
                                        // The certificate agent install runs whenever the flag is
                                        // true, even if the module was already on; turning it off
                                        // only clears the flag.
                                        if (isCertificateModuleEnabled.Value)
                                        {
                                            CALSALORManager.installCALSALORAgent(authtoken);
                                        }
                                        Features.isCertificateModuleEnabled = isCertificateModuleEnabled.Value;
                                    }
                                    if (isZeroTrustEnabled.HasValue)
                                    {
                                        Features.isZTEnabled = isZeroTrustEnabled.Value;
                                    }
                                    if (isPasswordResetEnabled.HasValue)
                                    {
                                        Features.isPasswordResetenabled = isPasswordResetEnabled.Value;
                                    }
                                    if (isSSPEEnabled.HasValue)
                                    {
                                        Features.isSSPEEnabled = isSSPEEnabled.Value;
                                    }
                                    if (isSensorAgentEnabled.HasValue)
                                    {
                                        Features.isSensorAgentEnabled = isSensorAgentEnabled.Value;
                                    }
                                    if (isSensorKeyLoggingEnabled.HasValue)
                                    {
                                        Features.isSensorKeyLoggingEnabled = isSensorKeyLoggingEnabled.Value;
                                    }
                                    // All flag changes are made in memory first and then saved
                                    // together once; the reported value depends only on this save.
                                    bool isRegistrySaved = RegistryUtils.saveFeatureDataInRegistry();
                                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Update feature data in registry - status : {0}", isRegistrySaved));
                                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("{0} job completed successfully.", "UPDATE_MODULE"));
                                    responseObject.Add("value", isRegistrySaved?0:1);
                                    ServerUtilsWithJSONResponse.UpdateJobStatus(authtoken, agentId, "updateChangeModuleJobStatus", responseObject);
                                    break;

                                // Runs AgentInstaller.exe with the SELF_DESTRUCT argument through
                                // cmd.exe, waits for it to exit, and logs its output and exit
                                // code. The job is never reported back to the server.
                                case "SELF_DESTRUCT":
                                    // A null installation path becomes an empty working directory,
                                    // which makes the process start in the agent's current
                                    // directory.
                                    string dir_path = InstallationData.InstallationPath ?? "";
                                    Process process = new Process
                                    {
                                        StartInfo = new ProcessStartInfo
                                        {
                                            FileName = "cmd.exe",
                                            Arguments = $"/c AgentInstaller.exe SELF_DESTRUCT",
                                            Verb = "runas",
                                            RedirectStandardOutput = true,
                                            RedirectStandardError = true,
                                            UseShellExecute = false,
                                            CreateNoWindow = true,
                                            WorkingDirectory = dir_path
                                        }
                                    };
                                    try
                                    {

                                        // Standard output is read to the end before standard
                                        // error, and both finish before WaitForExit, so this job
                                        // blocks until the installer closes its output.
                                        process.Start();
                                        string output_self_destruct = process.StandardOutput.ReadToEnd();
                                        string error_self_destruct = process.StandardError.ReadToEnd();
                                        process.WaitForExit();
                                        LogUtil.Log(LogUtil.LOGLEVELINFO, $"Kill OSQueryd Output: {output_self_destruct}" + " ");
                                        if (!string.IsNullOrEmpty(error_self_destruct)) LogUtil.Log(LogUtil.LOGLEVELINFO, $"Kill OSQueryd Error: {error_self_destruct}" + " ");
                                        LogUtil.Log(LogUtil.LOGLEVELINFO, $"Kill OSQueryd Exit Code: {process.ExitCode}");
                                    }
                                    catch (Exception)
                                    {
                                        LogUtil.Log(LogUtil.LOGLEVELINFO, $"Error Occured in Killing OSQueryd.");
                                    }
                                    finally
                                    {
                                        process.Dispose();
                                    }

                                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Executing SELF_DESTRUCT job");
                                    break;

                                // Adds the login name to local groups until disassociationTime and
                                // reports which groups succeeded and which failed.
                                case "ELEVATE":
                                    {
                                        string disassociationTime = (string)jobJson["disassociationTime"];
                                        string accountName = (string)jobJson["loginName"];
                                        // A null result means no group was elevated; otherwise
                                        // index 0 holds the groups that succeeded and index 1 the
                                        // groups that failed.
                                        JArray[] arrGrpStatus = ElevateTrayUtil.elevateUserToLocalGroup(accountName, disassociationTime);
                                        postDataJObject = new JObject();
                                        postDataJObject.Add("ACCOUNTNAME", (string)jobJson["loginName"]);
                                        // Always sent as 1; the group lists carry the real
                                        // outcome.
                                        postDataJObject.Add("value", 1);
                                        if (arrGrpStatus == null)
                                            postDataJObject.Add("NoGroupElevate", 1);
                                        else
                                        {
                                        postDataJObject.Add("SuccessGrps", arrGrpStatus[0]);
                                        postDataJObject.Add("ErrorGrps", arrGrpStatus[1]);
                                        }
                                        ServerUtilsWithJSONResponse.UpdateJobStatus(authtoken, agentId, "completeElevateJob", postDataJObject);
                                    }
                                    break;
                                    // Stores the batch settings from the server in agent.conf. All
                                    // three values must parse as integers, or nothing is changed.
                                    case "batchProcessing":
                                    try
                                    {
                                        LogUtil.Log(LogUtil.LOGLEVELINFO, "BatchProcess Received ");
                                        // For example, batchNumber "2", totalBatchCount "5" and
                                        // AGENT_BATCH_VERSION "3" are saved, but a missing or
                                        // non-numeric field leaves all three as they were.
                                        if (!int.TryParse((string)jobJson["batchNumber"], out int batchNumber) ||
                                            !int.TryParse((string)jobJson["totalBatchCount"], out int totalBatchCount) || 
                                            !int.TryParse((string)jobJson["AGENT_BATCH_VERSION"], out int agentBatchVersion))
                                        {
                                            LogUtil.Log(LogUtil.LOGLEVELINFO, "Invalid batchProcessing input values");
                                            // This break leaves the switch from inside the try, so
                                            // the loop continues with the next job.
                                            break;
                                        }  
                                        
                                        AgentDetails.BatchNumber = batchNumber;
                                        AgentDetails.TotalBatchCount = totalBatchCount;
                                        AgentDetails.AgentBatchVersion = agentBatchVersion;
                                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Writing batch config");
                                        // All three values are set in memory before the file is
                                        // written, so the conf file never holds a mix of old and
                                        // new batch values.
                                        AgentUtil.SaveAgentDetailsinConfFile();
                                        LogUtil.Log(LogUtil.LOGLEVELINFO, $"Batch execution triggered at - {DateTime.Now}");
                                    }
                                    catch (Exception ex)
                                    {
                                        LogUtil.Log(LogUtil.LOGLEVELINFO, $"Error in batchProcessing: {ex}");
                                    }
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "JOBS not available in the job request.");
                }
                // Runs after every job has been handled, including when JOBS is missing or empty,
                // but not after a FREEZEAGENT return or an exception.
                ExecuteAndUpdateZeroTrustValues(details, authtoken);
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Fetch job processing failed.");
                LogUtil.Log(LogUtil.LOGLEVELINFO, e.ToString());
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, e.StackTrace);
            }
        }

        /// <summary>
        /// Verify that given username and password are correct
        /// </summary>
        public static bool VerifyPassword(String accountName, String password)
        {
            // Stays false unless validation returns true, so an exception also reads as a failed
            // verification.
            bool isVerified = false;
            try
            {
                // Machine context for local accounts; in domain mode it is replaced on the next
                // line.
                PrincipalContext context = new PrincipalContext(ContextType.Machine, null);
                // In domain mode the bare account name is checked against the current user's
                // domain.
                if ("WindowsDomain".Equals(AgentDetails.OSType)){
                    context = new PrincipalContext(ContextType.Domain, Environment.UserDomainName);
                    isVerified = context.ValidateCredentials(accountName, password);
                }else{
                    // Local accounts are qualified with the host name; for example, host WS01 and
                    // account admin are checked as "WS01\admin".
                    isVerified = context.ValidateCredentials(string.Format("{0}\\{1}",Dns.GetHostName(),accountName), password);
                }

                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("VerifyPassword status : {0}.", isVerified ? "Success" : "failed"));
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("VerifyPassword status for account:{1} : {0}.", isVerified ? "Success" : "failed", accountName));
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("An exception occured during VerifyPassword {0}.", e.Message));
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("An exception occured during VerifyPassword for account : {1} : {0}.", e.Message, accountName));
            }
            return isVerified;
            
        }

        /// <summary>
        /// Change the password of the local user
        /// </summary>
        public static bool ChangePassword(String accountName, String password)
        {
            // Returns true only when the Net API call returned 0 and reported no bad parameter;
            // any exception returns false.
            bool status = false;
            try
            {
                USER_INFO_1003 objUser;
                objUser = new USER_INFO_1003();
                // The password is put into the USER_INFO_1003 struct as plain text and handed to
                // the Net API; the struct is passed by ref.
                objUser.sPassword = password;

                uint paramError;
                // A null server name makes the change on the local machine; level 1003 means only
                // the password field of the buffer is used.
                int val = NetUserSetInfo(null, accountName, 1003, ref objUser, out paramError);
                if (val == 0 && paramError == 0)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Change password Success", ""));
                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Change password for account : {0} : {1}.", accountName, "Success"));
                    status = true;
                }
                // When a parameter error is reported it takes precedence in the log over the
                // return code, and only one of the two messages is logged.
                if (paramError != 0)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Change password {0} ", NET_API_STATUS_Error.GetString(paramError)));
                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Change password for account : {0} :{1}.", accountName, NET_API_STATUS_Error.GetString(paramError)));
                }
                else if (val != 0)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Change password {0}", ResultWin32.GetErrorName(val)));
                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Change password for account : {0} :{1}.", accountName, ResultWin32.GetErrorName(val)));
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("An exception occured during ChangePassword : {0}.", e.Message));
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("An exception occured during ChangePassword for account:{1} : {0}.", e.Message, accountName));
            }
            return status;
            
        }

        /// <summary>
        /// Change the password for the service account.
        /// </summary>
        public static void ChangeServiceAccountPassword(string accountName, string password, string isRestart, string domainName, string accountId, string agentId = "")
        {
            // Finds every service that logs on as the given account and sets that service's logon
            // password. It can also restart each service, and it reports one status per service
            // with the static _authtoken.
            try
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Inside SA_CHANGE_PASSWORD");
                // Matches both logon forms, "DOMAIN\account" and "account@DOMAIN". For domain CORP
                // and account svc the query looks for StartName like 'CORP\\svc' or 'svc@CORP'.
                // The doubled backslash is the WQL escape for a single backslash.
                string serviceQueryStr = string.Format(@"SELECT * from Win32_Service where StartName like '{0}\\{1}' OR StartName like '{1}@{0}'", EscapeWqlString(domainName), EscapeWqlString(accountName));
                
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Query for the service account : {0}", serviceQueryStr));
                ManagementObjectSearcher mgmtObjSearcher = new ManagementObjectSearcher(serviceQueryStr);
                // No matching service means nothing is changed and nothing is reported.
                foreach (ManagementObject mgmtObj in mgmtObjSearcher.Get())
                {
                    // Both start as FAILED and change only on a 0 return code, so an exception
                    // partway through leaves the remaining status as FAILED.
                    string isChangePasswordSuccess = "FAILED";
                    string isRestartSuccess = "FAILED";
                    string serviceName = null;
                    try
                    {
                        serviceName = mgmtObj["Name"] as string;
                        uint returnCode;
                        // Win32_Service.Change takes eleven arguments. Only index 7, the logon
                        // password, is set; the null entries leave the other service settings
                        // unchanged.
                        object[] changeArgs = new object[11];
                        changeArgs[7] = password;
                        // A non-zero return code is logged but does not stop the restart step
                        // below.
                        returnCode = (uint)mgmtObj.InvokeMethod("Change", changeArgs);
                        if (returnCode == 0)
                        {
                            isChangePasswordSuccess = "SUCCESS";
                            LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Change password in SA_CHANGE_PASSWORD :  completed Successfully."));
                            LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Change password in SA_CHANGE_PASSWORD : {0} for service name completed Successfully.", serviceName));
                        }
                        else
                        {
                            LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Return code for change password in SA_CHANGE_PASSWORD : {0} ", returnCode));
                            LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Return code for change password in SA_CHANGE_PASSWORD : {0} for service name : {1}.", returnCode, serviceName));
                        }

                        // Only the exact string "true" triggers a restart; null, "True" or any
                        // other value skips it.
                        if ("true".Equals(isRestart))
                        {
                            returnCode = Convert.ToUInt32((mgmtObj.InvokeMethod("StopService", null, null)).Properties["ReturnValue"].Value);
                            LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Return code for StopService in SA_CHANGE_PASSWORD : {0}.", returnCode));
                            LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Return code for StopService in SA_CHANGE_PASSWORD : {0} for service name : {1}.", returnCode, serviceName));

                            // A failed stop is only logged; the start is still attempted.
                            if (returnCode == 0)
                            {
                                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Service Stopped in SA_CHANGE_PASSWORD "));
                                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Service Stopped in SA_CHANGE_PASSWORD for service name : {0}.", serviceName));
                            }
                            else
                            {
                                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Failed to Stop the service in SA_CHANGE_PASSWORD for service  due to {0}.", WindowsServiceError.GetErrorName(returnCode)));
                                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Failed to Stop the service in SA_CHANGE_PASSWORD for service name : {0} due to {1}.", serviceName, WindowsServiceError.GetErrorName(returnCode)));
                            }

                            // Waits one minute between stop and start for each matching service,
                            // so with several services and restart enabled the call blocks for a
                            // minute per service.
                            Thread.Sleep(60000);

                            returnCode = Convert.ToUInt32((mgmtObj.InvokeMethod("StartService", null, null)).Properties["ReturnValue"].Value);
                            LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Return code for StartService in SA_CHANGE_PASSWORD : {0}", returnCode));
                            LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Return code for StartService in SA_CHANGE_PASSWORD : {0} for service name : {1}.", returnCode, serviceName));
                            // The restart counts as successful when StartService returns 0, even
                            // if StopService failed.
                            if (returnCode == 0)
                            {
                                isRestartSuccess = "SUCCESS";
                                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Service has Started in SA_CHANGE_PASSWORD "));
                                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Service has Started in SA_CHANGE_PASSWORD for service name : {0}.", serviceName));
                            }
                            else
                            {
                                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Failed to start the service in SA_CHANGE_PASSWORD due to: {0} ", WindowsServiceError.GetErrorName(returnCode)));
                                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Failed to start the service in SA_CHANGE_PASSWORD for service name : {0} due to {1}.", serviceName, WindowsServiceError.GetErrorName(returnCode)));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Exception occured during SA_CHANGE_PASSWORD : {0}.", e.Message));
                        LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Stack Trace : {0}.", e.StackTrace));
                    }
                    // A status is sent for every service whose name was read, even when the change
                    // or restart failed.
                    if (serviceName != null)
                    {
                        JObject postDataJObject = new JObject();
                        postDataJObject.Add("accountId", accountId);
                        postDataJObject.Add("serviceName", serviceName);
                        postDataJObject.Add("value", isChangePasswordSuccess);
                        postDataJObject.Add("restartStatus", isRestartSuccess);
                        // Uses the static _authtoken, not a parameter, so the caller must have set
                        // it before calling this method.
                        ServerUtilsWithJSONResponse.UpdateJobStatus(_authtoken, agentId, "completeServiceAccountResetJob", postDataJObject);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("An exception occured during SA_CHANGE_PASSWORD : {0}.", e.Message));
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("StackTrace : {0}", e.StackTrace));
            }
        }

        /// <summary>
        /// Makes a value safe to put inside a single-quoted WQL string.
        /// </summary>
        private static string EscapeWqlString(string value)
        {
            // Null or empty input is returned as it is; string.Format then puts an empty string
            // into the query.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // Backslashes are doubled first, so the backslash added before a quote is not doubled
            // again; for example, O'Brien becomes O\'Brien.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Execute DLL password reset
        /// </summary>
        public static bool ExecuteListener(string resId, string accountId, string accountName, string listenerId,
            string listenerName, string listenerPrecommand, string listenerParams, string folderPath, bool runasAdmin, String authtoken)
        {
            // Runs a downloaded listener file, either as PowerShell or through cmd.exe, deletes
            // the file, and returns whether the server accepted the execution status, not whether
            // the listener itself succeeded.
            bool status = false;
            // The folderPath argument is overwritten, so the listener always runs from the agent's
            // listener folder.
            folderPath = AppData.ListenerPath;
            String fullFilePath = Path.Combine(folderPath, listenerName);
            string fileName = "cmd.exe";
            
            // Parameters containing a semicolon are rejected before anything runs. This early
            // return skips both the file deletion and the server status update.
            if (listenerParams.Contains(";"))
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, AppData.ListenerLogFilePath, "Semi colon not allowed in listener parameter");
                return status;
            }

            // Used as the PowerShell script text: the pre-command, file name and parameters joined
            // by spaces and trimmed.
            string commandParam = string.Format(@"{0} {1} {2}", listenerPrecommand, listenerName, listenerParams).Trim();
            // The cmd.exe form of the same command, prefixed with /c so cmd exits once the command
            // finishes.
            string command = string.Format("/c {0} {1} {2} ", listenerPrecommand, listenerName, listenerParams);

            string errorMsg = "";
            try
            {
                // An empty listener name runs nothing; the status stays false and is still sent to
                // the server.
                if (!String.IsNullOrEmpty(listenerName))
                {
                    // The choice depends only on the file extension: ".ps1" runs in a hosted
                    // PowerShell session, and any other extension runs through cmd.exe.
                    if (listenerName.EndsWith(".ps1"))
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, AppData.ListenerLogFilePath, string.Format("Going to execute listener "));
                        LogUtil.Log(LogUtil.LOGLEVELDEBUG, AppData.ListenerLogFilePath, string.Format("Going to execute PS file: {0} ", listenerName));
                        using (PowerShell powerShellInstance = PowerShell.Create())
                        {
                            // Sets the CurrentUser execution policy to Unrestricted before the
                            // script runs, then clears the pipeline so the policy command does not
                            // run again with the script.
                            powerShellInstance.AddCommand("Set-ExecutionPolicy").AddParameter("ExecutionPolicy", ExecutionPolicy.Unrestricted).AddParameter("Scope", ExecutionPolicyScope.CurrentUser);
                            powerShellInstance.Invoke();
                            powerShellInstance.Commands.Clear();
                            // The script text is the joined command line, so the pre-command and
                            // parameters run as PowerShell code in the listener folder context.
                            powerShellInstance.AddScript(commandParam);

                            foreach (var psOut in powerShellInstance.Invoke())
                            {
                                if (psOut != null)
                                {
                                    LogUtil.Log(LogUtil.LOGLEVELINFO, AppData.ListenerLogFilePath, "output>>");
                                    LogUtil.Log(LogUtil.LOGLEVELINFO, AppData.ListenerLogFilePath, psOut.ToString());
                                }
                            }
                            // Success depends only on the error stream; output objects are logged
                            // but never checked. If several errors occur, errorMsg keeps the last
                            // exception message.
                            if (powerShellInstance.Streams.Error.Count > 0)
                            {
                                LogUtil.Log(LogUtil.LOGLEVELINFO, AppData.ListenerLogFilePath, "error>>");
                                foreach (var psErrorRecord in powerShellInstance.Streams.Error)
                                {
                                    if (psErrorRecord != null)
                                    {
                                        string output = psErrorRecord.ToString();
                                        LogUtil.Log(LogUtil.LOGLEVELINFO, AppData.ListenerLogFilePath, output);
                                        if (psErrorRecord.Exception != null)
                                        {
                                            errorMsg = psErrorRecord.Exception.Message;
                                            LogUtil.Log(LogUtil.LOGLEVELINFO, AppData.ListenerLogFilePath, psErrorRecord.Exception.StackTrace);
                                        }
                                    }
                                }
                                status = false;
                            }
                            else
                            {
                                status = true;
                            }
                        }
                    }
                    else
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, AppData.ListenerLogFilePath, "Going to execute listener script ");
                        LogUtil.Log(LogUtil.LOGLEVELDEBUG, AppData.ListenerLogFilePath, "Going to execute listener script " + listenerName);
                        // Runs through ExecuteCommand with the listener timeout applied and the
                        // listener folder as working directory.
                        errorMsg = ExecuteCommand(fileName, command, runasAdmin, folderPath);
                        // Any text on the command's standard error counts as failure, whatever the
                        // exit code.
                        status = string.IsNullOrEmpty(errorMsg);
                    }
                }
                else
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("ExecuteListener listenerName is empty"));
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, AppData.ListenerLogFilePath, e.Message);
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, AppData.ListenerLogFilePath, e.StackTrace);
            }
            // Runs after both branches and after a caught exception, so the downloaded listener is
            // removed whether the run worked or not.
            removeFile(fullFilePath);
            return ServerUtils.UpdateListenerExecutionStatusinServer(resId, accountId, accountName, listenerId, authtoken, status, errorMsg);
        }

        /// <summary>
        /// Execute the dll and return the error message if there exists.
        /// </summary>
        public static String ExecuteCommand(string exeFileName, string command, bool runasAdmin, string executeFrom)
        {
            // Runs cmd.exe with the given arguments and returns its standard error text, or the
            // exception message if starting or reading fails, after AgentUtil.getParsedMessage has
            // processed it. An empty result means success.
            string errmsg = "";
            try
            {
                // ListenerTimeout is in seconds; for example "30" gives waits of 30000 ms. A
                // non-numeric value throws, and the catch turns the exception message into the
                // error result.
                int listenerTimeout = int.Parse(AgentDetails.ListenerTimeout);
                ProcessStartInfo processStartInfo = new ProcessStartInfo(exeFileName, command);
                processStartInfo.CreateNoWindow = true;
                processStartInfo.UseShellExecute = false;
                processStartInfo.WorkingDirectory = executeFrom;
                processStartInfo.Arguments = command;
                // The runas verb is set only when admin execution is requested.
                if (runasAdmin)
                {
                    processStartInfo.Verb = "runas";
                }
                processStartInfo.RedirectStandardError = true;
                processStartInfo.RedirectStandardOutput = true;
                Process process = Process.Start(processStartInfo);
                string strStdOutput = string.Empty;
                string strErrOutput = string.Empty;

                // After each line of output the method waits up to the timeout for the process to
                // exit and kills it if it is still running, so a slow listener is stopped after
                // about one timeout.
                while (process.StandardOutput.Peek() > -1)
                {
                    strStdOutput += process.StandardOutput.ReadLine();
                    // WaitForExit returns true as soon as the process has ended, so for a finished
                    // process the loop just drains the rest of the output.
                    if (!process.WaitForExit(listenerTimeout * 1000))
                    {
                        process.Kill();
                    }
                }

                // Standard error is read only after standard output is exhausted, and lines are
                // joined with no separator.
                while (process.StandardError.Peek() > -1)
                {
                    strErrOutput += process.StandardError.ReadLine();
                    if (!process.WaitForExit(listenerTimeout * 1000))
                    {
                        process.Kill();
                    }
                }
                int exitCode = process.ExitCode;
                LogUtil.Log(LogUtil.LOGLEVELINFO, AppData.ListenerLogFilePath, "output>>" + strStdOutput);
                LogUtil.Log(LogUtil.LOGLEVELINFO, AppData.ListenerLogFilePath, "error>>" + strErrOutput);

                process.Close();
                // Only non-empty standard error becomes the error message; the exit code plays no
                // part in the result.
                if (!String.IsNullOrEmpty(strErrOutput))
                {
                    errmsg = strErrOutput;
                }

            }
            catch (Exception exp)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Execption in ExecuteCommand" + exp.Message);
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Execption in ExecuteCommand" + exp.StackTrace);
                errmsg = exp.Message;
            }
            // Every return path, including exceptions, goes through this parser.
            errmsg = AgentUtil.getParsedMessage(errmsg);
            return errmsg;
        }

        /// <summary>
        /// When zero trust is enabled, saves any new query set from the job response to the custom
        /// query file, then always runs the queries and posts the results.
        /// </summary>
        public static void ExecuteAndUpdateZeroTrustValues(JObject details, String authtoken)
        {
            // With the feature off nothing is written, run or sent.
            if (Features.isZTEnabled)
            {
                if (details.ContainsKey("QUERYJSON"))
                {
                    JArray queryJson = (JArray)details["QUERYJSON"];
                    string refreshTime = (string)details["JSONUPDATEDTIME"];

                    // The file is rewritten only when the query array is non-empty and its
                    // JSONUPDATEDTIME differs from the stored OsQueryUpdateTime; otherwise the
                    // existing file stays.
                    if (queryJson != null && (queryJson.Count != 0) && !AgentDetails.OsQueryUpdateTime.Equals(refreshTime))
                    {
                        File.WriteAllText(AppData.AgentZTQueryJsonFilePath, queryJson.ToString());
                        LogUtil.Log(LogUtil.LOGLEVELDEBUG, "QUERYJSON updated in the custom-query.json file.");
                    }
                    else
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "QUERYJSON not available in the job request.");
                    }
                }                
                // Runs whether or not the query file was just updated, using whatever query file
                // is on disk; a failed upload is not logged.
                JObject payload = ZeroTrustUtil.ExecuteOSQuery();
                var response = ServerUtilsWithJSONResponse.UpdateZeroTrustValues(authtoken, AgentDetails.AgentID, payload);
                if(response.IsSuccess){
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "ZERO TRUST VALUES UPDATED");               
                }
            }
        }
        /// <summary>
        /// Deletes a listener file after execution. Returns true only when the file existed and was
        /// deleted; a missing file returns false without error.
        /// </summary>
        public static bool removeFile(string listenerFilePath)
        {
            bool status = false;
            try
            {
                // Only IOException is caught here; any other exception from the check or the
                // delete reaches the caller.
                if (File.Exists(listenerFilePath))
                {
                    File.Delete(listenerFilePath);
                    status = true;
                    LogUtil.Log(LogUtil.LOGLEVELINFO, AppData.ListenerLogFilePath, "Deleted  listener after execution");
                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, AppData.ListenerLogFilePath, "Deleted " + listenerFilePath);
                }
            }
            catch (IOException ioExp)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, AppData.ListenerLogFilePath, "ioExp" + ioExp.Message);
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, AppData.ListenerLogFilePath, "ioExp" + ioExp.StackTrace);
            }
            return status;
        }

        /// <summary>
        /// Gets the DNS machine name.
        /// </summary>
        /// <returns>The DNS name of the machine</returns>
        public static string getDNSNameOfLocalMachine()
        {
            // A configured hostname takes precedence; the DNS host name is used only when none is
            // set.
            string hostname = AgentDetails.Hostname;
            if (string.IsNullOrEmpty(hostname))
            {
                hostname = Dns.GetHostName();
            }
            return hostname;
        }

        /// <summary>
        /// Gets the domain name of the machine.
        /// </summary>
        /// <returns>The domain name of the machine</returns>
        public static string getDomainNameOfLocalMachine()
        {
            // Returns the machine's primary DNS suffix from the network stack, which is an empty
            // string when none is set.
            return IPGlobalProperties.GetIPGlobalProperties().DomainName;
        }

        /// <summary>
        /// Get the UUID of local machine, SerialNumber is not a reliable resource.
        /// </summary>
        public static string getUUIDOfLocalMachine()
        {
            // Returns the UUID of the first Win32_ComputerSystemProduct instance, or null when
            // there is none or the query fails.
            string uuidValue = null;
            try
            {
                ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM win32_computersystemproduct");
                // Returns from inside the loop, so only the first instance is ever read.
                foreach (ManagementObject wmiObject in moSearcher.Get())
                {
                    uuidValue = (string)wmiObject["UUID"];
                    return uuidValue;
                }
            }
            catch (Exception exp)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, AppData.LogFilePath, "ex" + exp.Message);
            }
            return uuidValue;
        }

        public static string getServiceTagOfLocalMachine()
        {
            string serviceTag = null;
            try
            {
                // Returns the BIOS serial number of the first Win32_BIOS instance, or null on
                // error or no result.
                ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS ");
                foreach (ManagementObject wmiObject in moSearcher.Get())
                {
                    serviceTag = (string)wmiObject["SerialNumber"];
                    return serviceTag;
                }
                moSearcher.Dispose();
            }
            catch (Exception exp)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, AppData.LogFilePath, "ex" + exp.Message);
            }
            return serviceTag;
        }
        /// <summary>
        /// Returns the SoftwareElementID of the first Win32_BIOS instance, or null on error or no
        /// result.
        /// </summary>
        public static string getSoftwareElementId()
        {
            string SoftwareElementId = null;
            try
            {
                ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("SELECT SoftwareElementID FROM Win32_BIOS ");
                foreach (ManagementObject wmiObject in moSearcher.Get())
                {
                    SoftwareElementId = (string)wmiObject["SoftwareElementID"];
                    return SoftwareElementId;
                }
                moSearcher.Dispose();
            }
            catch (Exception exp)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, AppData.LogFilePath, "ex" + exp.Message);
            }
            return SoftwareElementId;
        }

        /// <summary>
        /// Executes the command through cmd.exe. The stdout and stderr is captured in a KeyValuePair,
        /// and returned from this function. 
        /// </summary>
        /// <param name="command"> Command to Execute.</param>
        /// <param name="path"> Working directory of the command.</param>
        /// <param name="runasAdmin"> Boolean option, if true, Admin privilage is required.</param>
        /// <returns> KeyValuePair (bool hasOutput, string output/errorMessage) </returns>
        public static KeyValuePair<bool, string> ExecuteCommand(string command, string path, bool runasAdmin)
        {
            // Starts as (false, null), which is what callers get when the command writes nothing
            // to either stream.
            KeyValuePair<bool, string> ReturnValue = new KeyValuePair<bool, string>(false, null);
            string fileName = "cmd.exe";
            // The /c switch makes cmd exit after the command, so the reads below end once its
            // output is drained.
            command = string.Format("/c {0} ", command);
            ProcessStartInfo processStartInfo = new ProcessStartInfo(fileName, command);

            processStartInfo.CreateNoWindow = true;
            processStartInfo.UseShellExecute = false;
            processStartInfo.WorkingDirectory = path;
            processStartInfo.Arguments = command;
            if (runasAdmin)
            {
                processStartInfo.Verb = "runas";
            }
            processStartInfo.RedirectStandardError = true;
            processStartInfo.RedirectStandardOutput = true;
            Process process = Process.Start(processStartInfo);
            string strStdOutput = "";
            string strErrOutput = "";
            // Unlike the four-argument overload, this one applies no timeout, so it waits as long
            // as the command keeps its output open.
            while (process.StandardOutput.Peek() > -1)
            {
                strStdOutput += process.StandardOutput.ReadLine();
            }
            while (process.StandardError.Peek() > -1)
            {
                strErrOutput += process.StandardError.ReadLine();
            }
            // Standard error takes precedence: any error text gives (false, error) even if there
            // was also normal output; otherwise non-empty output gives (true, output).
            if (!String.IsNullOrEmpty(strErrOutput))
            {
                ReturnValue = new KeyValuePair<bool, string>(false, strErrOutput);
            }
            else if (!String.IsNullOrEmpty(strStdOutput))
            {
                ReturnValue = new KeyValuePair<bool, string>(true, strStdOutput);
            }
            int exitCode = process.ExitCode;
            process.Close();
            return ReturnValue;
        }

        /// <summary>
        /// Sequential layout with Unicode strings, so the single field is marshalled as a
        /// wide-string pointer, the form NetUserSetInfo expects at level 1003.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct USER_INFO_1003
        {
            public string sPassword;
        }

        /// <summary>
        /// Shared by every caller in the process; the text flow sets it on each call, while the
        /// JSON flow sets it only before a service account password change, because
        /// ChangeServiceAccountPassword reads it.
        /// </summary>
        private static string _authtoken;
    }
}
