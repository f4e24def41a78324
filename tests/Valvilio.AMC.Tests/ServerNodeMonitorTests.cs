/*
 * Checks how the node monitor brings dead nodes back. The first test marks a node dead by hand
 * while its server runs, and expects the monitor, checking every second, to clear IsDead within
 * five seconds and to stop cleanly. The second test starts with nothing listening on port 21242
 * and lets failed gets mark the pool's only node dead. It checks that the node stays dead while no
 * server answers. Then it starts memcached and expects the node revived with its failure count
 * reset.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Valvilio.AMC.Configuration;
using Valvilio.AMC.Network;
using Xunit;

namespace Valvilio.AMC.Tests
{
    public class ServerNodeMonitorTests
    {
        [Fact]
        public void TheMonitorRevivesANodeWhenItsServerAnswers()
        {
            using (new MemcachedServer(21241))
            {
                var running = new MemcachedServerNode(IPAddress.Loopback, 21241, SocketType.Stream, ProtocolType.Tcp, 1, 0) { IsDead = true };
                var monitor = new ServerNodeMonitor(new List<IMemcachedServerNode> { running }, new ServerNodeMonitorConfiguration { CheckInterval = TimeSpan.FromSeconds(1) });
                monitor.Start();

                Assert.True(SpinWait.SpinUntil(() => !running.IsDead, TimeSpan.FromSeconds(5)));
                // Stop runs on a task, so a Stop that hangs fails the test after five seconds
                // instead of blocking the run.
                Assert.True(Task.Run(() => monitor.Stop()).Wait(TimeSpan.FromSeconds(5)));
            }
        }

        [Fact]
        public void FailedOperationsLetThePoolsMonitorHoldANodeDeadUntilItsServerAnswers()
        {
            ServerPool pool;
            var client = MemcachedServer.PoolClient(21242, SocketType.Stream, ProtocolType.Tcp, out pool, new ServerNodeMonitorConfiguration { FailedThreshold = 1, CheckInterval = TimeSpan.FromSeconds(1) });
            using (pool)
            {
                // The pool's private servers list is read by reflection to reach its only node.
                var node = ((List<IMemcachedServerNode>)typeof(ServerPool).GetField("servers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pool))[0];

                for (var attempt = 0; attempt < 2; attempt++)
                {
                    Assert.ThrowsAny<Exception>(() => client.EndGet<string>(client.BeginGet<string>("key", null, null)));
                }

                Assert.True(SpinWait.SpinUntil(() => node.IsDead, TimeSpan.FromSeconds(5)));
                // 2.5 seconds spans at least two checks at the one-second interval, and none of
                // them may revive the node while no server listens.
                Thread.Sleep(2500);
                Assert.True(node.IsDead);

                using (new MemcachedServer(21242))
                {
                    Assert.True(SpinWait.SpinUntil(() => !node.IsDead, TimeSpan.FromSeconds(5)));
                    Assert.Equal(0, node.FailedCount);
                }
            }
        }
    }
}
