/*
 * A client connection that sends an Operation with the Begin/End pattern and yields a typed
 * OperationResponse. OwnerID and Dead are settable markers on the socket.
 */
using System;
using System.Net.Sockets;
using Valvilio.AMC.Operations;

namespace Valvilio.AMC.Network
{
    public interface IClientSocket : IDisposable
    {
        int OwnerID { get; set; }
       
        bool Dead { get; set; }

        IAsyncResult BeginWrite<T>(Operation operation, AsyncCallback asyncCallBack, object state);

        OperationResponse<T> EndWrite<T>(IAsyncResult result);
    }
}
