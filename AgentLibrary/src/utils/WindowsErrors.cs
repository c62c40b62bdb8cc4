/*
 * Turns numeric codes from Windows service and user-account calls into readable names for
 * messages. Each class holds one fixed table and one static lookup. An unknown code never throws;
 * it comes back as a text that carries the number.
 */
using System.Collections.Generic;

namespace AgentLibrary.utils
{
    /// <summary>
    /// Names of the return codes of the Win32_Service methods (Change, StopService, StartService).
    /// </summary>
    public class WindowsServiceError
    {
        /// <summary>
        /// The array index is the return code, so order matters: names[2] is Access Denied and
        /// names[24] is the last. Inserting or removing an entry shifts every later name.
        /// </summary>
        private static readonly string[] names =
        {
            "Success", "Not Supported", "Access Denied", "Dependent Services Running", "Invalid Service Control",
            "Service Cannot Accept Control", "Service Not Active", "Service Request Timeout", "Unknown Failure",
            "Path Not Found", "Service Already Running", "Service Database Locked", "Service Dependency Deleted",
            "Service Dependency Failure", "Service Disabled", "Service Logon Failed", "Service Marked For Deletion",
            "Service No Thread", "Status Circular Dependency", "Status Duplicate Name", "Status Invalid Name",
            "Status Invalid Parameter", "Status Invalid Service Account", "Status Service Exists", "Service Already Paused"
        };

        public static string GetErrorName(uint returnCode)
        {
            // returnCode is unsigned, so only values of 25 and above take the fallback; for
            // example, 30 gives "Unknown return code 30".
            return returnCode < names.Length ? names[returnCode] : string.Format("Unknown return code {0}", returnCode);
        }
    }

    /// <summary>
    /// Names of the status codes that NetUserSetInfo returns.
    /// </summary>
    public class ResultWin32
    {
        /// <summary>
        /// These codes are sparse, so a dictionary is used instead of an index. Gaps such as 1 or
        /// 2222 get the fallback text.
        /// </summary>
        private static readonly Dictionary<int, string> names = new Dictionary<int, string>
        {
            { 0, "NERR_Success" },
            { 5, "ERROR_ACCESS_DENIED" },
            { 86, "ERROR_INVALID_PASSWORD" },
            { 87, "ERROR_INVALID_PARAMETER" },
            { 2221, "NERR_UserNotFound" },
            { 2226, "NERR_NotPrimary" },
            { 2245, "NERR_PasswordTooShort" },
            { 2351, "NERR_InvalidComputer" }
        };

        public static string GetErrorName(int errorCode)
        {
            // For example, 2221 gives NERR_UserNotFound and 9 gives "Unknown error 9".
            return names.TryGetValue(errorCode, out string name) ? name : string.Format("Unknown error {0}", errorCode);
        }
    }

    /// <summary>
    /// Names of the parameter that NetUserSetInfo reports in parm_err when it rejects one.
    /// </summary>
    public class NET_API_STATUS_Error
    {
        private static readonly Dictionary<uint, string> names = new Dictionary<uint, string>
        {
            { 1, "USER_NAME_PARMNUM" },
            { 3, "USER_PASSWORD_PARMNUM" },
            { 4, "USER_PASSWORD_AGE_PARMNUM" },
            { 5, "USER_PRIV_PARMNUM" },
            { 8, "USER_FLAGS_PARMNUM" }
        };

        public static string GetString(uint parameterIndex)
        {
            // Indexes not in the table, including 0, give "Invalid parameter N".
            return names.TryGetValue(parameterIndex, out string name) ? name : string.Format("Invalid parameter {0}", parameterIndex);
        }
    }
}
