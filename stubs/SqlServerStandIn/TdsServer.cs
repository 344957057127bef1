// A stand-in for SQL Server: accepts TDS connections on 127.0.0.1 and serves each on its own thread.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn
{
    /// <summary>
    /// The stand-in server. Each database name is one SQLite file in the data folder.
    /// </summary>
    public sealed class TdsServer : IDisposable
    {
        private readonly ConcurrentDictionary<string, Database> _databases = new(StringComparer.OrdinalIgnoreCase);
        private TcpListener _listener;

        /// <param name="dataFolder">Where the database files are; null makes a new temporary folder.</param>
        public TdsServer(string dataFolder = null)
        {
            DataFolder = dataFolder ?? Directory.CreateTempSubdirectory("sqlserver-standin-").FullName;
            Directory.CreateDirectory(DataFolder);
        }

        public string DataFolder { get; }

        /// <summary>
        /// Starts listening; a port of 0 takes a free one. Returns the port bound.
        /// </summary>
        public int Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "tds-accept" }.Start();
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        internal Database GetDatabase(string name)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains(".."))
            {
                name = "master";
            }

            return _databases.GetOrAdd(name, n => new Database(n, Path.Combine(DataFolder, n + ".db")));
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    client.NoDelay = true;
                    new Thread(() => new TdsSession(this, client).Run()) { IsBackground = true, Name = "tds-session" }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            _listener?.Stop();
        }
    }
}
