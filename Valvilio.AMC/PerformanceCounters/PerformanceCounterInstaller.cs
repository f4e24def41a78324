/*
 * Registers a single-instance Windows performance counter category for the client, with a fixed
 * set of rate counters and one averaged socket-wait timer. Install always deletes an existing
 * category before creating the new one, so the registered counters match this list. Uninstall only
 * deletes.
 */
using System.Diagnostics;

namespace Valvilio.AMC.PerformanceCounters
{
    public class PerformanceCounterInstaller
    {
        public const string PerformanceCounterCategoryName = "Valvilio Async Memcached Client";

        public void Install()
        {
            // PerformanceCounterCategory.Create throws when the category already exists, so the
            // old one is removed first.
            DeleteExisting();
            CreateCategory();
        }

        public void Uninstall()
        {
            DeleteExisting();
        }

        /// <summary>
        /// Every counter here is created with empty help text.
        /// </summary>
        private static CounterCreationData Create(string name, string description, PerformanceCounterType counterType)
        {
            return new CounterCreationData
                       {
                           CounterHelp = description,
                           CounterName = name,
                           CounterType = counterType
                       };
        }

        private static void DeleteExisting()
        {
            // The Exists check avoids the exception Delete raises for a missing category.
            if (PerformanceCounterCategory.Exists(PerformanceCounterCategoryName))
                PerformanceCounterCategory.Delete(PerformanceCounterCategoryName);
        }

        private static void CreateCategory()
        {
            var counterCreationData = new CounterCreationDataCollection();

            // Each rate counter reports counts per second. The order matters for the timer pair:
            // an AverageTimer32 counter must be immediately followed by its AverageBase counter,
            // which supplies the divisor.
            counterCreationData.AddRange(new[]
            {
                Create(PerformanceCounterNames.AddsPerSecond, string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create(PerformanceCounterNames.AppendsPerSecond, string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create(PerformanceCounterNames.DecrementsPerSecond, string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create(PerformanceCounterNames.DeletesPerSecond, string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create(PerformanceCounterNames.ErrorsPerSecond, string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create(PerformanceCounterNames.GetsPerSecond, string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create(PerformanceCounterNames.IncrementsPerSecond, string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create(PerformanceCounterNames.PrependsPerSecond, string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create(PerformanceCounterNames.ReplacesPerSecond, string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create(PerformanceCounterNames.SetsPerSecond, string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create(PerformanceCounterNames.CASPerSecond, string.Empty, PerformanceCounterType.RateOfCountsPerSecond32), 
                Create(PerformanceCounterNames.AverageSocketWaitTime, string.Empty, PerformanceCounterType.AverageTimer32),
                Create(PerformanceCounterNames.AverageSocketWaitTimeBase, string.Empty, PerformanceCounterType.AverageBase),
                Create(PerformanceCounterNames.TotalCacheOperationsPerSecond, string.Empty,PerformanceCounterType.RateOfCountsPerSecond32)
            });

            // SingleInstance means the counters have no instance names, so all client instances on
            // the machine share one set of counters.
            PerformanceCounterCategory.Create(PerformanceCounterCategoryName,
                                              "Performance counters for the Valvilio async memcached client",
                                              PerformanceCounterCategoryType.SingleInstance, counterCreationData);
        }
    }
}
