// Stand-in helpers shared by the local servers: a minimal HTTP/1.1 responder on 127.0.0.1 and the app setting
// (CommunicationSimulator.exe.config appSettings) that points the program at a stand-in.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace StandInServers;

public static class Http
{
    /// <summary>Answers each GET on the listener with route(path): (content type, body), or 404 when null.</summary>
    public static void Listen(TcpListener listener, Func<Stream, Stream> wrap, Func<string, (string type, byte[] body)?> route) => Task.Run(() =>
    {
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            _ = Task.Run(() =>
            {
                using (client)
                using (Stream stream = wrap(client.GetStream()))
                {
                    try
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        string request = reader.ReadLine() ?? "";
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        var answer = route(Uri.UnescapeDataString(request.Split(' ').ElementAtOrDefault(1) ?? ""));
                        Console.WriteLine($"{request} -> {(answer is null ? 404 : 200)}");
                        byte[] body = answer?.body ?? [];
                        byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {(answer is null ? "404 Not Found" : "200 OK")}\r\nContent-Type: {answer?.type ?? "text/plain"}\r\n" +
                            $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(body, 0, body.Length);
                        stream.Flush();
                    }
                    catch (Exception error) { Console.WriteLine("request failed: " + error.Message); }
                }
            });
        }
    });

    public static string Address(TcpListener listener, string scheme) => scheme + "://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";

    /// <summary>Sets one appSettings key in a .config file (made when missing).</summary>
    public static void SetAppSetting(string config, string key, string value)
    {
        XDocument document = File.Exists(config) ? XDocument.Load(config) : new XDocument(new XElement("configuration"));
        XElement settings = document.Root.Element("appSettings") ?? new XElement("appSettings");
        if (settings.Parent is null) document.Root.AddFirst(settings);
        settings.Elements("add").Where(e => (string)e.Attribute("key") == key).Remove();
        settings.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
        document.Save(config);
        Console.WriteLine($"{config}: {key} = {value}");
    }
}
