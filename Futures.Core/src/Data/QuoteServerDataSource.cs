/*
 * Fetches a symbol's last price from a quote server over a plain-text TCP line protocol, and
 * checks whether that server is reachable. Each call opens its own connection, races the connect
 * against the configured timeout, sends one newline-terminated UTF-8 request, and reads a single
 * reply line. Instances share only the read-only settings fixed in the constructor. Every failure
 * becomes null or false instead of an exception.
 */
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Futures.Core.Services;

namespace Futures.Core.Data
{
    /// <summary>
    /// 报价服务器数据源实现
    /// 通过TCP Socket连接报价服务器获取最新价格
    /// </summary>
    public sealed class QuoteServerDataSource : IQuoteDataSource
    {
        private readonly string _host;
        private readonly int _port;
        private readonly int _timeoutMs;

        public QuoteServerDataSource(QuoteSourceConfig config)
        {
            _host = string.IsNullOrWhiteSpace(config.Host) ? "127.0.0.1" : config.Host;
            _port = config.Port;
            // A zero or negative timeout falls back to 120 ms, and this one value later bounds the
            // connect, the read and the write.
            _timeoutMs = config.TimeoutMs > 0 ? config.TimeoutMs : 120;

            Id = string.IsNullOrWhiteSpace(config.Id) ? $"{_host}:{_port}" : config.Id;
            Name = string.IsNullOrWhiteSpace(config.Name) ? Id : config.Name;
            IsEnabled = config.IsEnabled;
            Priority = config.Priority;
        }

        #region IQuoteDataSource 实现

        public string Id { get; }

        public string Name { get; }

        public bool IsEnabled { get; }

        public int Priority { get; }

        /// <summary>
        /// 异步获取品种最新价格
        /// </summary>
        public async Task<decimal?> GetLastPriceAsync(string symbol)
        {
            var timeout = TimeSpan.FromMilliseconds(_timeoutMs);

            try
            {
                using var client = new TcpClient();

                Task connectTask = client.ConnectAsync(_host, _port);
                // If the delay finishes first, the pending connect is abandoned and the client is
                // disposed on return.
                if (await Task.WhenAny(connectTask, Task.Delay(timeout)) != connectTask || !client.Connected)
                {
                    // Reading the faulted task's exception marks it as observed, so a late connect
                    // failure is not left as an unobserved task exception.
                    _ = connectTask.ContinueWith(t => _ = t.Exception,
                        TaskContinuationOptions.OnlyOnFaulted);
                    return null;
                }

                await using NetworkStream stream = client.GetStream();
                stream.ReadTimeout = (int)timeout.TotalMilliseconds;
                stream.WriteTimeout = (int)timeout.TotalMilliseconds;

                // The symbol is sent exactly as given, and the trailing newline ends the request.
                byte[] requestBytes = Encoding.UTF8.GetBytes($"GET {symbol}\n");
                await stream.WriteAsync(requestBytes);
                await stream.FlushAsync();

                // leaveOpen is true, so disposing the reader does not close the stream, which is
                // disposed by its own using.
                using var reader = new System.IO.StreamReader(stream, Encoding.UTF8, false, 1024, true);
                // Only the first reply line is read, and it is null if the server closes without
                // answering.
                string? line = await reader.ReadLineAsync();

                // Only a positive decimal counts as a price. Blank, unparsable, zero or negative
                // replies all yield null. Parsing uses the invariant culture.
                if (!string.IsNullOrWhiteSpace(line) && decimal.TryParse(line, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal price) && price > 0)
                {
                    return price;
                }
            }
            catch
            {
                // 连接或读取失败时返回 null
            }

            // Reached after a timeout, a thrown error or a rejected reply.
            return null;
        }

        /// <summary>
        /// 测试报价服务器连接是否正常
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            var timeout = TimeSpan.FromMilliseconds(_timeoutMs);

            try
            {
                using var client = new TcpClient();

                Task connectTask = client.ConnectAsync(_host, _port);
                if (await Task.WhenAny(connectTask, Task.Delay(timeout)) != connectTask || !client.Connected)
                {
                    _ = connectTask.ContinueWith(t => _ = t.Exception,
                        TaskContinuationOptions.OnlyOnFaulted);
                    return false;
                }

                await using NetworkStream stream = client.GetStream();
                stream.ReadTimeout = (int)timeout.TotalMilliseconds;
                stream.WriteTimeout = (int)timeout.TotalMilliseconds;

                byte[] requestBytes = Encoding.UTF8.GetBytes("GET HEALTH\n");
                await stream.WriteAsync(requestBytes);
                await stream.FlushAsync();

                using var reader = new System.IO.StreamReader(stream, Encoding.UTF8, false, 1024, true);
                string? response = await reader.ReadLineAsync();

                // Any reply line counts as healthy, even an empty one, since only a closed
                // connection yields null.
                return response != null;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        public override string ToString()
        {
            return $"{Name} ({_host}:{_port})";
        }
    }
}
