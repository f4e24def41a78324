/*
 * Turns raw memcached reply bytes into results. IsSuccess decides success by operation name,
 * either by parsing a VALUE header for reads or by comparing the whole reply text for writes.
 * DecodeResponse returns default(T) for a bare END reply. Otherwise it parses the header with
 * EnrichOperationResponse and deserializes the payload slice through the shared ItemSerializer,
 * using the flags from the header. Counter replies take the separate DecodeUlongResponse path.
 * Parsed header fields are written back onto the response, so later calls reuse them.
 */
using System;
using System.IO;
using System.Text;
using Valvilio.AMC.Serialization;

namespace Valvilio.AMC.Operations
{
    /// <summary>
    /// Encapsulates the logic required to decode
    /// memcached server responses for a given operation
    /// </summary>
    public class OperationResponseDecoder
    {
        /// <summary>
        /// This equals the numeric TypeCode.String that ItemSerializer writes for strings, so
        /// status replies go through its UTF-8 branch.
        /// </summary>
        internal const ushort StringFlag = (ushort)TypeCode.String;
        private static readonly ItemSerializer ItemSerializer = new ItemSerializer();

        /// <summary>
        /// A reply of only END gives default(T): null for reference types and 0 for numbers.
        /// </summary>
        public static T DecodeResponse<T>(OperationResponse<T> serverResponse)
        {
            if (IsEmpty(serverResponse))
                return default(T);

            return Decode(serverResponse);
        }

        /// <summary>
        /// Returns true if the server found and read the OperationResponse.ServerResponse value
        /// or returns false if the server failed to find the item in the cache or if OperationResponse.ServerResponse is empty
        /// </summary>
        /// <param name="response"></param>
        public static bool IsSuccess(OperationResponse response)
        {
            switch (response.OperationName)
            {
                case OperationNames.Get:
                case OperationNames.Gets:
                    if (IsEmpty(response))
                        return false;
                    EnrichOperationResponse(response);
                    // A hit is a parsed header declaring more than zero bytes, so a stored
                    // zero-length value also reports false.
                    return response.DataLength > 0;

                //Write Operations
                case OperationNames.CheckAndSet:
                case OperationNames.Add:
                case OperationNames.Replace:
                case OperationNames.Append:
                case OperationNames.Prepend:
                case OperationNames.Set:
                    // The whole reply, CRLF included, must match exactly. Any other reply, such as
                    // NOT_STORED, gives false.
                    return DecodeStringResponse(response).Equals("STORED\r\n", StringComparison.Ordinal);
                case OperationNames.Delete:
                    return DecodeStringResponse(response).Equals("DELETED\r\n", StringComparison.Ordinal);
                case OperationNames.FlushAll:
                    return DecodeStringResponse(response).Equals("OK\r\n", StringComparison.Ordinal);

                //Utility Operations
                case OperationNames.Stats:
                    return DecodeStringResponse(response).StartsWith("STAT", StringComparison.Ordinal);

                default:
                    // Any name not listed, including Increment and Decrement, reaches this branch
                    // and throws.
                    throw new InvalidOperationException(string.Format("Unknown command: {0} found", response.OperationName));
            }
        }

        public static ulong DecodeUlongResponse(OperationResponse<ulong> serverResponse)
        {
            ulong result;
            // The last two bytes (the CRLF) are dropped before parsing. A reply shorter than two
            // bytes makes GetString throw.
            var response = Encoding.UTF8.GetString(serverResponse.ServerResponse, 0, serverResponse.ServerResponse.Length - 2);

            // For example, "42\r\n" gives 42, while a non-numeric reply gives 0, so 0 stands both
            // for a real zero and for a failure.
            return ulong.TryParse(response, out result) ? result : 0;
        }

        private static string DecodeStringResponse(OperationResponse response)
        {
            return (string)ItemSerializer.Deserialize(StringFlag, response.ServerResponse, 0, response.ServerResponse.Length);
        }

        private static T Decode<T>(OperationResponse<T> serverResponse)
        {
            if (serverResponse.OperationName == OperationNames.Increment || serverResponse.OperationName == OperationNames.Decrement)
                throw new InvalidOperationException("Cannot use Decode<T> with simple commands, use DecodeUlongResponse instead");

            EnrichOperationResponse(serverResponse);

            // The header's flags choose the deserializer, and only the payload slice is passed on,
            // which excludes the header and the trailing CRLF and END.
            return (T)ItemSerializer.Deserialize(serverResponse.Flags, serverResponse.ServerResponse, serverResponse.DataStart, serverResponse.DataLength);
        }

        /// <summary>
        /// Parses the first line, "VALUE key flags bytes" plus an optional CAS field. Example:
        /// "VALUE k 5 3 9" gives CacheKey k, Flags 5, DataLength 3, DataStart 13 + 2 = 15 and
        /// CASValue 9.
        /// </summary>
        private static void EnrichOperationResponse(OperationResponse response)
        {
            if (response.OperationName == OperationNames.Increment ||
                response.OperationName == OperationNames.Decrement)
                return;

            // already been enriched;
            if (response.DataStart > 0)
                return;

            using (var memoryStream = new MemoryStream(response.ServerResponse))
            {
                using (var streamReader = new StreamReader(memoryStream))
                {
                    string actualResultsLine = streamReader.ReadLine();
                    string[] valuesArray = actualResultsLine.Split(' ');

                    response.CacheKey = valuesArray[1];
                    response.Flags = ushort.Parse(valuesArray[2]);
                    response.DataLength = int.Parse(valuesArray[3]);
                    response.DataStart = actualResultsLine.Length + 2;

                    if (valuesArray.Length == 5)
                        response.CASValue = ulong.Parse(valuesArray[4]);
                }
            }
        }

        /// <summary>
        /// A reply counts as empty only when it is exactly the five bytes of the END line, compared
        /// byte by byte. Any other length returns false at once.
        /// </summary>
        private static bool IsEmpty(OperationResponse response)
        {
            if (response.ServerResponse.Length != 5) //Length of "END\r\n"
                return false;

            return response.ServerResponse[0] == 69 && response.ServerResponse[1] == 78 && response.ServerResponse[2] == 68 && response.ServerResponse[3] == 13 && response.ServerResponse[4] == 10;
        }
    }
}
