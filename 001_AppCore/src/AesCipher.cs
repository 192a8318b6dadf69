/*
 * Wraps one AES instance and a matching pair of encrypt and decrypt transforms built from its
 * current key and IV. The constructors use a random key or IV wherever none or an empty array is
 * given. CreateTransforms must run after any key or IV change, and the constructors and the Key
 * and InitializationVector setters all call it. Each Encrypt or Decrypt call copies the chosen
 * range and runs it through TransformFinalBlock as one complete message.
 */
namespace App.Core
{
    using System;
    using System.Security.Cryptography;

    public sealed class AesCipher : IDisposable
    {
        private readonly AesManaged aes;
        /// <summary>
        /// Rebuilt by CreateTransforms whenever the key or IV changes, so both transforms always
        /// use the values now held by aes.
        /// </summary>
        private ICryptoTransform encryptor;
        private ICryptoTransform decryptor;
        private bool disposed;

        public AesCipher(CipherMode mode = CipherMode.CBC)
        {
            this.aes = new AesManaged { Mode = mode };
            this.aes.GenerateKey();
            this.aes.GenerateIV();
            this.CreateTransforms();
        }

        /// <summary>
        /// A null or empty key falls back to a random one. The IV is always random, so a caller
        /// must read InitializationVector to decrypt the output elsewhere.
        /// </summary>
        public AesCipher(byte[] key, CipherMode mode = CipherMode.CBC)
        {
            this.aes = new AesManaged { Mode = mode };
            if ((key != null) && (key.Length > 0))
            {
                this.aes.Key = key;
            }
            else
            {
                this.aes.GenerateKey();
            }
            this.aes.GenerateIV();
            this.CreateTransforms();
        }

        public AesCipher(byte[] key, byte[] iv, CipherMode mode = CipherMode.CBC)
        {
            this.aes = new AesManaged { Mode = mode };
            if ((key != null) && (key.Length > 0))
            {
                this.aes.Key = key;
            }
            else
            {
                this.aes.GenerateKey();
            }
            // Same fallback as for the key: a null or empty IV is replaced by a random one.
            if ((iv != null) && (iv.Length > 0))
            {
                this.aes.IV = iv;
            }
            else
            {
                this.aes.GenerateIV();
            }
            this.CreateTransforms();
        }

        public bool IsDisposed
        {
            get
            {
                return this.disposed;
            }
            private set
            {
                this.disposed = value;
            }
        }

        public byte[] Key
        {
            get
            {
                return this.aes.Key;
            }
            // Setting the key rebuilds both transforms so later calls use it. The array must have
            // a length AES accepts, or the underlying setter throws.
            set
            {
                this.aes.Key = value;
                this.CreateTransforms();
            }
        }

        public byte[] InitializationVector
        {
            get
            {
                return this.aes.IV;
            }
            set
            {
                this.aes.IV = value;
                this.CreateTransforms();
            }
        }

        /// <summary>
        /// Both transforms take the key and IV explicitly from the same AES instance, so the
        /// encryptor and decryptor always agree.
        /// </summary>
        private void CreateTransforms()
        {
            this.encryptor = this.aes.CreateEncryptor(this.aes.Key, this.aes.IV);
            this.decryptor = this.aes.CreateDecryptor(this.aes.Key, this.aes.IV);
        }

        public byte[] Encrypt(byte[] data)
        {
            return this.EncryptFrom(data, 0);
        }

        /// <summary>
        /// Encrypts from offset to the end of the array; for example, a 40-byte array with offset 8
        /// gives a count of 32.
        /// </summary>
        public byte[] EncryptFrom(byte[] data, int offset)
        {
            return this.EncryptRange(data, offset, data.Length - offset);
        }

        /// <summary>
        /// A zero or negative count yields null, not an empty array. The range is copied into a new
        /// buffer and passed as the final block, so padding is added on every call and each call
        /// produces a separate, self-contained ciphertext.
        /// </summary>
        public byte[] EncryptRange(byte[] data, int offset, int count)
        {
            if (count <= 0)
            {
                return null;
            }
            byte[] buffer = new byte[count];
            Buffer.BlockCopy(data, offset, buffer, 0, count);
            return this.encryptor.TransformFinalBlock(buffer, 0, buffer.Length);
        }

        public byte[] Decrypt(byte[] data)
        {
            return this.DecryptFrom(data, 0);
        }

        public byte[] DecryptFrom(byte[] data, int offset)
        {
            return this.DecryptRange(data, offset, data.Length - offset);
        }

        /// <summary>
        /// The range must cover a whole ciphertext from EncryptRange, because it is decrypted and
        /// unpadded as a single final block.
        /// </summary>
        public byte[] DecryptRange(byte[] data, int offset, int count)
        {
            if (count <= 0)
            {
                return null;
            }
            byte[] buffer = new byte[count];
            Buffer.BlockCopy(data, offset, buffer, 0, count);
            return this.decryptor.TransformFinalBlock(buffer, 0, buffer.Length);
        }

        public void Dispose()
        {
            this.DisposeManaged(true);
            // Skips the finalizer once the managed objects have been released.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path releases the AES object and both transforms and sets IsDisposed.
        /// The finalizer passes false, so it releases nothing.
        /// </summary>
        public void DisposeManaged(bool disposing)
        {
            if (disposing)
            {
                this.aes.Dispose();
                this.encryptor.Dispose();
                this.decryptor.Dispose();
                this.IsDisposed = true;
            }
        }

        ~AesCipher()
        {
            this.DisposeManaged(false);
        }
    }
}
