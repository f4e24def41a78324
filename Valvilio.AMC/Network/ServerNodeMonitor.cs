/*
 * Runs a background thread that repeatedly probes server nodes marked dead or over the failure
 * threshold. Each probe sends a get for the key "health" on the node's HealthCheckSocket. A reply
 * clears the node's failure state; an exception marks it dead and renews that socket. Start
 * launches the thread, and BeginStop/EndStop or the blocking Stop end it. They share quitEvent,
 * which both wakes the sleeping loop and is checked between probes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Valvilio.AMC.Configuration;
using Valvilio.AMC.Operations;
using Wintellect.Threading.AsyncProgModel;

namespace Valvilio.AMC.Network
{
    public class ServerNodeMonitor
    {
        private readonly List<IMemcachedServerNode> servers;

        private readonly int failedCountThreshold;
        private readonly int serverNodeHealthCheckIntervalInSeconds;
        private readonly ManualResetEvent quitEvent = new ManualResetEvent(false);
        private Thread runThread;

        public ServerNodeMonitor(List<IMemcachedServerNode> servers, ServerNodeMonitorConfiguration configuration)
        {
            this.servers = servers;

            this.failedCountThreshold = configuration.FailedThreshold;
            // The cast drops fractions, so a CheckInterval of 2.7 seconds becomes a 2-second wait
            // (2000 ms) between passes.
            this.serverNodeHealthCheckIntervalInSeconds = (int)configuration.CheckInterval.TotalSeconds;
        }

        public void Start()
        {
            // A second Start while runThread is still set throws rather than launching a second
            // loop.
            if (runThread != null)
                throw new InvalidOperationException("Monitor thread already active");

            runThread = new Thread(RunMonitoring);
            runThread.Start();
        }

        public void Stop()
        {
            // Stop is a blocking wrapper: the callback calls EndStop and then sets evt, so Stop
            // returns only after the monitor thread has exited.
            var evt = new ManualResetEvent(false);
            BeginStop(
                delegate(IAsyncResult ar)
                    {
                        EndStop(ar);
                        ((ManualResetEvent)ar.AsyncState).Set();
                    }, evt);

            evt.WaitOne();
        }

        public IAsyncResult BeginStop(AsyncCallback callback, object state)
        {
            // Setting quitEvent first wakes the loop from its interval wait, so the join below
            // does not sit out a full interval.
            quitEvent.Set();
            
            var asyncResult = new AsyncResult(callback, state, this);
            // The join runs on its own thread so BeginStop returns at once. If Start was never
            // called, runThread is null and the result completes immediately.
            new Thread(() =>
                           {
                               if (runThread != null)
                                   runThread.Join();
                               // Completes the Wintellect AsyncResult with no exception and
                               // completedSynchronously false, which invokes the callback.
                               asyncResult.SetAsCompleted(null, false);
                           }).Start();

            return asyncResult;
        }

        public void EndStop(IAsyncResult asyncResult)
        {
            // EndStop does not wait itself. It assumes the IAsyncResult has completed, as it has
            // when it is called from the callback.
            runThread = null;
        }

        private void RunMonitoring()
        {
            // The loop sleeps on quitEvent for the interval, so a stop request ends the wait early
            // instead of after the full period.
            do
            {
                // ToList takes a snapshot each pass. The comparison is strict: with a threshold of
                // 3, a node with 4 failures is probed but one with 3 is not, unless it is dead.
                var serverNodeWithErrors = servers.Where(s => s.FailedCount > failedCountThreshold || s.IsDead).ToList();

                foreach (var serverNodeWithError in serverNodeWithErrors)
                {
                    // Any reply that EndWrite returns without throwing counts as healthy, whether
                    // or not the "health" key exists.
                    var healthCheckOperation = new GetOperation { Key = "health" };

                    var evt = new ManualResetEvent(false);
                    // The lambda captures this copy, so the callback always works on the node
                    // being probed in this iteration.
                    var node = serverNodeWithError;

                    // Although the write is asynchronous, the thread blocks on evt below, so nodes
                    // are probed one at a time.
                    serverNodeWithError.HealthCheckSocket.BeginWrite<int>(healthCheckOperation,
                        ar =>
                            {
                                try
                                {
                                    node.HealthCheckSocket.EndWrite<int>(ar);
                                    node.IsDead = false;
                                    node.FailedCount = 0;
                                }
                                catch (Exception e)
                                {
                                    // On failure, the node is marked dead and its health-check
                                    // socket is replaced, so the next pass probes over a fresh
                                    // socket.
                                    Console.WriteLine(e);
                                    node.IsDead = true;
                                    node.RenewHealthCheckSocket();
                                }
                                finally
                                {
                                    // Setting evt in finally releases the wait below on success
                                    // and on failure alike.
                                    evt.Set();
                                }
                            }, evt);

                    evt.WaitOne();
                    evt.Close();

                    // Checking quitEvent with a 1 ms wait between probes lets a stop request skip
                    // the remaining nodes of this pass.
                    if (quitEvent.WaitOne(1))
                        break;
                }
            } while (!quitEvent.WaitOne(serverNodeHealthCheckIntervalInSeconds * 1000));
        }
    }
}
