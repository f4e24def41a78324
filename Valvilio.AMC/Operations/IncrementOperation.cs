/*
 * Increment command sent as one line, "Name Key Data" plus CR LF; IsOneLine keeps the data block
 * out of the segments.
 */
using System;

namespace Valvilio.AMC.Operations
{
    public class IncrementOperation : Operation
    {
        public IncrementOperation() : base(OperationNames.Increment)
        {
            this.IsOneLine = true;
        }
        public UInt64 Data { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1} {2}\r\n", Name, Key, Data);
        }
    }
}
