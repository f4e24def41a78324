/*
 * Tests the network layer under the client. The cases are sharding over two servers, dropping
 * hosts that don't resolve, socket renewal on two threads, disposing a pool twice, the timeout of
 * socket acquisition, and gets and sets over UDP. Some tests start their own memcached processes
 * and reach each one through a one-server pool from MemcachedServer.PoolClient, so every server
 * can be queried on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Valvilio.AMC.Configuration;
using Valvilio.AMC.Network;
using Xunit;

namespace Valvilio.AMC.Tests
{
    public class ServerPoolTests
    {
        [Fact]
        public void KeysAreShardedOverTheConfiguredServers()
        {
            using (new MemcachedServer(21221))
            using (new MemcachedServer(21222))
            {
                var client = new MemcachedClient(MemcachedServer.ReadConfiguration("amc.two-servers.config"));
                // All 20 keys must be readable through the two-server client, and each server must
                // hold at least one of them.
                var keys = Enumerable.Range(0, 20).Select(i => "shard." + i).ToList();
                foreach (var key in keys)
                {
                    Assert.True(client.EndSet<string>(client.BeginSet(new CacheItem<string> { CacheKey = key, Value = key }, null, null)));
                }

                foreach (var key in keys)
                {
                    Assert.Equal(key, client.EndGet<string>(client.BeginGet<string>(key, null, null)).Value);
                }

                // Each server is asked on its own. Their hits must add up to all 20 keys, so no
                // key is lost or stored on both.
                var first = CountHeldKeys(21221, keys);
                var second = CountHeldKeys(21222, keys);
                Assert.Equal(keys.Count, first + second);
                Assert.NotEqual(0, first);
                Assert.NotEqual(0, second);
            }
        }

        [Fact]
        public void AHostThatDoesNotResolveIsLeftOutOfTheServerList()
        {
            var configuration = new MemcachedClientConfiguration();
            // The .invalid domain is reserved and never resolves, so only the loopback entry is
            // left in the parsed list.
            configuration.MemcachedNodes.Add(new MemcachedServerNodeConfiguration { HostName = "nosuchhost.invalid", TcpPortNumber = 21221 });
            configuration.MemcachedNodes.Add(new MemcachedServerNodeConfiguration { HostName = "127.0.0.1", TcpPortNumber = 21222 });

            Assert.Equal(new[] { new KeyValuePair<IPAddress, int>(IPAddress.Loopback, 21222) }, new MemcachedConfigurationParser(configuration).MemcachedServerList);
        }

        [Fact]
        public void SocketsRenewedOnTwoThreadsAtOnceKeepTheNodesSocketList()
        {
            // No memcached is started in this test.
            var node = new MemcachedServerNode(IPAddress.Loopback, 21243, SocketType.Stream, ProtocolType.Tcp, 2, 0);
            var renew = new Action(() =>
            {
                for (var i = 0; i < 20000; i++)
                {
                    // Two tasks each take and renew a socket 20000 times at once. Afterwards the
                    // private allSockets list must hold exactly 2 distinct sockets.
                    node.RenewFailedSocket(node.AquireSocket(TimeSpan.FromSeconds(5)));
                }
            });

            Task.WaitAll(Task.Run(renew), Task.Run(renew));

            Assert.Equal(2, ((List<IClientSocket>)typeof(MemcachedServerNode).GetField("allSockets", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(node)).Distinct().Count());
            node.Dispose();
        }

        [Fact]
        public void DisposingAPoolTwiceEnds()
        {
            ServerPool pool;
            MemcachedServer.PoolClient(21243, SocketType.Stream, ProtocolType.Tcp, out pool);
            pool.Dispose();

            // The second Dispose runs on a task, so a hang fails the test after five seconds.
            Assert.True(Task.Run(() => pool.Dispose()).Wait(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void AquireSocketTimesOutWhenEverySocketIsTaken()
        {
            var pool = new ServerPool(MemcachedServer.ReadConfiguration("amc.config"));
            var timeout = TimeSpan.FromMilliseconds(200);
            // Two acquires succeed and neither socket is returned, so the third must throw
            // TimeoutException once its 200 ms timeout runs out.
            pool.AquireSocket(timeout, "taken");
            pool.AquireSocket(timeout, "taken");

            Assert.Throws<TimeoutException>(() => pool.AquireSocket(timeout, "taken"));
        }

        [Fact]
        public void GetsOverUdpReturnWholeValuesAndTheDefaultForAMissingKey()
        {
            // The value is long enough that memcached splits its UDP reply over several datagrams,
            // which the client must join.
            var longValue = new string('x', 3000);
            using (new MemcachedServer(21231, 21232))
            {
                ServerPool tcpPool, udpPool;
                var tcpClient = MemcachedServer.PoolClient(21231, SocketType.Stream, ProtocolType.Tcp, out tcpPool);
                // Values are stored over TCP first, because a set over UDP is refused, as the next
                // test shows.
                tcpClient.EndSet<string>(tcpClient.BeginSet(new CacheItem<string> { CacheKey = "udp.short", Value = "short" }, null, null));
                tcpClient.EndSet<string>(tcpClient.BeginSet(new CacheItem<string> { CacheKey = "udp.long", Value = longValue }, null, null));
                tcpPool.Dispose();

                var udpClient = MemcachedServer.PoolClient(21232, SocketType.Dgram, ProtocolType.Udp, out udpPool);
                using (udpPool)
                {
                    Assert.Equal("short", udpClient.EndGet<string>(udpClient.BeginGet<string>("udp.short", null, null)).Value);
                    Assert.Equal(longValue, udpClient.EndGet<string>(udpClient.BeginGet<string>("udp.long", null, null)).Value);
                    // A missing key gives a null value over UDP as well.
                    Assert.Null(udpClient.EndGet<string>(udpClient.BeginGet<string>("udp.missing", null, null)).Value);
                }
            }
        }

        [Fact]
        public void ASetOverUdpIsRefused()
        {
            using (new MemcachedServer(21231, 21232))
            {
                ServerPool udpPool;
                var udpClient = MemcachedServer.PoolClient(21232, SocketType.Dgram, ProtocolType.Udp, out udpPool);
                using (udpPool)
                {
                    // BeginSet still returns a result; the InvalidOperationException surfaces only
                    // at EndSet.
                    var result = udpClient.BeginSet(new CacheItem<string> { CacheKey = "udp.set", Value = "value" }, null, null);
                    Assert.Throws<InvalidOperationException>(() => udpClient.EndSet<string>(result));
                }
            }
        }

        private static int CountHeldKeys(int port, List<string> keys)
        {
            ServerPool pool;
            var client = MemcachedServer.PoolClient(port, SocketType.Stream, ProtocolType.Tcp, out pool);
            using (pool)
            {
                // Counts the hits among all the keys on this one server.
                return client.EndGetMultiple<string>(client.BeginGetMultiple<string>(keys, null, null)).Count(item => item.Value != null);
            }
        }
    }
}
