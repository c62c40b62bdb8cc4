// Stand-in for IIS's management API (Microsoft.Web.Administration), which exists only where IIS is
// installed; IIS does not run here. It has only the members the certificate component's IIS jobs
// use. Sites and bindings live in a plain JSON file named by the environment variable
// IIS_STANDIN_CONFIG (default: iis-standin.json in the temp folder):
// {"sites":[{"name":"Default Web Site","state":"Started","bindings":[{"protocol":"https",
//   "bindingInformation":"*:443:","certificateHash":"<hex thumbprint>","certificateStoreName":"My",
//   "attributes":{"sslFlags":0}}]}]}
// A ServerManager reads the file when constructed and CommitChanges writes it back.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Newtonsoft.Json;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        private class ConfigFile
        {
            [JsonProperty("sites")]
            public SiteCollection Sites = new SiteCollection();
        }

        private readonly ConfigFile config;

        public ServerManager()
        {
            string path = ConfigPath();
            config = File.Exists(path) ? JsonConvert.DeserializeObject<ConfigFile>(File.ReadAllText(path)) : null;
            if (config == null)
            {
                config = new ConfigFile();
            }
        }

        public SiteCollection Sites
        {
            get { return config.Sites; }
        }

        public void CommitChanges()
        {
            File.WriteAllText(ConfigPath(), JsonConvert.SerializeObject(config, Formatting.Indented));
        }

        /// <summary>
        /// Nothing stays open between calls: the file is read when constructed and written on commit.
        /// </summary>
        public void Dispose()
        {
        }

        private static string ConfigPath()
        {
            string path = Environment.GetEnvironmentVariable("IIS_STANDIN_CONFIG");
            return string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "iis-standin.json") : path;
        }
    }

    public class SiteCollection : Collection<Site>
    {
        /// <summary>
        /// The site with this name, or null when there is none.
        /// </summary>
        public Site this[string name]
        {
            get
            {
                foreach (Site site in this)
                {
                    if (site.Name == name)
                    {
                        return site;
                    }
                }
                return null;
            }
        }
    }

    public class Site
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("state")]
        public string State { get; set; } = "Started";

        [JsonProperty("bindings")]
        public BindingCollection Bindings { get; set; } = new BindingCollection();

        public void Start()
        {
            State = "Started";
        }

        public void Stop()
        {
            State = "Stopped";
        }
    }

    public class BindingCollection : Collection<Binding>
    {
        /// <summary>
        /// A new binding that belongs to no site until Add is called.
        /// </summary>
        public Binding CreateElement()
        {
            return new Binding();
        }
    }

    public class Binding
    {
        [JsonProperty("attributes")]
        private Dictionary<string, object> attributes = new Dictionary<string, object>();

        [JsonProperty("protocol")]
        public string Protocol { get; set; }

        [JsonProperty("bindingInformation")]
        public string BindingInformation { get; set; }

        [JsonIgnore]
        public byte[] CertificateHash { get; set; }

        [JsonProperty("certificateStoreName")]
        public string CertificateStoreName { get; set; }

        /// <summary>
        /// The hash kept in the file as hex, the thumbprint form.
        /// </summary>
        [JsonProperty("certificateHash")]
        private string CertificateHashHex
        {
            get { return CertificateHash == null ? null : BitConverter.ToString(CertificateHash).Replace("-", ""); }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    CertificateHash = null;
                    return;
                }
                CertificateHash = new byte[value.Length / 2];
                for (int i = 0; i < CertificateHash.Length; i++)
                {
                    CertificateHash[i] = Convert.ToByte(value.Substring(i * 2, 2), 16);
                }
            }
        }

        public object GetAttributeValue(string name)
        {
            object value;
            return attributes.TryGetValue(name, out value) ? value : null;
        }

        public void SetAttributeValue(string name, object value)
        {
            attributes[name] = value;
        }
    }
}
