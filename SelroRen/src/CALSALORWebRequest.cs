using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace SelroRen
{
    /// <summary>
    /// HTTP calls to the server's servlet. Replies are read as UTF-8 text. An HTTP error status
    /// still returns the reply body, and CallRequest gives "" when the server can't be reached.
    /// </summary>
    public class CALSALORWebRequest
    {
        public enum HttpRequestMethod
        {
            Get,
            POST
        }

        /// <summary>
        /// For example ("host", 8443, "https", "/servlet/AgentServlet") gives
        /// "https://host:8443/servlet/AgentServlet".
        /// </summary>
        public string BuildApiUrl(string host, int port, string scheme, string path)
        {
            return scheme + "://" + host + ":" + port + path;
        }

        /// <summary>
        /// Sends the parameters as the query string for Get and as a form body for POST. headers are
        /// extra request headers and contentType replaces the form content type of a POST body; null
        /// means none and the default. keepAlive keeps the connection open for the next request.
        /// </summary>
        public string CallRequest(string url, HttpRequestMethod method, Dictionary<string, string> parameters, Dictionary<string, string> headers, string contentType, CookieContainer cookies, bool keepAlive)
        {
            SetTlsVersion();
            string encoded = EncodeParameters(parameters);
            if (method == HttpRequestMethod.Get && encoded != "")
            {
                url += (url.Contains("?") ? "&" : "?") + encoded;
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method == HttpRequestMethod.Get ? "GET" : "POST";
            request.CookieContainer = cookies;
            request.KeepAlive = keepAlive;
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    request.Headers[header.Key] = header.Value;
                }
            }

            try
            {
                if (method == HttpRequestMethod.POST)
                {
                    byte[] body = Encoding.UTF8.GetBytes(encoded);
                    request.ContentType = contentType ?? "application/x-www-form-urlencoded";
                    request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }

                return ReadResponse(request);
            }
            catch (WebException e) when (e.Response == null)
            {
                // An unreachable server gives an empty reply, so a caller can go on to another host.
                Log.LogMessage("Unable to reach " + url + ": " + e.Message, false);
                return "";
            }
        }

        /// <summary>
        /// POSTs multipart/form-data: one part per field, then the file as part "file" under its
        /// own file name.
        /// </summary>
        public void SendFileWithPostRequest(string url, string filePath, Dictionary<string, string> fields)
        {
            SetTlsVersion();
            string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;

            using (MemoryStream body = new MemoryStream())
            {
                foreach (KeyValuePair<string, string> field in fields)
                {
                    WriteText(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field.Key + "\"\r\n\r\n" + (field.Value ?? "") + "\r\n");
                }
                WriteText(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + Path.GetFileName(filePath) + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                byte[] fileBytes = File.ReadAllBytes(filePath);
                body.Write(fileBytes, 0, fileBytes.Length);
                WriteText(body, "\r\n--" + boundary + "--\r\n");

                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    body.WriteTo(stream);
                }
            }

            string response = ReadResponse(request);
            Log.DebugLogMessage("File upload response: " + response);
        }

        /// <summary>
        /// Config.tlsversion names a SecurityProtocolType member such as "Tls12". An empty or unknown
        /// name leaves the process default.
        /// </summary>
        private static void SetTlsVersion()
        {
            SecurityProtocolType protocol;
            if (!string.IsNullOrEmpty(Config.tlsversion) && Enum.TryParse(Config.tlsversion, true, out protocol))
            {
                ServicePointManager.SecurityProtocol = protocol;
            }
        }

        private static string EncodeParameters(Dictionary<string, string> parameters)
        {
            List<string> pairs = new List<string>();
            if (parameters != null)
            {
                foreach (KeyValuePair<string, string> parameter in parameters)
                {
                    pairs.Add(WebUtility.UrlEncode(parameter.Key) + "=" + WebUtility.UrlEncode(parameter.Value ?? ""));
                }
            }
            return string.Join("&", pairs);
        }

        private static void WriteText(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string ReadResponse(HttpWebRequest request)
        {
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                // The server answered with an error status; its body is the reply.
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
