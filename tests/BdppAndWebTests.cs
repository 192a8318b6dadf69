using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using App.Core;
using Xunit;

public class BdppAndWebTests
{
    private static byte[] MakeBdpp(byte[] password, DateTime created, string header, byte[] data)
    {
        MemoryStream plain = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(plain);
        writer.Write(0x42445050);
        writer.Write(1.1);
        writer.Write(ByteHelpers.ToFatTime(created));
        writer.Write(header.Length);
        writer.Write((short)0);
        writer.Write(Encoding.Unicode.GetBytes(header));
        writer.Write((short)0);
        writer.Write(data);
        using (SHA512 sha = SHA512.Create())
        using (RC4Cipher cipher = new RC4Cipher(sha.ComputeHash(password)))
        {
            return cipher.Apply(plain.ToArray());
        }
    }

    [Fact]
    public void ReadBdppGivesBackDateHeaderAndDataAndRefusesAWrongPassword()
    {
        DateTime created = new DateTime(2013, 5, 17, 14, 36, 20);
        byte[] file = MakeBdpp(Encoding.ASCII.GetBytes("secret"), created, "Info header", new byte[] { 1, 2, 3, 4, 5 });

        BdppReader.BdppDocument document = BdppReader.ReadBdpp(file, Encoding.ASCII.GetBytes("secret"));
        Assert.Equal(created, document.CreationDate);
        Assert.Equal("Info header", document.InfoHeader);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, document.Data);

        Exception error = Assert.Throws<Exception>(() => BdppReader.ReadBdpp(file, Encoding.ASCII.GetBytes("wrong")));
        Assert.Contains("Invalid or corrupt BDPP", error.Message);
    }

    [Fact]
    public async Task PostFormSendsTheJoinedParametersAndReturnsTheAnswersText()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string url = string.Format("http://127.0.0.1:{0}/service.asmx/Check/", port);
        using (HttpListener listener = new HttpListener())
        {
            listener.Prefixes.Add(url);
            listener.Start();
            Task<string> server = Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                byte[] answer = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<string xmlns=\"http://tempuri.org/\">accepted</string>");
                context.Response.ContentType = "text/xml";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
                return body;
            });
            string result = WebFormPoster.PostForm(url, new List<string> { "user=me", "key=a%20b" });
            Assert.Equal("accepted", result);
            Assert.Equal("user=me&key=a%20b", await server);
        }
        Assert.Contains("Invalid URL", Assert.Throws<Exception>(() => WebFormPoster.PostForm("", new List<string> { "a=1" })).Message);
        Assert.Contains("Invalid post parameters", Assert.Throws<Exception>(() => WebFormPoster.PostForm("http://127.0.0.1:1/", new List<string>())).Message);
    }
}
