/*
 * Opens one writable counter for each name in PerformanceCounterNames within the installed
 * category and exposes the per-operation counters for callers to increment. The socket wait-time
 * numerator and its base stay private and change only together through IncrementAverageTime.
 * GetCurrentTicks reads the Windows high-resolution counter. Dispose removes and releases every
 * counter that CreateCounters assigned.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Valvilio.AMC.PerformanceCounters
{
    public class PerformanceCounterController : IDisposable
    {
        /// <summary>
        /// The Windows high-resolution counter is read through Kernel32, so GetCurrentTicks works
        /// only where that DLL can be loaded.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern void QueryPerformanceCounter(ref long ticks);

        /// <summary>
        /// The category must already be installed; otherwise InvalidOperationException is thrown
        /// and no counters are created.
        /// </summary>
        public PerformanceCounterController(string instanceName)
        {
            if (!PerformanceCounterCategory.Exists(PerformanceCounterInstaller.PerformanceCounterCategoryName))
            {
                throw new InvalidOperationException("Performance counters have not been installed yet");
            }

            CreateCounters(instanceName);
        }

        /// <summary>
        /// Public counters for callers to increment per operation type; private setters confine
        /// assignment to CreateCounters and Dispose.
        /// </summary>
        public PerformanceCounter TotalCacheOperationsPerSecond { get; private set; }
        public PerformanceCounter AddsPerSecond { get; private set; }
        public PerformanceCounter AppendsPerSecond { get; private set; }
        public PerformanceCounter CASPerSecond { get; private set; }
        public PerformanceCounter DeletesPerSecond { get; private set; }
        public PerformanceCounter ReplacesPerSecond { get; private set; }
        public PerformanceCounter PrependsPerSecond { get; private set; }
        public PerformanceCounter SetsPerSecond { get; private set; }
        public PerformanceCounter ErrorsPerSecond { get; private set; }
        public PerformanceCounter GetsPerSecond { get; private set; }
        public PerformanceCounter IncrementsPerSecond { get; private set; }
        public PerformanceCounter DecrementsPerSecond { get; private set; }

        /// <summary>
        /// Numerator and base of the socket wait-time average, kept private so they can only change
        /// in step.
        /// </summary>
        private PerformanceCounter AverageSocketWaitTime { get; set; }
        private PerformanceCounter AverageSocketWaitTimeBase { get; set; }

        /// <summary>
        /// Adds the ticks to the numerator and one sample to the base, so waits of 300 and 500
        /// ticks leave 800 against a base of 2, an average of 400 per wait.
        /// </summary>
        public void IncrementAverageTime(Int64 ticksSpent)
        {
            AverageSocketWaitTime.IncrementBy(ticksSpent);
            AverageSocketWaitTimeBase.Increment();
        }

        /// <summary>
        /// Readings are in the high-resolution counter's own units rather than DateTime ticks, so
        /// only the difference between two readings carries meaning.
        /// </summary>
        public Int64 GetCurrentTicks()
        {
            Int64 ticks = 0;
            QueryPerformanceCounter(ref ticks);
            return ticks;
        }

        /// <summary>
        /// Removes each counter's instance, releases it and sets the property to null; because of
        /// the nulling, Dispose can run only once.
        /// </summary>
        public void Dispose()
        {
            AddsPerSecond.RemoveInstance();
            AddsPerSecond.Dispose();
            AddsPerSecond = null;

            AppendsPerSecond.RemoveInstance();
            AppendsPerSecond.Dispose();
            AppendsPerSecond = null;

            AverageSocketWaitTime.RemoveInstance();
            AverageSocketWaitTime.Dispose();
            AverageSocketWaitTime = null;
            
            AverageSocketWaitTimeBase.RemoveInstance();
            AverageSocketWaitTimeBase.Dispose();
            AverageSocketWaitTimeBase = null;

            CASPerSecond.RemoveInstance();
            CASPerSecond.Dispose();
            CASPerSecond = null;

            DeletesPerSecond.RemoveInstance();
            DeletesPerSecond.Dispose();
            DeletesPerSecond = null;

            ErrorsPerSecond.RemoveInstance();
            ErrorsPerSecond.Dispose();
            ErrorsPerSecond = null;

            PrependsPerSecond.RemoveInstance();
            PrependsPerSecond.Dispose();
            PrependsPerSecond = null;

            ReplacesPerSecond.RemoveInstance();
            ReplacesPerSecond.Dispose();
            ReplacesPerSecond = null;

            SetsPerSecond.RemoveInstance();
            SetsPerSecond.Dispose();
            SetsPerSecond = null;

            TotalCacheOperationsPerSecond.RemoveInstance();
            TotalCacheOperationsPerSecond.Dispose();
            TotalCacheOperationsPerSecond = null;

            GetsPerSecond.RemoveInstance();
            GetsPerSecond.Dispose();
            GetsPerSecond = null;

            IncrementsPerSecond.RemoveInstance();
            IncrementsPerSecond.Dispose();
            IncrementsPerSecond = null;

            DecrementsPerSecond.RemoveInstance();
            DecrementsPerSecond.Dispose();
            DecrementsPerSecond = null;
        }


        #region Private Methods
        /// <summary>
        /// Opens a writable counter on the local machine (".") in the installed category and resets
        /// its raw value to 0; that write needs the counter name to be registered in the category.
        /// </summary>
        private static PerformanceCounter CreateCounter(string name, string instanceName)
        {
            var counter = new PerformanceCounter { CategoryName = PerformanceCounterInstaller.PerformanceCounterCategoryName, CounterName = name, MachineName = ".", ReadOnly = false };
            counter.RawValue = 0;
            return counter;
        }

        /// <summary>
        /// Assigns all fourteen counters, the two wait-time counters included, so Dispose can
        /// release every one of them.
        /// </summary>
        private void CreateCounters(string instanceName)
        {
            AddsPerSecond = CreateCounter(PerformanceCounterNames.AddsPerSecond, instanceName);
            AppendsPerSecond = CreateCounter(PerformanceCounterNames.AppendsPerSecond, instanceName);
            AverageSocketWaitTime = CreateCounter(PerformanceCounterNames.AverageSocketWaitTime, instanceName);
            AverageSocketWaitTimeBase = CreateCounter(PerformanceCounterNames.AverageSocketWaitTimeBase, instanceName);
            CASPerSecond = CreateCounter(PerformanceCounterNames.CASPerSecond, instanceName);
            DeletesPerSecond = CreateCounter(PerformanceCounterNames.DeletesPerSecond, instanceName);
            ErrorsPerSecond = CreateCounter(PerformanceCounterNames.ErrorsPerSecond, instanceName);
            PrependsPerSecond = CreateCounter(PerformanceCounterNames.PrependsPerSecond, instanceName);
            ReplacesPerSecond = CreateCounter(PerformanceCounterNames.ReplacesPerSecond, instanceName);
            SetsPerSecond = CreateCounter(PerformanceCounterNames.SetsPerSecond, instanceName);
            GetsPerSecond = CreateCounter(PerformanceCounterNames.GetsPerSecond, instanceName);
            IncrementsPerSecond = CreateCounter(PerformanceCounterNames.IncrementsPerSecond, instanceName);
            DecrementsPerSecond = CreateCounter(PerformanceCounterNames.DecrementsPerSecond, instanceName);

            TotalCacheOperationsPerSecond = CreateCounter(PerformanceCounterNames.TotalCacheOperationsPerSecond, instanceName);
        }
        #endregion
    }
}
