/*
 * A memcached server endpoint with health state in IsDead and FailedCount. Its socket pool is used
 * through AquireSocket and ReleaseSocket. It also has a separate health-check socket, which
 * ServerNodeMonitor renews after a failed probe.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Valvilio.AMC.Configuration;

namespace Valvilio.AMC.Network
{ 
    public interface IMemcachedServerNode : IDisposable 
    {
        bool IsDead { get; set; }
        int FailedCount { get; set; }
        IPAddress ServerAddress { get; }
        int ServerID { get; set; }
        int PortNumber { get; }
        IClientSocket HealthCheckSocket { get; }

        IClientSocket AquireSocket(TimeSpan timeout);

        void ReleaseSocket(IClientSocket socket);

        void RenewFailedSocket(IClientSocket socket);

        void RenewHealthCheckSocket();
    }
};
