namespace Valvilio.AMC.Configuration
{
    using System;
    using System.ComponentModel;
    using System.Configuration;

    /// <summary>
    /// Configures the <see cref="ServerNodeMonitor"/>
    /// </summary>
    public class ServerNodeMonitorConfiguration : ConfigurationElement
    {
        /// <summary>
        /// Used to configure the <see cref="ServerNodeMonitor"/> <see cref="ServerNodeMonitor.CheckInterval"/> property.
        /// </summary>
        private const string CheckIntervalPropertyName = "checkinterval";

        /// <summary>
        /// Used to configure the <see cref="ServerNodeMonitor"/> <see cref="ServerNodeMonitor.FailedThreshold"/> property.
        /// </summary>
        private const string FailedThresholdPropertyName = "failedthreshold";

        /// <summary>
        /// Number of continously failed attempts to communicate with a server
        /// before the server node is considdered dead
        /// </summary>
        [ConfigurationProperty(FailedThresholdPropertyName, IsRequired = true, DefaultValue = 10)]
        [IntegerValidator(MinValue = 1, MaxValue = int.MaxValue)]
        public int FailedThreshold
        {
            // The configuration validator rejects values below 1, so at least one failure is
            // needed before a node counts as dead.
            get
            {
                return (int)this[FailedThresholdPropertyName];
            }

            set
            {
                this[FailedThresholdPropertyName] = value;
            }
        }

        /// <summary>
        /// How often the <see cref="ServerNodeMonitor"/> should
        /// check the status of each <see cref="MemcachedServerNode"/>.
        /// </summary>
        [TypeConverter(typeof(TimeSpanConverter))]
        [ConfigurationProperty(CheckIntervalPropertyName, IsRequired = true, DefaultValue = "00:00:10")]
        [TimeSpanValidator(MinValueString = "0:0:1")]
        public TimeSpan CheckInterval
        {
            // The validator sets a minimum of one second, and the default is ten seconds.
            get
            {
                return (TimeSpan)this[CheckIntervalPropertyName];
            }

            set
            {
                this[CheckIntervalPropertyName] = value;
            }
        }
    }
}
