// Stand-in for the vendor's update server (https://plugin-host.example/plugin-updates/v3/). The
// installer reaches it through https_proxy: it answers CONNECT plugin-host.example:443 on a
// loopback port, then speaks TLS with a certificate made for that name and serves latest.json and
// <version>/ZenlarixAI-<version>-manual.zip of one release; anything else gets 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public sealed class UpdateServer : IDisposable
{
    const string Prefix = "/plugin-updates/v3/";
    readonly Release release;
    readonly X509Certificate2 certificate;
    readonly TcpListener listener;

    /// <summary>Port 0 takes a free port; Port tells which.</summary>
    public UpdateServer(Release release, X509Certificate2 certificate, int port = 0)
    {
        this.release = release;
        this.certificate = certificate;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Task.Run(Accept);
    }

    public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

    public static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "serve" || args.Length == 3 && args[0] == "bundle")
        {
            var release = Release.Build(args[1]);
            if (args[0] == "bundle")
            {
                Directory.CreateDirectory(args[2]);
                File.WriteAllBytes(Path.Combine(args[2], "release.json"), release.Latest);
                File.WriteAllBytes(Path.Combine(args[2], "release.zip"), release.Archive);
                return 0;
            }
            using (var server = new UpdateServer(release, new X509Certificate2(Environment.GetEnvironmentVariable("STUB_CERT"), "")))
            {
                Console.WriteLine(server.Port);
                // Serves until the process is stopped.
                Thread.Sleep(Timeout.Infinite);
                return 0;
            }
        }
        Console.Error.WriteLine("usage: UpdateServer.exe serve VERSION (STUB_CERT names the .pfx) | bundle VERSION FOLDER");
        return 2;
    }

    async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { return; }
            var ignored = Task.Run(() => Serve(client));
        }
    }

    void Serve(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            try
            {
                var connect = ReadHead(stream);
                if (connect == null || !connect.StartsWith("CONNECT plugin-host.example:443 ", StringComparison.Ordinal))
                {
                    Respond(stream, null);
                    return;
                }
                Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                using (var tls = new SslStream(stream))
                {
                    tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    string request;
                    while ((request = ReadHead(tls)) != null)
                    {
                        var parts = request.Split(' ');
                        var path = parts.Length < 2 ? "" : parts[1].Split('?')[0];
                        Respond(tls, parts[0] != "GET" ? null
                            : path == Prefix + "latest.json" ? release.Latest
                            : path == Prefix + release.Version + "/ZenlarixAI-" + release.Version + "-manual.zip" ? release.Archive
                            : null);
                    }
                }
            }
            catch (IOException) { }
            catch (AuthenticationException) { }
        }
    }

    /// <summary>Reads a request up to its blank line and returns its first line, or null at the end of the stream.</summary>
    static string ReadHead(Stream stream)
    {
        var head = new List<byte>();
        while (head.Count < 4 || head[head.Count - 4] != '\r' || head[head.Count - 3] != '\n' || head[head.Count - 2] != '\r' || head[head.Count - 1] != '\n')
        {
            int next = stream.ReadByte();
            if (next < 0 || head.Count > 16384)
            {
                return null;
            }
            head.Add((byte)next);
        }
        var text = Encoding.ASCII.GetString(head.ToArray());
        return text.Substring(0, text.IndexOf("\r\n", StringComparison.Ordinal));
    }

    static void Respond(Stream stream, byte[] body)
    {
        var status = body == null ? "404 Not Found" : "200 OK";
        body = body ?? Encoding.ASCII.GetBytes("not found");
        Write(stream, "HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nContent-Type: application/octet-stream\r\n\r\n");
        stream.Write(body, 0, body.Length);
        stream.Flush();
    }

    static void Write(Stream stream, string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    public void Dispose()
    {
        listener.Stop();
    }
}
