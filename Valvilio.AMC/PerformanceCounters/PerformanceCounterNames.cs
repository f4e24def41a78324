/*
 * Counter names used by PerformanceCounterController when opening counters in the installed
 * category. Each string is both the lookup key and the displayed name, so it must match a counter
 * registered in that category exactly.
 */
namespace Valvilio.AMC.PerformanceCounters
{
    internal class PerformanceCounterNames
    {
        public const string AddsPerSecond = "# of Add operations per second";
        public const string AppendsPerSecond = "# of Append operations per second";
        public const string AverageSocketWaitTime = "The average wait time in seconds for a free socket";
        /// <summary>
        /// Denominator paired with the wait-time counter above; IncrementAverageTime adds one to it
        /// for each sample recorded.
        /// </summary>
        public const string AverageSocketWaitTimeBase = "The average wait time in seconds for a free socket Base";
        public const string CASPerSecond = "# of CAS operations per second";
        public const string DeletesPerSecond = "# of Delete operations per second";
        public const string ErrorsPerSecond = "# of errors per second";
        public const string PrependsPerSecond = "# of Prepend operations per second";
        public const string ReplacesPerSecond = "# of Replace operations per second";
        public const string SetsPerSecond = "# of Set operations per second";
        public const string GetsPerSecond = "# of Get operations per second";
        public const string IncrementsPerSecond = "# of Increment operations per second";
        public const string DecrementsPerSecond = "# of Decrement operations per second";
        public const string TotalCacheOperationsPerSecond = "Total # of cache operations per second";
    }
}
