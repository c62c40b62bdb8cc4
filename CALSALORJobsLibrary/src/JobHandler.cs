/*
 * Runs one agent cycle against a server. Connection settings come from a JSON object and are
 * stored in the static Config fields, which every method here reads. CALSALORStart checks that the
 * server is reachable by name and then by IP, unless the agent was added as a component. It then
 * authenticates the agent and calls JobsHandler once. JobsHandler asks the server for a job and
 * passes a non-empty reply to RespondForJobs, which runs the job through JobsLibrary and uploads
 * the file it produces. Unlisted files in the program directory are then deleted. CALSALORStart
 * must run first, because the other methods build their URLs from Config.servername,
 * Config.serverport and the credentials that it loads.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Threading;
using System.IO.Compression;
using SelroRen;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using AgentLibrary.utils;


namespace CALSALORJobsLibrary
{
    /// <summary>
    /// All members are static and keep no state of their own; the values they share live in Config.
    /// </summary>
    public class JobHandler
    {
        /// <summary>
        /// Returns whichever host answered the ping: sName first, then sIp, or null if neither did.
        /// An exception from either call lands in the catch and returns null, so a throw on the
        /// name attempt means the IP is never tried.
        /// </summary>
        public static string doPingCheck(string sName,string sIp)
        {
            // Ping server here with server name
            CALSALORWebRequest webRequest = new CALSALORWebRequest();
            CALSALORWebRequest.HttpRequestMethod httpmethod = CALSALORWebRequest.HttpRequestMethod.POST;
            CookieContainer cookies = new CookieContainer();
            // The same parameter set and cookie container are passed to both attempts.
            Dictionary<string, string> postparams = new Dictionary<string, string>()
                {
                    { "RequestType", "PingTest" },
                  
                };

            // Reads Config.serverport, so it depends on ReadAndStoreJson having already run.
            string url = webRequest.BuildApiUrl(sName, Config.serverport, "https", "/servlet/AgentServlet");
            Log.LogMessage("Connecting to server with servername:" + sName,false);

            try
                {
                    string response = webRequest.CallRequest(url, httpmethod, postparams, null, null,
                        cookies,true);
                    Log.LogMessage("Response is:" + response,false);
                    // The reply must match exactly and is not trimmed, unlike the trimmed
                    // comparison used for the authentication reply.
                    if (response != null && response.Equals("PING_SUCCESSS"))
                    {
                        return sName;
                    }
                    else
                    {

                        // here try with Ip address
                        Log.LogMessage("Ping Test Failed  with servername: Trying with IP:" + sIp,false);
                        url=webRequest.BuildApiUrl(sIp, Config.serverport, "https", "/servlet/AgentServlet");
                        response = webRequest.CallRequest(url, httpmethod, postparams, null, null,
                        cookies,true);
                    if (response != null && response.Equals("PING_SUCCESSS"))
                        {
                            Log.LogMessage("Server connected with ipaddress:" + sIp,false);
                            return sIp;
                        }
                        else
                        {
                            Log.LogMessage("Not able to connect with ipaddress !!!",false);
                            return null;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.LogMessage("Exception in connecting to server with url:" + url,false);
                    Log.DebugLogMessage("Exception in ping Check:" + e.StackTrace);
                    return null;
                }
            
        }
        /// <summary>
        /// An empty logPath keeps the current log location. If authentication fails, the method
        /// returns without fetching jobs, and JobsHandler runs at most once per call.
        /// </summary>
        public static void CALSALORStart(JObject jsonData,string logPath="")
        {
            Console.WriteLine("CALSALORStart called");
            if (logPath!="")
            {
                Log.setLogPath(logPath);
            }

            Log.LogMessage("Goind to load json data",false);
            // Parse errors are rethrown by ReadAndStoreJson, so malformed input stops here before
            // any network request is made.
            ReadAndStoreJson(jsonData);
            Log.LogMessage("CALSALORData.json loaded successfully",false);
            
            CALSALORWebRequest webRequest = new CALSALORWebRequest();
            CALSALORWebRequest.HttpRequestMethod httpmethod = CALSALORWebRequest.HttpRequestMethod.POST;
            // In component mode no ping is made, and the configured server name is used as it is.
            if(!Config.isAddedasComponent)
            {
                int count = 0; 
                string registeredServerName = doPingCheck(Config.servername,Config.serverip);
                // The name is tried first, then the IP. The agent makes one initial attempt and up
                // to 5 retries, each after a 60 s wait: 6 pings and about 5 minutes before the
                // process exits.
                while (registeredServerName == null)
                {
                    count += 1;
                    if (count > 5) // Check if it's the 6th attempt or beyond
                    {
                        // Log error and exit the application
                        Log.LogMessage("Connection failed after 5 attempts. Exiting...",false);
                        // Ends the entire process, not just this method, and reports exit code 0.
                        Environment.Exit(0);
                    }
                    Log.LogMessage("ATTEMPT:" + count + " RETRYING CONNECTION AFTER 1Min", false);
                    Thread.Sleep(60*1000);
                    registeredServerName = doPingCheck(Config.servername,Config.serverip);
                }

                Log.LogMessage("Server successfully connected with:" + registeredServerName,false);

                // From here on, every URL is built from this value, so if only the IP answered,
                // all later requests go to the IP.
                Config.servername = registeredServerName;

            }
            

            // Only an empty string triggers the registry lookup; a null token is left unchanged.
            if(Config.authToken=="")
            {
                Config.authToken = RegistryUtils.GetAuthtokenFromRegistry().Value;
            }

            // The same DNS-derived name is sent as agentname in the authenticate, fetch and upload
            // requests.
            string hostname = GetFQDN();

            Log.LogMessage("Hostname " + hostname, true);
            Dictionary<string, string> postparams = new Dictionary<string, string>()
                {
                    { "RequestType", "AuthenticateAgent" },
                    { "agentname", hostname},
                    { "os", "Windows" },
                    { "version", Config.version },
                    { "scheduleInt", "60" },
                    { "username", Config.username},
                    { "orgKey", Config.orgkey},
                    {"authToken",Config.authToken}
                    ,{"agentId",Config.agentId}
                };

            string url = webRequest.BuildApiUrl(Config.servername, Config.serverport, "https", "/servlet/AgentServlet");
            string response = webRequest.CallRequest(url, httpmethod, postparams, null, null,
                new CookieContainer(),true);

           
           

            // Surrounding whitespace is ignored, but any other reply, including null, counts as a
            // failure.
            if (response == null || !response.Trim().Equals("AUTHENTICATED"))
            {
                Log.LogMessage("AGENT NOT AUTHENTICATED",true);
                return;
            }
            Log.LogMessage("AUTHENTICATED AGENT",true);

            JobsHandler();
            
        }

        
        /// <summary>
        /// Sends a single FetchJobs request and treats a non-empty reply as one JSON job object.
        /// The reply is not handled as a list.
        /// </summary>
        public static void JobsHandler()
        {
            string hostname = GetFQDN();
            Dictionary<string, string> postparams = new Dictionary<string, string>()
                 {
                     { "RequestType", "FetchJobs" },
                    { "agentname", hostname },
                    { "os", "Windows" },
                    { "version", Config.version },
                    { "agentPath", AppDomain.CurrentDomain.BaseDirectory },
                    { "scheduleInt", "60" },
                    { "username", Config.username },
                    { "orgKey", Config.orgkey },
                    { "authToken", Config.authToken }
                    ,{"agentId",Config.agentId}
                 };
            // KMPAGENTID is sent only when an agent id was loaded from the JSON or the registry.
            if (!string.IsNullOrEmpty(Config.calsalorAgentId))
                {
                    postparams.Add("KMPAGENTID", Config.calsalorAgentId);
                }


            CALSALORWebRequest webRequest = new CALSALORWebRequest();
            string url = webRequest.BuildApiUrl(Config.servername, Config.serverport, "https", "/servlet/AgentServlet");
            CALSALORWebRequest.HttpRequestMethod httpmethod = CALSALORWebRequest.HttpRequestMethod.POST;

            string response = webRequest.CallRequest(url, httpmethod, postparams, null, null,
                 new CookieContainer(),true);
            // No response, "No_Jobs" or a blank response means there is nothing to run. Cleanup
            // still runs either way.
            if (response == null || response.Trim().Equals("No_Jobs")||response.Trim().Equals(""))
            {
                Log.DebugLogMessage("NO JOBS");
                
            }
            else
            {
                Log.LogMessage("Response string: " + response,true);
                // With no target type given, the reply becomes a Json.NET token, and its fields
                // are read dynamically. A reply that is not JSON throws here, and no handler
                // catches it, so DeleteFiles below does not run in that case.
                dynamic jsonObject = JsonConvert.DeserializeObject(response);
                
                RespondForJobs(jsonObject);
                
            }
            // RespondForJobs has already called DeleteFiles, so after a job this is a second pass
            // over the directory.
            DeleteFiles();
        }

        /// <summary>
        /// Reads jobName and jobId from the job object and runs the job. It then posts the
        /// resulting file back with the job identifiers and, for the two CA job types, the CA name
        /// and CA server.
        /// </summary>
        public static void RespondForJobs(dynamic jsonObject)
        {
            CALSALORWebRequest webRequest = new CALSALORWebRequest();
            string url = webRequest.BuildApiUrl(Config.servername, Config.serverport, "https", "/servlet/AgentServlet");
            string jobName = jsonObject.jobName;
            Log.LogMessage("Starting to do job: " + jobName,true);
            string jobId = jsonObject.jobId;
            JobsLibrary job = new JobsLibrary();
            // The return value is treated as the path of a file to upload; null or empty means
            // there is nothing to send.
            string fileToSend = job.ExecuteJobs(jsonObject, Config.servername, Config.serverport, Config.username, Config.orgkey,Config.authToken);
            string FQDN=GetFQDN();
            string caName=""; //Sub_ca or ca
            string caServername="";
            // For every other job type, caName and caServerName are sent as empty strings.
            if(jobName.Equals("MSCASSLDiscovery") || jobName.Equals("MSCASigning"))
            {
                // A missing or empty caName uses this machine: the CA name comes from the registry
                // and the server is Environment.MachineName.
                if(String.IsNullOrEmpty((string)jsonObject.caName))
                {
                caName=RegistryUtils.getCAServerName();
                caServername=Environment.MachineName;
                }
                else
                {
                    caName=jsonObject.caName;
                    // The value is expected in the form "server\name", for example
                    // "HOST01\IssuingCA", which gives caServername "HOST01" and caName
                    // "IssuingCA". A value with no backslash makes caNameParts[1] throw.
                    string[] caNameParts= caName.Split('\\');
                    caServername=caNameParts[0];
                    caName=caNameParts[1];

                }
            }
            Log.LogMessage("Res is:"+fileToSend,true);

            Log.LogMessage("FileName to send"+fileToSend,true);
            
            Dictionary<string, string> postparams = new Dictionary<string, string>()
                {
                    { "jobType", jobName },
                    { "agentname", FQDN},
                    {"authToken",Config.authToken},
                    { "jobId", jobId },
                    { "jobName", jobName},
                    { "caName", caName},
                    { "caServerName", caServername},
                    {"agentId",Config.agentId}
                    ,{ "orgKey", Config.orgkey},
                };

            if (!string.IsNullOrEmpty(Config.calsalorAgentId))
                {
                    postparams.Add("KMPAGENTID", Config.calsalorAgentId);
                }
            // "Job Response Sent" is logged whether or not a file was uploaded.
            if (fileToSend != null && !fileToSend.Equals(""))
                {
                    webRequest.SendFileWithPostRequest(url, fileToSend, postparams);
                    
                }
            
            Log.LogMessage("Job Response Sent",true);
            DeleteFiles();

        


        }

        /// <summary>
        /// Deletes every top-level file in the program directory whose name is not in filesToKeep.
        /// Subdirectories are not searched. The match uses default string equality, so it is
        /// case-sensitive: "agent.dll" would be deleted even though "Agent.dll" is listed. Repeated
        /// names in the list have no effect.
        /// </summary>
        static void DeleteFiles()
        {
            string directoryPath = AppDomain.CurrentDomain.BaseDirectory;
            string[] filesToKeep = { "Agent.dll", "agentDependency_x64.dll", "CertStoreUtils.dll", "agentDependency_x86.dll", "Installer.exe", "CALSALORData.json", "CALSALORJobsLibrary.dll", "SelroRen.dll", "Newtonsoft.Json.dll", "ONPREMKMPAGENT.exe","installlog.txt","servicelog.txt","CALSALORAgentmetadata.txt","CALSALORAgentInstaller.log","0Agent.exe", "AgentInstaller.exe","AgentLibrary.dll", "agentregister.dll", "CertStoreUtils.dll", "CALSALORJobsLibrary.dll", "SelroRen.dll", "Newtonsoft.Json.dll", "osqueryd.exe", "PAM360AgentService.exe", "PAM360SDK.dll", "PAM360SSPE.exe","System.CodeDom.dll", "System.Data.SQLite.dll", "System.Data.SQLite.dll.config", "Microsoft.Web.Administration.dll" };


            foreach (string file in Directory.GetFiles(directoryPath))
            {
                string fileName = Path.GetFileName(file);
                if (Array.IndexOf(filesToKeep,fileName) == -1)
                {
                    // A file that cannot be deleted, for example one that is locked, is logged and
                    // skipped, and the loop goes on to the next file.
                    try
                    {
                        File.Delete(file);
                        Log.LogMessage("Deleted:" + Path.GetFileName(file),true);

                    }
                    catch (Exception e)
                    {
                        Log.LogMessage("Error Deleting:"+Path.GetFileName(file),true);
                        Log.LogMessage("Exception is:"+e,true);
                    }
                }
                else
                {
                    Log.DebugLogMessage("Kept:" + Path.GetFileName(file));

                }
            }

            //copied installkey.key to remove after installation
            try{
                // This is a fixed absolute path, checked separately from the program directory
                // cleaned above.
                string directoryPathos86 = @"C:\Program Files (x86)\WelreRel\KMPAGENT\installkey.key";
                if(File.Exists(directoryPathos86))
                {
                    Log.DebugLogMessage("Deleting instalkey file");
                    File.Delete(directoryPathos86);
                    Log.DebugLogMessage("Deleted Successfully");
                }
                else
                {
                    Log.DebugLogMessage("installkey file not found");
                }
                
            }
            catch(Exception e){
                Log.DebugLogMessage("Error is:"+e.StackTrace);
            }


            
        }
        /// <summary>
        /// Copies settings from the JSON into Config. Required keys are read without a check. A
        /// missing string key yields null, while a missing ScheduleInterval or ServerPort fails the
        /// int cast and throws. Optional keys are read only if present and otherwise keep their
        /// current Config value. Any exception is logged and rethrown to CALSALORStart.
        /// </summary>
        static void ReadAndStoreJson(JObject jsonData)
        {
            try
            {
                Config.username = (string)jsonData["UserName"];
                Config.orgkey = (string)jsonData["OrgAgentKey"];
                Config.servername = (string)jsonData["ServerName"];
                // TLSversion, ScheduleInterval and LogLevel are stored here but not read anywhere
                // in these methods.
                Config.scheduleinterval = (int)jsonData["ScheduleInterval"];
                Config.tlsversion = (string)jsonData["TLSversion"];
                Config.serverport = (int)jsonData["ServerPort"];
                Config.loglevel = (string)jsonData["LogLevel"];
                Config.serverip=(string)jsonData["ServerIP"];
                if(jsonData.ContainsKey("authToken"))
                {
                Config.authToken=(string)jsonData["authToken"];
                }
                
                if(jsonData.ContainsKey("isAddedasComponent"))
                {
                    Config.isAddedasComponent=(bool)jsonData["isAddedasComponent"];
                }
                if(jsonData.ContainsKey("AgentId"))
                {
                    Config.agentId = (string)jsonData["AgentId"];
                }
                if (jsonData.ContainsKey("CalsalorAgentId"))
                {
                    Config.calsalorAgentId = (string)jsonData["CalsalorAgentId"];
                }
                else{
                    // The registry is consulted only when the JSON has no CalsalorAgentId. A blank or
                    // whitespace-only registry value leaves calsalorAgentId unchanged.
                    string kmpagentid=RegistryUtils.GetValueFromRegistry("KMPAGENTID");
                    if (!string.IsNullOrWhiteSpace(kmpagentid))
                    {
                        Config.calsalorAgentId = kmpagentid;
                    }
                }
                if (jsonData.ContainsKey("UUID"))
                {
                    Config.machineUuid = (string)jsonData["UUID"];
                }
            }
            catch (Exception e)
            {

                Log.LogMessage("Error reading or parsing JSON: "+e.Message,true);
                throw;
            }
        }


        /// <summary>
        /// Resolves the host name through DNS to get the fully qualified name, for example "host01"
        /// becoming "host01.corp.local". If the lookup throws, it falls back to the plain host
        /// name.
        /// </summary>
        private static string GetFQDN()
        {
            try
            {
                return Dns.GetHostEntry(Dns.GetHostName()).HostName;
            }
            catch
            {
                return Dns.GetHostName();
            }
        }

       
    }
}
