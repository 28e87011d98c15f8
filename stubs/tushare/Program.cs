// Stand-in for the Tushare Pro HTTP API: starts TushareStubServer (see there for the data files).
// Usage: TushareStub --data <folder> --token <token> [--port 7780] [--host 127.0.0.1]
using System.Net;

namespace Futures.Stubs.Tushare;

public static class Program
{
    public static void Main(string[] args)
    {
        string Arg(string name, string? fallback)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1]
                : fallback ?? throw new ArgumentException($"missing {name}; usage: --data <folder> --token <token> [--port 7780] [--host 127.0.0.1]");
        }

        using var server = new TushareStubServer(Arg("--data", null), Arg("--token", null),
            IPAddress.Parse(Arg("--host", "127.0.0.1")), int.Parse(Arg("--port", "7780")));
        Console.WriteLine($"Tushare stand-in on http://{Arg("--host", "127.0.0.1")}:{server.Port}/ serving {Path.GetFullPath(Arg("--data", null))}");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }
}
