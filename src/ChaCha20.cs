/*
 * Encrypts and decrypts byte arrays with the ChaCha20 stream cipher, using a 32-byte key and a
 * random 12-byte nonce stored in front of the ciphertext. The keystream is XORed with the input,
 * so one routine, Core, serves both directions. Encrypt and Decrypt differ only in creating and
 * prepending the nonce or splitting it off.
 */
using System;
using System.Security.Cryptography;

namespace FundamentDims.Plugin
{
    internal static class ChaCha20
    {
        public static byte[] Encrypt(byte[] data, byte[] key32)
        {
            var nonce = new byte[12];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(nonce);

            byte[] ct  = Core(data, key32, nonce);
            byte[] result = new byte[12 + ct.Length];
            Buffer.BlockCopy(nonce, 0, result, 0,  12);
            Buffer.BlockCopy(ct,    0, result, 12, ct.Length);
            return result;
        }

        public static byte[] Decrypt(byte[] blob, byte[] key32)
        {
            // Anything shorter than 13 bytes, meaning a nonce plus at least one data byte, returns
            // null rather than throwing; a 12-byte blob gives null.
            if (blob == null || blob.Length < 13) return null;
            var nonce = new byte[12];
            Buffer.BlockCopy(blob, 0, nonce, 0, 12);
            var ct = new byte[blob.Length - 12];
            Buffer.BlockCopy(blob, 12, ct, 0, ct.Length);
            return Core(ct, key32, nonce);
        }

        /// <summary>
        /// The key must hold at least 32 bytes and the nonce 12, since U32LE reads those offsets
        /// directly.
        /// </summary>
        private static byte[] Core(byte[] input, byte[] key, byte[] nonce)
        {
            var output = new byte[input.Length];
            var state  = new uint[16];

            state[0] = 0x61707865u;
            state[1] = 0x3320646eu;
            state[2] = 0x79622d32u;
            state[3] = 0x6b206574u;

            for (int i = 0; i < 8; i++)
                state[4 + i] = U32LE(key, i * 4);

            // The 32-bit block counter starts at zero and is incremented after each 64-byte
            // keystream block.
            state[12] = 0;
            for (int i = 0; i < 3; i++)
                state[13 + i] = U32LE(nonce, i * 4);

            int pos = 0;
            while (pos < input.Length)
            {
                var ks = Block(state);
                state[12]++;
                // The last block may be partial: 100 input bytes use 64 keystream bytes on the
                // first pass and 36 on the second.
                int n = Math.Min(64, input.Length - pos);
                for (int j = 0; j < n; j++)
                    output[pos + j] = (byte)(input[pos + j] ^ ks[j]);
                pos += n;
            }
            return output;
        }

        private static byte[] Block(uint[] s)
        {
            var w = new uint[16];
            Array.Copy(s, w, 16);

            // Ten passes of four column and four diagonal quarter-rounds give twenty rounds in
            // all.
            for (int i = 0; i < 10; i++)
            {
                QuarterRound(ref w[0], ref w[4], ref w[ 8], ref w[12]);
                QuarterRound(ref w[1], ref w[5], ref w[ 9], ref w[13]);
                QuarterRound(ref w[2], ref w[6], ref w[10], ref w[14]);
                QuarterRound(ref w[3], ref w[7], ref w[11], ref w[15]);
                QuarterRound(ref w[0], ref w[5], ref w[10], ref w[15]);
                QuarterRound(ref w[1], ref w[6], ref w[11], ref w[12]);
                QuarterRound(ref w[2], ref w[7], ref w[ 8], ref w[13]);
                QuarterRound(ref w[3], ref w[4], ref w[ 9], ref w[14]);
            }

            var result = new byte[64];
            for (int i = 0; i < 16; i++)
            {
                // Adding the starting state back word by word and writing each sum little-endian
                // produces the 64-byte keystream block.
                uint v = w[i] + s[i];
                result[i*4]   = (byte)v;
                result[i*4+1] = (byte)(v >> 8);
                result[i*4+2] = (byte)(v >> 16);
                result[i*4+3] = (byte)(v >> 24);
            }
            return result;
        }

        private static void QuarterRound(ref uint a, ref uint b, ref uint c, ref uint d)
        {
            a+=b; d^=a; d=RotateLeft(d,16);
            c+=d; b^=c; b=RotateLeft(b,12);
            a+=b; d^=a; d=RotateLeft(d,8);
            c+=d; b^=c; b=RotateLeft(b,7);
        }

        /// <summary>
        /// Callers pass only 7, 8, 12 or 16, so neither shift amount reaches 32.
        /// </summary>
        private static uint RotateLeft(uint x, int n) => (x<<n)|(x>>(32-n));
        private static uint U32LE(byte[] b, int o) =>
            (uint)b[o] | ((uint)b[o+1]<<8) | ((uint)b[o+2]<<16) | ((uint)b[o+3]<<24);
    }
}
