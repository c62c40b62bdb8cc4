/*
 * Finds a dotted host name for this machine by trying reverse DNS on its addresses, then the
 * resolver's own host name, then the OS domain settings or a caller's domain, taking the first
 * that passes IsValidFqdn and falling back to the bare machine name. GetLocalIPv4 separately
 * returns the first usable IPv4 address.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
namespace AgentLibrary.utils
{
    internal class DNSUtil
    {
        public static string GetFqdn(string fallbackDomain = null)
        {
            // Each helper swallows its own errors and returns null, so a failure only moves on to
            // the next strategy.
            string fqdn = TryReverseDns();
            if (!string.IsNullOrEmpty(fqdn))
                return fqdn;
            fqdn = TryLocalDns();
            if (!string.IsNullOrEmpty(fqdn))
                return fqdn;
            fqdn = TryOsBased(fallbackDomain);
            if (!string.IsNullOrEmpty(fqdn))
                return fqdn;
            return Environment.MachineName;
        }

        public static string GetLocalIPv4()
        {
            // Unlike the FQDN helpers, DNS exceptions here reach the caller, and null is returned
            // when no address qualifies.
            var localIp = Dns.GetHostEntry(Dns.GetHostName()).AddressList
                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork &&
                             !IPAddress.IsLoopback(ip) &&
                             !ip.ToString().StartsWith("169.254"))
                .Select(ip => ip.ToString())
                .FirstOrDefault();

            return localIp;
        }

        private static string TryReverseDns()
        {
            try
            {
                // Skips loopback and 169.254 link-local addresses, which cannot give a useful
                // name.
                var fqdn = Dns.GetHostEntry(Dns.GetHostName()).AddressList
                    .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork &&
                                 !IPAddress.IsLoopback(ip) &&
                                 !ip.ToString().StartsWith("169.254"))
                    .Select(ip =>
                    {
                        try
                        {
                            // A failed reverse lookup yields null, which IsValidFqdn rejects, so
                            // the next address is tried; evaluation stops at the first valid name.
                            return Dns.GetHostEntry(ip).HostName;
                        }
                        catch
                        {
                            return null;
                        }
                    })
                    .FirstOrDefault(name => IsValidFqdn(name));
                return fqdn;
            }
            catch
            {
                return null;
            }
        }

        private static string TryLocalDns()
        {
            try
            {
                var name = Dns.GetHostEntry(Dns.GetHostName()).HostName;
                return IsValidFqdn(name) ? name : null;
            }
            catch
            {
                return null;
            }
        }

        private static string TryOsBased(string fallbackDomain)
        {
            try
            {
                var ipProps = IPGlobalProperties.GetIPGlobalProperties();
                if (!string.IsNullOrEmpty(ipProps.DomainName))
                {
                    // For HostName "pc1" and DomainName "corp.local" this gives "pc1.corp.local".
                    string fqdn = ipProps.HostName + "." + ipProps.DomainName;
                    if (IsValidFqdn(fqdn))
                        return fqdn;
                }

                if (!string.IsNullOrEmpty(fallbackDomain))
                {
                    // This name is returned without the IsValidFqdn check.
                    return Environment.MachineName + "." + fallbackDomain;
                }
            }
            catch
            {
            }

            return null;
        }

        private static bool IsValidFqdn(string name)
        {
            // Requires a dot that is not the last character: "pc1" and "pc1.corp." fail,
            // "pc1.corp" passes.
            return !string.IsNullOrWhiteSpace(name) && name.Contains(".") && !name.EndsWith(".");
        }
    }
}
