/*
 * Computes a SHA-1 digest incrementally. Input copies bytes into a 64-byte block and compresses
 * each full block into the five-word state H, counting the message length in bits across two
 * 32-bit words. Result pads the last block once, appends the bit length, and returns H either as
 * words or as 20 big-endian bytes. Any non-empty Input after Result marks the object Corrupted
 * until Reset, and Result on a Corrupted object returns false.
 */
using System;
using System.Text;

namespace Evneno.Email
{
    /*
     *  This file contains the definition of a class designed to implement the Secure Hashing Algorithm (SHA-1).  SHA-1 produces a 160-bit message digest.
     */
    class TlsSha
    {
        /// <summary>
        /// With Length_High, holds the message length in bits: each byte adds 8, and a wrap of the
        /// low word carries into the high one.
        /// </summary>
        uint Length_Low;
        uint Length_High;
        uint[] H = new uint[5];
        /// <summary>
        /// Number of bytes filled in the current block, 0 to 63; ProcessMessageBlock resets it to
        /// 0.
        /// </summary>
        int Message_Block_Index;
        byte[] Message_Block = new byte[64];
        /// <summary>
        /// Computed records that padding was applied, so repeated Result calls do not pad twice.
        /// Corrupted blocks further input and makes Result fail.
        /// </summary>
        bool Computed;
        bool Corrupted;

        public TlsSha()
        {
            Reset();
        }

        public void Reset()
        {
            /* SHA-1 initialization constants */
            Length_Low = 0;
            Length_High = 0;
            Message_Block_Index = 0;

            H[0] = 0x67452301;
            H[1] = 0xEFCDAB89;
            H[2] = 0x98BADCFE;
            H[3] = 0x10325476;
            H[4] = 0xC3D2E1F0;

            Computed = false;
            Corrupted = false;
        }

        /// <summary>
        /// Pads only on the first call; later calls return the same words. The caller's array needs
        /// at least five slots.
        /// </summary>
        public bool Result(ref uint[] message_digest_array)
        {
            if (Corrupted)
            {
                return false;
            }

            if (!Computed)
            {
                PadMessage();
                Computed = true;
            }

            for (int i = 0; i < 5; i++)
            {
                message_digest_array[i] = H[i];
            }

            return true;
        }

        /// <summary>
        /// Output is allocated before the check, so a failure leaves 20 zero bytes and returns
        /// false. Each word is written most significant byte first; a word 0x67452301 becomes 67 45
        /// 23 01.
        /// </summary>
        public bool Result(out byte[] output)
        {
            output = new byte[20];
            uint[] h = new uint[5];
            if (!Result(ref h))
            {
                return false;
            }

            for (int i = 0; i < 5; i++)
            {
                byte[] bytes = BitConverter.GetBytes(h[i]);
                for (int j = 0; j < 4; j++)
                {
                    output[i * 4 + j] = bytes[3 - j];
                }
            }

            return true;
        }

        /// <summary>
        /// An empty array returns early and leaves the state untouched, even after Result has been
        /// called.
        /// </summary>
        public void Input(byte[] message_array)
        {
            int length = message_array.Length;
            if (length <= 0)
            {
                return;
            }

            if (Computed || Corrupted)
            {
                Corrupted = true;
                return;
            }

            int Index = 0;

            while ((length--) > 0 && !Corrupted)
            {
                Message_Block[Message_Block_Index++] = (byte)(message_array[Index] & 0xFF);

                Length_Low += 8;

                /* Force it to 32 bits */
                Length_Low &= 0xFFFFFFFF;
                if (Length_Low == 0)
                {
                    Length_High++;
                    /* Force it to 32 bits */
                    Length_High &= 0xFFFFFFFF;

                    if (Length_High == 0)
                    {
                        /* Message is too long */
                        Corrupted = true;
                    }
                }

                if (Message_Block_Index == 64)
                {
                    ProcessMessageBlock();
                }

                Index++;
            }
        }

