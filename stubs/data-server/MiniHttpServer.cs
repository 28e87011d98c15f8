// Stand-in part: a minimal HTTP/1.1 server over TcpListener (one request per connection), so the
// stand-in binds to the address it is given and answers whatever Host header the client sends.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Futures.Stubs.DataServer;

public sealed record HttpRequestData(string Method, string Path, Dictionary<string, string> Headers, string Body);

public sealed class MiniHttpServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly Func<HttpRequestData, Task<(int Status, string Body)>> _handler;

    public MiniHttpServer(IPAddress address, int port, Func<HttpRequestData, Task<(int Status, string Body)>> handler)
    {
        _handler = handler;
        _listener = new TcpListener(address, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    public int Port { get; }

    public void Dispose() => _listener.Stop();

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var requestLine = (await ReadLineAsync(stream)).Split(' ');
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (var line = await ReadLineAsync(stream); line.Length > 0; line = await ReadLineAsync(stream))
                {
                    var colon = line.IndexOf(':');
                    if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
                }
                if (headers.TryGetValue("Expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));

                var body = new MemoryStream();
                if (headers.TryGetValue("Transfer-Encoding", out var te) && te.Contains("chunked", StringComparison.OrdinalIgnoreCase))
                {
                    for (var size = ReadChunkSize(await ReadLineAsync(stream)); size > 0; size = ReadChunkSize(await ReadLineAsync(stream)))
                    {
                        await CopyExactlyAsync(stream, body, size);
                        await ReadLineAsync(stream);
                    }
                    while ((await ReadLineAsync(stream)).Length > 0) { }
                }
                else if (headers.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out var length))
                {
                    await CopyExactlyAsync(stream, body, length);
                }

                var request = new HttpRequestData(requestLine[0], requestLine.Length > 1 ? requestLine[1] : "/",
                    headers, Encoding.UTF8.GetString(body.ToArray()));
                var (status, text) = await _handler(request);
                var payload = Encoding.UTF8.GetBytes(text);
                var head = $"HTTP/1.1 {status} {(status < 400 ? "OK" : "Error")}\r\n" +
                           "Content-Type: application/json; charset=utf-8\r\n" +
                           $"Content-Length: {payload.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                await stream.WriteAsync(payload);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("request failed: " + ex.Message);
            }
        }
    }

    private static int ReadChunkSize(string line) =>
        Convert.ToInt32(line.Split(';')[0].Trim(), 16);

    private static async Task CopyExactlyAsync(Stream from, Stream to, int count)
    {
        var buffer = new byte[count];
        await from.ReadExactlyAsync(buffer);
        await to.WriteAsync(buffer);
    }

    private static async Task<string> ReadLineAsync(Stream stream)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one) == 0) throw new IOException("connection closed");
            if (one[0] == '\n') break;
            if (one[0] != '\r') bytes.Add(one[0]);
        }
        return Encoding.ASCII.GetString(bytes.ToArray());
    }
}
