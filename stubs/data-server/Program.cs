// Stand-in for the data server: starts DataStubServer (see there for the protocol).
// Usage: DataServerStub --api-key <key> [--store <folder>] [--port 7790] [--host 127.0.0.1]
using System.Net;

namespace Futures.Stubs.DataServer;

public static class Program
{
    public static void Main(string[] args)
    {
        string? Arg(string name, string? fallback)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }

        var apiKey = Arg("--api-key", null) ?? throw new ArgumentException("missing --api-key; usage: --api-key <key> [--store <folder>] [--port 7790] [--host 127.0.0.1]");
        using var server = new DataStubServer(apiKey, Arg("--store", null), IPAddress.Parse(Arg("--host", "127.0.0.1")!), int.Parse(Arg("--port", "7790")!));
        Console.WriteLine($"Data server stand-in on http://{Arg("--host", "127.0.0.1")}:{server.Port}/");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }
}
