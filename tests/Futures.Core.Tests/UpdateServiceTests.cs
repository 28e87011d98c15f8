/*
 * Starts python3's http.server on a free loopback port to serve a temp folder, then points the
 * update URL at it. It writes version.json twice and checks that UpdateService reports a higher
 * version as an update and its own version as none. A download whose expected hash is empty is
 * expected to return an empty string. The server process is killed in finally, so it does not
 * outlive a failed assertion.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Futures.Core.Services;

namespace Futures.Core.Tests;

/// <summary>UpdateService's check against a folder served by `python3 -m http.server`, as the README serves it.</summary>
public class UpdateServiceTests
{
    [Fact]
    public async Task Check_ReportsANewerVersionAndNotTheSameOne()
    {
        var folder = Directory.CreateTempSubdirectory("updates_").FullName;
        // Binding to port 0 and stopping at once yields a free port number to hand to python.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory {folder}")
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        try
        {
            var config = new ConfigService(Directory.CreateTempSubdirectory("cfg_").FullName);
            config.Save(new AppConfig { UpdateServerUrl = $"http://127.0.0.1:{port}/" });
            var current = UpdateService.GetCurrentVersion();
            // The major version is raised by one, so 2.3.1 becomes 3.0.0; this needs the current
            // version to begin with an integer.
            var newer = $"{int.Parse(current.Split('.')[0]) + 1}.0.0";
            void Publish(string version) => File.WriteAllText(Path.Combine(folder, "version.json"),
                $$"""{"latestVersion":"{{version}}","minVersion":"1.0.0","downloadUrl":"http://127.0.0.1:{{port}}/app.zip","sha256":"ab12","releaseNotes":"notes"}""");
            // Polls up to 50 times at 100 ms, about 5 seconds, until the server accepts
            // connections, since the process starts asynchronously.
            for (var i = 0; i < 50 && !Listening(port); i++) await Task.Delay(100);

            Publish(newer);
            // A new UpdateService is made for each check, so each one reads the version.json just
            // published.
            var update = await new UpdateService(config).CheckForUpdateAsync();
            Publish(current);
            var same = await new UpdateService(config).CheckForUpdateAsync();

            Assert.True(update.HasUpdate);
            Assert.Equal((newer, $"http://127.0.0.1:{port}/app.zip", "ab12", "notes"),
                (update.LatestVersion, update.DownloadUrl, update.Sha256, update.ReleaseNotes));
            Assert.False(same.HasUpdate);
            Assert.Equal(current, same.LatestVersion);
            // A package whose metadata leaves the hash empty is not downloaded for install.
            File.WriteAllText(Path.Combine(folder, "app.zip"), "package");
            Assert.Equal("", await new UpdateService(config).DownloadUpdateAsync($"http://127.0.0.1:{port}/app.zip", ""));
        }
        finally
        {
            // Kill runs even when an assertion throws, so the python process does not linger.
            server.Kill();
        }
    }

    private static bool Listening(int port)
    {
        // A connection that is accepted means the server is up; a refused one throws
        // SocketException.
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }
}
