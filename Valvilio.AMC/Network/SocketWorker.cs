namespace Valvilio.AMC.Network
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using Operations;
    using Valvilio.AMC.PerformanceCounters;
    using Wintellect.Threading.AsyncProgModel;

    /// <summary>
    /// Provides the final layer for socket communication.
    /// </summary>
    public class SocketWorker : ISocketWorker
    {
        /// <summary>
        /// Used when calculating the timespan from acquiring a clientsocket to releasing it.
        /// This is done for each thread, and the the value of the stopwatch is set to the performance counter
        /// </summary>
        [ThreadStatic]
        private static Stopwatch performanceCounterStopWatch;

        /// <summary>
        /// Server pool to use
        /// </summary>
        private readonly ServerPool serverPool;

        /// <summary>
        /// Timeout for each request
        /// </summary>
        private readonly TimeSpan timeout;

        /// <summary>
        /// Provides access to the performance counter methods
        /// </summary>
        private readonly PerformanceCounterController perfController;

        /// <summary>
        /// Initializes a new instance of the <see cref="SocketWorker"/> class.
        /// </summary>
        /// <param name="serverPool">The serverpool instance to use.</param>
        /// <param name="timeout">Timeout for each request</param>
        public SocketWorker(ServerPool serverPool, TimeSpan timeout)
        {
            this.serverPool = serverPool;
            this.timeout = timeout;
            this.perfController = new PerformanceCounterController(Process.GetCurrentProcess().ProcessName);
        }

        /// <summary>
        /// Begin an operation...
        /// </summary>
        /// <remarks>
        /// Creates an async enumerator instance and starts an enumeration procedure, cool no?
        /// </remarks>
        /// <typeparam name="T">The object type wa'e interested in</typeparam>
        /// <param name="operation">The <see cref="Operation"/> we're passing</param>
        /// <param name="callback">If you're working in asynch mode, this is were we should do a little dance...</param>
        /// <param name="state">I wonder...</param>
        /// <returns>An IAsyncResult instance</returns>
        public IAsyncResult BeginSocketOperation<T>(Operation operation, AsyncCallback callback, object state)
        {
            if (operation != null)
            {
                ValidateKey(operation.Key);
            }

            var ae = new AsyncEnumerator<OperationResponse<T>>();
            return ae.BeginExecute(this.DoSocketOperation<T>(ae, operation), callback, state);
        }

        /// <summary>
        /// End an operation...
        /// </summary>
        /// <remarks>
        /// Dont' do anything else but end the async enumerator instance... the resultset is placed
        /// in the AsyncEnumerators Result property containing the actualk return value.
        /// </remarks>
        /// <typeparam name="T">The object type wa'e interested in</typeparam>
        /// <param name="asyncResult">IAsyncResult instance containing the AsyncEnumerator reference</param>
        /// <returns>An OperationResponse who is good as gold...</returns>
        public OperationResponse<T> EndSocketOperation<T>(IAsyncResult asyncResult)
        {
            return AsyncEnumerator<OperationResponse<T>>.FromAsyncResult(asyncResult).EndExecute(asyncResult);
        }

        /// <summary>
        /// Clean up instance
        /// </summary>
        public void Dispose()
        {
            this.perfController.Dispose();
        }

        /// <summary>
        /// Perform an enumeration with switch statement, aquire socket, write, read, release, success! A nice little pattern...
        /// </summary>
        /// <typeparam name="T">The object type wa'e interested in</typeparam>
        /// <param name="ae">AsynEnumerator instance</param>
        /// <param name="operation"><see cref="Operation"/></param>
        /// <returns><see cref="OperationResponse{T}"/></returns>
        private IEnumerator<int> DoSocketOperation<T>(AsyncEnumerator<OperationResponse<T>> ae, Operation operation)
        {
            // The stopwatch is per thread, and the enumerator's first step can run on any thread,
            // so each thread has to create its own stopwatch.
            if (performanceCounterStopWatch == null)
            {
                performanceCounterStopWatch = Stopwatch.StartNew();
            }
            else
            {
                // A wait that timed out left the stopwatch running, so it starts again from zero.
                performanceCounterStopWatch.Restart();
            }

            // This can block or throw TimeoutException before any socket is held, and in that case
            // nothing needs to be released.
            var socket = this.serverPool.AquireSocket(this.timeout, operation.Key);

            performanceCounterStopWatch.Stop();
            // Only the time spent waiting for a socket is measured, not the time spent writing or
            // reading.
            this.perfController.IncrementAverageTime(performanceCounterStopWatch.ElapsedTicks);
            // The stopwatch is reset so that the next operation on this thread does not add up the
            // earlier elapsed time.
            performanceCounterStopWatch.Reset();

            // The operation's response is collected through the EndWrite call below.
            socket.BeginWrite<T>(operation, ae.End(), null);
            // Execution after this point may continue on a different thread, so nothing here may
            // depend on the thread-static stopwatch.
            yield return 1;

            try
            {
                var result = socket.EndWrite<T>(ae.DequeueAsyncResult());
                ae.Result = result;
            }
            catch
            {
                this.perfController.ErrorsPerSecond.Increment();
                // Marking the socket dead makes ReleaseSocket replace it instead of returning a
                // broken connection to the pool.
                socket.Dead = true;
                throw;
            }
            finally
            {
                // Releasing in finally returns the semaphore slot on both success and failure.
                // Without it, each failure would permanently lower the node's capacity.
                this.serverPool.ReleaseSocket(socket);

                // An operation name outside the switch below throws from inside finally, which
                // would replace any exception already in flight.
                this.IncrementOperationPerformanceCounter(operation.Name);
            }
        }

        /// <summary>
        /// Ensures a cache key can be written as a single token of the memcached text protocol
        /// </summary>
        /// <param name="key">The cache key to check</param>
        private static void ValidateKey(string key)
        {
            // Null keys are not checked here, and they fail later during server lookup.
            if (key == null)
            {
                return;
            }

            foreach (char c in key)
            {
                // Any space, tab, CR, LF or control character would split or end the text protocol
                // command line.
                if (char.IsWhiteSpace(c) || char.IsControl(c))
                {
                    throw new ArgumentException("Cache keys must not contain whitespace or control characters", "operation");
                }
            }
        }

        /// <summary>
        /// Increments the correct performance counter
        /// </summary>
        /// <param name="operationName">Name of operation to act on</param>
        private void IncrementOperationPerformanceCounter(string operationName)
        {
            this.perfController.TotalCacheOperationsPerSecond.Increment();

            switch (operationName)
            {
                // Each case label must be one of the OperationNames constants. The counter
                // increment above already ran even when the default case throws.
                case OperationNames.Add:
                    this.perfController.AddsPerSecond.Increment();
                    break;

                case OperationNames.Append:
                    this.perfController.AppendsPerSecond.Increment();
                    break;

                case OperationNames.CheckAndSet:
                    this.perfController.CASPerSecond.Increment();
                    break;

                case OperationNames.Decrement:
                    this.perfController.DecrementsPerSecond.Increment();
                    break;

                case OperationNames.Delete:
                    this.perfController.DeletesPerSecond.Increment();
                    break;

                case OperationNames.Get:
                // Gets and Get both count as reads, and MultiGet has the same value as Gets, so it
                // is covered here as well.
                case OperationNames.Gets:
                    this.perfController.GetsPerSecond.Increment();
                    break;

                case OperationNames.Increment:
                    this.perfController.IncrementsPerSecond.Increment();
                    break;

                case OperationNames.Prepend:
                    this.perfController.PrependsPerSecond.Increment();
                    break;

                case OperationNames.Replace:
                    this.perfController.ReplacesPerSecond.Increment();
                    break;

                case OperationNames.Set:
                    this.perfController.SetsPerSecond.Increment();
                    break;

                default:
                    throw new InvalidOperationException(string.Format("Unknown operation:{0} - no performance counter available", operationName));
            }
        }
    }
}
