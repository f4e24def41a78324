/*
 * Converts cache values to bytes and back. Serialize writes the bytes to Operation.Data and a type
 * tag to Operation.Flags. Deserialize reads a payload slice back according to that tag. Tags are
 * the numeric TypeCode for strings, DateTime and the fixed-size primitives, 0xffff for byte arrays
 * stored as-is, 0 for null, and TypeCode.Object for anything written with BinaryFormatter.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace Valvilio.AMC.Serialization
{
    /// <summary>
    /// Responsible for serializing/deserializing CacheItems
    /// </summary>
    public class ItemSerializer
    {
        /// <summary>
        /// Marks byte[] payloads that were stored untouched.
        /// </summary>
        private const ushort RawFlag = 0xffff;

        /// <summary>
        /// A single shared zero-length array serves as the payload for every null value.
        /// </summary>
        private static readonly byte[] EmptyArray = new byte[0];

        /// <summary>
        /// The declared type, not the runtime type, selects the encoding, apart from the byte[]
        /// check. Example: typeof(int) with 5 gives Flags 9 (TypeCode.Int32) and 4 bytes from
        /// BitConverter in the machine's byte order.
        /// </summary>
        public void Serialize(Type type, object objectToSerialize, Operations.Operation serializeTo)
        {
            if (serializeTo == null)
                throw new ArgumentNullException("serializeTo");

            // Null is stored as no bytes with flag 0, which Deserialize turns back into null.
            if (objectToSerialize == null)
            {
                serializeTo.Data = EmptyArray;
                serializeTo.Flags = (ushort)TypeCode.Empty;
                return;
            }

            // Checked before the type code, so byte arrays bypass BinaryFormatter whatever type
            // was passed.
            if (objectToSerialize is byte[])
            {
                serializeTo.Data = (byte[])objectToSerialize;
                serializeTo.Flags = RawFlag;
                return;
            }

            // Each cast below unboxes, so a boxed value whose type differs from the declared type,
            // such as a long passed with typeof(int), throws InvalidCastException.
            var objectTypeCode = Type.GetTypeCode(type);
            serializeTo.Flags = (ushort)objectTypeCode;

            switch (objectTypeCode)
            {
                // Type.GetTypeCode returns Empty for a null type, which stores no bytes.
                case TypeCode.Empty:
                    serializeTo.Data = EmptyArray;
                    return;
                case TypeCode.String:
                    serializeTo.Data = Encoding.UTF8.GetBytes((string)objectToSerialize);
                    return;
                case TypeCode.Boolean:
                    serializeTo.Data = BitConverter.GetBytes((bool)objectToSerialize);
                    return;
                case TypeCode.Int16:
                    serializeTo.Data = BitConverter.GetBytes((short)objectToSerialize);
                    return;
                case TypeCode.Int32:
                    serializeTo.Data = BitConverter.GetBytes((int)objectToSerialize);
                    return;
                case TypeCode.Int64:
                    serializeTo.Data = BitConverter.GetBytes((long)objectToSerialize);
                    return;
                case TypeCode.UInt16:
                    serializeTo.Data = BitConverter.GetBytes((ushort)objectToSerialize);
                    return;
                case TypeCode.UInt32:
                    serializeTo.Data = BitConverter.GetBytes((uint)objectToSerialize);
                    return;
                case TypeCode.UInt64:
                    serializeTo.Data = BitConverter.GetBytes((ulong)objectToSerialize);
                    return;
                case TypeCode.Char:
                    serializeTo.Data = BitConverter.GetBytes((char)objectToSerialize);
                    return;
                case TypeCode.DateTime:
                    // ToBinary packs the ticks together with the DateTimeKind, and Deserialize
                    // restores both through FromBinary.
                    serializeTo.Data = BitConverter.GetBytes(((DateTime)objectToSerialize).ToBinary());
                    return;
                case TypeCode.Double:
                    serializeTo.Data = BitConverter.GetBytes((double)objectToSerialize);
                    return;
                case TypeCode.Single:
                    serializeTo.Data = BitConverter.GetBytes((float)objectToSerialize);
                    return;
                default:
                    //Handles Byte, DBNull, Object, SByte, Decimal
                using (var stream = new MemoryStream())
                {
                    new BinaryFormatter().Serialize(stream, objectToSerialize);
                    // The flag is overwritten, so a decimal or byte value is tagged as
                    // TypeCode.Object and read back through the formatter branch.
                    serializeTo.Flags = (ushort)TypeCode.Object;
                    serializeTo.Data = stream.ToArray();
                }
                return;
            }
        }

        /// <summary>
        /// Index and length locate the payload inside a larger buffer, as the response decoder
        /// passes them. Fixed-size types read only from index onward and ignore length;
        /// BitConverter throws if too few bytes remain.
        /// </summary>
        public object Deserialize(ushort flag, byte[] data, int index, int length)
        {
            if (flag == RawFlag) //-1 is a sentinel value that means we did not name the flag in the first place
            {
                // The copy keeps the returned array separate from the buffer the payload was
                // sliced from.
                var raw = new byte[length];
                Buffer.BlockCopy(data, index, raw, 0, length);
                return raw;
            }

            var typeCode = (TypeCode)flag;

            if (typeCode == TypeCode.Empty)
                return null;
            
            object result;
            switch (typeCode)
            {
                case TypeCode.String:
                    return Encoding.UTF8.GetString(data, index, length);
                case TypeCode.Boolean:
                    return BitConverter.ToBoolean(data, index);
                case TypeCode.Int16:
                    return BitConverter.ToInt16(data, index);
                case TypeCode.Int32:
                    return BitConverter.ToInt32(data, index);
                case TypeCode.Int64:
                    return BitConverter.ToInt64(data, index);
                case TypeCode.UInt16:
                    return BitConverter.ToUInt16(data, index);
                case TypeCode.UInt32:
                    return BitConverter.ToUInt32(data, index);
                case TypeCode.UInt64:
                    return BitConverter.ToUInt64(data, index);
                case TypeCode.Char:
                    return BitConverter.ToChar(data, index);
                case TypeCode.DateTime:
                    return DateTime.FromBinary(BitConverter.ToInt64(data, index));
                case TypeCode.Double:
                    return BitConverter.ToDouble(data, index);
                case TypeCode.Single:
                    return BitConverter.ToSingle(data, index);
                case TypeCode.Object:
                    using (var stream = new MemoryStream(data, index, length))
                    {
                        result = new BinaryFormatter().Deserialize(stream);
                    }
                    break;   
                default:
                    // Tags this class never writes, such as the numeric Decimal code, end up here.
                    throw new InvalidOperationException("Invalid TypeCode was returned: " + typeCode);
            }

            return result;
        }
    }
}
