namespace Valvilio.AMC.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// Converts a list containing the MemcachedConfiguration section into values suitable for
    /// consumation by lower layers of this framework.
    /// </summary>
    public class MemcachedConfigurationParser
    {
        /// <summary>
        /// The configuration we're about to consume
        /// </summary>
        private readonly MemcachedClientConfiguration configuration;

        /// <summary>
        /// Initializes a new instance of the MemcachedConfigurationParser class.
        /// </summary>
        /// <param name="configuration">Configuration parsed from the application configuration file</param>
        public MemcachedConfigurationParser(MemcachedClientConfiguration configuration)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// Gets parsed list (IPAddress, PortNumber) of all targeted memcached servers
        /// </summary>
        public List<KeyValuePair<IPAddress, int>> MemcachedServerList
        {
            get
            {
                var res = new List<KeyValuePair<IPAddress, int>>();

                foreach (MemcachedServerNodeConfiguration node in this.configuration.MemcachedNodes)
                {
                    IPAddress ip;
                    // Literal IP addresses are used as they are, and only other values are looked
                    // up through DNS.
                    if (!IPAddress.TryParse(node.HostName, out ip))
                    {
                        // DNS resolution blocks, and it runs again every time this property is
                        // read. A host that does not resolve throws, and counts as no addresses.
                        IPAddress[] ips;
                        try
                        {
                            ips = Dns.GetHostAddresses(node.HostName);
                        }
                        catch (SocketException)
                        {
                            ips = new IPAddress[0];
                        }

                        if (ips.Length == 0)
                        {
                            // Hosts that do not resolve are dropped, which shifts the indexes of
                            // the following servers.
                            continue;
                        }

                        // Only the first address is used. For a host that resolves to several
                        // addresses, the other addresses are never tried.
                        ip = ips[0];
                    }

                    res.Add(new KeyValuePair<IPAddress, int>(ip, node.TcpPortNumber));
                }

                return res;
            }
        }

        /// <summary>
        /// Gets the configured maximum number of Socket instances to each targeted memcached server
        /// </summary>
        public int MaxSocketsPerServer
        {
            get
            {
                return this.configuration.NumberOfSockets;
            }
        }

        /// <summary>
        /// Gets the configured socket timeout
        /// </summary>
        public TimeSpan SocketTimeout
        {
            get
            {
                // A value such as 5 becomes a five-second timeout.
                return TimeSpan.FromSeconds(this.configuration.ConnectionTimeout);
            }
        }
    }
}
