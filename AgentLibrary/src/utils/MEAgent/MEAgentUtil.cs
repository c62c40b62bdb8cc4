/*
 * Sets up and removes the ME Agent helper for this agent. GenerateAndSetMEAgentAuthentication gets
 * a token from the server and hands it to the native interface. InstallMEAgent writes three JSON
 * configuration files and then runs the setup program against one of them, while UninstallMEAgent
 * runs the host setup program with the fixed container, server and agent IDs. The two directory
 * fields are expanded in place when first used. Other helpers read configuration back from the
 * tail of an installer file and report the native MEUID to the server.
 */
using AgentLibrary.ApplicationData;
using AgentLibrary.constants;
using AgentLibrary.utils.MEAgent;
using AgentLibrary.utils.MEAgent.constants;
using Newtonsoft.Json.Linq;
using PmpSdk;
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace AgentLibrary.utils.MEAgent
{
    public class MEAgentUtil
    {
        /// <summary>
        /// The installation directory of the ME Agent.
        /// </summary>
        public static string MEAgentInstallationDirectory = @"%programfiles(x86)%\WelreRel\PAM360AgentInstaller\MEAgent";

        /// <summary>
        /// The host directory of the ME Agent.
        /// </summary>
        public static string MEAgentHostDirectory = @"%programfiles(x86)%\WelreRel\PAMCore\meagent";
        
        
        /// <summary>
        /// Generates an authtoken for the ME Agent on the server and transfers the authentication details to the ME Agent.
        /// </summary>
        /// <param name="authtoken">The authentication token of the agent.</param>
        /// <param name="agentId">The ID of the agent.</param>
        /// <returns>A message describing the outcome.</returns>
        public static String GenerateAndSetMEAgentAuthentication(String authtoken, String agentId)
        {
            // The builder always starts with this header line, and each branch below appends at
            // most one more line, so every outcome returns at least the header.
            StringBuilder message = new StringBuilder();
            message.AppendLine("Installing ME Agent");

            // A null response means the SDK connection exception was caught. A reachable server
            // that rejects the request still returns a response, with IsSuccess false.
            PMPResponse response = MEAgentServerUtilWithJSONResponse.GenerateMEAgentAuthtoken(authtoken, agentId);
            if (response != null)
            {
                if (response.IsSuccess)
                {
                    JObject connectParams = new JObject();
                    // Both meAgentId and authtoken must be present in details. If either is
                    // missing, nothing is sent to the native side and the returned message holds
                    // only the header line.
                    if (response.details != null && response.details["meAgentId"] != null && response.details["authtoken"] != null)
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Authtoken generated successfully for the ME Agent");
                        // These three values become the header JSON that MEAgentDataTransferUtil
                        // serializes without indentation, with the keys orgAgentKey, meAgentId and
                        // authtoken.
                        connectParams.Add("orgAgentKey", AgentDetails.OrgAgentKey);
                        // Provide the ID of the specific Remote Access Plugin Agent being used:
                        connectParams.Add("meAgentId", response.details["meAgentId"]);
                        // Provide the Authtoken generated for that Remote Access Plugin Agent:
                        connectParams.Add("authtoken", response.details["authtoken"]);
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Authentication details processed successfully.");

                        // The flag is inverted: when isTrustedCert is false, the native side is
                        // told to override server certificate validation. No query parameters are
                        // passed, and the call counts as success only when the native status is 0.
                        if(MEAgentDataTransferUtil.SetAppServerHTTPConfigurationsInvoker(null, connectParams, !AgentDetails.isTrustedCert))
                        {
                            LogUtil.Log(LogUtil.LOGLEVELINFO, "Authentication details transferred successfully to the ME Agent.");
                            message.AppendLine("ME Agent Authenticaton configured successfully");
                        }
                        else
                        {
                            LogUtil.Log(LogUtil.LOGLEVELINFO, "Authentication details failed to transfer to the ME Agent.");
                            message.AppendLine("ME Agent Authenticaton failed to configure");
                        }
                    }
                    else
                    {
                        // The null-conditional keeps this log call from throwing when details
                        // itself is null.
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Details not found in the ME Agent " + response.details?.ToString());
                    }
                }
                else
                {
                    // The server's own message is returned, so the result reads as the header line
                    // followed by that message.
                    message.AppendLine(response.Message);
                }
            }
            else
            {
                // Reached only when the connection exception was caught in
                // GenerateMEAgentAuthtoken.
                message.AppendLine("Failed connecting to server.");
            }

            // On full success the text is the header line followed by ME Agent Authenticaton
            // configured successfully, each ending in a newline.
            return message.ToString();
        }

        /// <summary>
        /// Installs the ME Agent.
        /// </summary>
        /// <returns>The exit code of the installation process.</returns>
        public static int InstallMEAgent()
        {
            // -1 is returned whenever an exception stops the method, including a failure while
            // writing configurations, in which case the setup program is never started.
            int exitCode = -1;
            try
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Writing ME Agent Configurations");
                // Must run before the setup program, because the -d argument points at
                // app-server-register.json, which this call creates.
                WriteMEAgentConfigurations();

                LogUtil.Log(LogUtil.LOGLEVELINFO, "ME Agent Installation about to start");
                // Expands the variables and stores the result back in the public static field.
                // WriteMEAgentConfigurations has already expanded it, and expanding an already
                // expanded path leaves it unchanged.
                MEAgentInstallationDirectory = Environment.ExpandEnvironmentVariables(MEAgentInstallationDirectory);

                using Process myProcess = new Process
                {
                    StartInfo =
                    {
                        FileName = MEAgentInstallationDirectory + @"\mesetup.exe",
                        Arguments = "-d \"" + MEAgentInstallationDirectory + @"\app-server-register.json""",
                    }
                };

                // The path and the argument are both built from the expanded directory. The
                // argument is wrapped in quotes because the directory contains spaces.
                myProcess.Start();
                // Blocks the calling thread until the setup program exits; no timeout is set.
                myProcess.WaitForExit();
                // The raw exit code is returned unchanged, and the caller decides what counts as
                // success.
                exitCode = myProcess.ExitCode;

                LogUtil.Log(LogUtil.LOGLEVELINFO, "Exit Code for MEAgent: " + exitCode);
                return exitCode;
            }
            catch (Exception ex)
            {
                // Any exception, from file writing or from starting the process, ends up here and
                // leaves exitCode at -1.
                LogUtil.Log(LogUtil.LOGLEVELINFO, "An error occurred: " + ex.Message);
            }

            return exitCode;
        }

        /// <summary>
        /// Uninstalls the ME Agent.
        /// </summary>
        public static bool UninstallMEAgent()
        {
            try
            {
                // Like InstallMEAgent, this expands the directory and stores it in the static
                // field before building the executable path.
                MEAgentHostDirectory = Environment.ExpandEnvironmentVariables(MEAgentHostDirectory);
                LogUtil.Log(LogUtil.LOGLEVELINFO, "ME Agent Uninstallation Triggered");

                using Process myProcess = new Process
                {
                    StartInfo =
                    {
                        FileName = MEAgentHostDirectory + @"\bin\mehostsetup.exe",
                        Arguments = $"-i uninstall -b {MEAgentInterfaceConstants.containerID} -s {MEAgentInterfaceConstants.serverUUID} -a {MEAgentInterfaceConstants.agentUUID}",
                    }
                };

                // The -b, -s and -a values are the same constants used for the native calls and in
                // the written configuration.
                myProcess.Start();
                myProcess.WaitForExit();
                int exitCode = myProcess.ExitCode;

                LogUtil.Log(LogUtil.LOGLEVELINFO, "Exit Code for MEAgent: " + exitCode);
                // Only exit code 0 counts as success. Any other code, or an exception, yields
                // false.
                return exitCode == 0;
            }
            catch (Exception ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "An error occurred: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Writes the ME Agent configurations to the file.
        /// </summary>
        private static void WriteMEAgentConfigurations()
        {
            // Expanded before building the JSON because crypto_key_provider_path embeds this
            // directory. The other Windows paths in the JSON are written with their %...%
            // variables unexpanded.
            MEAgentInstallationDirectory = Environment.ExpandEnvironmentVariables(MEAgentInstallationDirectory);
            // For app-server-register.json, the server name fills every address and name field,
            // and the port fills both serverport and serversecureport, with the protocol fixed to
            // https. Its meagent.configuration block has the shape that ParseConfFromPEHeader
            // reads back.
            var applicationServerInfo = new JObject(
                new JProperty("meagent",
                    new JObject(
                        new JProperty("application_server_register", new JObject(
                            new JProperty("me_tenant_uuid", AgentDetails.MeTenantUUID),
                            new JProperty("server_base_url", "client-data"),
                            new JProperty("serverinfo", new JObject(
                                new JProperty("serveripaddress", AgentDetails.ServerName),
                                new JProperty("serverport", AgentDetails.ServerPort),
                                new JProperty("serversecipaddress", AgentDetails.ServerName),
                                new JProperty("serverflatname", AgentDetails.ServerName),
                                new JProperty("servername", AgentDetails.ServerName),
                                new JProperty("serverprotocol", "https"),
                                new JProperty("serversecureport", AgentDetails.ServerPort)
                            )),
                            new JProperty("server_uuid", MEAgentInterfaceConstants.serverUUID)
                        )),
                        new JProperty("configuration", new JObject(
                            new JProperty("samplekey", "sample value")
                        ))
                    )));

            // server_uuid comes from MEAgentInterfaceConstants, but ctr_uuid is a literal equal to
            // MEAgentInterfaceConstants.containerID, so both must be edited together.
            var applicationServerProperties = new JObject(
                new JProperty("application_server_properties", new JObject(
                    new JProperty("http_config_ondemand_bin_path_linux", "/usr/local/PAM360Server/httpbackupadapter"),
                    new JProperty("app_config_bin_path_win_x32", $@"%programfiles(x86)%\WelreRel\PAM360AgentInstaller\MEAhelper\agentDependency_x86.dll"),
                    new JProperty("app_config_bin_path_win_x64", $@"%programfiles(x86)%\WelreRel\PAM360AgentInstaller\MEAhelper\agentDependency_x64.dll"),
                    new JProperty("server_activation_status", "0"),
                    new JProperty("server_uuid", MEAgentInterfaceConstants.serverUUID),
                    new JProperty("server_display_name", AgentDetails.AgentType),
                    new JProperty("crypto_key_provider_path", MEAgentInstallationDirectory + "/PAM360Agent/MEAhelper/cryptokeyprovider") // For secret encryption/decryption
                    )),
                new JProperty("ctr_properties", new JObject(
                    new JProperty("ctr_display_name_linux", "WelreRelPAM"),
                    new JProperty("ctr_display_name_win", "WelreRelPAM"),
                    new JProperty("ctr_install_path_linux", "/usr/local/WelreRel/MEAgent"),
                    new JProperty("ctr_install_path_win", @"%PROGRAMFILES(X86)%\WelreRel\PAMCore"),
                    new JProperty("ctr_uuid", "CTR-02-PAMOP1"),
                    new JProperty("is_meagent_component", "1")
                ))
            );


            // application_uuid is a literal equal to MEAgentInterfaceConstants.agentUUID, the
            // value UninstallMEAgent passes with -a. agent_version comes from
            // AgentDetails.Version.
            var offlineAgentProvisioningParams = new JObject(
                new JProperty("register_app_agents", new JArray(
                    new JObject(
                        new JProperty("agent_version", AgentDetails.Version), // Version of the app agent
                        new JProperty("install_dir", @"%PROGRAMFILES(X86)%\WelreRel\PAM360AgentInstaller"),
                        new JProperty("application_name", "PAM360Agent"),
                        new JProperty("application_uuid", "AGT-02-PAMOP1"),
                        new JProperty("application_tag", "pam360-windows"),
                        new JProperty("agent_register", @"bin\agentregister.dll")
                    )
                ))
            );

            // Expanding the already expanded path again returns it unchanged.
            MEAgentInstallationDirectory = Environment.ExpandEnvironmentVariables(MEAgentInstallationDirectory);

            // WriteAllText creates or overwrites each file. If the directory does not exist, the
            // exception propagates to InstallMEAgent, which returns -1 without running setup.
            File.WriteAllText(MEAgentInstallationDirectory + @"\app-server-register.json", applicationServerInfo.ToString());
            File.WriteAllText(MEAgentInstallationDirectory + @"\mea-install-configuration.json", applicationServerProperties.ToString());
            File.WriteAllText(MEAgentInstallationDirectory + @"\offline-agent-provisioning.json", offlineAgentProvisioningParams.ToString());
        }



        /// <summary>
        /// Reads the configuration block stored in the last 8192 bytes of the installer file.
        /// </summary>
        /// <param name="installerExePath">The path to the installer file.</param>
        /// <returns>The trimmed text of the configuration block, or an empty string if the file could not be read.</returns> 
        public static string GetConfFromPEHeader(string installerExePath)
        {
            FileStream fs = null;
            StringBuilder sb = new StringBuilder();
            string line = "";
            LogUtil.Log(LogUtil.LOGLEVELDEBUG, "@@@@@@@@@@ Inside GetJsonFromPEHeader method @@@@@@@@@@\n");
            try
            {
                // A missing file raises FileNotFoundException, which derives from IOException, so
                // it is caught and the method returns an empty string.
                fs = new FileStream(installerExePath, FileMode.Open, FileAccess.Read);
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("GetJsonFromPEHeader : Installer exe file ==> {0}\n", installerExePath));
                // Positions the stream 8192 bytes before the end so only the trailing block is
                // read. For a shorter file, seeking before the start throws IOException and the
                // result is empty.
                fs.Seek(-8192, SeekOrigin.End);
                using (var streamReader = new StreamReader(fs))
                {
                    // Lines are rejoined with AppendLine, so line endings come out as
                    // Environment.NewLine. The final Trim drops leading and trailing whitespace
                    // around the block.
                    while (!streamReader.EndOfStream)
                    {
                        line = streamReader.ReadLine();
                        sb.AppendLine(line);
                    }
                }
            }
            catch (IOException ex)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, String.Format("GetJsonFromPEHeader : Unable to open file. {0}\n", ex.Message));
            }
            finally
            {
                // Disposing the StreamReader already closed fs. This Close also covers the case
                // where the stream opened but the reader was never created.
                if (fs != null)
                {
                    fs.Close();
                }
            }


            return sb.ToString().Trim();
        }

        /// <summary>
        /// Parses JSON data of PEheader contents and returns its configuration block as key=value lines.
        /// </summary>
        /// <param name="json">The JSON string containing the PEHeader data.</param>
        /// <returns>The configuration entries as key=value lines, without quotes.</returns>
        public static string ParseConfFromPEHeader(string json)
        {
            // Example: {"meagent":{"configuration":{"samplekey":"sample value"}}} gives the line
            // samplekey=sample value. Each property prints as "samplekey": "sample value", is
            // split at its first colon, and then has its quotes stripped.
            string confLines = "";
            // The whole input is logged at info level before parsing.
            LogUtil.Log(LogUtil.LOGLEVELINFO, String.Format("ParseConfFromPEHeader : JSONData - {0}\n", json));
            try
            {
                // Empty or malformed input throws here, and the method returns an empty string.
                JToken parsedObject = JToken.Parse(json);
                // Access the desired properties
                JToken configuration = parsedObject[@"meagent"][@"configuration"];

                // If meagent or configuration is absent, the indexer or the foreach throws; the
                // exception is caught and no lines are produced.
                foreach (JToken conf in configuration)
                {
                    string[] keyVal = conf.ToString().Split(new[] { ':' }, 2);
                    // keyVal[1] always exists because a property's text contains a colon. The
                    // trims remove the space that follows the colon.
                    confLines += keyVal[0] + "=" + keyVal[1].TrimStart().TrimEnd() + "\n";
                }
            }
            catch (Exception ex)
            {
                // Lines built before a failure are kept, so an exception partway through returns
                // only the lines produced so far.
                LogUtil.Log(LogUtil.LOGLEVELINFO, String.Format("ParseConfFromPEHeader : Unable to parse PEHeader configuration. {0}\n", ex.Message));
            }

            // Removes every double quote, including any inside a value, not only those around keys
            // and values.
            return confLines.Replace("\"", "");
        }



        /// <summary>
        /// Updates the MEUID in the server.
        /// </summary>
        /// 
        public static void updateMEUIDInServer()
        {
            // Exceptions from the native call or the server request are logged and swallowed, so
            // callers never see a failure.
            try
            {
                // Get MUID from MEAgent
                string MUID = MeAgentInterface.getMUID();
                // getMUID returns an empty string when the library file is absent or the native
                // call fails, and that empty value is still passed to addMEUIDInServer.
                LogUtil.Log(LogUtil.LOGLEVELINFO, "MUID from MEAgent is " + MUID);

                // Update MUID in server
                ServerUtilsWithJSONResponse.addMEUIDInServer(InstallationData.TemporaryTokenStore, AgentDetails.AgentID, MUID);

            }
            catch (Exception ex)
            {

                LogUtil.Log(LogUtil.LOGLEVELINFO, "updateMEUIDInServer : Error updating MEUID " + ex.Message + "\n");
            }

        }

        /// <summary>
        /// Updates the MEUID in the server after upgrade specifically. This function fetches the necessary authentication imtermediary and pass on to the actual function, 
        /// since during upgrade, AgentDetails would be empty and not able to read the authentication intermediary anymore.
        /// </summary>
        /// 
        public static void updateMEUIDInServerAfterUpgrade()
        {
            // Uses the registry's AGENTID and stored authtoken in place of the in-memory values
            // used by updateMEUIDInServer. If either lookup throws, nothing is sent.
            try
            {
                // Get Intermediary from Registry
                string agentID=RegistryUtils.GetValueFromRegistry("AGENTID");
                string intermediary = RegistryUtils.GetAuthtokenFromRegistry().Value;

                // Get MUID from MEAgent
                string MUID = MeAgentInterface.getMUID();
                LogUtil.Log(LogUtil.LOGLEVELINFO, "MUID from MEAgent is " + MUID);

                // Update MUID in server
                ServerUtilsWithJSONResponse.addMEUIDInServer(intermediary, agentID, MUID);

            }
            catch (Exception ex)
            {

                // The same log text as updateMEUIDInServer is used, so the two paths cannot be
                // told apart in the log.
                LogUtil.Log(LogUtil.LOGLEVELINFO, "updateMEUIDInServer : Error updating MEUID " + ex.Message+ "\n");
            }


        }


    }
    
} 
