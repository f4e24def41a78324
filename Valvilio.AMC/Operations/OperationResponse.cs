/*
 * Raw server reply bytes returned with the key, operation name and CAS value; the generic subclass
 * adds only the type parameter used by BeginWrite and EndWrite.
 */
using System;

namespace Valvilio.AMC.Operations
{
    public class OperationResponse
    {

        public byte[] ServerResponse { get; set; }
        public UInt16 Flags { get; set; }
        public String CacheKey { get; set; }
        public UInt64 CASValue { get; set; }
        public Int32 DataLength { get; set; }
        public Int32 DataStart { get; set; }
        public String OperationName { get; set; }

    }

    public class OperationResponse<T> : OperationResponse
    {
    }
}
