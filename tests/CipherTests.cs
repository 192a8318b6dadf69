using System;
using System.Security.Cryptography;
using System.Text;
using App.Core;
using Xunit;

public class CipherTests
{
    [Fact]
    public void AesRoundTripsWithGeneratedAndGivenKeys()
    {
        byte[] data = Encoding.ASCII.GetBytes("seventeen bytes!!");
        using (AesCipher generated = new AesCipher())
        {
            byte[] encrypted = generated.Encrypt(data);
            Assert.NotEqual(data, encrypted);
            Assert.Equal(data, generated.Decrypt(encrypted));
        }
        byte[] key = new byte[16];
        byte[] iv = new byte[16];
        key[0] = 1;
        iv[0] = 2;
        byte[] cipherText;
        using (AesCipher writer = new AesCipher(key, iv))
        {
            cipherText = writer.Encrypt(data);
        }
        using (AesCipher reader = new AesCipher(key, iv))
        {
            Assert.Equal(data, reader.Decrypt(cipherText));
            Assert.Null(reader.EncryptFrom(data, data.Length));
        }
        using (AesCipher changed = new AesCipher(new byte[16], iv))
        {
            changed.Key = key;
            Assert.Equal(cipherText, changed.Encrypt(data));
            changed.InitializationVector = new byte[16];
            Assert.Equal(new AesCipher(key, new byte[16]).Encrypt(data), changed.Encrypt(data));
        }
    }
}

public class RC4AndRsaTests
{
    [Fact]
    public void RC4MatchesTheKnownStreamAndApplyBytesRestoresApply()
    {
        using (RC4Cipher cipher = new RC4Cipher(Encoding.ASCII.GetBytes("Key")))
        {
            byte[] encrypted = cipher.Apply(Encoding.ASCII.GetBytes("Plaintext"));
            Assert.Equal("BBF316E8D940AF0AD3", BitConverter.ToString(encrypted).Replace("-", ""));
            Assert.Equal("Plaintext", Encoding.ASCII.GetString(cipher.ApplyBytes(encrypted)));
            byte[] framed = Encoding.ASCII.GetBytes("xxPlaintextyy");
            Assert.Equal(encrypted, cipher.ApplyRange(framed, 2, 9));
            Assert.Equal(cipher.Apply(Encoding.ASCII.GetBytes("Plaintextyy")), cipher.ApplyBytesFrom(framed, 2));
            Assert.Null(cipher.ApplyFrom(framed, framed.Length));
        }
        using (RC4Cipher random = new RC4Cipher())
        {
            Assert.Equal(20, random.Key.Length);
        }
    }

    [Fact]
    public void RsaSignaturesVerifyWithParametersAndBlobsAndFailOnAChangedByte()
    {
        byte[] data = Encoding.ASCII.GetBytes("signed data");
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
        {
            rsa.PersistKeyInCsp = false;
            RSAParameters key = rsa.ExportParameters(true);
            byte[] blob = rsa.ExportCspBlob(true);
            byte[] signature = RsaSignature.SignWithKey(key, data);
            Assert.True(RsaSignature.VerifyWithKey(key, signature, data));
            Assert.True(RsaSignature.VerifyWithBlob(blob, RsaSignature.SignWithBlob(blob, data), data));
            data[0] ^= 1;
            Assert.False(RsaSignature.VerifyWithKey(key, signature, data));
            Assert.False(RsaSignature.VerifyWithBlob(blob, signature, data));
        }
    }
}
