/*
 * Binds the client's configuration section: the list of server nodes, the node-monitor settings
 * and four integer or boolean client options, each read from and written to the section's
 * attribute store by key.
 */
using System.Configuration;

namespace Valvilio.AMC.Configuration
{
    public class MemcachedClientConfiguration : ConfigurationSection
    {
        [ConfigurationProperty("servernodes", IsDefaultCollection = false)]
        public MemcachedNodeCollection MemcachedNodes
        {
            get
            {
                return (MemcachedNodeCollection)this["servernodes"];
            }
        }

        [ConfigurationProperty("monitorconfiguration", IsRequired = false)]
        public ServerNodeMonitorConfiguration MonitorConfiguration
        {
            get
            {
                return (ServerNodeMonitorConfiguration)this["monitorconfiguration"];
            }
        }

        /// <summary>
        /// The IntegerValidator makes loading fail with a configuration error when the value lies
        /// outside 1 to 100. The attribute name differs from the property name.
        /// </summary>
        [ConfigurationProperty("socketpooltimeout", IsRequired = false,
            DefaultValue = 5)]
        [IntegerValidator(MinValue = 1, MaxValue = 100)]
        public int ConnectionTimeout
        {
            get { return (int)this["socketpooltimeout"]; }
            set { this["socketpooltimeout"] = value; }
        }

        /// <summary>
        /// Accepts 1 to 600 and defaults to 10 when the attribute is absent.
        /// </summary>
        [IntegerValidator(MinValue = 1, MaxValue = 600)]
        [ConfigurationProperty("reconnectperiod", IsRequired = false,
            DefaultValue = 10)]
        public int ReconnectPeriod
        {
            get { return (int)this["reconnectperiod"]; }
            set { this["reconnectperiod"] = value; }
        }

        [ConfigurationProperty("useudp", IsRequired = false, DefaultValue = "False")]
        public bool UseUdp
        {
            get { return (bool)this["useudp"]; }
            set { this["useudp"] = value; }
        }

        /// <summary>
        /// Accepts 1 to 100 and defaults to 25 when the attribute is absent.
        /// </summary>
        [IntegerValidator(MinValue = 1, MaxValue = 100)]
        [ConfigurationProperty("numberofsockets", IsRequired = false,
            DefaultValue = 25)]
        public int NumberOfSockets
        {
            get { return (int)this["numberofsockets"]; }
            set { this["numberofsockets"] = value; }
        }
    }
}
