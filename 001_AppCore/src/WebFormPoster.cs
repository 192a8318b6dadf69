using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
namespace App.Core
{
    public static class WebFormPoster
    {
        public static string PostForm(string url, List<string> parameters)
        {
            string result;
            if (!(string.IsNullOrEmpty(url) || (!url.StartsWith("http://", StringComparison.Ordinal) && !url.StartsWith("https://", StringComparison.Ordinal))))
            {
                if (parameters.Count <= 0)
                {
                    throw new Exception("ASMX.Post: Invalid post parameters specified.");
                }
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.Append(parameters[0]);
                // Entries are joined with & exactly as given and are not escaped, so each must
                // already be encoded; ["a=1","b=2"] gives the body a=1&b=2.
                parameters.GetRange(1, parameters.Count - 1).ForEach(parameter => stringBuilder.Append("&" + parameter));
                // ASCII turns any non-ASCII character into '?', and ContentLength is set from this
                // byte count.
                byte[] bytes = Encoding.ASCII.GetBytes(stringBuilder.ToString());
                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.DtdProcessing = DtdProcessing.Prohibit;
                    settings.XmlResolver = null;
                    settings.IgnoreWhitespace = true;
                    using (XmlReader reader = XmlReader.Create(response.GetResponseStream(), settings))
                    {
                        // FirstNode is cast to XElement, so a reply that starts with a comment or
                        // processing instruction throws InvalidCastException; Value joins all
                        // descendant text.
                        result = ((XElement)XDocument.Load(reader).FirstNode).Value;
                    }
                }
            }
            else
            {
                throw new Exception("ASMX.Post: Invalid URL specified.");
            }
            return result;
        }
    }
}
