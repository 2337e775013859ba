// Stand-in for the weather feed that the service reads, which can't be had here; it is not the
// real feed. It listens on 127.0.0.1 only, at the port given on its command line, and answers
// GET /weather.php?location=L&verbose=true with the <data> element for L in weather.xml beside it,
// or, for a location that file doesn't hold, with a document with no weather data in it.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WeatherFeed
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Serve(listener);
        }

        public static void Serve(TcpListener listener)
        {
            XElement feed = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "weather.xml"));
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    // Through a proxy the request line carries the whole address:
                    // GET http://host/weather.php?location=L&verbose=true HTTP/1.1
                    string requestLine = reader.ReadLine() ?? "";
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    string location = Uri.UnescapeDataString(Regex.Match(requestLine, @"[?&]location=([^& ]*)").Groups[1].Value);
                    XElement data = feed.Elements("data").FirstOrDefault(d => (string)d.Attribute("location") == location)
                        ?? new XElement("data", new XElement("error", new XElement("msg", "Unable to find any matching weather location")));
                    byte[] body = Encoding.UTF8.GetBytes(data.ToString());
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                }
            }
        }
    }
}
