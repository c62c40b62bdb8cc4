/*
 * Reads and changes web site bindings on the local IIS server through ServerManager, and looks up
 * each binding's certificate in a machine's certificate store. The two listing methods turn
 * bindings into tab-separated rows with listBinding, which calls getCertificateFromStore for
 * bindings that carry a certificate hash, and they append the text to a file. addorUpdateBinding
 * first loads the certificate hash, then finds an existing binding by its binding information with
 * getBindingIndex. It either adds a new binding or removes and re-adds the matched one, committing
 * each change, and may restart the site afterwards. Its result is an integer status code rather
 * than an exception for most failures.
 */
namespace CALSALORJobsLibrary
{
    using SelroRen;
    using Microsoft.Web.Administration;
    using System;
    using System.IO;
    using System.Security.Cryptography.X509Certificates;

    public class IIS
    {
        /// <summary>
        /// Lists the bindings of the named site.
        /// </summary>
        /// <param name="siteName">Name of the site.</param>
        /// <param name="machineName">Name of the machine.</param>
        /// <param name="filePath">The file path.</param>
        /// <returns></returns>
        public string ListNameBasedIISSites(string siteName, string machineName, string filePath)
        {
            // Any name shorter than two characters, the empty string included, is replaced by the
            // local machine name; it is used only for the certificate store lookup, not for the
            // ServerManager connection.
            machineName = machineName.Length < 2 ? Environment.MachineName : machineName;
            string finalOp = "";
            try
            {
                using ServerManager serverManager = new ServerManager();
                Site site = serverManager.Sites[siteName];
                if (site == null)
                {
                    // A missing site is reported as this text in the file rather than as an error.
                    finalOp = "Site not exists";
                }
                else
                {
                    Log.DebugLogMessage("Getting bindings from sites");
                    finalOp = listBinding(site, machineName);
                }
            }
            catch (Exception e)
            {
                // After a failure the error text is the report, as in ListIISSites.
                Log.InfoLogMessage("Error in connecting site" + e);
                finalOp = "IIS server cannot be connected: Error:" + e;
            }
            // The file is opened in append mode, so each call adds to earlier output and creates
            // the file if needed; the caller gets back the path, not the text.
            using (StreamWriter output = new StreamWriter(filePath, true))
            {
                output.WriteLine(finalOp);
            }
            return filePath;
        }

        /// <summary>
        /// Lists the IIS sites.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="machineName">Name of the machine.</param>
        /// <param name="filePath">The file path.</param>
        /// <returns></returns>
        public string ListIISSites(string command, string machineName, string filePath)
        {
            machineName = machineName.Length < 2 ? Environment.MachineName : machineName;
            string finalOp = "";
            try
            {
                using ServerManager serverManager = new ServerManager();
                // Count is read inside the try, so a failure to read the configuration lands in
                // the catch below.
                Log.InfoLogMessage("Server Connected Successfully and count of sites is: " + serverManager.Sites.Count.ToString());
                foreach (Site site in serverManager.Sites)
                {
                    string op = listBinding(site, machineName);
                    // Rows of all sites are joined in collection order with no separator between
                    // sites, since each row already ends with a newline.
                    finalOp += op;
                }
                Log.DebugLogMessage(finalOp);
            }
            catch (Exception e)
            {
                // Unlike ListNameBasedIISSites, this failure is not logged, only written to the
                // file.
                finalOp = "IIS server cannot be connected: Error:" + e;
            }
            using (StreamWriter output = new StreamWriter(filePath, true))
            {
                output.WriteLine(finalOp);
            }
            return filePath;
        }

