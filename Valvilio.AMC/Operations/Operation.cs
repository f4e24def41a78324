/*
 * Base for cache commands. It holds the key, flags, expiry and data, formats the text command line
 * in ToString, and splits a request into the send segments that ToPackageFormat returns for
 * ClientSocket to pass to BeginSend. IsReadKind and IsOneLine decide whether a data block follows
 * the line.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Valvilio.AMC.Operations
{
    public abstract class Operation
    {
        private static readonly byte[] CrLf = new[] {(byte) '\r', (byte) '\n'};
        protected const string Space = " ";

        protected Operation(string operationName)
        {
            this.Name = operationName;
        }

        public string Name { get; private set; }
        public string Key { get; set; }
        public TimeSpan Expiry { get; set; }
        public ushort Flags { get; set; }
        public byte[] Data { get; set; }
        public Boolean IsReadKind { get; set; }
        public Boolean IsOneLine { get; set; }

        /// <summary>
        /// The storage form is "Name Key Flags Seconds Bytes" plus CR LF, so key a, flags 0, a
        /// 60-second expiry and 5 data bytes give "Name a 0 60 5". The read form is "Name Key".
        /// Data must be set for the storage form because its length is written.
        /// </summary>
        public override string ToString()
        {
            if (String.IsNullOrEmpty(Key))
            {
                throw new InvalidOperationException("Key has not been set, cannot continue");
            }

            if (!IsReadKind)
            {
                if (Flags > 0)
                {
                    return Name + Space + Key + Space + Convert.ToString(Flags) + Space +
                           Convert.ToString(Expiry.TotalSeconds) + Space + Convert.ToString(Data.Length) + "\r\n";
                }
                else
                {
                    return Name + Space + Key + " " + Convert.ToString(Flags) + " " +
                           Convert.ToString(Expiry.TotalSeconds) + Space + Convert.ToString(Data.Length) + "\r\n";
                }
            }
            else
            {
                return Name + " " + Key + "\r\n";
            }
        }

        public List<ArraySegment<Byte>> ToPackageFormat()
        {

            var list = new List<ArraySegment<Byte>>
                           {
                               new ArraySegment<byte>(Encoding.ASCII.GetBytes(this.ToString()))
                           };
                               
            // Only multi-line storage commands get the raw data and a closing CR LF segment; the
            // CR LF segment wraps the one shared static array.
            if (!IsReadKind && !IsOneLine)
            {
                list.Add(new ArraySegment<Byte>(Data));
                list.Add(new ArraySegment<Byte>(CrLf));
            }

            return list;
        }
    }
}
