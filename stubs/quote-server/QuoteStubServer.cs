// Stand-in for the TCP quote server that QuoteServerDataSource reads (not the real collector/data
// service). Line protocol, one request per connection: the client sends "GET <symbol>\n" and gets
// the last price held for that symbol as one line ("NONE" when it holds none); "GET HEALTH\n" gets
// "OK <symbols held>".
// Prices come from a text file, reread on every request: one "<symbol> <price>" per line (a comma
// may stand for the space, '#' starts a comment); a later line for a symbol replaces an earlier one,
// so a collector may simply append ticks.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Futures.Stubs.QuoteServer;

public sealed class QuoteStubServer : IDisposable
{
    private readonly string _pricesFile;
    private readonly TcpListener _listener;

    public QuoteStubServer(string pricesFile, IPAddress address, int port)
    {
        _pricesFile = pricesFile;
        _listener = new TcpListener(address, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    public int Port { get; }

    public void Dispose() => _listener.Stop();

    private string Answer(string request)
    {
        var parts = request.Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || !parts[0].Equals("GET", StringComparison.OrdinalIgnoreCase))
            return "ERR expected GET <symbol>";
        var prices = LoadPrices();
        if (parts[1] == "HEALTH")
            return "OK " + prices.Count;
        return prices.TryGetValue(parts[1], out var price) ? price.ToString(CultureInfo.InvariantCulture) : "NONE";
    }

    private Dictionary<string, decimal> LoadPrices()
    {
        var prices = new Dictionary<string, decimal>();
        if (!File.Exists(_pricesFile)) return prices;
        foreach (var raw in File.ReadAllLines(_pricesFile))
        {
            var line = raw.Split('#')[0].Replace(',', ' ');
            var fields = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length >= 2 && decimal.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var price))
                prices[fields[0]] = price;
        }
        return prices;
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try
                    {
                        var stream = client.GetStream();
                        using var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, true);
                        var request = await reader.ReadLineAsync();
                        if (request == null) return;
                        var reply = Answer(request);
                        Console.WriteLine($"{request.Trim()} -> {reply}");
                        await stream.WriteAsync(Encoding.UTF8.GetBytes(reply + "\n"));
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("request failed: " + ex.Message);
                    }
                }
            });
        }
    }
}
