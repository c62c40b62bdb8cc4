/*
 * Grants a Windows account temporary membership in the locally configured privileged groups,
 * recording each grant and its expiry in the local SQLite store, and later removes those
 * memberships and reports the outcome to the PAM360 server. elevateUserToLocalGroup checks each
 * group through WMI, records a row, then adds the account through the WinNT directory provider.
 * DoElevateAndDelegateJobs reverts the rows the store returns, marks each as removed or failed,
 * and sends one audit object per account, deleting its rows once the server accepts them. Users
 * are told of each change over a per-account named pipe, and any failure there is only logged.
 */
using AgentLibrary.ApplicationData;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Web;

namespace AgentLibrary.utils
{
    public class ElevateTrayUtil
    {
        /// <summary>
        /// Passes the account straight to the store; what the returned number means is decided by
        /// SqlLiteUtil.getUserDelegationTime.
        /// </summary>
        public static long ElevationStatus(string user)
        {
            return SqlLiteUtil.getUserDelegationTime(user);
        }

        /// <summary>
        /// Returns the string "true" on success and a readable message otherwise, so callers must
        /// compare against "true". Without an auth token from the agent service it returns early
        /// and never contacts the server.
        /// </summary>
        public static string ElevateUserJob(string ticketId)
        {
            var authToken = AgentUtil.GetAuthTokenKeyFromService();

            if (authToken == null)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Exited while fetching authtoken.");
                return "Agent service not running";
            }
            var machineName = Dns.GetHostName();
            var currentLoggedInUserName = getCurrentUser();


