using System.Diagnostics;

namespace Valvilio.AMC.PerformanceCounters
{
    public class PerformanceCounterInstaller
    {
        public const string PerformanceCounterCategoryName = "Valvilio Async Memcached Client";

        public void Install()
        {
            DeleteExisting();
            CreateCategory();
        }

        public void Uninstall()
        {
            DeleteExisting();
        }

        private static CounterCreationData Create(string name, string description, PerformanceCounterType counterType)
        {
            var counter = new CounterCreationData
                              {
                                  CounterHelp = description,
                                  CounterName = name,
                                  CounterType = counterType
                              };

            return counter;
        }

        private static void DeleteExisting()
        {
            if (PerformanceCounterCategory.Exists(PerformanceCounterCategoryName))
                PerformanceCounterCategory.Delete(PerformanceCounterCategoryName);
        }

        private static void CreateCategory()
        {
            var counterCreationData = new CounterCreationDataCollection();

            counterCreationData.AddRange(new[]
            {
                Create("# of Add operations per second", string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create("# of Append operations per second", string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create("# of Decrement operations per second", string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create("# of Delete operations per second", string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create("# of errors per second", string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create("# of Get operations per second", string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create("# of Increment operations per second", string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create("# of Prepend operations per second", string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create("# of Replace operations per second", string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create("# of Set operations per second", string.Empty, PerformanceCounterType.RateOfCountsPerSecond32),
                Create("# of CAS operations per second", string.Empty, PerformanceCounterType.RateOfCountsPerSecond32), 
                Create("The average wait time in seconds for a free socket", string.Empty, PerformanceCounterType.AverageTimer32),
                Create("The average wait time in seconds for a free socket Base", string.Empty, PerformanceCounterType.AverageBase),
                Create("Total # of cache operations per second", string.Empty,PerformanceCounterType.RateOfCountsPerSecond32)
            });

            PerformanceCounterCategory.Create(PerformanceCounterCategoryName,
                                              "Performance counters for the Valvilio async memcached client",
                                              PerformanceCounterCategoryType.SingleInstance, counterCreationData);
        }
    }
}
