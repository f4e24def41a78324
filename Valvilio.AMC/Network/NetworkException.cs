/*
 * Exception for malformed network data; UdpClientSocket throws it for bad datagram sizes, totals
 * or sequence numbers, and it keeps the standard serializable constructor set.
 */
using System;
using System.Runtime.Serialization;

namespace Valvilio.AMC.Network
{
    [Serializable]
    public class NetworkException : Exception
    {
        public NetworkException()
        {
        }

        public NetworkException(string message) : base(message)
        {
        }

        public NetworkException(string message, Exception inner) : base(message, inner)
        {
        }

        protected NetworkException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
