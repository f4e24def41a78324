/*
 * A check-and-set command: an Operation carrying the compare-and-swap token that ToString writes
 * as the last field of the request header.
 */
using System;

namespace Valvilio.AMC.Operations
{
    public class CASOperation : Operation
    {
        public CASOperation()
            : base(OperationNames.CheckAndSet)
        {
        }

        public ulong CasValue { get; set; }

        public override string ToString()
        {
            // A CasValue of 0 counts as unset and throws, as does an empty key.
            if (CasValue == 0)
                throw new InvalidOperationException("CASValue not set, cannot continue");

            if (string.IsNullOrEmpty(Key))
                throw new InvalidOperationException("Key has not been set, cannot continue");

            // Example: Key "k", Flags 0, a 60-second Expiry and 3 data bytes with CasValue 7 give
            // Name followed by " k 0 60 3 7\r\n". A fractional expiry such as 1.5 seconds is
            // written as "1.5".
            return Name + " " +
                Key + " " +
                Convert.ToString(Flags) + " " +
                Convert.ToString(Expiry.TotalSeconds) + " " +
                Convert.ToString(Data.Length) + " " +
                Convert.ToString(CasValue) + "\r\n";
        }
    }
}
