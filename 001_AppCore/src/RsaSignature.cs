/*
 * Creates and checks RSA PKCS#1 v1.5 signatures over SHA-1 digests of the data. Each method builds
 * a fresh RSACryptoServiceProvider, imports either RSAParameters or a CSP key blob without
 * persisting the key, and disposes the provider at the end. Signing needs a key that includes the
 * private parts, while verifying needs only the public parts.
 */
namespace App.Core
{
    using System.Security.Cryptography;

    public static class RsaSignature
    {
        public static byte[] SignWithKey(RSAParameters key, byte[] data)
        {
            byte[] bytes;
            using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider())
            {
                // Keeps the imported key from remaining in the key container once the provider is
                // disposed.
                provider.PersistKeyInCsp = false;
                provider.ImportParameters(key);
                RSAPKCS1SignatureFormatter formatter = new RSAPKCS1SignatureFormatter(provider);
                formatter.SetHashAlgorithm("SHA1");
                // The formatter signs a precomputed hash, so the digest must come from the same
                // algorithm named in SetHashAlgorithm.
                bytes = formatter.CreateSignature(SHA1.Create().ComputeHash(data));
            }
            return bytes;
        }

        public static byte[] SignWithBlob(byte[] keyBlob, byte[] data)
        {
            byte[] bytes;
            using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider())
            {
                provider.PersistKeyInCsp = false;
                // The blob must include the private key, or CreateSignature fails.
                provider.ImportCspBlob(keyBlob);
                RSAPKCS1SignatureFormatter formatter = new RSAPKCS1SignatureFormatter(provider);
                formatter.SetHashAlgorithm("SHA1");
                bytes = formatter.CreateSignature(SHA1.Create().ComputeHash(data));
            }
            return bytes;
        }

        public static bool VerifyWithKey(RSAParameters key, byte[] signature, byte[] data)
        {
            bool valid;
            using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider())
            {
                provider.PersistKeyInCsp = false;
                provider.ImportParameters(key);
                RSAPKCS1SignatureDeformatter deformatter = new RSAPKCS1SignatureDeformatter(provider);
                deformatter.SetHashAlgorithm("SHA1");
                // Returns false rather than throwing when the signature does not match the SHA-1
                // digest of the data.
                valid = deformatter.VerifySignature(SHA1.Create().ComputeHash(data), signature);
            }
            return valid;
        }

        public static bool VerifyWithBlob(byte[] keyBlob, byte[] signature, byte[] data)
        {
            bool valid;
            using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider())
            {
                provider.PersistKeyInCsp = false;
                // Same check as VerifyWithKey, with the key taken from a CSP blob; a public-only
                // blob is enough here.
                provider.ImportCspBlob(keyBlob);
                RSAPKCS1SignatureDeformatter deformatter = new RSAPKCS1SignatureDeformatter(provider);
                deformatter.SetHashAlgorithm("SHA1");
                valid = deformatter.VerifySignature(SHA1.Create().ComputeHash(data), signature);
            }
            return valid;
        }
    }
}
