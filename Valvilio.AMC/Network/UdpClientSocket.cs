/*
 * UDP variant of ClientSocket for get requests that uses the memcached UDP frame. Each request
 * goes out as an 8-byte header plus the ASCII command, and the reply arrives as one or more
 * datagrams, each with its own header. The first datagram decoded sets how many are expected, and
 * DoWrite keeps receiving until that count is read. DecodeServerResponsePackage files each payload
 * by sequence number, and the payloads are joined in sequence order into the response.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Wintellect.Threading.AsyncProgModel;
using System.Collections.Generic;
using Valvilio.AMC.Operations;
using System.IO;
using System.Linq;

namespace Valvilio.AMC.Network
{
    public class UdpClientSocket : ClientSocket
    {
        public UdpClientSocket(IPEndPoint ipEndPoint, SocketType socketType, ProtocolType protocol)
            : base(ipEndPoint, socketType, protocol)
        {
        }

        protected override IEnumerator<int> DoWrite<T>(AsyncEnumerator<OperationResponse<T>> ae, Operation operation)
        {
            // Any operation other than a get throws before anything is sent.
            if (!operation.Name.Equals(OperationNames.Get))
            {
                throw new InvalidOperationException("Only GetOperations are allowed to use UDP sockets");
            }

            if (!Connected)
            {
                // A UDP connect only sets the default peer, and Mono's BeginConnect on a UDP socket
                // never calls its callback.
                Connect(IpEndPoint);
            }

            //It is currently a get operation used.
            //We need to build the package
            var body = Encoding.ASCII.GetBytes(operation.ToString());
            // Request ID 1, sequence 0 and a count of one datagram: every request is sent as a
            // single frame.
            var header = CreateFrameHeader(1, 0, 1);

            // Header and body leave together as one datagram through the segment list.
            var array = new[] { new ArraySegment<Byte>(header), new ArraySegment<Byte>(body) };
            BeginSend(array, SocketFlags.None, ae.End(), null);

            yield return 1;
            EndSend(ae.DequeueAsyncResult());


            // One 1,400-byte buffer is reused for every datagram of the reply, so each datagram is
            // decoded before the next receive overwrites it.
            var serverResponsePackage = new byte[1400];
            BeginReceive(serverResponsePackage, 0, 1400, SocketFlags.None, ae.End(), null);

            yield return 1;
            var received = EndReceive(ae.DequeueAsyncResult());

            // Stays null until the first datagram is decoded, which allocates it using that
            // datagram's total.
            byte[][] destinationArray = null;
            DecodeServerResponsePackage(serverResponsePackage, received, ref destinationArray);

            // Receives total minus one further datagrams; arrival order does not matter because
            // each payload goes to the slot for its sequence number.
            for (var datagram = 1; datagram < destinationArray.Length; datagram++)
            {
                BeginReceive(serverResponsePackage, 0, 1400, SocketFlags.None, ae.End(), null);
                yield return 1;

                received = EndReceive(ae.DequeueAsyncResult());
                DecodeServerResponsePackage(serverResponsePackage, received, ref destinationArray);
            }

            ae.Result = new OperationResponse<T>
                            {
                                ServerResponse = destinationArray.SelectMany(payload => payload).ToArray(),
                                CacheKey = operation.Key,
                                CASValue = 0,
                                OperationName = operation.Name
                            };
        }

        /// <summary>
        /// Builds the 8-byte frame header as four big-endian 16-bit fields: request ID, sequence
        /// number, datagram count and a zero reserved field.
        /// </summary>
        private static byte[] CreateFrameHeader(Int16 requestID, Int16 sequenceNumber, Int16 numberOfDataGrams)
        {
            var requestIDBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(requestID));
            var sequenceNumberBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(sequenceNumber));
            var numberOfDatagramsBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(numberOfDataGrams));
            var reservedBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)0));
            using (var memoryStream = new MemoryStream())
            {
                memoryStream.Write(requestIDBytes, 0, requestIDBytes.Length);
                memoryStream.Write(sequenceNumberBytes, 0, sequenceNumberBytes.Length);
                memoryStream.Write(numberOfDatagramsBytes, 0, numberOfDatagramsBytes.Length);
                memoryStream.Write(reservedBytes, 0, reservedBytes.Length);
                System.Diagnostics.Debug.WriteLine(string.Format("requestID={0} sequenceNumber={1} numberOfDataGrams={2}", requestID, sequenceNumber, numberOfDataGrams));

                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Allocates destinationArray from the header's total on first use and copies everything
        /// after the 8-byte header into the slot for the sequence number. For example, a 1,000-byte
        /// datagram with sequence 1 of 3 fills slot 1 with 992 bytes. Later datagrams' totals are
        /// not consulted, and a repeated sequence number overwrites its slot.
        /// </summary>
        private static void DecodeServerResponsePackage(byte[] serverPackage, int dataLength, ref byte[][] destinationArray)
        {
            // Rejects a buffer or datagram shorter than 13 bytes, and any length larger than the
            // buffer.
            if (serverPackage.Length < 13 || dataLength < 13 || dataLength > serverPackage.Length)
            {
                throw new NetworkException(string.Format("UDP package contains invalid size:{0} - 13 bytes is the smallest valid package size", dataLength));
            }

            var result = DecodeFrameHeader(serverPackage);
            //The order is switched.
            //It should be sequence number, short total numepr
            var total = result.Value;
            var sequenceNumber = result.Key;

            if (destinationArray == null)
            {
                if (total <= 0)
                {
                    throw new NetworkException(string.Format("UDP package contains invalid datagram total:{0}", total));
                }
                destinationArray = new byte[total][];
            }

            if (sequenceNumber < 0 || sequenceNumber >= destinationArray.Length)
            {
                throw new NetworkException(string.Format("UDP package contains invalid sequence number:{0} - total is {1}", sequenceNumber, destinationArray.Length));
            }

            //Should strip away the entire frame header.
            var localDataLength = dataLength - 8;
            destinationArray[sequenceNumber] = new byte[localDataLength];
            Array.Copy(serverPackage, 8, destinationArray[sequenceNumber], 0, localDataLength);
        }

        /// <summary>
        /// Reads the big-endian sequence number at offset 2 and the total at offset 4; the request
        /// ID at offset 0 is not read.
        /// </summary>
        private static KeyValuePair<Int16, Int16> DecodeFrameHeader(Byte[] serverPackage)
        {
            var seqNumber = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(serverPackage, 2));
            var total = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(serverPackage, 4));
            System.Diagnostics.Debug.WriteLine(string.Format("Sequence number = {0} total = {1}", seqNumber, total));
            
            return new KeyValuePair<Int16, Int16>(seqNumber, total);
        }
    }
}
