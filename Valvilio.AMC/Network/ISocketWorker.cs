/*
 * Runs an Operation over a socket with the Begin/End asynchronous pattern and returns the server's
 * reply as an OperationResponse<T>.
 */
using System;
using System.Net.Sockets;
using Valvilio.AMC.Operations;

namespace Valvilio.AMC.Network
{ 
	/// <summary>
	/// Interface for socket worker
	/// </summary>
	public interface ISocketWorker : IDisposable
    {
        IAsyncResult BeginSocketOperation<T>(Operation operation, AsyncCallback callback, object state);

        OperationResponse<T> EndSocketOperation<T>(IAsyncResult asyncResult);
    }
};
