using SqlServerStandIn;
using Xunit;

namespace QuaraNo.Orm.SqlServer.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in in-process, on a free port, once for all tests.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        private readonly TdsServer _server = new TdsServer();

        public StandInFixture()
        {
            Port = _server.Start(0);
        }

        public int Port { get; }

        /// <summary>
        /// A provider for a database of its own, so that no test sees another's tables.
        /// </summary>
        public SqlServerProvider Provider(string database)
        {
            return new SqlServerProvider
            {
                Settings = new ProviderSettings { ConnectionString = $"Server=127.0.0.1,{Port};Database={database};User Id=sa;Password=any;Encrypt=false" },
            };
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }

    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