        /// <summary>
        /// Lists the binding.
        /// </summary>
        /// <param name="site">The site.</param>
        /// <param name="machineName">Name of the machine.</param>
        /// <returns></returns>
        private static string listBinding(Site site, string machineName)
        {
            // Builds one newline-terminated row per binding, in the site's collection order; a
            // site with no bindings gives an empty string.
            string finalOp = "";
            foreach (var binding in site.Bindings)
            {
                string op = "";
                // The position in the collection is the same index that getBindingIndex finds and
                // removeBind removes by.
                int index = site.Bindings.IndexOf(binding);
                // Row fields are index, site name, protocol, binding information and sslFlags, for
                // example "0\tShop\thttps\t*:443:shop\t1"; the null-conditional yields an empty
                // field when the attribute value is null.
                op = index.ToString() + "\t" + site.Name + "\t" + binding.Protocol + "\t" + binding.BindingInformation + "\t" + binding.GetAttributeValue("sslFlags")?.ToString();
                if (binding.CertificateHash != null)
                {
                    // BitConverter gives hyphenated uppercase hex such as "AB-01-FF", and removing
                    // the hyphens gives the thumbprint form "AB01FF" used for the store search.
                    string thumbprint = BitConverter.ToString(binding.CertificateHash).Replace("-", String.Empty);
                    // With the tab added before the friendly name, this leaves an empty field
                    // between the store path and the name.
                    op += "\t" + binding.CertificateStoreName + "\\" + thumbprint + "\t";
                    // A store failure here propagates out of listBinding, and both listings then
                    // replace the whole report with the error.
                    var cert = getCertificateFromStore(machineName, binding.CertificateStoreName, thumbprint);
                    // A null result, meaning no match or more than one match, is written as
                    // NO_CERT_FOUND, the same marker used for bindings without a hash.
                    string friendlyName = cert != null ? new X509Certificate2(cert).FriendlyName : "NO_CERT_FOUND";
                    op += "\t" + friendlyName;
                }
                else
                {
                    op += "\tNO_CERT_FOUND";
                }
                finalOp += op + "\n";
            }

            return finalOp;
        }

