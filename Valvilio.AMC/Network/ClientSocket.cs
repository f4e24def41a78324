/*
 * Socket subclass that runs one cache request per call as an iterator driven by the Wintellect
 * AsyncEnumerator: BeginWrite starts DoWrite, and EndWrite returns the OperationResponse that
 * DoWrite stores in ae.Result. DoWrite connects if needed, sends the operation's segments, then
 * reads into a buffer borrowed from a pool shared by every instance until the collected bytes end
 * in CR LF or the peer sends nothing. Subclasses override DoWrite to change the exchange on the
 * wire.
 */
using System;
using System.ServiceModel.Channels;
using Wintellect.Threading.AsyncProgModel;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.IO;
using Valvilio.AMC.Operations;

namespace Valvilio.AMC.Network
{
    public class ClientSocket : Socket, IClientSocket
    {
        #region Constants
        /// <summary>
        /// Size of each pooled receive buffer and of each BeginReceive request; the pool below is
        /// capped at TotalBufferSize bytes overall.
        /// </summary>
        private const int BufferSize = 10000;
        private const int TotalBufferSize = 1000000;
        #endregion

        protected readonly IPEndPoint IpEndPoint;

        /// <summary>
        /// Each call gets its own enumerator, so concurrent writes share no iteration state; pass
        /// the returned IAsyncResult to EndWrite with the same T, because the enumerator is
        /// recovered by its typed result.
        /// </summary>
        public IAsyncResult BeginWrite<T>(Operation operation, AsyncCallback asyncCallBack, object state)
        {
            var enumerator = new AsyncEnumerator<OperationResponse<T>>();
            return enumerator.BeginExecute(DoWrite(enumerator, operation), asyncCallBack, state);
        }

        public OperationResponse<T> EndWrite<T>(IAsyncResult result)
        {
            return AsyncEnumerator<OperationResponse<T>>.FromAsyncResult(result).EndExecute(result);
        }


        /// <summary>
        /// Accepts only datagram or stream sockets over UDP or TCP; any other value throws
        /// ArgumentException.
        /// </summary>
        public ClientSocket(IPEndPoint ipEndPoint, SocketType socketType, ProtocolType protocol)
            : base(ipEndPoint.AddressFamily, socketType, protocol)
        {
            this.IpEndPoint = ipEndPoint;

            if (socketType != SocketType.Dgram && socketType != SocketType.Stream)
            {
                throw new ArgumentException("Only SocketType.Dgram and SocketType.Stream is supported", "socketType");
            }

            if (protocol != ProtocolType.Udp && protocol != ProtocolType.Tcp)
            {
                throw new ArgumentException("Only .ProtocolType.Udp and ProtocolType.Tcp is supported", "protocol");
            }

            ConfigureSocket();

        }
        public Int32 OwnerID { get; set; }

        public Boolean Dead { get; set; }

        /// <summary>
        /// Each yield return 1 suspends until the single operation started with ae.End() completes;
        /// its IAsyncResult is then taken with DequeueAsyncResult before the matching End call.
        /// </summary>
        protected virtual IEnumerator<Int32> DoWrite<T>(AsyncEnumerator<OperationResponse<T>> ae, Operation operation)
        {
            if (!this.Connected)
            {
                this.BeginConnect(this.IpEndPoint, ae.End(), null);
                yield return 1;
                this.EndConnect(ae.DequeueAsyncResult());
            }

            // Assuming that TCP is the only thing used right now
            var array = operation.ToPackageFormat();
            // Sending the segment list passes the command line and, for storage operations, the
            // data block and CR LF in one call.
            this.BeginSend(array, SocketFlags.None, ae.End(), null);

            yield return 1;
            this.EndSend(ae.DequeueAsyncResult());

            // The finally block returns this buffer to the pool even if a receive throws or the
            // iteration is abandoned early.
            var serverResponseBuffer = BufferManager.TakeBuffer(BufferSize);

            try
            {
                this.BeginReceive(serverResponseBuffer, 0, BufferSize, SocketFlags.None, ae.End(), null);
                yield return 1;

                var received = this.EndReceive(ae.DequeueAsyncResult());
                // The initial capacity is twice the first read, so 600 bytes gives 1,200; the
                // stream grows beyond that as needed.
                var serverResponse = new MemoryStream(received*2);
                // A read of zero bytes means the peer closed, which ends the loop with whatever
                // was collected.
                while (received > 0)
                {
                    serverResponse.Write(serverResponseBuffer, 0, received);

                    //Check if we have not yet received the entire result from the server,
                    //which ends with CR LF however the reads split it
                    var response = serverResponse.GetBuffer();
                    // Only the last two collected bytes are checked, so a CR at the end of one
                    // read and an LF at the start of the next still count as complete.
                    if (!(serverResponse.Length >= 2 && response[serverResponse.Length - 2] == 13 && response[serverResponse.Length - 1] == 10))
                    {
                        this.BeginReceive(serverResponseBuffer, 0, BufferSize, SocketFlags.None, ae.End(), null);
                        yield return 1;

                        received = this.EndReceive(ae.DequeueAsyncResult());
                    }
                    else
                    {
                        break;
                    }
                }

                // Call "callback" with server response
                ae.Result = new OperationResponse<T>
                                {
                                    ServerResponse = serverResponse.ToArray(),
                                    CacheKey = operation.Key,
                                    CASValue = 0,
                                    OperationName = operation.Name
                                };
            }
            finally
            {
                BufferManager.ReturnBuffer(serverResponseBuffer);
            }
        }
        #region Private Fields
        /// <summary>
        /// One pool for all instances, created when the type loads; TakeBuffer may hand back a
        /// larger array, but every read asks for at most BufferSize bytes.
        /// </summary>
        private static readonly BufferManager BufferManager = BufferManager.CreateBufferManager(TotalBufferSize, BufferSize);
        #endregion

        #region Private Methods
        private void ConfigureSocket()
        {
            if (this.ProtocolType == ProtocolType.Tcp)
            {
                // Turns off Nagle's algorithm so short command lines are sent without waiting to
                // coalesce.
                this.NoDelay = true;
            }
            this.ReceiveBufferSize = 125 * 1000;
        }
        #endregion
    }
}
