/*
 * Encrypts and decrypts byte ranges with the RC4 stream cipher. Every Apply method funnels into
 * Code, which copies the requested range and rebuilds the cipher state from Key on each call. Each
 * call therefore starts a fresh keystream, and applying it again to the output restores the input.
 * Without a key argument, a random 20-byte key is generated.
 */
using System;

namespace App.Core
{
    public sealed class RC4Cipher : IDisposable
    {
        private byte[] _Key;

        public RC4Cipher()
        {
            Key = ByteHelpers.GenerateRandomByteArray(20);
        }

        public RC4Cipher(byte[] key)
        {
            Key = key;
        }

        public byte[] Key
        {
            get { return _Key; }
            set { _Key = value; }
        }

        public byte[] Apply(byte[] array)
        {
            return ApplyFrom(array, 0);
        }

        public byte[] ApplyFrom(byte[] array, int offset)
        {
            return ApplyRange(array, offset, array.Length - offset);
        }

        public byte[] ApplyRange(byte[] array, int offset, int length)
        {
            return Code(array, offset, length);
        }

        public byte[] ApplyBytes(byte[] array)
        {
            return ApplyBytesFrom(array, 0);
        }

        public byte[] ApplyBytesFrom(byte[] array, int offset)
        {
            return ApplyBytesRange(array, offset, array.Length - offset);
        }

        public byte[] ApplyBytesRange(byte[] array, int offset, int length)
        {
            return Code(array, offset, length);
        }

        private byte[] Code(byte[] array, int offset, int length)
        {
            // A zero or negative length returns null rather than an empty array; for example,
            // ApplyFrom with an offset equal to the array length returns null.
            if (length <= 0) return null;

            // Copy the range of the incoming array to process
            var result = new byte[length];
            // The caller's array is left untouched; only this copy is XORed.
            Buffer.BlockCopy(array, offset, result, 0, length);

            byte tempSwapByte;
            int j, x;
            var state = new byte[256];
            var expandedKey = new byte[256];
            x = 0;
            // Key schedule: state starts as the identity permutation and the key repeats
            // cyclically over 256 bytes. An empty Key makes x % 0 throw DivideByZeroException.
            for (; x < 256; x++)
            {
                state[x] = (byte)x;
                expandedKey[x] = Key[x % Key.GetLength(0)];
            }
            j = 0;
            x = 0;
            // RC4 key scheduling: j accumulates state and key bytes, and each step swaps two
            // entries, giving a key-dependent permutation of 0 to 255.
            for (; x < 256; x++)
            {
                j = (j + state[x] + expandedKey[x]) % 256;
                tempSwapByte = state[x];
                state[x] = state[j];
                state[j] = tempSwapByte;
            }
            x = j = 0;
            // Keystream generation: each output byte is the input byte XORed with the state entry
            // chosen by the sum of the two swapped entries.
            for (var i = 0; i < result.GetLength(0); i++)
            {
                x = (x + 1) % 256;
                j = (j + state[x]) % 256;
                tempSwapByte = state[x];
                state[x] = state[j];
                state[j] = tempSwapByte;
                int intComputedCypherIndex = (state[x] + state[j]) % 256;
                result[i] = (byte)(result[i] ^ state[intComputedCypherIndex]);
            }

            return result;
        }

        public void Dispose()
        {
            ReleaseManaged(true);
            GC.SuppressFinalize(this);
        }

        public void ReleaseManaged(bool disposing)
        {
            if (!disposing) return;
            // With Key cleared, any later Apply call fails when Code reads Key.
            Key = null;
        }

        ~RC4Cipher()
        {
            ReleaseManaged(false);
        }
    }
}