            try
            {
                PmpSdk.PMPResponse elevateJobResponse = ServerUtilsWithJSONResponse.GetElevateUserResponse(authToken, AgentDetails.AgentID, ticketId, machineName, currentLoggedInUserName);
                if (elevateJobResponse == null)
                    return "Unable to connect to the PAM360 server";
                return elevateJobResponse.IsSuccess ? "true" : elevateJobResponse.Message;
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, e.ToString());
                return "Cannot elevate the user! Failed to connect to the PAM360 server!";
            }
        }

        /// <summary>
        /// Uses the auth token stored in the registry, not the one fetched from the service. Any
        /// exception yields false, which makes the caller keep the store rows so they are sent
        /// again on a later run.
        /// </summary>
        public static bool delegateAuditJob(JObject delegateDetails)
        {
            KeyValuePair<bool, string> keyPresent = RegistryUtils.GetAuthtokenFromRegistry();
            if (!keyPresent.Key)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Unable to access key file");
                return false;
            }
            try
            {
                return ServerUtilsWithJSONResponse.UpdateJobStatus(keyPresent.Value, AgentDetails.AgentID, "completeDelegateJob", delegateDetails).IsSuccess;
            }
            catch (Exception)
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Unable to send delegate audit job");
                return false;
            }
        }

        /// <summary>
        /// Best effort: the pipe name ends with the account, so for "host\alice" the listener must
        /// have opened "PAM360ElevateNotifyPipe@host\alice". If nothing is listening within 2000 ms
        /// the exception is logged at debug level and swallowed.
        /// </summary>
        public static void SendNotification(string notifyUser, string message)
        {
            try
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Notification send to user " + notifyUser);

                using (var pipeClient = new NamedPipeClientStream(".", "PAM360ElevateNotifyPipe@" + notifyUser, PipeDirection.Out))
                {
                    // Wait and connect to the pipe
                    pipeClient.Connect(2000);

                    // Write a message
                    byte[] messageBuffer = Encoding.UTF8.GetBytes(message);
                    // The UTF-8 bytes are written with no length prefix or terminator; the end of
                    // the message is marked only by the client closing the pipe when the using
                    // block ends.
                    pipeClient.Write(messageBuffer, 0, messageBuffer.Length);
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Failed to send message: " + e.Message);
            }
        }

        /// <summary>
        /// Returns 1 when WMI finds at least one Win32_GroupUser link between the named group on
        /// this machine and the account, else 0. A failed query also returns 0, so it cannot be
        /// told apart from non-membership. A null scope falls back to the local root\CIMV2
        /// namespace.
        /// </summary>
        public static int checkIsUserFromGroup(string groupName, string domain, string userName, ManagementScope Scope)
        {

            try
            {
                if (Scope == null)
                {
                    Scope = new ManagementScope(@"root\CIMV2");
                }
                // The group side always uses this machine's name as its domain, since only local
                // groups are elevated; the user side uses the caller's domain, which may be a real
                // domain.
                string queryString = "SELECT * FROM Win32_GroupUser where GroupComponent=\"Win32_Group.Domain='" + EscapeWqlKeyValue(Environment.MachineName) + "',Name='" + EscapeWqlKeyValue(groupName) + "'\" and PartComponent=\"Win32_UserAccount.Domain='" + EscapeWqlKeyValue(domain) + "',Name='" + EscapeWqlKeyValue(userName) + "'\"";

                ObjectQuery Query = new ObjectQuery(queryString);

                ManagementObjectSearcher Searcher = new ManagementObjectSearcher(Scope, Query);

                ManagementObjectCollection ResultCollection = Searcher.Get();

                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("[query :] {0} /[count :] {1}", queryString, ResultCollection.Count));
                if (ResultCollection.Count >= 1)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("[Exception :] {0} /[Trace :] {1}", e.Message, e.StackTrace));
                return 0;
            }
        }

        /// <summary>
        /// Applies two layers of escaping: first for the quoted key inside the object path, then
        /// for the double-quoted WQL literal holding that path. For O'Brien the first step gives
        /// O\'Brien and the second O\\'Brien. A null value becomes an empty string.
        /// </summary>
        private static string EscapeWqlKeyValue(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            // Escape for the object path key, then for the enclosing WQL string literal.
            string keyValue = value.Replace("\\", "\\\\").Replace("'", "\\'");
            return keyValue.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// result[0] lists groups the account was newly added to and result[1] groups it already
        /// belonged to or that failed; null means no groups are configured. timestr is a count of
        /// minutes, and if it does not parse, the outer catch logs it and both arrays come back
        /// empty.
        /// </summary>
        public static JArray[] elevateUserToLocalGroup(string userName, string timestr)
        {
            JArray[] result = new JArray[] { new JArray() , new JArray() };

            string[] groups = AgentDetails.ElevateGroups;
            DirectoryEntry HostMachineDirectory = null;

            string domain = Environment.MachineName;

            if (userName != null && userName.Contains("/"))
            {
                string[] userData = userName.Split('/');
                domain = userData[0];
                userName = userData[1];
            }

            if (userName != null && userName.Contains("\\"))
            {
                string[] userData = userName.Split('\\');
                domain = userData[0];
                userName = userData[1];
            }

            string accountName = domain + "\\" + userName;

            // The user is notified before the null return, so the tray learns why nothing changed.
            if (groups == null || groups.Length == 0)
            {
                SendNotification(accountName, "No privileged groups configured in the agent");
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("No group is given in the Agent.Conf"));
                return null;
            }

            Dictionary<string, List<int>> groupEscalation = new Dictionary<string, List<int>>();

            try
            {
                int timeout = int.Parse(timestr);
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("userToLocalGroup - [account] {0} /[groupName] {1} ", userName, string.Join(",", groups)));

                ManagementScope Scope = new ManagementScope(@"root\CIMV2");
                if (Scope == null)
                {
                    return result;
                }

                // Expiry in Unix milliseconds: with timestr "30" it is now plus 30 * 60 * 1000 =
                // 1,800,000 ms.
                long auditDelegateTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (timeout * 60 * 1000);

                for (int index = 0; index < groups.Length; ++index)
                {
                    string groupName = groups[index];

                    int userFromGroup = checkIsUserFromGroup(groupName, domain, userName, Scope);
                    // A group the account already belongs to gets no store row, so the later
                    // revert never removes membership it held before elevation.
                    if (userFromGroup == 1)
                    {
                        int[] memberStatus = { 0, userFromGroup };

                        groupEscalation.Add(groupName, memberStatus.ToList());
                        result[1].Add(groupName);

                        continue;
                    }
                    int[] groupStatus = { 0, userFromGroup };

                    try
                    {
                        HostMachineDirectory = new DirectoryEntry(string.Format(System.Globalization.CultureInfo.CurrentUICulture, "WinNT://{0}/{1},group", Environment.MachineName, groupName));

                        // A path that resolves to no object, or to something other than a group,
                        // counts as a failure and goes into result[1] without any change.
                        if (HostMachineDirectory == null ||
                            string.IsNullOrEmpty(HostMachineDirectory.SchemaClassName) ||
                            string.Compare(HostMachineDirectory.SchemaClassName, "group", true, System.Globalization.CultureInfo.CurrentUICulture) != 0)
                        {
                            groupStatus[0] = 0;
                            result[1].Add(groupName);
                        }
                        else
                        {
                            String userValue = String.Format(System.Globalization.CultureInfo.CurrentUICulture, "WinNT://{0}/{1},user", domain, userName);

                            groupStatus[0] = 1;

                            // This is recorded before the add, so a membership that cannot be
                            // recorded, and so never removed, is not added. An add that fails
                            // after it leaves a row whose removal the audit reports as failed.
                            SqlLiteUtil.insertDelegateDetails(accountName, groupName, auditDelegateTime);

                            // The account is added by its WinNT path, and CommitChanges saves the
                            // change; if either throws, the catch moves the group to result[1].
                            HostMachineDirectory.Invoke("Add", new object[] { userValue });
                            HostMachineDirectory.CommitChanges();

                            result[0].Add(groupName);
                        }
                    }
                    catch (Exception e)
                    {
                        groupStatus[0] = 0;
                        result[1].Add(groupName);
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("[Exception :] {0} /[groupName :] {1}", e.Message, groupName));
                    }
                    finally
                    {
                        // Each entry is disposed within its own iteration, so one directory handle
                        // is open at a time.
                        if (HostMachineDirectory != null)
                        {
                            HostMachineDirectory.Dispose();
                        }
                    }

                    groupEscalation.Add(groupName, groupStatus.ToList());
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("[Exception :] {0} /[Trace :] {1}", e.Message, e.StackTrace));
            }
            finally
            {
                if (HostMachineDirectory != null)
                {
                    HostMachineDirectory.Dispose();
                }
            }

            // The sign-out advice is sent only when at least one group was actually added.
            if (result[0].Count > 0)
            {
                SendNotification(accountName, "User account privilege elevated successfully. Sign out and sign in for the changes to take effect.");
            }
            return result;
        }

        /// <summary>
        /// Writes the removal outcome to the store row for the account and group: 1 after a
        /// successful Remove, 2 when the group is missing or any step throws, including removing an
        /// account that is not a member.
        /// </summary>
        private static void revertUserFromGroup(string domain, string userName, string groupName)
        {
            DirectoryEntry HostMachineDirectory = null;
            try
            {
                HostMachineDirectory = new DirectoryEntry(string.Format(System.Globalization.CultureInfo.CurrentUICulture, "WinNT://{0}/{1},group", Environment.MachineName, groupName));

                if (HostMachineDirectory == null || string.IsNullOrEmpty(HostMachineDirectory.SchemaClassName) || string.Compare(HostMachineDirectory.SchemaClassName, "group", true, System.Globalization.CultureInfo.CurrentUICulture) != 0)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("[Exception :] {0} /[groupname :] {1}", "Group itself not exist", groupName));
                    SqlLiteUtil.updateDelegateUserForAudit(domain + "\\" + userName, groupName, 2); 
                    return;
                }

                String userValue = String.Format(System.Globalization.CultureInfo.CurrentUICulture, "WinNT://{0}/{1},user", domain, userName);

                HostMachineDirectory.Invoke("Remove", new object[] { userValue });
                HostMachineDirectory.CommitChanges();
                SqlLiteUtil.updateDelegateUserForAudit(domain + "\\" + userName, groupName, 1);
                return;
            }
            catch (Exception)
            {
                SqlLiteUtil.updateDelegateUserForAudit(domain + "\\" + userName, groupName, 2);
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("[Exception :] {0} [User]: {1} /[groupname :] {2}", "Unable to remove user from the group or user does belong in the group", domain + "\\" + userName, groupName));
                return;
            }
            finally
            {
                if (HostMachineDirectory != null)
                {
                    HostMachineDirectory.Dispose();
                }
            }
        }

        /// <summary>
        /// Elevation cleanup runs only for an agent whose usage type is USER on Windows; otherwise
        /// the call does nothing.
        /// </summary>
        public static void DoElevateAndDelegateJobs()
        {
            if ("USER".Equals(AgentDetails.UsageType) && "Windows".Equals(AgentDetails.OSType))
            {
                delegateUserAndSendAudit();
            }
        }

        private static void delegateUserAndSendAudit()
        {
            Dictionary<string, List<string[]>> listToRemoveUsers = SqlLiteUtil.getListToAuditOrDeleteDelegateUsers(false);
            foreach(var user in listToRemoveUsers.Keys)
            {
                foreach (var groupRow in listToRemoveUsers[user])
                {
                    string[] domainAndUser = user.Split('\\');
                    revertUserFromGroup(domainAndUser[0], domainAndUser[1], groupRow[0]);
                }
                // The revoke notice goes out once per account after all its groups are handled,
                // whether or not each removal worked.
                SendNotification(user, "Elevated account privilege has been revoked.");
            }

            // The true flag selects rows to report; each account gets one audit object built from
            // all its rows.
            Dictionary<string, List<string[]>> eligibleUsers = SqlLiteUtil.getListToAuditOrDeleteDelegateUsers(true);
            foreach (var user in eligibleUsers.Keys)
            {
                JArray groups = new JArray();
                JArray errorGroups = new JArray();
                string listenerTimeout = "";
                foreach (var groupRow in eligibleUsers[user])
                {
                    // The row layout is group, expiry time, status; the report names the time
                    // listenerTimeout. Status "1" is what revertUserFromGroup writes after a
                    // successful removal; any other value goes to ErrorGrps.
                    if (groupRow[2] == "1")
                    {
                        groups.Add(groupRow[0]);
                        listenerTimeout = groupRow[1];
                    }
                    else
                    {
                        errorGroups.Add(groupRow[0]);
                    }

                }
                // For example
                // {"ACCOUNTNAME":"host\alice","SuccessGrps":["Administrators"],"ErrorGrps":[],"listenerTimeout":"<expiry>"}.
                // When several groups succeed, listenerTimeout holds the expiry of the last one
                // read, and it stays empty if none succeeded.
                JObject obj = new JObject();
                obj["ACCOUNTNAME"] = user;
                obj["SuccessGrps"] = groups;
                obj["ErrorGrps"] = errorGroups;
                obj["listenerTimeout"] = listenerTimeout;

                // Rows are deleted only after the server accepts the report; on failure they stay
                // and are reported again on the next call.
                if (delegateAuditJob(obj))
                {
                    SqlLiteUtil.deleteDelegateUserForAudit(user);
                }
            }
        }

        /// <summary>
        /// Uses the identity of the running process. A name without a domain gets this machine's
        /// name as its prefix, and the whole string is lower-cased, so "Alice" on HOST becomes
        /// "host\alice".
        /// </summary>
        public static string getCurrentUser()
        {
            var userAccount = WindowsIdentity.GetCurrent().Name; // returns "domain\user"
            if (!userAccount.Contains("\\"))
                userAccount = Environment.MachineName + "\\" + userAccount;
            return userAccount.ToLower();
        }
    }
}