        /// <summary>
        /// Loads the block as 16 big-endian words and expands them to 80. Four groups of 20 steps
        /// then each use their own mixing function and constant from K, and the results are added
        /// into H.
        /// </summary>
        void ProcessMessageBlock()
        {
            uint[] K = new uint[4] {     /* Constants defined in SHA-1   */
                 0x5A827999,
                 0x6ED9EBA1,
                 0x8F1BBCDC,
                 0xCA62C1D6
                };

            int t;          /* Loop counter */
            uint temp;      /* Temporary word value */
            uint[] W = new uint[80];    /* Word sequence */

            /*
             *  Initialize the first 16 words in the array
             */
            for (t = 0; t < 16; t++)
            {
                W[t] = ((uint)Message_Block[t * 4]) << 24;
                W[t] |= ((uint)Message_Block[t * 4 + 1]) << 16;
                W[t] |= ((uint)Message_Block[t * 4 + 2]) << 8;
                W[t] |= Message_Block[t * 4 + 3];
            }

            // Each extra word is the XOR of four earlier words, rotated left by 1.
            for (t = 16; t < 80; t++)
            {
                W[t] = CircularShift(1, W[t - 3] ^ W[t - 8] ^ W[t - 14] ^ W[t - 16]);
            }

            uint A = H[0];
            uint B = H[1];
            uint C = H[2];
            uint D = H[3];
            uint E = H[4];

            // Steps 0 to 19 take each bit from C where B is 1 and from D where B is 0.
            for (t = 0; t < 20; t++)
            {
                temp = CircularShift(5, A) + ((B & C) | ((~B) & D)) + E + W[t] + K[0];
                temp &= 0xFFFFFFFF;
                E = D;
                D = C;
                C = CircularShift(30, B);

                B = A;
                A = temp;
            }

            // Steps 20 to 39, like 60 to 79, mix with B XOR C XOR D.
            for (t = 20; t < 40; t++)
            {
                temp = CircularShift(5, A) + (B ^ C ^ D) + E + W[t] + K[1];
                temp &= 0xFFFFFFFF;
                E = D;
                D = C;
                C = CircularShift(30, B);
                B = A;
                A = temp;
            }

            // Steps 40 to 59 take the majority bit of B, C and D.
            for (t = 40; t < 60; t++)
            {
                temp = CircularShift(5, A) + ((B & C) | (B & D) | (C & D)) + E + W[t] + K[2];
                temp &= 0xFFFFFFFF;
                E = D;
                D = C;
                C = CircularShift(30, B);

                B = A;
                A = temp;
            }

            for (t = 60; t < 80; t++)
            {
                temp = CircularShift(5, A) + (B ^ C ^ D) + E + W[t] + K[3];
                temp &= 0xFFFFFFFF;
                E = D;
                D = C;
                C = CircularShift(30, B);
                B = A;
                A = temp;
            }

            H[0] = (H[0] + A) & 0xFFFFFFFF;
            H[1] = (H[1] + B) & 0xFFFFFFFF;
            H[2] = (H[2] + C) & 0xFFFFFFFF;
            H[3] = (H[3] + D) & 0xFFFFFFFF;
            H[4] = (H[4] + E) & 0xFFFFFFFF;

            // Lets Input and PadMessage refill the block from its start.
            Message_Block_Index = 0;
        }

        /// <summary>
        /// Adds the 0x80 marker, zeros, and the 64-bit bit length at bytes 56 to 63. When more than
        /// 55 bytes are already in the block, the marker and length do not fit, so one extra block
        /// is processed. Example: for "abc", 0x80 goes at index 3 and byte 63 becomes 0x18 (24
        /// bits). For 60 bytes, the marker ends the first block and the length 480 = 0x1E0 ends the
        /// second.
        /// </summary>
        void PadMessage()
        {
            if (Message_Block_Index > 55)
            {
                Message_Block[Message_Block_Index++] = 0x80;

                while (Message_Block_Index < 64)
                {
                    Message_Block[Message_Block_Index++] = 0;
                }

                ProcessMessageBlock();

                while (Message_Block_Index < 56)
                {
                    Message_Block[Message_Block_Index++] = 0;
                }
            }
            else
            {
                Message_Block[Message_Block_Index++] = 0x80;
                while (Message_Block_Index < 56)
                {
                    Message_Block[Message_Block_Index++] = 0;
                }
            }

            Message_Block[56] = (byte)((Length_High >> 24) & 0xFF);
            Message_Block[57] = (byte)((Length_High >> 16) & 0xFF);
            Message_Block[58] = (byte)((Length_High >> 8) & 0xFF);
            Message_Block[59] = (byte)(Length_High & 0xFF);
            Message_Block[60] = (byte)((Length_Low >> 24) & 0xFF);
            Message_Block[61] = (byte)((Length_Low >> 16) & 0xFF);
            Message_Block[62] = (byte)((Length_Low >> 8) & 0xFF);
            Message_Block[63] = (byte)(Length_Low & 0xFF);

            ProcessMessageBlock();
        }

        /// <summary>
        /// Rotates word left by the given bits; it is called with 1, 5 and 30.
        /// </summary>
        uint CircularShift(int bits, uint word)
        {
            return ((((word) << (bits)) | ((word) & 0xFFFFFFFF) >> (32 - (bits))) & 0xFFFFFFFF);
        }
    }
}
