using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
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
                var down = new MemcachedServerNode(IPAddress.Loopback, 21242, SocketType.Stream, ProtocolType.Tcp, 1, 1) { IsDead = true };
                var monitor = new ServerNodeMonitor(new List<IMemcachedServerNode> { running, down }, new ServerNodeMonitorConfiguration { CheckInterval = TimeSpan.FromSeconds(1) });
                monitor.Start();

                Assert.True(SpinWait.SpinUntil(() => !running.IsDead, TimeSpan.FromSeconds(5)));
                Assert.True(down.IsDead);

                Thread.Sleep(2500);
                Assert.True(down.IsDead);

                using (new MemcachedServer(21242))
                {
                    Assert.True(SpinWait.SpinUntil(() => !down.IsDead, TimeSpan.FromSeconds(5)));
                    Assert.True(Task.Run(() => monitor.Stop()).Wait(TimeSpan.FromSeconds(5)));
                }
            }
        }
    }
}
