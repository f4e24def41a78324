/*
 * Computes a 32-bit hash of a byte array with a three-word add-and-mix scheme. ComputeHash seeds
 * the fields _a, _b and _c and folds each full 12-byte block into them as three little-endian
 * words, calling Mix after each block. It then adds the length and the up to 11 leftover bytes and
 * mixes once more. The result is the final _c word. Mix works only on the shared fields, so it is
 * meaningful only after ComputeHash has seeded them.
 */
namespace Valvilio.AMC.Collections
{
    /// <summary>
    /// Produces 96-bits of Hash based on input data
    /// </summary>
    public class Jenkins96
    {
        /// <summary>
        /// Null data throws at data.Length. An empty array skips the loop and every tail step, so
        /// the result is Mix applied to the seeds with _c at 0.
        /// </summary>
        public uint ComputeHash(byte[] data)
        {
            int len = data.Length;

            this._a = this._b = 0x9e3779b9; // the golden ratio; an arbitrary value
            this._c = 0;

            int offset = 0;

            // Example: a 13-byte input runs this loop once (offset 0 to 12), leaving one byte for
            // the tail, which lands in the low byte of _a.
            while (offset + 12 <= len)
            {
                // The << operator binds tighter than |, so the bytes 01 02 03 04 become
                // 0x04030201.
                this._a += (uint)(data[offset++] | data[offset++] << 8 | data[offset++] << 16 | data[offset++] << 24);
                this._b += (uint)(data[offset++] | data[offset++] << 8 | data[offset++] << 16 | data[offset++] << 24);
                this._c += (uint)(data[offset++] | data[offset++] << 8 | data[offset++] << 16 | data[offset++] << 24);
                Mix(); // Hash the block data
            }

            // Tail zero bytes add nothing to the state, so adding the length is what separates,
            // for example, an empty array from a single zero byte.
            this._c += (uint)len;

            if (offset < len)
                this._a += data[offset++];

            if (offset < len)
                this._a += (uint)data[offset++] << 8;

            if (offset < len)
                this._a += (uint)data[offset++] << 16;

            if (offset < len)
                this._a += (uint)data[offset++] << 24;

            if (offset < len)
                this._b += data[offset++];

            if (offset < len)
                this._b += (uint)data[offset++] << 8;

            if (offset < len)
                this._b += (uint)data[offset++] << 16;

            if (offset < len)
                this._b += (uint)data[offset++] << 24;

            // Leftover bytes for _c start at bit 8, so no tail byte lands in its lowest byte.
            if (offset < len)
                this._c += (uint)data[offset++] << 8;

            if (offset < len)
                this._c += (uint)data[offset++] << 16;

            if (offset < len)
                this._c += (uint)data[offset++] << 24;

            Mix();

            return this._c;
        }

        private uint _a;
        private uint _b;
        private uint _c;

        /// <summary>
        /// The result depends on uint subtraction wrapping modulo 2^32, as it does in C#'s default
        /// unchecked context.
        /// </summary>
        private void Mix()
        {
            this._a -= this._b; this._a -= this._c; this._a ^= this._c >> 13;
            this._b -= this._c; this._b -= this._a; this._b ^= this._a << 8;
            this._c -= this._a; this._c -= this._b; this._c ^= this._b >> 13;
            this._a -= this._b; this._a -= this._c; this._a ^= this._c >> 12;
            this._b -= this._c; this._b -= this._a; this._b ^= this._a << 16;
            this._c -= this._a; this._c -= this._b; this._c ^= this._b >> 5;
            this._a -= this._b; this._a -= this._c; this._a ^= this._c >> 3;
            this._b -= this._c; this._b -= this._a; this._b ^= this._a << 10;
            this._c -= this._a; this._c -= this._b; this._c ^= this._b >> 15;
        }
    }
}
