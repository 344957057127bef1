// A stand-in for SQL Server: one database, a SQLite file shared by the connections to it.
using System.Collections.Concurrent;

namespace SqlServerStandIn
{
    internal sealed class Database(string name, string path)
    {
        public string Name { get; } = name;

        public string Path { get; } = path;

        /// <summary>
        /// When the stand-in last wrote to each table, by table name.
        /// </summary>
        public ConcurrentDictionary<string, DateTime> LastWrites { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
