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
    }
}
