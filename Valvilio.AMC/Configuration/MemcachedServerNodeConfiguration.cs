/*
 * Describes one memcached server node from configuration: a host name plus TCP and UDP port
 * numbers, each stored in the element's attribute table.
 */
using System.Configuration;

namespace Valvilio.AMC.Configuration
{
    /// <summary>
    /// Represents the configuration data for a memcached
    /// server node. It is used by both MemcachedNodeCollection and
    /// MemcachedClientConfiguration instances
    /// </summary>
    public class MemcachedServerNodeConfiguration : ConfigurationElement
    {
        [ConfigurationProperty("hostname", IsRequired = true,
          DefaultValue = "localhost")]
        public string HostName
        {
            get { return (string)this["hostname"]; }
            set { this["hostname"] = value; }
        }

        /// <summary>
        /// The validator rejects ports below 10000. If the attribute is omitted, 11211 is used.
        /// </summary>
        [ConfigurationProperty("tcpport", IsRequired = false,
           DefaultValue = 11211)]
        [IntegerValidator(MinValue = 10000, MaxValue = 65536)]
        public int TcpPortNumber
        {
            get { return (int)this["tcpport"]; }
            set { this["tcpport"] = value; }
        }

        /// <summary>
        /// Validated the same way as the TCP port. It defaults to 11212.
        /// </summary>
        [IntegerValidator(MinValue = 10000, MaxValue = 65536)]
        [ConfigurationProperty("udpport", IsRequired = false,
            DefaultValue = 11212)]
        public int UdpPortNumber
        {
            get { return (int)this["udpport"]; }
            set { this["udpport"] = value; }
        }
    }
}
