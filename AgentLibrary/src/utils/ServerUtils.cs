/*
 * Carries the agent's traffic with its server. Each static method builds a GET query on one
 * servlet path under ServerData.BaseUri, names the operation in requestType, adds identity values
 * from the static AgentDetails and the DNS host name, and sends it through RequestCallManager.
 * getAuthtoken sends an empty token, and every other method forwards the authtoken argument it
 * receives. Most status methods count an empty body as success; DownloadPwdResetListener waits for
 * SUCCESS, AuthenticateAgent and IsAgentDisAssociated match one exact keyword, and FetchJobString
 * returns the body itself. The first three methods log and rethrow exceptions, while the rest log
 * them and return false, null or an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Authentication;
using System.Web;
using AgentLibrary.ApplicationData;
using Newtonsoft.Json.Linq;

namespace AgentLibrary.utils
{
    /// <summary>
    /// The class keeps no state of its own. Every value it sends, apart from the arguments, is read
    /// from static members of AgentDetails, InstallationData, Features, ServerData or AppData when
    /// the call runs, so requests reflect whatever those hold at that moment.
    /// </summary>
    public class ServerUtils
    {
        /**
	 * This method returns the authtoken from the server.
	 * It returns an empty string incase of authtoken fetching failure.
	 * 
	 */
        public static string getAuthtoken(String installType)
        {

            // The initial empty value is never returned as is: GetRequest's result overwrites it,
            // or the catch rethrows. Callers therefore receive exactly the text that GetRequest
            // gave back.
            string authtoken = "";
            try
            {
                // The feature flags are read into locals and sent as isPasswordResetenabled and
                // isSSPEEnabled. string.Format renders them as True or False.
                bool isPasswordResetenabled = Features.isPasswordResetenabled;
                bool isSSPEEnabled = Features.isSSPEEnabled;


                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Getting Authtoken from the server started."));
                // installType becomes the requestType of this call, so the caller chooses the kind
                // of request, and agentTypeId is fixed at 2. The eleven placeholders {0} to {10}
                // map by position to the arguments after the format string, so a new parameter
                // needs a placeholder and an argument in matching positions.
                string requrl = string.Format("/servlet/AgentPasswordResetServlet?requestType={0}&installKey={1}&agentname={2}&scheduletime={3}&userScheduleTime={4}&os={5}&username={6}&orgAgentKey={7}&agentTypeId=2&isPasswordResetenabled={8}&isSSPEEnabled={9}&agentVersion={10}", installType, InstallationData.InstallationKey, System.Net.Dns.GetHostName(), AgentDetails.ScheduleInterval, AgentDetails.UserAddScheduleInterval, AgentDetails.OSType, AgentDetails.UserName, AgentDetails.OrgAgentKey, isPasswordResetenabled, isSSPEEnabled, AgentDetails.Version);

                // An empty token is sent because this is the request that obtains a token, and the
                // response body itself is the token.
                authtoken = RequestCallManager.GetRequest(string.Format("{0}{1}", ServerData.BaseUri, requrl), "");

                // Null and zero-length bodies are only logged as failure here. The body is
                // returned to the caller either way.
                if (authtoken != null && authtoken.Length > 0)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Authtoken fetched from the server successfully."));
                }
                else
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Fetching the authtoken from the server failed, or the response from the server is empty."));
                }

            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("An exception occured for the authtoken : [{0}].", ex.Message));
                // Rethrown after logging, so the caller must handle the exception; the catch only
                // adds the debug entry.
                throw ex;
            }
            return authtoken;
        }

        public static string updateApplicationElevationStatus(string accountName, string value, string applicationName, string reason, string authtoken)
        {
            string responseFromServer = "";
            // Trim runs before the try block, so a null authtoken throws NullReferenceException
            // straight to the caller, and the debug log in the catch is never written.
            authtoken = authtoken.Trim();

            // A null or whitespace reason is replaced with the default text before the next line
            // wraps it.
            reason = string.IsNullOrWhiteSpace(reason) ? "Elevation failed" : reason;
            // The placeholders are used out of order: {0} is the application, {2} the host name,
            // {1} the reason. For applicationName C:\Tools\app.exe, host PC1 and an empty reason,
            // the text is Elevating application failed - C:\Tools\app.exe in PC1 - Elevation
            // failed. The full path appears here, while the filename parameter below carries only
            // app.exe.
            reason = string.Format("Elevating application failed - {0} in {2} - {1}", applicationName, reason, System.Net.Dns.GetHostName());
            try
            {

                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Privileged account password retrieval from the PAM360 server has started."));


                string requestType = "UpdateApplicationElevationStatus";
                // Environment.UserName is the account running this process and is sent as
                // loggedinuser. AgentDetails.UserName is sent separately as username.
                string loggedinusername = Environment.UserName;

                // accountName and value go out as userAccount and value. The server's reply is
                // returned without interpretation, so the caller decides what it means.
                string requrl = string.Format("/servlet/AgentPasswordResetServlet?requestType={0}&agentname={1}&username={2}&orgAgentKey={3}&reason={4}&loggedinuser={5}&filename={6}&userAccount={7}&value={8}", requestType, System.Net.Dns.GetHostName(), AgentDetails.UserName, AgentDetails.OrgAgentKey, reason, loggedinusername, System.IO.Path.GetFileName(applicationName), accountName, value);

                responseFromServer = RequestCallManager.GetRequest(string.Format("{0}{1}", ServerData.BaseUri, requrl), authtoken);

                if (responseFromServer != null && responseFromServer.Length > 0)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Privileged account password retrieval completed successfully."));
                }
                else
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Privileged account password retrieval failed, or there is no response from the server."));
                }

            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("An exception occured in privileged account password retrieval: [{0}].", ex.Message));
                // As in getAuthtoken, the exception is rethrown after the debug log, so failures
                // are never turned into an empty return here.
                throw ex;
            }
            return responseFromServer;
        }

        public static string GetPasswordForPrivileagedAccount(string applicationName, string reason, string authtoken)
        {
            string responseFromServer = "";
            // Trim runs outside the try block, so a null authtoken throws here before any logging.
            authtoken = authtoken.Trim();
            // Only the default text differs from updateApplicationElevationStatus. A non-blank
            // reason is sent unchanged, not wrapped with application and host.
            reason = string.IsNullOrWhiteSpace(reason) ? "For PAM360 Application Elevation" : reason;

            try
            {


                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Privileged account password retrieval from the PAM360 server has started."));


                string requestType = "GetPassword";
                string loggedinusername = Environment.UserName;
                // The checksum is computed from applicationName before the request is built. Any
                // exception from SecurityUtils.SHA256CheckSum reaches the catch below and is
                // rethrown, and no request is sent.
                string sha256sum = SecurityUtils.SHA256CheckSum(applicationName);

                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("SHA256SUM : {0} for the file : {1}", sha256sum, applicationName));

                // The checksum goes out as SHA256SUM, next to the bare file name from
                // Path.GetFileName. The method does not parse the response, so the caller decides
                // what a password reply looks like.
                string requrl = string.Format("/servlet/AgentPasswordResetServlet?requestType={0}&agentname={1}&username={2}&orgAgentKey={3}&reason={4}&loggedinuser={5}&filename={6}&SHA256SUM={7}", requestType, System.Net.Dns.GetHostName(), HttpUtility.UrlEncode(AgentDetails.UserName), AgentDetails.OrgAgentKey, reason, loggedinusername, System.IO.Path.GetFileName(applicationName), sha256sum);

                responseFromServer = RequestCallManager.GetRequest(string.Format("{0}{1}", ServerData.BaseUri, requrl), authtoken);

                if (responseFromServer != null && responseFromServer.Length > 0)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Privileged account password retrieval completed successfully."));
                }
                else
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Privileged account password retrieval failed, or there is no response from the server."));
                }

            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("An exception occured in privileged account password retrieval: [{0}].", ex.Message));
                // Rethrown after logging, as in the two methods above.
                throw ex;
            }
            return responseFromServer;
        }

        public static bool AuthenticateAgent(string authtoken)
        {
            // This stays false on every path that does not reach the AUTHENTICATED comparison.
            // That includes a thrown exception, which this method swallows instead of rethrowing.
            bool isAuthenticated = false;
            try
            {

                LogUtil.Log(LogUtil.LOGLEVELINFO, "Authenticating agent.");


                // os is fixed to Windows and the host name goes in as resourceName, not as the
                // agentname key that the job methods use. The user name is URL-encoded.
                string requrl = string.Format("/servlet/AgentPasswordResetServlet?requestType={0}&resourceName={1}&os=Windows&username={2}&orgAgentKey={3}", "AuthenticateAgent", System.Net.Dns.GetHostName(), HttpUtility.UrlEncode(AgentDetails.UserName), AgentDetails.OrgAgentKey);

                string responseFromServer = RequestCallManager.GetRequest(string.Format("{0}{1}", ServerData.BaseUri, requrl), authtoken);

                // The raw response is written to the debug log before it is checked, so a rejected
                // reply can be seen there.
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Response for AuthenticateAgent : [{0}]", responseFromServer));

                if (responseFromServer != null && responseFromServer.Length > 0)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("AuthenticateAgent request from the server completed successfully."));
                    // The comparison is exact and case-sensitive after trimming. AUTHENTICATED
                    // followed by a newline passes, but authenticated does not, and any other
                    // non-empty text returns false.
                    if ("AUTHENTICATED".Equals(responseFromServer.Trim()))
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Agent authenticated successfully.");
                        return true;
                    }
                    else
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Agent authentication failed.");
                        return false;
                    }

                }
                else
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("AuthenticateAgent request from the server failed or the response from the server is empty."));
                }

            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Exception occured for the AuthenticateAgent : {0}.", ex.Message));
            }
            // This is reached only for a null or empty body or after an exception, and it returns
            // false.
            return isAuthenticated;
        }

        public static bool AddAccounts(List<string> accounts, string authtoken)
        {
            // Starts true, so an empty list returns true without sending any request. A null list
            // throws from the foreach, and nothing here catches it.
            bool hasAddedSuccessfully = true;
            foreach (String account in accounts)
            {
                // The && short-circuits, so after the first failure the remaining accounts are
                // never sent. For accounts [a, b, c] where b fails, only a and b are requested and
                // the result is false.
                hasAddedSuccessfully = hasAddedSuccessfully && AddAccounts(account, authtoken);
            }
            return hasAddedSuccessfully;
        }

        public static bool AddAccounts(string account, string authtoken)
        {

            bool isAccountAdded = false;

            try
            {

                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("AddAccounts to the server started."));


                // account, the agent user name and OrgAgentKey are URL-encoded, so names
                // containing spaces or ampersands arrive as single query values. The host name and
                // the fixed requestType are inserted directly.
                string requrl = string.Format("/servlet/AgentPasswordResetServlet?resourceName={0}&userAccount={1}&username={2}&requestType={3}&orgAgentKey={4}", System.Net.Dns.GetHostName(), HttpUtility.UrlEncode(account), HttpUtility.UrlEncode(AgentDetails.UserName), "AddUserAccount", HttpUtility.UrlEncode(AgentDetails.OrgAgentKey));

                string responseFromServer = RequestCallManager.GetRequest(string.Format("{0}{1}", ServerData.BaseUri, requrl), authtoken);

                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Response for adduseraccount {0} : [{1}]", account, responseFromServer));
                // Only an empty or whitespace-only body counts as success. AUTHENTICATION_FAILED
                // and any other text leave the flag false. A null body makes Trim throw, which the
                // catch turns into false.
                switch (responseFromServer.Trim())
                {
                    case "AUTHENTICATION_FAILED":
                        isAccountAdded = false;
                        LogUtil.Log(LogUtil.LOGLEVELDEBUG, "adduseraccount failed due to AUTHENTICATION_FAILED.");
                        break;
                    case "":
                        isAccountAdded = true;
                        break;
                }
                return isAccountAdded;

            }
            catch (Exception ex)
            {
                // The account name goes only to the debug log and the exception message to the
                // info log. In both cases the method returns false.
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("An exception occured during adduseraccount for account {0} ", account));
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("An exception occured during adduseraccount {0}  ", ex.Message));
                return isAccountAdded;
            }
        }

        public static bool UpdateuserAddTime(string authtoken)
        {

            bool isUserAddTimeUpdated = false;

            try
            {

                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("UpdateuserAddTime to the server started."));


                // AgentDetails.UserAddScheduleInterval is sent as userScheduleTime, the same value
                // getAuthtoken sends under that key.
                string requrl = string.Format("/servlet/AgentPasswordResetServlet?resourceName={0}&requestType={1}&userScheduleTime={2}&username={3}&orgAgentKey={4}", System.Net.Dns.GetHostName(), "UpdateUserAddTime", AgentDetails.UserAddScheduleInterval, HttpUtility.UrlEncode(AgentDetails.UserName), HttpUtility.UrlEncode(AgentDetails.OrgAgentKey));

                string responseFromServer = RequestCallManager.GetRequest(string.Format("{0}{1}", ServerData.BaseUri, requrl), authtoken);

                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Response for UpdateUserAddTime : [{0}]", responseFromServer));
                // Same rule as AddAccounts: an empty body means success, while
                // AUTHENTICATION_FAILED, other text or a thrown exception give false.
                switch (responseFromServer.Trim())
                {
                    case "AUTHENTICATION_FAILED":
                        isUserAddTimeUpdated = false;
                        LogUtil.Log(LogUtil.LOGLEVELDEBUG, "UpdateUserAddTime failed due to AUTHENTICATION_FAILED.");
                        break;
                    case "":
                        isUserAddTimeUpdated = true;
                        break;
                }
                return isUserAddTimeUpdated;

            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("An exception occured for UpdateUserAddTime : [{0}].", ex.Message));
                return isUserAddTimeUpdated;
            }
        }

        public static string FetchJobString(string authtoken)
        {
            // null is the failure value. It is returned on AUTHENTICATION_FAILED, on an empty or
            // whitespace body, and after any exception, including the one Trim throws on a null
            // response.
            string jobString = null;
            try
            {

                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Getting FetchJobString from the server started."));


                string requrl = string.Format("/servlet/AgentPasswordResetServlet?agentname={0}&requestType=FetchJob&orgAgentKey={1}", System.Net.Dns.GetHostName(), AgentDetails.OrgAgentKey);

                string responseFromServer = RequestCallManager.GetRequest(string.Format("{0}{1}", ServerData.BaseUri, requrl), authtoken);

                // The trimmed text selects the case, but the default branch stores the untrimmed
                // response, so leading or trailing whitespace reaches the caller. A body of only
                // whitespace trims to empty and counts as a failed fetch.
                switch (responseFromServer.Trim())
                {
                    case "AUTHENTICATION_FAILED":
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "FetchJob failed due to AUTHENTICATION_FAILED.");
                        break;
                    case "":
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "FetchJob failed due to Empty Response.");
                        break;
                    default:
                        jobString = responseFromServer;
                        break;
                }


            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("An exception occured for FetchJobString : [{0}].", ex.Message));
            }
            return jobString;
        }

        public static bool UpdateVerifyPasswordStatusinServer(int isVerified, string id, string authtoken)
        {

            bool isPwdUpdated = false;

            try
            {

                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("UpdateVerifyPasswordStatus to the server started."));


                // isVerified is an int and goes out as its decimal digits in value. id names the
                // job being closed with requestType CompleteVerifyJob.
                string requrl = string.Format("/servlet/AgentPasswordResetServlet?value={0}&requestType=CompleteVerifyJob&id={1}&orgAgentKey={2}&agentname={3}", isVerified, id, AgentDetails.OrgAgentKey, System.Net.Dns.GetHostName());

                string responseFromServer = RequestCallManager.GetRequest(string.Format("{0}{1}", ServerData.BaseUri, requrl), authtoken);

                // The format indices are swapped in this message: {1} is the id and {0} the
                // response.
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Response for UpdateVerifyPasswordStatus  for ID : {1} : [{0}]", responseFromServer, id));
                // An empty body sets the flag. AUTHENTICATION_FAILED only logs, and any other text
                // falls through the switch with the flag still false.
                switch (responseFromServer.Trim())
                {
                    case "AUTHENTICATION_FAILED":
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format(" UpdateVerifyPasswordStatus  for ID : {0}  failed due to AUTHENTICATION_FAILED.", id));
                        break;
                    case "":
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format(" UpdateVerifyPasswordStatus  for ID : {0}  updated successfully.", id));
                        isPwdUpdated = true;
                        break;
                }


            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("An exception occured during UpdateVerifyPasswordStatus  for ID : {1}  : [{0}].", ex.Message, id));
            }
            return isPwdUpdated;
        }

        public static bool UpdateChangeLocalAccountPasswordStatusinServer(int isChanged, string id, string authtoken)
        {

            bool isPwdUpdated = false;

            try
            {

                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("UpdateChangeLocalAccountPassword to the server started"));


                // Same shape as the verify update, but with requestType CompleteResetJob and
                // isChanged as the value.
                string requrl = string.Format("/servlet/AgentPasswordResetServlet?value={0}&requestType=CompleteResetJob&id={1}&orgAgentKey={2}&agentname={3}", isChanged, id, AgentDetails.OrgAgentKey, System.Net.Dns.GetHostName());

                string responseFromServer = RequestCallManager.GetRequest(string.Format("{0}{1}", ServerData.BaseUri, requrl), authtoken);

                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Response for UpdateChangeLocalAccountPassword  for ID : {1} : [{0}]", responseFromServer, id));
                // An empty body is success. AUTHENTICATION_FAILED, any other text, or an
                // exception, including Trim on a null body, leaves false.
                switch (responseFromServer.Trim())
                {
                    case "AUTHENTICATION_FAILED":
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format(" UpdateChangeLocalAccountPassword  for ID : {0}  failed due to AUTHENTICATION_FAILED.", id));
                        break;
                    case "":
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format(" UpdateChangeLocalAccountPassword  for ID : {0}  updated successfully", id));
                        isPwdUpdated = true;
                        break;
                }


            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("An exception occured during UpdateChangeLocalAccountPassword  for ID : {1}  : [{0}].", ex.Message, id));
            }
            return isPwdUpdated;
        }

        public static bool UpdateChangeServiceAccountPasswordStatusinServer(string isChanged, string isRestarted, string id, string serviceName, string authtoken)
        {

            bool isPwdUpdated = false;

            try
            {

                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("UpdateChangeServiceAccountPassword to the server started."));


                // isChanged and isRestarted are strings and go into value and restartStatus
                // exactly as given. The host name is sent as resourceName, and serviceName names
                // the service whose account was changed.
                string requrl = string.Format("/servlet/AgentPasswordResetServlet?value={0}&requestType=CompleteSAResetJob&id={1}&orgAgentKey={2}&resourceName={3}&serviceName={4}&restartStatus={5}", isChanged, id, AgentDetails.OrgAgentKey, System.Net.Dns.GetHostName(), serviceName, isRestarted);

                string responseFromServer = RequestCallManager.GetRequest(string.Format("{0}{1}", ServerData.BaseUri, requrl), authtoken);

                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Response for UpdateChangeServiceAccountPassword  for ID : {1} : [{0}].", responseFromServer, id));
                // An empty body is success. Every other reply or exception returns false.
                switch (responseFromServer.Trim())
                {
                    case "AUTHENTICATION_FAILED":
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format(" UpdateChangeServiceAccountPassword  for ID : {0}  failed due to AUTHENTICATION_FAILED.", id));
                        break;
                    case "":
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format(" UpdateChangeServiceAccountPassword  for ID : {0}  updated successfully.", id));
                        isPwdUpdated = true;
                        break;
                }


            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("An exception occured during UpdateChangeServiceAccountPassword  for ID : {1}  : [{0}].", ex.Message, id));
            }
            return isPwdUpdated;
        }



        public static bool IsAgentDisAssociated(string authtoken)
        {
            // Failure returns false, so an empty response or an exception is reported the same way
            // as a reply saying the agent is still associated.
            bool isDisassociated = false;
            try
            {

                LogUtil.Log(LogUtil.LOGLEVELINFO, "IsAgentDisAssociated agent.");


                string requrl = string.Format("/servlet/AgentPasswordResetServlet?requestType={0}&resourceName={1}&os=Windows&username={2}&orgAgentKey={3}", "IsAgentDisassociated", System.Net.Dns.GetHostName(), HttpUtility.UrlEncode(AgentDetails.UserName), AgentDetails.OrgAgentKey);

                string responseFromServer = RequestCallManager.GetRequest(string.Format("{0}{1}", ServerData.BaseUri, requrl), authtoken);

                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Response for AuthenticateAgent : [{0}]", responseFromServer));

                if (responseFromServer != null && responseFromServer.Length > 0)
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("AuthenticateAgent request from the server completed successfully."));
                    // Only the exact trimmed text DISASSOCIATED returns true. Any other non-empty
                    // reply returns false.
                    if ("DISASSOCIATED".Equals(responseFromServer.Trim()))
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Agent Disassociated");
                        return true;
                    }
                    else
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Agent Associated.");
                        return false;
                    }

                }
                else
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("Is Agent Disassociated request from the server failed or the response from the server is empty."));
                }

            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Exception occured for the IsAgentDisassociated : {0}.", ex.Message));
            }
            return isDisassociated;
        }


        public static bool UpdateReloadAgentConf(string id, string authtoken)
        {
            bool isReloaded = false;

            try
            {

                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("UpdateReloadAgentConf to the server started."));


                // Reports that the reload-configuration job with this id is finished. The agent
                // name, user name and OrgAgentKey identify the sender.
                string requrl = string.Format("/servlet/AgentPasswordResetServlet?requestType=CompleteReloadConfJob&id={0}&agentname={1}&username={2}&orgAgentKey={3}", id, System.Net.Dns.GetHostName(), AgentDetails.UserName, AgentDetails.OrgAgentKey);

                string responseFromServer = RequestCallManager.GetRequest(string.Format("{0}{1}", ServerData.BaseUri, requrl), authtoken);

                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Response for UpdateReloadAgentConf  for ID : {1} : [{0}]", responseFromServer, id));
                // An empty body sets isReloaded. AUTHENTICATION_FAILED, other text or an exception
                // leave it false.
                switch (responseFromServer.Trim())
                {
                    case "AUTHENTICATION_FAILED":
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format(" UpdateReloadAgentConf  for ID : {0}  failed due to AUTHENTICATION_FAILED.", id));
                        break;
                    case "":
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format(" UpdateReloadAgentConf  for ID : {0}  updated successfully.", id));
                        isReloaded = true;
                        break;
                }


            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("An exception occured during UpdateReloadAgentConf  for ID : {1}  : [{0}].", ex.Message, id));
            }
            return isReloaded;
        }

        public static string DownloadPwdResetListener(string resid, string accountName, string authtoken, string listenerName, string listenerId, string listenerPrecommand, string listenerParams, string filesize, string folderPath)
        {

            // The method returns the literal SUCCESS only when the download call reports it.
            // AUTHENTICATION_FAILED, any other text, and exceptions all give an empty string.
            string result = "";

            try
            {
                // The folderPath argument is overwritten with AppData.ListenerPath before use, so
                // the value a caller passes has no effect on the download folder.
                folderPath = AppData.ListenerPath;


                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("DownloadPwdResetListener to the server started"));
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("DownloadPwdResetListener to the server started for {0}", accountName));

                string requrl = string.Format("/servlet/AgentPasswordResetServlet?requestType=DownloadPasswordResetListener&id={0}&agentname={1}&username={2}&orgAgentKey={3}&listenerId={4}&listenerName={5}", resid, System.Net.Dns.GetHostName(), HttpUtility.UrlEncode(AgentDetails.UserName), AgentDetails.OrgAgentKey, listenerId, listenerName);
                var serverUrl = string.Format("{0}{1}", ServerData.BaseUri, requrl);

                // The full request URL, query included, is written to the debug log with the
                // account name.
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("URL for DownloadPwdResetListener for  : {1} : acc:[{0}]", serverUrl, accountName));
                // Unlike the other methods, this one calls GetFileRequest. It passes the folder,
                // listenerName, filesize, a true flag, and the listener's id, parameters and
                // pre-command, plus the token. Its string result is examined below.
                String responseFromServer = RequestCallManager.GetFileRequest(serverUrl, folderPath, listenerName, filesize, true, listenerId, listenerParams, listenerPrecommand, authtoken);

                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Response for DownloadPwdResetListener  for ID : {1} : [{0}]", responseFromServer, resid));
                // Here success is the text SUCCESS, not an empty body, so an empty response leaves
                // result empty. A null result makes Trim throw, and the catch logs it.
                switch (responseFromServer.Trim())
                {
                    case "AUTHENTICATION_FAILED":
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format(" DownloadPwdResetListener for :  failed due to AUTHENTICATION_FAILED."));
                        LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format(" DownloadPwdResetListener for : {0}  failed due to AUTHENTICATION_FAILED.", accountName));
                        break;
                    case "SUCCESS":
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format(" DownloadPwdResetListener completed"));
                        LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format(" DownloadPwdResetListener completed for {0}", accountName));
                        result = "SUCCESS";
                        break;
                }


            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("An exception occured during DownloadPwdResetListener  for ID : {1}  : [{0}].", ex.Message, resid));
                // The stack trace goes only to the debug log, and the info log gets just the
                // message and resid.
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Exception for ID : {1}  : [{0}].", ex.StackTrace, resid));
            }
            return result;
        }

        public static bool UpdateListenerDownloadStatusinServer(string resid, string accountId, string accountName, string listenerId, string authtoken, Boolean isDownloaded, string downloadedMessage)
        {

            bool isListenerDownloadDetailsUpdated = false;

            try
            {
                // Defaults to FAILED. Only isDownloaded switches it to SUCCESS; the message text
                // has no effect on it.
                var downloadStatus = "FAILED";

                // A blank message is replaced with default text before getParsedMessage runs, so
                // the parser never receives null or whitespace.
                downloadedMessage = string.IsNullOrWhiteSpace(downloadedMessage) ? "Exception occured while downloading Listener" : downloadedMessage;

                if (isDownloaded) { downloadStatus = "SUCCESS"; }
                downloadedMessage = AgentUtil.getParsedMessage(downloadedMessage);
                // The JSON is built by replacing placeholder tokens in a fixed template, without a
                // serializer, so the output is only as valid as the substituted texts.
                var listenerDownloadDetails = "{\"Operation\":{\"name\":\"UpdateListenerDownloadStatus\",\"result\":{\"status\":\"_status_\",\"message\":\"_message_\"},\"details\":{\"accountId\":\"_accountId_\"}}}";
                // Replacement order is status, accountId, then message. With SUCCESS, accountId 42
                // and message ok, the result is
                // {"Operation":{"name":"UpdateListenerDownloadStatus","result":{"status":"SUCCESS","message":"ok"},"details":{"accountId":"42"}}}.
                // Because the message is replaced last, placeholder-like text inside it stays as
                // it is.
                listenerDownloadDetails = listenerDownloadDetails.Replace("_status_", downloadStatus).Replace("_accountId_", accountId).Replace("_message_", downloadedMessage);

                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("UpdateListenerDownloadStatus started"));
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("UpdateListenerDownloadStatus started for {0}", accountName));
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("UpdateListenerDownloadStatusinServer listenerDownloadDetails {0}", listenerDownloadDetails));

                // string.Format renders isDownloaded as True or False for isSuccess, so the status
                // appears both there and inside the JSON sent as listenerDownloadDetails.
                string requrl = string.Format("/servlet/AgentPasswordResetServlet?requestType=UpdateListenerDownloadStatus&id={0}&agentname={1}&username={2}&orgAgentKey={3}&isSuccess={4}&listenerId={5}&listenerDownloadDetails={6}", resid, System.Net.Dns.GetHostName(), HttpUtility.UrlEncode(AgentDetails.UserName), AgentDetails.OrgAgentKey, isDownloaded, listenerId, listenerDownloadDetails);

                string responseFromServer = RequestCallManager.GetRequest(string.Format("{0}{1}", ServerData.BaseUri, requrl), authtoken);

                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Response for UpdateListenerDownloadStatusinServer  for ID : {1} : [{0}]", responseFromServer, resid));
                // An empty body is success. AUTHENTICATION_FAILED, any other text or an exception
                // return false.
                switch (responseFromServer.Trim())
                {
                    case "AUTHENTICATION_FAILED":
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format(" UpdateListenerDownloadStatusinServer  failed due to AUTHENTICATION_FAILED."));
                        LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format(" UpdateListenerDownloadStatusinServer  for ID : {0}  failed due to AUTHENTICATION_FAILED.", accountName));
                        break;
                    case "":
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format(" UpdateListenerDownloadStatusinServer completed successfully "));
                        LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format(" UpdateListenerDownloadStatusinServer completed successfully  for {0}", accountName));
                        isListenerDownloadDetailsUpdated = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("An exception occured during UpdateListenerDownloadStatusinServer   : {1}  : [{0}].", ex.Message, resid));
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("An exception occured during UpdateListenerDownloadStatusinServer  for : {1}  : [{0}].", ex.StackTrace, accountName));
            }
            return isListenerDownloadDetailsUpdated;
        }

        public static bool UpdateListenerExecutionStatusinServer(string resId, string accountId, string accountName, string listenerId, string authtoken, Boolean isExecuted, string errorMessage)
        {

            bool isListenerExecutionDetailsUpdated = false;

            try
            {
                var executionStatus = "FAILED";

                // The default text is used only when errorMessage is blank, and a message is sent
                // even when isExecuted is true.
                errorMessage = string.IsNullOrWhiteSpace(errorMessage) ? "Exception occured while executing Listener" : errorMessage;
                if (isExecuted) { executionStatus = "SUCCESS"; }
                errorMessage = AgentUtil.getParsedMessage(errorMessage);

                // Same template technique as the download status, with the operation name
                // UpdateListenerExecutionStatus and executionStatus in the status slot.
                var listenerExecutionDetails = "{\"Operation\":{\"name\":\"UpdateListenerExecutionStatus\",\"result\":{\"status\":\"_status_\",\"message\":\"_message_\"},\"details\":{\"accountId\":\"_accountId_\"}}}";
                listenerExecutionDetails = listenerExecutionDetails.Replace("_status_", executionStatus).Replace("_accountId_", accountId).Replace("_message_", errorMessage);

                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("UpdateListenerExecutionStatus started"));
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("UpdateListenerExecutionStatus started for {0}", accountName));
                // The token is masked as ***** in this debug line. The real authtoken goes only to
                // GetRequest.
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format(" UpdateListenerExecutionStatusinServer resId={0}, accountId={1}, accountName={2}, isExecuted={3}, _authtoken={4}, listenerExecutionDetails={5}", resId, accountId, accountName, isExecuted, "*****", listenerExecutionDetails));

                string requrl = string.Format("/servlet/AgentPasswordResetServlet?requestType=UpdateListenerExecutionStatus&id={0}&agentname={1}&username={2}&orgAgentKey={3}&isSuccess={4}&listenerId={5}&listenerExecutionDetails={6}", resId, System.Net.Dns.GetHostName(), HttpUtility.UrlEncode(AgentDetails.UserName), AgentDetails.OrgAgentKey, isExecuted, listenerId, listenerExecutionDetails);

                string responseFromServer = RequestCallManager.GetRequest(string.Format("{0}{1}", ServerData.BaseUri, requrl), authtoken);

                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Response for UpdateListenerExecutionStatus  for ID : {1} : [{0}]", responseFromServer, resId));
                // An empty body sets the flag. AUTHENTICATION_FAILED only logs, and other text
                // falls through with false.
                switch (responseFromServer.Trim())
                {
                    case "AUTHENTICATION_FAILED":
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format(" UpdateListenerExecutionStatus failed due to AUTHENTICATION_FAILED."));
                        LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format(" UpdateListenerExecutionStatus for: {0} failed due to AUTHENTICATION_FAILED.", accountName));
                        break;
                    case "":
                        LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format(" UpdateListenerExecutionStatus updated successfully."));
                        LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format(" UpdateListenerExecutionStatus  for  : {0}  updated successfully.", accountName));
                        isListenerExecutionDetailsUpdated = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Here the exception message goes to the debug log with the account name and the
                // stack trace goes to the info log. The download-status method does the reverse.
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("An exception occured during UpdateListenerExecutionStatus  for  : {1}  : [{0}].", ex.Message, accountName));
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format(" UpdateListenerExecutionStatus  {0}.", ex.StackTrace));
            }
            return isListenerExecutionDetailsUpdated;
        }

    }
}
