using System;
using System.IO;
using System.Net;
using System.Text;
using AgentLibrary.ApplicationData;

namespace AgentLibrary.utils
{
    /// <summary>
    /// Plain GET requests to the server. The token travels in the header authtoken, and the
    /// server certificate is checked only when AgentDetails.isTrustedCert is true. Exceptions
    /// reach the caller.
    /// </summary>
    public class RequestCallManager
    {
        /// <summary>
        /// Sends a GET request to url and returns the response body as text.
        /// </summary>
        public static string GetRequest(string url, string authtoken)
        {
            HttpWebRequest request = CreateRequest(url, authtoken);

            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Downloads url into folderPath\fileName and returns "SUCCESS". A body equal to
        /// AUTHENTICATION_FAILED is returned as it is and nothing is saved. When fileSize is a
        /// positive number and differs from the bytes received, nothing is saved either.
        /// overwrite decides whether an existing file is replaced; otherwise writing throws.
        /// </summary>
        public static string GetFileRequest(string url, string folderPath, string fileName, string fileSize, bool overwrite, string listenerId, string listenerParams, string listenerPrecommand, string authtoken)
        {
            // listenerParams and listenerPrecommand are not needed for the download and are not
            // logged, since they may carry secrets.
            LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("Downloading file {0} for listener {1}.", fileName, listenerId));

            HttpWebRequest request = CreateRequest(url, authtoken);
            byte[] content;
            using (WebResponse response = request.GetResponse())
            using (MemoryStream memory = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(memory);
                content = memory.ToArray();
            }

            if ("AUTHENTICATION_FAILED".Equals(Encoding.UTF8.GetString(content).Trim()))
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, "File download failed due to AUTHENTICATION_FAILED.");
                return "AUTHENTICATION_FAILED";
            }

            long expectedSize;
            if (long.TryParse(fileSize, out expectedSize) && expectedSize > 0 && expectedSize != content.Length)
            {
                LogUtil.Log(LogUtil.LOGLEVELINFO, string.Format("File size mismatch for {0} : expected {1} bytes, received {2}.", fileName, expectedSize, content.Length));
                return "FILE_SIZE_MISMATCH";
            }

            Directory.CreateDirectory(folderPath);
            using (FileStream file = new FileStream(Path.Combine(folderPath, fileName), overwrite ? FileMode.Create : FileMode.CreateNew))
            {
                file.Write(content, 0, content.Length);
            }
            LogUtil.Log(LogUtil.LOGLEVELDEBUG, string.Format("File {0} saved ({1} bytes).", fileName, content.Length));
            return "SUCCESS";
        }

        private static HttpWebRequest CreateRequest(string url, string authtoken)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            if (!AgentDetails.isTrustedCert)
            {
                request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                // Unchecked connections are pooled apart, so a checked request never reuses one.
                request.ConnectionGroupName = "unchecked";
            }
            if (!string.IsNullOrEmpty(authtoken))
            {
                request.Headers.Add("authtoken", authtoken);
            }
            return request;
        }
    }
}
