// Stand-in for the management server's client SDK (assembly PAM360SDK), which no package registry
// serves. Own code, written from what AgentLibrary calls: PMPServices with its rest member,
// PMPResponse, HttpRequestMethod and SDKConnectionException. Requests go over https to host:port;
// the reply is the JSON {"status","message","details"}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using PmpSdk.Enumerators;
using PmpSdk.Execeptions;

namespace PmpSdk.Enumerators
{
    public enum HttpRequestMethod
    {
        POST
    }
}

namespace PmpSdk.Execeptions
{
    /// <summary>
    /// The server could not be reached (no HTTP response at all).
    /// </summary>
    public class SDKConnectionException : Exception
    {
        public SDKConnectionException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}

namespace PmpSdk
{
    /// <summary>
    /// Reply of a REST call. IsSuccess is true when status is "Success", ignoring case.
    /// </summary>
    public class PMPResponse
    {
        public bool IsSuccess { get; set; }

        public string Message { get; set; }

        public JToken details { get; set; }
    }

    public class PMPServices
    {
        public PMPRest rest;

        public PMPServices(string host, int port, string unused)
        {
            rest = new PMPRest(host, port);
        }

        public void close()
        {
        }
    }

    public class PMPRest
    {
        private readonly string baseUrl;
        private bool trustedCert = true;

        internal PMPRest(string host, int port)
        {
            baseUrl = string.Format("https://{0}:{1}", host, port);
        }

        /// <summary>
        /// true: the server certificate is validated normally. false: it is accepted unchecked.
        /// Applies to the requests of this client only.
        /// </summary>
        public void InitiateSSLTrust(bool trusted)
        {
            trustedCert = trusted;
        }

        public PMPResponse callRequest(string path, HttpRequestMethod method, Dictionary<string, string> headers, Dictionary<string, string> query, Dictionary<string, string> postData)
        {
            string url = baseUrl + path;
            if (query != null && query.Count > 0)
            {
                url += "?" + Encode(query);
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method.ToString();
            if (!trustedCert)
            {
                request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                // Unchecked connections are pooled apart, so a checked request never reuses one.
                request.ConnectionGroupName = "unchecked";
            }
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    request.Headers.Add(header.Key, header.Value);
                }
            }

            try
            {
                if (postData != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(Encode(postData));
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }

                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    JObject reply = JObject.Parse(reader.ReadToEnd());
                    return new PMPResponse
                    {
                        IsSuccess = "Success".Equals((string)reply["status"], StringComparison.OrdinalIgnoreCase),
                        Message = (string)reply["message"],
                        details = reply["details"]
                    };
                }
            }
            catch (WebException ex) when (ex.Response == null)
            {
                throw new SDKConnectionException(string.Format("Unable to connect to {0} : {1}", baseUrl, ex.Message), ex);
            }
        }

        private static string Encode(Dictionary<string, string> values)
        {
            return string.Join("&", values.Select(pair => WebUtility.UrlEncode(pair.Key) + "=" + WebUtility.UrlEncode(pair.Value ?? "")));
        }
    }
}
