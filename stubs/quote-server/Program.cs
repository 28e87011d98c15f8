// Stand-in for the TCP quote server: starts QuoteStubServer (see there for the protocol and file).
// Usage: QuoteServerStub --prices <file> [--port 7751] [--host 127.0.0.1]
using System.Net;

namespace Futures.Stubs.QuoteServer;

public static class Program
{
    public static void Main(string[] args)
    {
        string Arg(string name, string? fallback)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1]
                : fallback ?? throw new ArgumentException($"missing {name}; usage: --prices <file> [--port 7751] [--host 127.0.0.1]");
        }

        using var server = new QuoteStubServer(Arg("--prices", null), IPAddress.Parse(Arg("--host", "127.0.0.1")), int.Parse(Arg("--port", "7751")));
        Console.WriteLine($"Quote server stand-in on {Arg("--host", "127.0.0.1")}:{server.Port} reading {Path.GetFullPath(Arg("--prices", null))}");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }
}
