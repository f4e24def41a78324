/*
 * Runs a real memcached process on loopback for a test or fixture, and builds clients for it. The
 * constructor starts the process and polls its TCP port until a connection is accepted, so
 * commands can be sent as soon as it returns. Dispose kills the process and waits for it to exit.
 * ReadConfiguration loads the client section from a file beside the test assembly, and PoolClient
 * builds a client over a one-server pool with a chosen socket type. The assembly attribute turns
 * off parallel test runs, so tests that reuse a port or the counter category never overlap.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Valvilio.AMC.Configuration;
using Valvilio.AMC.Network;
using Valvilio.AMC.PerformanceCounters;
using PerformanceCounterInstaller = Valvilio.AMC.PerformanceCounters.PerformanceCounterInstaller;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valvilio.AMC.Tests
{
    /// <summary>
    /// A memcached process on 127.0.0.1, started for a test and stopped when disposed.
    /// </summary>
    internal sealed class MemcachedServer : IDisposable
    {
        private readonly Process process;

        static MemcachedServer()
        {
            // On Mono the category lives only in the process that installs it.
            new PerformanceCounterInstaller().Install();
        }

        public MemcachedServer(int port, int udpPort = 0)
        {
            // -u root lets memcached start when the tests run as root, which it otherwise refuses.
            // -U sets the UDP port, and the default 0 leaves UDP off.
            this.process = Process.Start(new ProcessStartInfo("memcached", string.Format("-u root -l 127.0.0.1 -p {0} -U {1}", port, udpPort)) { UseShellExecute = false });
            // There are up to 51 attempts, 100 ms apart, about 5 seconds in all. The filter stops
            // catching at attempt 50, so that attempt's SocketException reaches the caller.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (var probe = new TcpClient())
                    {
                        probe.Connect(IPAddress.Loopback, port);
                        return;
                    }
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static MemcachedClientConfiguration ReadConfiguration(string fileName)
        {
            // The file is looked up in the assembly's base directory, not in the working
            // directory.
            var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName) };
            return (MemcachedClientConfiguration)ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).GetSection("valvilio.amc");
        }

        /// <summary>
        /// A client over a pool of one server, made with the pool's server-list constructor; dispose the pool.
        /// </summary>
        public static MemcachedClient PoolClient(int port, SocketType socketType, ProtocolType protocol, out ServerPool pool, ServerNodeMonitorConfiguration monitorConfiguration = null)
        {
            var servers = new List<KeyValuePair<IPAddress, int>> { new KeyValuePair<IPAddress, int>(IPAddress.Loopback, port) };
            // A null monitor configuration is replaced by a default one.
            pool = new ServerPool(servers, socketType, protocol, 2, monitorConfiguration ?? new ServerNodeMonitorConfiguration());
            return new MemcachedClient(new SocketWorker(pool, TimeSpan.FromSeconds(5)));
        }

        public void Dispose()
        {
            // The process is killed and then waited for, so the port is free before another test
            // starts a server on it.
            this.process.Kill();
            this.process.WaitForExit();
        }
    }
}
