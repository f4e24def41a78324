namespace Valvilio.AMC.Network
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using Configuration;
    using Operations;

    /// <summary>
    /// Provides interaction with the configured memcached servers, evaluates key/server mapping (sharding) and provides access to Socket instances
    /// </summary>
    public class ServerPool : IDisposable
    {
        /// <summary>
        /// Monitors the targeted memcached server nodes, connects on errors, etc.
        /// </summary>
        private readonly ServerNodeMonitor serverNodeMonitor;

        /// <summary>
        /// List with server addresses to connect to, these may in fact be host names
        /// </summary>
        private IList<KeyValuePair<IPAddress, int>> targetServers;

        /// <summary>
        /// Indicates the socket type to use when connecting to the memcached servers
        /// </summary>
        private SocketType socketType;

        /// <summary>
        /// Indicates the protocol to use when connecting to the memcached servers
        /// </summary>
        private ProtocolType protocol;

        /// <summary>
        /// Maximum number of simultaneous open sockets to any memcached server
        /// </summary>
        private int maxSocketsPerServer;

        /// <summary>
        /// List with the configured available memcached server nodes
        /// </summary>
        private List<IMemcachedServerNode> servers;

        /// <summary>
        /// Provides server location (distribute work based on a key)
        /// </summary>
        private ServerLocator serverLocator;

        /// <summary>
        /// Initializes a new instance of the ConnectionPool class.
        /// </summary>
        /// <param name="targetServers">A servername:port key value list containing servers to use</param>
        /// <param name="socketType">The type of the socket.</param>
        /// <param name="protocol">The protocol.</param>
        /// <param name="maxSocketsPerServer">The number of maximum sockets.</param>
        /// <param name="monitorConfiguration">The monitor configuration.</param>
        public ServerPool(IList<KeyValuePair<IPAddress, int>> targetServers, SocketType socketType, ProtocolType protocol, int maxSocketsPerServer, ServerNodeMonitorConfiguration monitorConfiguration)
        {
            // The list order fixes each server's ID, and the locator and socket owner IDs depend
            // on that order, so reordering entries remaps keys to servers.
            this.targetServers = targetServers;
            this.socketType = socketType;
            this.protocol = protocol;
            this.maxSocketsPerServer = maxSocketsPerServer;

            // The monitor is built over this.servers, so the pool has to be initialized first or
            // the monitor would receive a null list.
            this.InitPool();

            this.serverNodeMonitor = new ServerNodeMonitor(this.servers, monitorConfiguration);
            this.serverNodeMonitor.Start();
        }

        /// <summary>
        /// This overload starts no ServerNodeMonitor, so Dispose finds a null monitor and skips
        /// stopping it.
        /// </summary>
        public ServerPool(MemcachedClientConfiguration configuration)
        {
            // Settings must be copied into the fields before InitPool reads them.
            this.ConfigurePool(configuration);
            this.InitPool();
        }

        /// <summary>
        /// Aquire a clientsocket that is free to take work
        /// </summary>
        /// <param name="timeout">Maximum amount of time to wait for a free socket</param>
        /// <param name="cacheKey">A cache key</param>
        /// <returns>
        /// Returns a <see cref="ClientSocket"/> that can accept work
        /// </returns>
        public IClientSocket AquireSocket(TimeSpan timeout, string cacheKey)
        {
            // The same key always maps to the same node for a given server list, so a value stored
            // through one call can be read back through another.
            IMemcachedServerNode mcnode = this.serverLocator.LocateServer(cacheKey);
            // This blocks up to the timeout while the node has no free socket, and throws
            // TimeoutException when none frees up.
            return mcnode.AquireSocket(timeout);
        }

        /// <summary>
        /// Releases the socket so that it becomes available for other consumers
        /// </summary>
        /// <param name="socket">A <see cref="ClientSocket"/> instance to release</param>
        public void ReleaseSocket(IClientSocket socket)
        {
            if (socket == null)
            {
                throw new ArgumentNullException("socket");
            }

            // Owner IDs are list indexes from InitPool, so valid IDs run from 0 to Count - 1. With
            // three servers, an ID of 3 or more is rejected here.
            int maxID = this.servers.Count - 1;
            if (maxID < socket.OwnerID)
            {
                throw new InvalidOperationException(string.Format("Invalid socket server ID: {0}, maximum should be: {1}", socket.OwnerID, maxID));
            }

            // Negative owner IDs pass the check above and make the indexer throw
            // ArgumentOutOfRangeException.
            IMemcachedServerNode mcnode = this.servers[socket.OwnerID];

            // A dead socket is replaced instead of being returned to the pool. Both branches
            // release one semaphore slot, so the node's capacity stays the same.
            if (socket.Dead)
            {
                mcnode.RenewFailedSocket(socket);
            }
            else
            {
                mcnode.ReleaseSocket(socket);
            }
        }

        /// <summary>
        /// Dispose all server nodes and sockets
        /// </summary>
        public void Dispose()
        {
            // The monitor is null when the configuration constructor was used.
            if (this.serverNodeMonitor != null)
            {
                this.serverNodeMonitor.Stop();
            }

            this.servers.ForEach(s => s.Dispose());
        }

        /// <summary>
        /// Create as many ServerSockets as required per memcached server
        /// </summary>
        private void InitPool()
        {
            this.servers = new List<IMemcachedServerNode>();

            // IDs start at 0 and increase by one per entry, matching the list index that
            // ReleaseSocket uses for lookup.
            int serverID = 0;
            foreach (KeyValuePair<IPAddress, int> targetServer in this.targetServers)
            {
                IPAddress ipAddress = targetServer.Key;
                int port = targetServer.Value;
                // Each node opens maxSocketsPerServer sockets plus one health-check socket when it
                // is constructed.
                MemcachedServerNode serverNode = new MemcachedServerNode(ipAddress, port, this.socketType, this.protocol, this.maxSocketsPerServer, serverID);
                this.servers.Add(serverNode);
                serverID++;
            }

            // The locator is rebuilt over the final list, so it sees every node that was added
            // above.
            this.serverLocator = new ServerLocator(this.servers);
        }

        private void ConfigurePool(MemcachedClientConfiguration configuration)
        {
            MemcachedConfigurationParser parser = new MemcachedConfigurationParser(configuration);
            // The parser resolves host names each time this is read, and it drops hosts that
            // resolve to no address, so later IDs shift down.
            this.targetServers = parser.MemcachedServerList;
            // The configuration path always uses stream sockets over TCP, so those settings are
            // not read from the configuration.
            this.socketType = System.Net.Sockets.SocketType.Stream;
            this.protocol = System.Net.Sockets.ProtocolType.Tcp;
            this.maxSocketsPerServer = parser.MaxSocketsPerServer;
        }
    }
}
