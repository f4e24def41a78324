namespace Valvilio.AMC.Network
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// Represents a memcached server (host) together with a collection (pool) of
    /// sockets that are used to communicate with the server.
    /// </summary>
    [DebuggerDisplay("IPAddress:{ServerAddress}, PortNo:{PortNumber}, ID:{ServerID}")]
    public class MemcachedServerNode : IMemcachedServerNode
    {
        /// <summary>
        /// The type of the socket (stream, dgram) to use
        /// </summary>
        private readonly SocketType socketType;

        /// <summary>
        /// The protocol to use when communicating
        /// </summary>
        private readonly ProtocolType protocol;

        /// <summary>
        /// The maximum number of sockets to this memcached host
        /// </summary>
        private readonly int maxSocketsPerServer;

        /// <summary>
        /// Contains all sockets belonging to this client
        /// </summary>
        private List<IClientSocket> allSockets;

        /// <summary>
        /// Initializes a new instance of the MemcachedServerNode class.
        /// </summary>
        /// <param name="serverAddress">IPAddress to the memcached server</param>
        /// <param name="portNumber">Port number where memcached is listening for incoming requests</param>
        /// <param name="socketType">The type of the socket (stream, dgram) to use</param>
        /// <param name="protocol">The protocol to use when communicating</param>
        /// <param name="maxSocketsPerServer">The maximum number of sockets to this memcached host</param>
        /// <param name="serverID">Our generated id</param>
        public MemcachedServerNode(IPAddress serverAddress, int portNumber, SocketType socketType, ProtocolType protocol, int maxSocketsPerServer, int serverID)
        {
            this.ServerAddress = serverAddress;
            this.ServerID = serverID;
            this.PortNumber = portNumber;

            this.socketType = socketType;
            this.protocol = protocol;
            this.maxSocketsPerServer = maxSocketsPerServer;

            // The semaphore count equals the number of pooled sockets. Every successful Wait has
            // to be matched by exactly one Release, or the count drifts away from the queue.
            this.WaitQueue = new SemaphoreSlim(maxSocketsPerServer);

            // The health-check socket is created separately from the pool, so it never takes up
            // one of the maxSocketsPerServer slots.
            this.InitializeSocketQueue();

            this.HealthCheckSocket = this.CreateClientSocket();
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is dead.
        /// </summary>
        /// <value>
        /// True if this instance is dead.
        /// </value>
        public bool IsDead { get; set; }

        /// <summary>
        /// Gets or sets the failed count.
        /// </summary>
        /// <value>
        /// Failed count.
        /// </value>
        public int FailedCount { get; set; }

        /// <summary>
        /// Gets IP-address to memcached server
        /// </summary>
        /// <value>
        /// Memcached IPAddress.
        /// </value>
        public IPAddress ServerAddress { get; private set; }

        /// <summary>
        /// Gets unique server identifier
        /// </summary>
        /// <value>
        /// Identifier of the server.
        /// </value>
        public int ServerID { get; set; }

        /// <summary>
        /// Gets or sets Memcached listening port number
        /// </summary>
        /// <value>
        /// Portnumber
        /// </value>
        public int PortNumber { get; private set; }

        /// <summary>
        /// Gets a ClientSocket instance that is intended to be used for healthchecks
        /// </summary>
        /// <value>
        /// Instance of the healthcheck socket
        /// </value>
        public IClientSocket HealthCheckSocket { get; private set; }

        /// <summary>
        /// Gets or sets a combined collection and semaphore (with LinkedList behind it) containing all free client sockets
        /// </summary>
        /// <value>
        /// The socket pool
        /// </value>
        private SocketQueue SocketPool { get; set; }

        /// <summary>
        /// Gets or sets the wait queue semaphore. Used to implement waiting for a free socket when maximum number
        /// of sockets are already in use at the time
        /// </summary>
        /// <value>
        /// The wait queue.
        /// </value>
        private SemaphoreSlim WaitQueue { get; set; }

        /// <summary>
        /// Dispose all sockets
        /// </summary>
        public void Dispose()
        {
            lock (this.allSockets)
            {
                this.allSockets.ForEach(cs => cs.Dispose());
            }

            this.HealthCheckSocket.Dispose();
        }

        /// <summary>
        /// Acquire a socket, if no socket is available, wait. If not succeeded in timeout, throw exception
        /// </summary>
        /// <param name="timeout">Maximum timeout span to wait for a free socket</param>
        /// <returns>A <see cref="ClientSocket"/> instance</returns>
        public IClientSocket AquireSocket(TimeSpan timeout)
        {
            // A negative timeout other than infinite makes Wait throw ArgumentOutOfRangeException.
            if (!this.WaitQueue.Wait(timeout))
            {
                throw new TimeoutException(string.Format("Timeout expired while waiting {0} ms for a free socket", timeout.TotalMilliseconds));
            }

            IClientSocket serverSocket;
            // Once the semaphore is entered, a socket should be queued, because release always
            // enqueues before it releases.
            if (!this.SocketPool.Dequeue(out serverSocket))
            {
                throw new InvalidOperationException("This should not happen, we have entered the semaphore, but too few sockets was available");
            }

            return serverSocket;
        }

        /// <summary>
        /// Release the socket, making it ready for being acquired by others
        /// </summary>
        /// <param name="socket"><see cref="ClientSocket"/> instance to release</param>
        public void ReleaseSocket(IClientSocket socket)
        {
            // The socket is enqueued before Release so that a waiter woken by the semaphore finds
            // a socket to dequeue.
            this.SocketPool.Enqueue(socket);
            this.WaitQueue.Release();
        }

        /// <summary>
        /// Replaces broken socket with a new, fresh one.
        /// </summary>
        /// <param name="socket">Instance of the broken socket</param>
        public void RenewFailedSocket(IClientSocket socket)
        {
            this.FailedCount++;

            // The broken socket is removed from allSockets so that Dispose does not dispose it a
            // second time, and so the list keeps maxSocketsPerServer entries.
            socket.Dispose();
            IClientSocket newSocket = this.CreateClientSocket();
            lock (this.allSockets)
            {
                this.allSockets.Remove(socket);
                this.allSockets.Add(newSocket);
            }

            // The new socket takes over the semaphore slot the failed one held. The order is
            // enqueue first, then Release, the same as in ReleaseSocket.
            this.SocketPool.Enqueue(newSocket);
            this.WaitQueue.Release();
        }

        /// <summary>
        /// Replaces the health-check socket after a failed check with a new, fresh one.
        /// </summary>
        public void RenewHealthCheckSocket()
        {
            this.HealthCheckSocket.Dispose();
            this.HealthCheckSocket = this.CreateClientSocket();
        }

        /// <summary>
        /// Create all ClientSockets for this server
        /// </summary>
        private void InitializeSocketQueue()
        {
            this.allSockets = new List<IClientSocket>();
            // A maxSocketsPerServer of zero creates no sockets and a semaphore of zero, so every
            // acquire waits until it times out.
            for (int socketCount = 0; socketCount < this.maxSocketsPerServer; socketCount++)
            {
                this.allSockets.Add(this.CreateClientSocket());
            }

            this.SocketPool = new SocketQueue(this.allSockets);
        }

        /// <summary>
        /// Create a client socket instance
        /// </summary>
        /// <returns>A <see cref="ClientSocket"/> containing a valid Socket instance</returns>
        private IClientSocket CreateClientSocket()
        {
            var endPoint = new IPEndPoint(this.ServerAddress, this.PortNumber);
            var socket = this.protocol == ProtocolType.Udp ? new UdpClientSocket(endPoint, this.socketType, this.protocol) : new ClientSocket(endPoint, this.socketType, this.protocol);

            // OwnerID is set to the server's ID so that ServerPool can send the socket back to
            // this node when it is released.
            socket.OwnerID = this.ServerID;
            return socket;
        }
    }
}