        /// <summary>
        /// Gets the certificate from store.
        /// </summary>
        /// <param name="machineName">Name of the machine.</param>
        /// <param name="storeName">Name of the store.</param>
        /// <param name="thumbprint">The thumbprint.</param>
        /// <returns></returns>
        private static X509Certificate getCertificateFromStore(string machineName, string storeName, string thumbprint)
        {
            try
            {


                // Machine and store name are joined into one store name, for example "WEB01\My",
                // opened under the local-machine location.
                X509Store certStore = new X509Store(machineName + "\\" + storeName, StoreLocation.LocalMachine);
                // OpenExistingOnly makes a missing store throw instead of being created; no write
                // flag is given, so the store is opened read-only.
                certStore.Open(OpenFlags.OpenExistingOnly);
                X509CertificateCollection certCollection = certStore.Certificates.Find(
                    X509FindType.FindByThumbprint,
                    thumbprint, false);
                if (certCollection != null && certCollection.Count > 0)
                {
                    // When several certificates share the thumbprint, none is chosen and the
                    // caller receives null.
                    if (certCollection.Count > 1)
                    {
                        Log.DebugLogMessage("DUPLICATE_CERTIFICATE_FOUND_WITH_SELECTED_THUMBPRINT");
                        return null;
                    }
                    else
                    {
                        return certCollection[0];
                    }
                }
                else
                {
                    Log.DebugLogMessage("NO_CERTIFICATE_WITH_SELECTED_THUMBPRINT:" + thumbprint);
                    return null;
                }
            }
            catch (Exception e)
            {
                // The failure is written to the console and then rethrown, so callers see the
                // store error.
                Console.WriteLine("Couldnot open Store:" + machineName + "\\" + storeName);
                throw e;

            }
        }
        /// <summary>
        /// Compares binding information exactly and case-sensitively, returns the index of the
        /// first match, and returns -1 when nothing matches.
        /// </summary>
        private static int getBindingIndex(Site site, string bindInfo)
        {
            int index = -1;
            foreach (var binding in site.Bindings)
            {
                if (binding.BindingInformation == bindInfo)
                {
                    index = site.Bindings.IndexOf(binding);
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Updates the binding.
        /// </summary>
        /// <param name="machineName">Name of the machine.</param>
        /// <param name="siteName">Name of the site.</param>
        /// <param name="bindId">The bind identifier.</param>
        /// <param name="storeName">Name of the store.</param>
        /// <param name="thumbprint">The thumbprint.</param>
        /// <param name="bindInfo">The bind information.</param>
        /// <param name="restart">The restart.</param>
        /// <param name="sni">The SNI option.</param>
        /// <returns></returns>
        public int addorUpdateBinding(string machineName, string siteName, string bindId, string storeName, string thumbprint, string bindInfo, string restart, string sni)
        {
            // Only an empty name is replaced here, whereas the listing methods also replace
            // one-character names.
            machineName = "".Equals(machineName) ? Environment.MachineName : machineName;
            bool isSNIBinding = false;
            using ServerManager serverManager = new ServerManager();
            Site site = serverManager.Sites[siteName];
            // The certificate is looked up before any configuration change, so a store error stops
            // the method before the site is touched.
            byte[] certHash = getCertificateFromStore(machineName, storeName, thumbprint).GetCertHash();

            // This index is later passed to removeBind, which works on the same ServerManager and
            // so the same collection order.
            int bindingIndex = getBindingIndex(site, bindInfo);
            Log.DebugLogMessage(" Index::" + bindingIndex);
            // Only the exact, case-sensitive value "sni" enables SNI.
            if (sni.Equals("sni"))
            {
                isSNIBinding = true;
            }
            if (bindingIndex == -1)
            {
                // Any binding information without ":80:" is treated as HTTPS, for example "*:80:"
                // is HTTP while "*:8080:" and "*:443:" are HTTPS.
                bool isHttps = !(bindInfo.Contains(":80:"));
                if (addNewBind(serverManager, siteName, isHttps, bindInfo, storeName, certHash, isSNIBinding))
                {
                    Log.DebugLogMessage("Successfully added binding");
                    // A restart happens only for the exact value "-restart"; null or anything else
                    // skips it.
                    if (restart != null && restart.Equals("-restart"))
                    {
                        try
                        {
                            Log.DebugLogMessage("Restarting site............" + site.Name);
                            bool succReset = restartSite(serverManager, siteName);
                            Log.DebugLogMessage("KMPSTATUS:ADD_NEWBIND_SUCCESS_RESTARTED=" + bindInfo + "_SITENAME=" + siteName);
                            // Add codes are 2 after a successful restart and 1 otherwise;
                            // restartSite catches its own stop and start errors and returns false,
                            // so a failed restart still counts as a successful add.
                            return succReset ? 2 : 1;

                        }
                        catch (Exception)
                        {
                            Log.DebugLogMessage("KMPSTATUS:ADD_NEWBIND_SUCCESS" + "=" + bindInfo + "_SITENAME=" + siteName);
                            return 1;
                        }
                    }
                    Log.DebugLogMessage("KMPSTATUS:ADD_NEWBIND_SUCCESS" + "=" + bindInfo + "_SITENAME=" + siteName);
                    return 1;
                }
                else
                {
                    Log.DebugLogMessage("KMPERROR" + ":" + "ADD_NEWBIND_ERROR_BINDINFO" + "=" + bindInfo + "_SITENAME=" + siteName);
                    return -1;
                }
            }
            else // Removed and add a new bind
            {
                // Remove and add commit separately, so when the add fails after a committed
                // remove, the old binding is already gone and -4 is returned.
                if (removeBind(serverManager, siteName, bindingIndex))
                {
                    Log.DebugLogMessage("Removed successfully.Adding again");
                    bool isHttps = !(bindInfo.Contains(":80:"));
                    if (addNewBind(serverManager, siteName, isHttps, bindInfo, storeName, certHash, isSNIBinding))
                    {
                        if (restart != null && restart.Equals("-restart"))
                        {
                            try
                            {
                                Log.DebugLogMessage("Restarting............:::" + site.Name);
                                bool succReset = restartSite(serverManager, siteName);
                                Log.DebugLogMessage("KMPSTATUS:ADD_NEWBIND_SUCCESS_RESTARTED=" + bindInfo + "_SITENAME=" + siteName);
                                // Update codes are 3 after a successful restart and 4 otherwise,
                                // mirroring 2 and 1 for a new binding.
                                return succReset ? 3 : 4;

                            }
                            catch (Exception)
                            {
                                Log.DebugLogMessage("KMPSTATUS:ADD_NEWBIND_SUCCESS" + "=" + bindInfo + "_SITENAME=" + siteName);
                                return 4;
                            }
                        }
                        Log.DebugLogMessage("KMPSTATUS:UPDATE_BIND_SUCCESS" + "=" + bindInfo + "_SITENAME=" + siteName);
                        return 4;
                    }
                    else
                    {
                        Log.DebugLogMessage("KMPERROR:UPDATE_ERROR_BINDINFO" + "=" + bindInfo + "_SITENAME=" + siteName);
                        // A failed add after removal and a failed removal both return -4 and log
                        // the same message.
                        return -4;
                    }

                }
                else
                {
                    Log.DebugLogMessage("KMPERROR:UPDATE_ERROR_BINDINFO" + "=" + bindInfo + "_SITENAME=" + siteName);
                    return -4;
                }


            }

        }

        /// <summary>
        /// Removes the bind.
        /// </summary>
        /// <param name="serverManager">The server manager.</param>
        /// <param name="siteName">Name of the site.</param>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        private static bool removeBind(ServerManager serverManager, string siteName, int index)
        {

            try
            {
                // The index must come from the current collection; an out-of-range index or a
                // commit error is logged and reported as false.
                serverManager.Sites[siteName].Bindings.RemoveAt(index);
                // Committing writes the removal to the IIS configuration before the caller adds
                // the replacement.
                serverManager.CommitChanges();
                Log.DebugLogMessage("Removed Binding..");
                return true;
            }
            catch (Exception ex)
            {
                Log.DebugLogMessage("!!!!!!!!!!!Exception in removing bind from index " + index);

                Log.DebugLogMessage(ex.ToString());
                return false;
            }

        }

        /// <summary>
        /// Restarts the site.
        /// </summary>
        /// <param name="serverManager">The server manager.</param>
        /// <param name="siteName">Name of the site.</param>
        /// <returns></returns>
        private static bool restartSite(ServerManager serverManager, string siteName)
        {
            // The site is looked up outside the try, so a missing site throws to the caller
            // instead of returning false.
            Site site = serverManager.Sites[siteName];
            Log.InfoLogMessage("Going to restart Site:" + site.Name);
            try
            {
                // Stop then Start; an error in either returns false, and an error from Start
                // leaves the site stopped.
                site.Stop();
                Log.DebugLogMessage("Site Stopped Successfully:" + site.Name);
                site.Start();
                Log.DebugLogMessage("Site Started Successfully:" + site.Name);
                return true;
            }
            catch (Exception e)
            {
                Log.InfoLogMessage("Error in restarting site:" + site.Name + " Error:" + e);
                Log.InfoLogMessage(e.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Adds the new bind.
        /// </summary>
        /// <param name="serverManager">The server manager.</param>
        /// <param name="siteName">Name of the site.</param>
        /// <param name="isHttps">if set to <c>true</c> [is HTTPS].</param>
        /// <param name="bindingInformation">The binding information.</param>
        /// <param name="certHash">The cert hash.</param>
        /// <param name="storeName">Name of the store.</param>
        /// <param name="isSNI">if set to <c>true</c> [is SNI].</param>
        /// <returns></returns>
        private static bool addNewBind(ServerManager serverManager, string siteName, bool isHttps, string bindingInformation, string storeName, byte[] certHash, bool isSNI)
        {
            try
            {
                Log.DebugLogMessage("Going to add new binding to the site:" + siteName);
                // Set the desired bindings data
                Site site = serverManager.Sites[siteName];
                // The new element is filled in completely before it is added to the collection and
                // committed.
                var binding = site.Bindings.CreateElement();
                binding.Protocol = isHttps ? "https" : "http";
                if (isHttps)
                {
                    // Certificate hash and store are set only for HTTPS; an HTTP binding carries
                    // neither.
                    binding.CertificateHash = certHash;
                    binding.CertificateStoreName = storeName;
                }
                var siteNamePort = bindingInformation.Split(':');
                // Binding information has the form ip:port:host, so "*:443:shop" splits into three
                // parts with host "shop", while "*:443:" gives an empty third part.
                var fqdn = siteNamePort.Length > 2 ? siteNamePort[2] : "";
                // sslFlags is 1 only when SNI is requested and a host name is present; "*:443:"
                // with SNI still gets 0, and HTTP bindings also get the attribute.
                var sslFlags = isSNI && !String.IsNullOrEmpty(fqdn) ? 1 : 0;
                binding.SetAttributeValue("sslFlags", sslFlags);
                binding.BindingInformation = bindingInformation;
                // Add the binding to the collection
                site.Bindings.Add(binding);
                // Committing writes the new binding to the IIS configuration; any failure up to
                // here is logged and turned into false.
                serverManager.CommitChanges();
                return true;
            }
            catch (Exception ex)
            {
                Log.DebugLogMessage("!!!!!!!!!!!Exception in adding new Binding");
                Log.DebugLogMessage(String.Format("Error: {0}", ex));
                return false;

            }
        }
    }
}
