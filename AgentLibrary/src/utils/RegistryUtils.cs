/*
 * Keeps the agent's registration state in one registry key under HKEY_CLASSES_ROOT and reads a few
 * values outside it. Registration writes a fresh random key together with the auth token encrypted
 * with it, plus agent, resource or user identifiers and feature flags, and replaces the key's
 * access rules. GetAuthtokenFromRegistry later reads that pair back and decrypts the token. Each
 * method works out the subkey path from AppData.RegistryPath by itself, so all of them depend on
 * that shared value staying the same. Most methods catch exceptions, log them and report failure
 * through a bool, null or empty result instead of throwing.
 */
using AgentLibrary.ApplicationData;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Xml;

namespace AgentLibrary.utils
{
    /// <summary>
    /// Every member except getCAServerName and the two-argument and three-argument GetValueFromRegistry overloads works
    /// on one key: AppData.RegistryPath under HKEY_CLASSES_ROOT with the hive prefix removed.
    /// AGENT_VALUE1 holds the AES key bytes, and AGENT_VALUE2 holds the token encrypted with them.
    /// </summary>
    public class RegistryUtils
    {
        /// <summary>
        /// Checks serverResponse, then writes the same AGENT_VALUE1/AGENT_VALUE2 pair that
        /// AddAgentValuesInRegistry writes: a random key as UTF-16 bytes, and serverResponse
        /// encrypted with those bytes. An empty response or an exception appends a message and
        /// returns false.
        /// </summary>
        [Obsolete("This method is belongs to old so it unused now, so deprecated")]
        public static KeyValuePair<bool, StringBuilder> AddAgentAuthtokenInRegistry(StringBuilder response, String serverResponse)
        {
            try
            {
                if (string.IsNullOrEmpty(serverResponse))
                {
                    response.Append("Empty response while fetching details. Check for the configurations");
                    return new KeyValuePair<bool, StringBuilder>(false, response);
                }
                string authtokenValue = serverResponse;

                // A fresh key is drawn on every call, so a rerun replaces AGENT_VALUE1 and
                // AGENT_VALUE2 together. Replacing only one of them would leave a pair that no
                // longer decrypts.
                string temporarykey = SecurityUtils.GetUniqueKey(16);

                RegistryKey serverDetailsKey;
                String registryPath = "";
                // Drops the hive prefix. For a RegistryPath like HKEY_CLASSES_ROOT\A\B, IndexOf
                // finds the first backslash and Substring keeps A\B, which is then opened relative
                // to Registry.ClassesRoot. With no backslash, registryPath stays empty.
                if (AppData.RegistryPath.Contains("\\"))
                {
                    registryPath = AppData.RegistryPath.Substring(AppData.RegistryPath.IndexOf("\\") + 1);
                }
                // The key is opened writable because values are set on it. CreateSubKey is the
                // fallback when the key does not exist yet, and it also returns a writable key.
                serverDetailsKey = Registry.ClassesRoot.OpenSubKey(registryPath, true);
                if (serverDetailsKey == null)
                {
                    serverDetailsKey = Registry.ClassesRoot.CreateSubKey(registryPath);
                }

                if (serverDetailsKey != null)
                {
                    //Setting temporarykey as value
                    byte[] temporaryKeyBytes = Encoding.Unicode.GetBytes(temporarykey);
                    // Encoding.Unicode gives two bytes per character, so a 16-character key
                    // becomes 32 bytes. This byte array, not the string, is what decrypts
                    // AGENT_VALUE2 later.
                    serverDetailsKey.SetValue("AGENT_VALUE1", temporaryKeyBytes, RegistryValueKind.Binary);

                    //setting authtoken as value
                    byte[] encryptedAuthtoken = SecurityUtils.EncryptStringToBytes_Aes(authtokenValue, temporaryKeyBytes);
                    serverDetailsKey.SetValue("AGENT_VALUE2", encryptedAuthtoken, RegistryValueKind.Binary);

                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Successfully added the values in the registry.");
                    serverDetailsKey.Close();
                }
                else
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Adding values to the registry failed.");
                    response.Append("Installation failed due to registry");
                }
                return new KeyValuePair<bool, StringBuilder>(true, response);
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Failed adding keys in registry :" + e.Message + ".");
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, e.StackTrace);
                response.Append("Failed adding keys in registry");
                return new KeyValuePair<bool, StringBuilder>(false, response);
            }
        }
        /// <summary>
        /// Checks the register-device response in a fixed order: null, AUTHTOKEN, AGENTID, ISMAPPED
        /// present and true, then the identifier that AgentDetails.UsageType needs. The first
        /// failing check appends its message and returns false. Otherwise the method fills static
        /// agent state, writes the registry key and returns true without adding to response.
        /// </summary>
        public static KeyValuePair<bool, StringBuilder> AddAgentValuesInRegistry(StringBuilder response, JObject registerDeviceResponse)
        {
            try
            {
                if (registerDeviceResponse == null)
                {
                    response.Append("Empty response while registering device. Check for the configurations.");
                    return new KeyValuePair<bool, StringBuilder>(false, response);
                }
                else if (!registerDeviceResponse.ContainsKey("AUTHTOKEN"))
                {
                    response.Append("Authtoken is empty while fetching details. Check for the configurations.");
                    return new KeyValuePair<bool, StringBuilder>(false, response);
                }
                else if (!registerDeviceResponse.ContainsKey("AGENTID"))
                {
                    response.Append("Unable to get agent identity whilee registering device. Check for the configurations.");
                    return new KeyValuePair<bool, StringBuilder>(false, response);
                }
                else if (!registerDeviceResponse.ContainsKey("ISMAPPED"))
                {
                    response.Append("Unable to map the agent to resource while registering device. Check for the configurations.");
                    return new KeyValuePair<bool, StringBuilder>(false, response);
                }
                else if (!(bool)registerDeviceResponse["ISMAPPED"])
                {
                    response.Append("Unable to map the agent to resource while registering device. Check for the configurations.");
                    return new KeyValuePair<bool, StringBuilder>(false, response);
                }
                else if(!registerDeviceResponse.ContainsKey("RESOURCEID") && "DEVICE".Equals(AgentDetails.UsageType))
                {
                    response.Append("Resource creation for agent failed while registering device. Check for the configurations.");
                    return new KeyValuePair<bool, StringBuilder>(false, response);
                }
                else if (!registerDeviceResponse.ContainsKey("USERID") && "USER".Equals(AgentDetails.UsageType))
                {
                    response.Append("Resource creation for agent failed while registering device. Check for the configurations.");
                    return new KeyValuePair<bool, StringBuilder>(false, response);
                }
                string authtokenValue = (string)registerDeviceResponse["AUTHTOKEN"];
                string resourceId = "";
                string userId = "";
                // Any UsageType other than DEVICE takes the USERID branch. The identifier that is
                // not used is stored below as an empty string.
                if ("DEVICE".Equals(AgentDetails.UsageType))
                {
                    resourceId = (string)registerDeviceResponse["RESOURCEID"];
                }
                else
                {
                    userId = (string)registerDeviceResponse["USERID"];
                }
                // ISMAPPED is read again, this time as a string, so it can be stored as a REG_SZ
                // value. The check above read it as a bool.
                string isMapped = (string)registerDeviceResponse["ISMAPPED"];
                string agentId = (string)registerDeviceResponse["AGENTID"];
                // These static assignments and the conf-file save happen before the registry
                // write. They therefore stay in effect even if the registry write below throws.
                AgentDetails.AgentID = agentId;
                InstallationData.TemporaryTokenStore = authtokenValue; 
                AgentUtil.SaveAgentDetailsinConfFile();
                // AUTHTOKEN is removed before the response is logged so the token never reaches
                // the debug log. It must stay after the read of AUTHTOKEN above, which takes the
                // only copy from the response.
                registerDeviceResponse.Remove("AUTHTOKEN");
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, registerDeviceResponse.ToString());

                // Same key scheme as the obsolete method: a new random key for every registration,
                // stored next to the token it encrypts.
                string temporarykey = SecurityUtils.GetUniqueKey(16);

                RegistryKey serverDetailsKey;
                String registryPath = "";
                if (AppData.RegistryPath.Contains("\\"))
                {
                    registryPath = AppData.RegistryPath.Substring(AppData.RegistryPath.IndexOf("\\") + 1);
                }
                serverDetailsKey = Registry.ClassesRoot.OpenSubKey(registryPath, true);
                if (serverDetailsKey == null)
                {
                    serverDetailsKey = Registry.ClassesRoot.CreateSubKey(registryPath);
                }
                // The access rules are replaced before any value is written. A null key makes
                // SetRegistryKeyPermissions throw ArgumentNullException, which the catch turns
                // into a false result.
                SetRegistryKeyPermissions(serverDetailsKey);
                if (serverDetailsKey != null)
                {
                    //Setting temporarykey as value
                    byte[] temporaryKeyBytes = Encoding.Unicode.GetBytes(temporarykey);
                    serverDetailsKey.SetValue("AGENT_VALUE1", temporaryKeyBytes, RegistryValueKind.Binary);

                    //setting authtoken as value
                    byte[] encryptedAuthtoken = SecurityUtils.EncryptStringToBytes_Aes(authtokenValue, temporaryKeyBytes);
                    serverDetailsKey.SetValue("AGENT_VALUE2", encryptedAuthtoken, RegistryValueKind.Binary);
                    // Identifiers are stored as REG_SZ. The bool feature flags go through
                    // SetValue(string, object), which stores a type other than int, string or
                    // array as its ToString form, so true is stored as "True".
                    serverDetailsKey.SetValue("AGENTID", agentId);
                    serverDetailsKey.SetValue("RESOURCEID", resourceId);
                    serverDetailsKey.SetValue("USERID", userId);
                    serverDetailsKey.SetValue("ISMAPPED", isMapped);
                    serverDetailsKey.SetValue("AGENTUSAGETYPE", AgentDetails.UsageType);
                    serverDetailsKey.SetValue("ISPASSWORDRESETENABLED", Features.isPasswordResetenabled);
                    serverDetailsKey.SetValue("ISSSPEENABLED", Features.isSSPEEnabled);
                    serverDetailsKey.SetValue("ISZTENABLED", Features.isZTEnabled);
                    serverDetailsKey.SetValue("ISCERTIFICATEMODULEENABLED", Features.isCertificateModuleEnabled);
                    // Seeded with the current certificate-module flag.
                    // isCertificateModuleFreshInstall reads it back, so right after registering
                    // with the module on it reports false, and with the module off it reports
                    // true.
                    serverDetailsKey.SetValue("ISCERTIFICATEMODULEENABLEDPREVIOUSLY", Features.isCertificateModuleEnabled);


                    //Sensor
                    serverDetailsKey.SetValue("sensorIsEnabled", Features.isSensorAgentEnabled ? 1 : 0, RegistryValueKind.DWord);
                    // The sensor flags are stored as DWORD 1 or 0, unlike the string flags above.
                    // GetValueFromRegistry(string) cannot read them, but GetObjectFromRegistry
                    // returns them as boxed ints.
                    serverDetailsKey.SetValue("sensorIsKeyLoggingEnabled", Features.isSensorKeyLoggingEnabled? 1 : 0, RegistryValueKind.DWord);
                    // Set to 0 on every registration. saveFeatureDataInRegistry does not touch
                    // sensorLogLevel, so a later feature refresh keeps whatever value it has then.
                    serverDetailsKey.SetValue("sensorLogLevel", 0, RegistryValueKind.DWord);

                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Successfully added the values in the registry.");
                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, "The authtoken has been stored.");
                    serverDetailsKey.Close();
                }
                return new KeyValuePair<bool, StringBuilder>(true, response);
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "Failed adding keys in registry :" + e.Message + ".");
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, e.StackTrace);
                response.Append("Failed adding keys in registry");
                return new KeyValuePair<bool, StringBuilder>(false, response);
            }
        }

        /// <summary>
        /// Returns the negation of the stored flag. Convert.ToBoolean(null) is false, so a missing
        /// value returns true, while "True" returns false. The read happens before the optional
        /// write, so a call with changeStatus still answers with the old state, and the next call
        /// returns false. A missing key or any exception gives false.
        /// </summary>
        public static bool isCertificateModuleFreshInstall(bool changeStatus=false, string registryKey="ISCERTIFICATEMODULEENABLEDPREVIOUSLY")
        {
            try
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Entering isCertificateModuleFreshInstall .");
                String registryPath = "";
                if (AppData.RegistryPath.Contains("\\"))
                {
                    registryPath = AppData.RegistryPath.Substring(AppData.RegistryPath.IndexOf("\\") + 1);
                }
                RegistryKey serverDetailsKey = Registry.ClassesRoot.OpenSubKey(registryPath, true);
                if (serverDetailsKey != null)
                {
                    bool output = Convert.ToBoolean(serverDetailsKey.GetValue(registryKey));
                    if(changeStatus)
                        serverDetailsKey.SetValue(registryKey, true);
                    return !output;
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("An exception occurred while getting isCertificateModuleFreshInstall from registry : {0}.", e.ToString()));
            }
            return false;
        }

        /// <summary>
        /// Encrypts the token with a key built from a fixed string and writes the result under
        /// InstallationPath as ElevateKey.xml. The file holds one publickey element whose text is
        /// the ciphertext bytes decoded as UTF-16.
        /// </summary>
        private static void AddAuthtokenAsPublicKeyInXML(string authtoken)
        {

            String temporarykey="<ELEVATE_KEY_16>";
            byte[] encryptedAuthtoken = SecurityUtils.EncryptStringToBytes_Aes(authtoken, Encoding.Unicode.GetBytes(temporarykey));
            // A null encoding makes XmlTextWriter write UTF-8. An existing file at this path is
            // overwritten.
            XmlTextWriter textWritter = new XmlTextWriter(InstallationData.InstallationPath + "/ElevateKey.xml", null);
            textWritter.WriteStartDocument();
            textWritter.WriteStartElement("publickey");
            textWritter.WriteString(Encoding.Unicode.GetString(encryptedAuthtoken));
            // WriteEndDocument also closes the still-open publickey element, so no separate
            // WriteEndElement is needed.
            textWritter.WriteEndDocument();
            textWritter.Close();
        }

        /// <summary>
        /// Same encryption as the XML variant, but the ciphertext bytes go unchanged into
        /// ElevateKey.txt under InstallationPath, overwriting any existing file.
        /// </summary>
        private static void AddAuthtokenAsPublicKeyintext(string authtoken)
        {

            String temporarykey = "<ELEVATE_KEY_16>";
            byte[] encryptedAuthtoken = SecurityUtils.EncryptStringToBytes_Aes(authtoken, Encoding.Unicode.GetBytes(temporarykey));
            System.IO.File.WriteAllBytes(InstallationData.InstallationPath + "\\ElevateKey.txt", encryptedAuthtoken);


        }
        /// <summary>
        /// Stores InstallationData.InstallationPath as the "path" value, creating the key if
        /// needed. When the path is null the key is still created but no value is written.
        /// Exceptions are logged only.
        /// </summary>
        public static void SaveInstallationPathInRegistry()
        {
            try
            {
                RegistryKey serverDetailsKey;
                String registryPath = "";
                if (AppData.RegistryPath.Contains("\\"))
                {
                    registryPath = AppData.RegistryPath.Substring(AppData.RegistryPath.IndexOf("\\") + 1);
                }
                serverDetailsKey = Registry.ClassesRoot.OpenSubKey(registryPath, true);
                if (serverDetailsKey == null)
                {
                    serverDetailsKey = Registry.ClassesRoot.CreateSubKey(registryPath);
                }
                if (serverDetailsKey != null && InstallationData.InstallationPath != null)
                {
                    serverDetailsKey.SetValue("path", InstallationData.InstallationPath);
                }
                // The null-conditional covers the case where both OpenSubKey and CreateSubKey
                // returned null.
                serverDetailsKey?.Close();
            }
            catch(Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, String.Format("An exception occurred during SaveInstallationPathInRegistry : {0}.", e.Message));
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("StackTrace : {0}.", e.Message));
            }
        }

        /// <summary>
        /// Fills InstallationData.InstallationPath in order of preference: the registry "path"
        /// value, any value already set, then the process's current directory. For example, with no
        /// "path" value and nothing set beforehand, the result is Directory.GetCurrentDirectory().
        /// </summary>
        public static void GetInstallationPathinRegistry()
        {
            try
            {
                String registryPath = "";
                if (AppData.RegistryPath.Contains("\\"))
                {
                    registryPath = AppData.RegistryPath.Substring(AppData.RegistryPath.IndexOf("\\") + 1);
                }
                using RegistryKey serverDetailsKey = Registry.ClassesRoot.OpenSubKey(registryPath, true);
                // A missing key or value leaves the static path as it was. The check after the try
                // then decides whether the fallback is needed.
                if (serverDetailsKey != null && serverDetailsKey.GetValue("path") != null)
                {
                    InstallationData.InstallationPath = (string)serverDetailsKey.GetValue("path");
                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("Installation Path Updated : {0}", InstallationData.InstallationPath));
                }
            }
            catch (Exception e)
            {
                // On an exception the current-directory fallback is applied before logging, so
                // InstallationPath is never null when this method returns.
                if (InstallationData.InstallationPath == null)
                {
                    InstallationData.InstallationPath = System.IO.Directory.GetCurrentDirectory();
                    LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("Installation Path Updated : {0}", InstallationData.InstallationPath));
                }
                LogUtil.Log(LogUtil.LOGLEVELINFO, String.Format("An exception occurred during GetInstallationPathinRegistry : {0}.", e.Message));
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("StackTrace : {0}.", e.Message));
            }
            // Covers the paths without an exception, where the key or the "path" value was missing
            // and nothing was set beforehand.
            if (InstallationData.InstallationPath == null)
            {
                InstallationData.InstallationPath = System.IO.Directory.GetCurrentDirectory();
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("Installation Path Updated : {0}", InstallationData.InstallationPath));
            }
        }
        /// <summary>
        /// Reverses the write in AddAgentValuesInRegistry: reads the key bytes and the ciphertext,
        /// and decrypts with exactly those bytes. Returns (true, token) on success. A missing key
        /// or value, a non-binary value (the byte[] cast throws) or a decryption error returns
        /// (false, null).
        /// </summary>
        public static KeyValuePair<bool, string> GetAuthtokenFromRegistry()
        {
            try
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Entering GetAgentValuesInRegistry successful.");
                String registryPath = "";
                if (AppData.RegistryPath.Contains("\\"))
                {
                    registryPath = AppData.RegistryPath.Substring(AppData.RegistryPath.IndexOf("\\") + 1);
                }
                RegistryKey serverDetailsKey = Registry.ClassesRoot.OpenSubKey(registryPath, true);

                if (serverDetailsKey != null)
                {
                    //fetching temperorykey value
                    byte[] temporarykey = (byte[])serverDetailsKey.GetValue("AGENT_VALUE1");
                    //fetching authtoken value
                    byte[] authtoken = (byte[])serverDetailsKey.GetValue("AGENT_VALUE2");
                    // A half-written pair is treated the same as no registration, because neither
                    // value is useful without the other.
                    if (temporarykey == null || authtoken == null)
                    {
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Fetching Agent values from the registry failed. Try installing again.");
                        return new KeyValuePair<bool, string>(false, null);
                    }
                    else
                    {
                        LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Agent values fetching from the registry successful.");
                        string authtokenValue = SecurityUtils.DecryptStringFromBytes_Aes(authtoken, temporarykey);
                        LogUtil.Log(LogUtil.LOGLEVELINFO, "Authtoken fetching from the registry successful.");
                        return new KeyValuePair<bool, string>(true, authtokenValue);
                    }
                }
                else
                {
                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Agent values fetching from the registry failed while fetching the registry path.");
                    return new KeyValuePair<bool, string>(false, null);
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("An exception occurred while GetAgentValuesInRegistry : {0}.", e.ToString()));
                return new KeyValuePair<bool, string>(false, null);
            }
        }

        /// <summary>
        /// Reads one value from the agent key as a string. A missing key or value gives null. A
        /// value of another kind, such as the DWORD sensor flags, fails the string cast, is logged
        /// and also gives null, so those values need GetObjectFromRegistry.
        /// </summary>
        public static string GetValueFromRegistry(string registryKey)
        {
             try
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Entering GetAgentValuesInRegistry successful.");
                String registryPath = "";
                if (AppData.RegistryPath.Contains("\\"))
                {
                    registryPath = AppData.RegistryPath.Substring(AppData.RegistryPath.IndexOf("\\") + 1);
                }
                using RegistryKey serverDetailsKey = Registry.ClassesRoot.OpenSubKey(registryPath, true);

                if (serverDetailsKey != null)
                {
                    return (string)serverDetailsKey.GetValue(registryKey);
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("An exception occurred while GetValueFromRegistry : {0}.", e.ToString()));
            }
            return null;
        }


        /// <summary>
        /// Writes one string value on the agent's key, creating the key when it is missing. Failures
        /// are logged and swallowed.
        /// </summary>
        public static void AddValueToRegistry(string name, string value)
        {
            try
            {
                RegistryKey serverDetailsKey;
                String registryPath = "";
                if (AppData.RegistryPath.Contains("\\"))
                {
                    registryPath = AppData.RegistryPath.Substring(AppData.RegistryPath.IndexOf("\\") + 1);
                }
                serverDetailsKey = Registry.ClassesRoot.OpenSubKey(registryPath, true);
                if (serverDetailsKey == null)
                {
                    serverDetailsKey = Registry.ClassesRoot.CreateSubKey(registryPath);
                }
                if (serverDetailsKey != null)
                {
                    serverDetailsKey.SetValue(name, value);
                    serverDetailsKey.Close();
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, String.Format("An exception occurred while AddValueToRegistry : {0}.", e.Message));
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("StackTrace : {0}.", e.StackTrace));
            }
        }

        /// <summary>
        /// Name of this machine's certificate authority: the Active value of the CertSvc
        /// configuration key. Empty when the machine holds no certificate authority.
        /// </summary>
        public static string getCAServerName()
        {
            try
            {
                // Goes through the three-argument overload, which returns null rather than 0 for a
                // missing value. A missing CertSvc key or Active value therefore becomes the empty
                // string.
                object value = GetValueFromRegistry(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\CertSvc\Configuration", "Active");
                if (value != null)
                {
                    return value.ToString();
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("An exception occurred while getCAServerName : {0}.", e.ToString()));
            }
            return "";
        }

        /// <summary>
        /// keyPath is used exactly as given under HKEY_CLASSES_ROOT, without stripping a hive
        /// prefix, and is opened read-only. A missing key or value returns a boxed int 0 rather
        /// than null, so a caller cannot tell a stored 0 from absence. Exceptions reach the caller.
        /// </summary>
        public static object GetValueFromRegistry(String keyPath, String valueName)
        {
            object value = null;
            RegistryKey rootKey = Registry.ClassesRoot.OpenSubKey(keyPath);
            if (rootKey != null)
            {
                value = rootKey.GetValue(valueName);
                rootKey.Close();
            }
            if (value == null)
            {
                return 0;
            }
            return value;
        }

        /// <summary>
        /// Opens keyPath read-only under whichever hive the caller passes. A missing key or value
        /// gives null, and exceptions are not caught here.
        /// </summary>
        public static object GetValueFromRegistry(RegistryKey registry, String keyPath, String valueName)
        {
            object value = null;
            RegistryKey rootKey = registry.OpenSubKey(keyPath);
            if (rootKey != null)
            {
                value = rootKey.GetValue(valueName);
                rootKey.Close();
            }
            return value;
        }

        /// <summary>
        /// Unlike AddValueToRegistry, this never creates the key. It returns false when the key is
        /// missing or a write throws. SetValue picks the value kind from the object's type: an int
        /// becomes a DWORD, a byte[] becomes binary, a string[] becomes a multi-string, and other
        /// types are stored as strings.
        /// </summary>
        public static bool updateValueInRegistry(string keyName, object value)
        {
            try
            {
                String registryPath = "";
                if (AppData.RegistryPath.Contains("\\"))
                {
                    registryPath = AppData.RegistryPath.Substring(AppData.RegistryPath.IndexOf("\\") + 1);
                }
                RegistryKey serverDetailsKey = Registry.ClassesRoot.OpenSubKey(registryPath, true);
                if (serverDetailsKey != null)
                {
                    serverDetailsKey.SetValue(keyName, value);
                    serverDetailsKey.Close();
                    return true;
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, String.Format("An exception occurred while updating registry : {0}.", e.Message));
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("StackTrace : {0}.", e.StackTrace));
            }
            return false;
        }

        /// <summary>
        /// Returns the raw stored object, whatever its kind: a string for REG_SZ, a boxed int for a
        /// DWORD, a byte[] for binary. A missing key or value, or an exception, gives null.
        /// </summary>
        public static object GetObjectFromRegistry(string registryKey)
        {
            try
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, "Entering GetObjectFromRegistry successful.");
                String registryPath = "";
                if (AppData.RegistryPath.Contains("\\"))
                {
                    registryPath = AppData.RegistryPath.Substring(AppData.RegistryPath.IndexOf("\\") + 1);
                }
                using RegistryKey serverDetailsKey = Registry.ClassesRoot.OpenSubKey(registryPath, true);

                if (serverDetailsKey != null)
                {
                    return serverDetailsKey.GetValue(registryKey);
                }
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELDEBUG, String.Format("An exception occurred while GetObjectFromRegistry : {0}.", e.ToString()));
            }
            return null;
        }

        /// <summary>
        /// Rewrites the feature flags from the static Features values in the same formats that
        /// registration uses: string flags and DWORD sensor flags.
        /// ISCERTIFICATEMODULEENABLEDPREVIOUSLY and sensorLogLevel are left unchanged. Returns
        /// false only when an exception is caught.
        /// </summary>
        public static bool saveFeatureDataInRegistry()
        {
            try
            {
                RegistryKey serverDetailsKey;
                String registryPath = "";
                if (AppData.RegistryPath.Contains("\\"))
                {
                    registryPath = AppData.RegistryPath.Substring(AppData.RegistryPath.IndexOf("\\") + 1);
                }
                serverDetailsKey = Registry.ClassesRoot.OpenSubKey(registryPath,true);
                if (serverDetailsKey == null)
                {
                    serverDetailsKey = Registry.ClassesRoot.CreateSubKey(registryPath);
                }

                if (serverDetailsKey != null)
                {
                    serverDetailsKey.SetValue("ISPASSWORDRESETENABLED", Features.isPasswordResetenabled);
                    serverDetailsKey.SetValue("ISSSPEENABLED", Features.isSSPEEnabled);
                    serverDetailsKey.SetValue("ISZTENABLED", Features.isZTEnabled);
                    serverDetailsKey.SetValue("ISCERTIFICATEMODULEENABLED", Features.isCertificateModuleEnabled);
                    //Sensor
                    serverDetailsKey.SetValue("sensorIsEnabled", Features.isSensorAgentEnabled ? 1 : 0, RegistryValueKind.DWord);
                    serverDetailsKey.SetValue("sensorIsKeyLoggingEnabled", Features.isSensorKeyLoggingEnabled ? 1 : 0, RegistryValueKind.DWord);

                    LogUtil.Log(LogUtil.LOGLEVELINFO, "Successfully added the features in the registry.");
                    serverDetailsKey.Close();
                }
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, String.Format("Exception in saveFeatureDataInRegistry : {0}", e));
                return false;
            }
        }



        /// <summary>
        /// Replaces the key's access list so that only the built-in Administrators group and
        /// LocalSystem hold rules, both with full control. The changes are made on a security
        /// object and take effect only when SetAccessControl writes it back.
        /// </summary>
        private static void SetRegistryKeyPermissions(RegistryKey registryKey)
        {
            if (registryKey == null)
            {
                throw new ArgumentNullException(nameof(registryKey));
            }
            // Get the current security settings for the key
            var security = registryKey.GetAccessControl();
            // Passing true stops the key from inheriting its parent's rules. Passing false drops
            // the inherited rules instead of copying them in as explicit ones.
            security.SetAccessRuleProtection(true, false);

            // Remove all existing access rules
            foreach (RegistryAccessRule rule in security.GetAccessRules(true, true, typeof(NTAccount)))
            {
                security.RemoveAccessRule(rule);
            }

            // Add a rule for administrators to have full control
            RegistryAccessRule adminRule = new RegistryAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                RegistryRights.FullControl,
                AccessControlType.Allow);
            security.AddAccessRule(adminRule);

            // Add a rule for the SYSTEM account
            RegistryAccessRule systemRule = new RegistryAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                RegistryRights.FullControl,
                AccessControlType.Allow);
            // With inheritance cut off and the explicit rules removed, these two rules are the
            // only ones left. Accounts outside Administrators and SYSTEM get no access to the
            // key's values.
            security.AddAccessRule(systemRule);

            // Apply the updated security settings back to the registry key
            registryKey.SetAccessControl(security);
        }



    }

}
