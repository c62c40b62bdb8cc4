/*
 * Wraps server calls for agent authentication, account registration and initial-password
 * retrieval, turning each PMPResponse into a bool or a map and logging the server's message. It
 * also keeps a local SQLite table of delegated user/group pairs, each with a time and an audit
 * state. Every public SqlLiteUtil method except getUserDelegationTime first runs writePrequiste,
 * which creates the database file and table when needed and reapplies file permissions when the
 * current Windows user lacks a direct write rule. ThreadSafeRandom returns uniformly distributed
 * integers from a per-thread cryptographic generator.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using AgentLibrary.ApplicationData;
using Newtonsoft.Json.Linq;
using PmpSdk;

namespace AgentLibrary.utils
{
    public class ServiceUtils
    {
        /// <summary>
        /// Returns true only when the response is non-null and IsSuccess is set; a null response is
        /// logged with a fixed message, and otherwise the server's message is logged whichever way
        /// it went.
        /// </summary>
        public static bool AuthenticateAgent(string authtoken, string agentId)
        {
            PMPResponse agentResponse = ServerUtilsWithJSONResponse.AuthenticateAgent(authtoken, agentId);
            if (agentResponse == null)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Error in AuthenticateAgent");
                return false;
            }
            if (agentResponse.IsSuccess)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, agentResponse.Message);
                return true;
            }
            LogUtil.Log(LogUtil.LOGLEVELINFO, agentResponse.Message);
            return false;
        }

        /// <summary>
        /// The success or failure comes only from the AddAccounts response; UpdateHostName's result
        /// is never checked.
        /// </summary>
        public static bool AddAccounts(string authtoken, string agentId, List<String> accounts)
        {
            PMPResponse addAccountsResponse =
                ServerUtilsWithJSONResponse.AddAccounts(authtoken, agentId, accounts);

            // UpdateHostName runs even when AddAccounts returned null or failed, so the host name
            // is pushed on every call.
            ServerUtilsWithJSONResponse.UpdateHostName(authtoken, agentId);

            if (addAccountsResponse == null)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Error in AddAccounts");
                return false;
            }

            if (addAccountsResponse.IsSuccess)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, addAccountsResponse.Message);
                return true;
            }

            LogUtil.Log(LogUtil.LOGLEVELINFO, addAccountsResponse.Message);
            return false;
        }

        /// <summary>
        /// Asks the server for accounts.Count passwords and pairs them with accounts by position.
        /// For example, accounts [a, b, c] and a reply of ["x", null] give {a: "x"}: b is skipped
        /// because its entry is null, and c has no entry at all. A failed or null response yields
        /// null, not an empty map, so callers must check for null.
        /// </summary>
        public static Dictionary<string, string> GetInitialPasswords(string authtoken, string agentId,
            List<String> accounts)
        {
            PMPResponse initialPasswordsResponse =
                ServerUtilsWithJSONResponse.GetInitialPasswords(authtoken, agentId, accounts.Count);
            if (initialPasswordsResponse == null || !initialPasswordsResponse.IsSuccess)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Error in GetInitialPasswords");
                return null;
            }

            LogUtil.Log(LogUtil.LOGLEVELINFO, initialPasswordsResponse.Message);
            // The cast throws InvalidCastException if details is not a JSON array, and that
            // exception is not caught here.
            JArray passwords = (JArray)initialPasswordsResponse.details;
            Dictionary<string, string> map = new Dictionary<string, string>();
            // Stops at the shorter of the two lists, so a short or long reply never indexes out of
            // range.
            for (int index = 0; index < accounts.Count && index < passwords.Count; index++)
            {
                // A JSON null converts to a C# null and is left out of the map.
                string password = (string)passwords[index];
                if (password != null)
                {
                    // If accounts holds the same name twice, the later position's password
                    // overwrites the earlier one.
                    map[accounts[index]] = password;
                }
            }

            return map;
        }

        /// <summary>
        /// Same flow as the list overload, but sends account names already paired with passwords;
        /// UpdateHostName again runs whatever the outcome.
        /// </summary>
        public static bool AddAccounts(string authtoken, string agentId, Dictionary<String, string> accountPasswordMap)
        {
            PMPResponse addAccountsResponse =
                ServerUtilsWithJSONResponse.AddAccounts(authtoken, agentId, accountPasswordMap);

            ServerUtilsWithJSONResponse.UpdateHostName(authtoken, agentId);

            if (addAccountsResponse == null)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Error in AddAccounts");
                return false;
            }

            if (addAccountsResponse.IsSuccess)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, addAccountsResponse.Message);
                return true;
            }

            LogUtil.Log(LogUtil.LOGLEVELINFO, addAccountsResponse.Message);
            return false;
        }
    }

    /// <summary>
    /// Static helpers over the DelegateUsers table in the database at AppData.AgentDBPath. Each
    /// call opens its own connection and disposes it before returning.
    /// </summary>
    public class SqlLiteUtil
    {
        /// <summary>
        /// With createfile false the file is not created here, and what Open then does depends on
        /// AgentDBConnString. Any exception is logged at debug level and swallowed, so callers
        /// continue, and later queries fail on their own.
        /// </summary>
        private static void InitializeDatabase(bool createfile)
        {
            try
            {
                // The non-short-circuit & still evaluates File.Exists when createfile is false;
                // the result is the same as with &&.
                if (!File.Exists(AppData.AgentDBPath) & createfile)
                {
                    SQLiteConnection.CreateFile(AppData.AgentDBPath);
                    // Permissions are applied only to a file created just now; an existing file is
                    // handled by the check in writePrequiste.
                    SetFilePermissions();
                }

                using (var conn = new SQLiteConnection(AppData.AgentDBConnString))
                {
                    conn.Open();
                    // The composite key allows one row per user/group pair, which the ON CONFLICT
                    // clause in insertDelegateDetails depends on.
                    using (var cmd = new SQLiteCommand(@"
                        CREATE TABLE IF NOT EXISTS DelegateUsers (
                            userName TEXT,
                            groupName TEXT,
                            time INTEGER,
                            audit INTEGER,
                            PRIMARY KEY (userName, groupName)
                        );", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Unable to create table for delegation");
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("[Exception :] {0} /[Trace :] {1}",
                    e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// SetAccessRuleProtection(true, false) stops inheritance and drops inherited rules,
        /// leaving only explicit rules plus the two added here. The current user gets data read,
        /// write and append, attribute access and permission reading, but not delete or permission
        /// changes. Everyone gets Read. Nothing is written to disk until SetAccessControl, and
        /// failures are logged and swallowed.
        /// </summary>
        private static void SetFilePermissions()
        {
            try
            {
                FileInfo fileInfo = new FileInfo(AppData.AgentDBPath);
                FileSecurity fileSecurity = fileInfo.GetAccessControl();

                fileSecurity.SetAccessRuleProtection(true, false);
                string currentWindowsUser = WindowsIdentity.GetCurrent().Name;
                fileSecurity.AddAccessRule(new FileSystemAccessRule(
                    currentWindowsUser,
                    FileSystemRights.ReadData
                    | FileSystemRights.WriteData
                    | FileSystemRights.AppendData
                    | FileSystemRights.ReadExtendedAttributes
                    | FileSystemRights.WriteExtendedAttributes
                    | FileSystemRights.ReadAttributes
                    | FileSystemRights.WriteAttributes
                    | FileSystemRights.ReadPermissions,
                    AccessControlType.Allow));

                fileSecurity.AddAccessRule(new FileSystemAccessRule(
                    "Everyone",
                    FileSystemRights.Read,
                    AccessControlType.Allow));
                fileInfo.SetAccessControl(fileSecurity);
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Unable to Set the file permission for Delegation");
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("[Exception :] {0} /[Trace :] {1}",
                    e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// Scans both explicit and inherited rules, translated to account names, and returns true
        /// on the first Allow rule whose name matches the current user case-insensitively and that
        /// holds every bit of FileSystemRights.Write. Group rules and Deny rules are not
        /// considered. The rule added by SetFilePermissions passes this test. Any exception,
        /// including a missing file, yields false.
        /// </summary>
        private static bool checkIfUserHasWritePermission()
        {
            bool result = false;
            try
            {
                // Returns the first occurence
                string currentWindowsUser = WindowsIdentity.GetCurrent().Name;
                FileInfo fileInfo = new FileInfo(AppData.AgentDBPath);
                foreach (object objRule in fileInfo.GetAccessControl().GetAccessRules(true, true, typeof(NTAccount)))
                {
                    if (objRule is FileSystemAccessRule accessRule
                        && accessRule.IdentityReference.Value.Equals(currentWindowsUser, StringComparison.CurrentCultureIgnoreCase)
                        && accessRule.AccessControlType == AccessControlType.Allow
                        && ((accessRule.FileSystemRights & FileSystemRights.Write) == FileSystemRights.Write))
                    {
                        result = true;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Unable to check if the user has write permission");
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("[Exception :] {0} /[Trace :] {1}",
                    e.Message, e.StackTrace));
            }

            return result;
        }

        /// <summary>
        /// Makes sure the table exists without creating the database file itself.
        /// </summary>
        private static void readPrequiste()
        {
            InitializeDatabase(false);
        }

        /// <summary>
        /// The order matters: the file must exist before the ACL check, otherwise the check fails
        /// and permissions would be applied to a missing file. This runs on every write, so
        /// permissions are reapplied whenever no direct write rule for the user is found.
        /// </summary>
        private static void writePrequiste()
        {
            // Checking if the OPDBData file is created or not if not creating it
            InitializeDatabase(true);
            // checks if the current windows user has the permission to write or not if not 
            // setting the necessary permissions
            if (!checkIfUserHasWritePermission())
            {
                SetFilePermissions();
            }

        }

        /// <summary>
        /// A pair that already exists is left untouched, keeping its original time and audit
        /// values; new rows always start with audit 0. Unlike the other writers, this method
        /// rethrows after logging, so callers see the failure.
        /// </summary>
        public static void insertDelegateDetails(string username, string groupname, long time)
        {
            // Checking the prequistes 
            writePrequiste();

            using (var conn = new SQLiteConnection(AppData.AgentDBConnString))
            {
                try
                {
                    conn.Open();
                    // The time column is later compared with the current Unix time in
                    // milliseconds, so values stored here are read on that scale.
                    using (var cmd = new SQLiteCommand("INSERT INTO DelegateUsers (userName, groupName,time,audit) " +
                                                       "VALUES (@name, @group,@time,@audit) " +
                                                       "ON CONFLICT(userName,groupName) DO NOTHING", conn))
                    {
                        cmd.Parameters.AddWithValue("@name", username);
                        cmd.Parameters.AddWithValue("@group", groupname);
                        cmd.Parameters.AddWithValue("@time", time);
                        cmd.Parameters.AddWithValue("@audit", 0);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("Delegation details not able to be saved user - {0} group - {1} time - {2}",
                        username, groupname, time));
                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("[Exception :] {0} /[Trace :] {1}",
                        e.Message, e.StackTrace));
                    throw;
                }
            }
        }

        /// <summary>
        /// Sets audit for one user/group pair. A pair with no row changes nothing and raises no
        /// error, and exceptions are logged and swallowed. The values 1 and 2 are the ones the
        /// delete and audit-listing queries select.
        /// </summary>
        public static void updateDelegateUserForAudit(string username, string groupname, int delegateStatus)
        {
            // Checking the prequistes 
            writePrequiste();

            using (var conn = new SQLiteConnection(AppData.AgentDBConnString))
            {
                try
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand("UPDATE DelegateUsers SET audit = @status" +
                                                       " WHERE userName = @name AND groupName = @group"
                        , conn))
                    {
                        cmd.Parameters.AddWithValue("@name", username);
                        cmd.Parameters.AddWithValue("@group", groupname);
                        cmd.Parameters.AddWithValue("@status", delegateStatus);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("Delegation details not able to be updated for audit - {0} group - {1}",
                        username, groupname));
                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("[Exception :] {0} /[Trace :] {1}",
                        e.Message, e.StackTrace));
                }
            }
        }

        /// <summary>
        /// Removes every row for the user whose audit is 1 or 2, across all groups; rows with audit
        /// 0 stay. Returns true even when no row matched, and false only when an exception was
        /// caught.
        /// </summary>
        public static bool deleteDelegateUserForAudit(string username)
        {
            bool result = false;
            // Checking the prequistes 
            writePrequiste();

            using (var conn = new SQLiteConnection(AppData.AgentDBConnString))
            {
                try
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand("DELETE FROM DelegateUsers" +
                                                       " WHERE userName = @name AND ( audit = 1 OR audit = 2)"
                        , conn))
                    {
                        cmd.Parameters.AddWithValue("@name", username);
                        cmd.ExecuteNonQuery();
                        result = true;
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("Delegation details not able to be deleted- {0}",
                        username));
                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("[Exception :] {0} /[Trace :] {1}",
                        e.Message, e.StackTrace));
                }
            }

            return result;
        }

        /// <summary>
        /// isAudit true selects rows with audit 1 or 2, and false selects audit 0; in both cases
        /// only rows whose time is earlier than now are returned. For example, with rows (alice,
        /// admins, 1000, 0) and (alice, ops, 2000, 0), now at 5000 and isAudit false, the result is
        /// {alice: [[admins, 1000, 0], [ops, 2000, 0]]}. An error returns an empty dictionary,
        /// which looks the same as having no matching rows.
        /// </summary>
        public static Dictionary<string, List<string[]>> getListToAuditOrDeleteDelegateUsers(bool isAudit)
        {
            writePrequiste();
            Dictionary<string, List<string[]>> res = new Dictionary<string, List<string[]>>();
            using (var conn = new SQLiteConnection(AppData.AgentDBConnString))
            {
                try
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand("SELECT userName, groupName,time,audit FROM DelegateUsers" +
                                                       " WHERE time < @currtime AND "
                                                       + (isAudit ? "(audit = 1 OR audit = 2)" : "audit = 0"), conn))
                    {
                        // The current time is taken once per query, in UTC milliseconds, so all
                        // rows are compared with the same instant.
                        cmd.Parameters.AddWithValue("@currtime", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Rows are grouped by userName; each array holds groupName, time
                                // and audit as strings, in that order.
                                if(!res.ContainsKey(reader["userName"].ToString()))
                                {
                                    res[reader["userName"].ToString()] = new List<string[]>();
                                }
                                res[reader["userName"].ToString()].Add(new string[]
                                {
                                    reader["groupName"].ToString(),
                                    reader["time"].ToString(),
                                    reader["audit"].ToString()
                                });
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("Delegation details not able to be fetched for audit and delegation "
                          ));
                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("[Exception :] {0} /[Trace :] {1}",
                        e.Message, e.StackTrace));
                    return new Dictionary<string, List<string[]>>();
                }
            }
            return res;
        }

        /// <summary>
        /// Does not run writePrequiste, so a missing table makes the query throw; the exception is
        /// logged and -1 is returned. -1 is also returned when the user has no row with audit 0.
        /// With LIMIT 1 and no ORDER BY, the query does not define which group's row is used when
        /// there are several.
        /// </summary>
        public static long getUserDelegationTime(string user)
        {
            long res = -1;
            using (var conn = new SQLiteConnection(AppData.AgentDBConnString))
            {
                try
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand("SELECT time FROM DelegateUsers" +
                                                       " WHERE audit = 0 AND userName = @name LIMIT 1", conn))
                    {
                        cmd.Parameters.AddWithValue("@name", user);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Int64.Parse throws on an unparsable value, which the catch turns
                                // into a logged failure; res keeps -1 only if the failure comes
                                // before this assignment.
                                res=Int64.Parse(reader["time"].ToString());
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Unable to fetch user delegation time for user - " + user
                    );
                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("[Exception :] {0} /[Trace :] {1}",
                        e.Message, e.StackTrace));
                }
            }

            return res;
        }
    }

    /// <summary>
    /// Each thread lazily gets its own RandomNumberGenerator through ThreadLocal, so calls from
    /// different threads share no generator and need no lock.
    /// </summary>
    public static class ThreadSafeRandom
    {
        private static readonly ThreadLocal<RandomNumberGenerator> _random =
            new ThreadLocal<RandomNumberGenerator>(() => RandomNumberGenerator.Create());

        /// <summary>
        /// Returns a value in [min, max), with max excluded, except that min equal to max returns
        /// min itself. If min is greater than max, it throws.
        /// </summary>
        public static int Next(int min, int max)
        {
            if (min > max)
            {
                throw new ArgumentOutOfRangeException(nameof(min));
            }
            if (min == max)
            {
                return min;
            }

            // Widening to long keeps max - min from overflowing; min = int.MinValue and max =
            // int.MaxValue give a range of 4294967295.
            ulong range = (ulong)((long)max - min);
            // limit is the largest multiple of range not above 2^32, and draws at or above it are
            // rejected so that value % range stays unbiased. For range 10: 2^32 % 10 = 6, so limit
            // = 4294967290, and only the 6 values from 4294967290 to 4294967295 are redrawn.
            ulong limit = (1UL << 32) - ((1UL << 32) % range);
            byte[] buffer = new byte[4];
            while (true)
            {
                _random.Value.GetBytes(buffer);
                ulong value = BitConverter.ToUInt32(buffer, 0);
                if (value < limit)
                {
                    // value % range is at most range - 1, so the result is at most max - 1 and
                    // always fits in an int.
                    return (int)(min + (long)(value % range));
                }
            }
        }
    }
}
