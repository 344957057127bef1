/*
 * Runs stored procedures and the static SqlServer helpers against a database that is new for each
 * test instance. The constructor seeds Person and Pet with three people and three pets, then
 * creates PeopleOlderThan, which returns two result sets. The calls that take only a procedure
 * name use the provider's own settings, while the SqlServer helpers take the connection.
 */
using System.Data;
using System.Data.SqlClient;
using QuaraNo.Orm.SqlServer.Extensions;
using Xunit;

namespace QuaraNo.Orm.SqlServer.Tests
{
    /// <summary>
    /// Stored procedures through iDBProviderExtensions, and the SqlServer helpers.
    /// </summary>
    [Collection("StandIn")]
    public class StoredProcedureAndHelperTests : IDisposable
    {
        private readonly SqlServerProvider provider;
        private readonly SqlConnection conn;

        public StoredProcedureAndHelperTests(StandInFixture standIn)
        {
            // A new Guid in the name gives each instance an empty database, so seeding and CREATE
            // PROCEDURE don't meet objects left by another test.
            provider = standIn.Provider("procedures" + Guid.NewGuid().ToString("N"));
            conn = provider.Connection;
            TestTables.Seed(provider, conn);
            // @name defaults to NULL. Name = NULL matches no row, so without a name the second
            // result set is empty.
            Assert.True(provider.ExecuteQuery(conn, "CREATE PROCEDURE PeopleOlderThan @age INT, @name NVARCHAR(50) = NULL AS SELECT Name FROM Person WHERE Age > @age ORDER BY Age; SELECT Age FROM Person WHERE Name = @name").OK);
        }

        public void Dispose()
        {
            conn.Dispose();
        }

        [Fact]
        public void ExecuteStoredProcedureGivesATablePerResultSet()
        {
            // Parameter names are given without the @ sign.
            var ds = provider.ExecuteStoredProcedure("PeopleOlderThan", new Dictionary<string, object> { { "age", 30 }, { "name", "Cid" } });

            Assert.Equal(2, ds.Tables.Count);
            // Ann is 70, Bob 40 and Cid 10. Over 30 leaves Bob and Ann, ordered by Age; Cid's row
            // gives 10.
            Assert.Equal(["Bob", "Ann"], ds.Tables[0].Rows.Cast<DataRow>().Select(r => r["Name"]));
            Assert.Equal([10], ds.Tables[1].Rows.Cast<DataRow>().Select(r => r["Age"]));
            // Age > NULL holds for no row, so a null value yields an empty first table.
            Assert.Empty(provider.ExecuteStoredProcedure("PeopleOlderThan", new Dictionary<string, object> { { "age", null } }).Tables[0].Rows);
            Assert.Throws<SqlException>(() => provider.ExecuteStoredProcedure("NoSuchProcedure", null));
        }

        [Fact]
        public void GetStoredProcedureSchemaReadsEachParameter()
        {
            var schema = provider.GetStoredProcedureSchema("PeopleOlderThan");

            Assert.Equal("PeopleOlderThan", schema.Name);
            // Position 0 is the RETURN_VALUE. The int parameters show precision 10, and the
            // nvarchar shows size 50 with no precision.
            Assert.Equal(
                ["RETURN_VALUE:0:int:Int:Int32:True:ReturnValue:10::0", "age:1:int:Int:Int32:True:Input:10::0", "name:2:nvarchar:NVarChar:String:True:Input::50:"],
                schema.Parameters.Select(p => $"{p.Name}:{p.Position}:{p.DataType}:{p.dbType}:{p.ValueType.Name}:{p.Nullable}:{p.Direction}:{p.Precision}:{p.Size}:{p.Scale}"));
            // Unlike ExecuteStoredProcedure, which throws for an unknown name, the schema call
            // returns null.
            Assert.Null(provider.GetStoredProcedureSchema("NoSuchProcedure"));
        }

        [Fact]
        public void GetStoredProcedureSchemaLeavesATypeWithoutSqlDbTypeUnset()
        {
            Assert.True(provider.ExecuteQuery(conn, "CREATE PROCEDURE Pay @amount NUMERIC(10,2) AS SELECT @amount AS Amount").OK);

            var amount = provider.GetStoredProcedureSchema("Pay").Parameters[1];

            // numeric(10,2) keeps its precision and scale, but its dbType and ValueType render
            // empty.
            Assert.Equal("amount:numeric:::10:2", $"{amount.Name}:{amount.DataType}:{amount.dbType}:{amount.ValueType}:{amount.Precision}:{amount.Scale}");
        }

        [Fact]
        public void SqlServerHelpersReadTablesScalarsAndColumns()
        {
            // The names are sorted before comparing, so the check doesn't depend on the order the
            // helper returns them in.
            Assert.Equal(["Person", "Pet"], SqlServer.GetTables(conn).Order());
            Assert.Equal(70, SqlServer.GetScalarValue<int>(conn, "SELECT MAX(Age) FROM Person"));
            // MAX over no rows gives NULL, which GetScalarValue returns as 0, the default for int.
            Assert.Equal(0, SqlServer.GetScalarValue<int>(conn, "SELECT MAX(Age) FROM Person WHERE Age > 100"));

            var columns = new SqlServer().GetTableDescription(conn, "Pet");

            // Pet's columns come back in the order it was created: Id, PersonId, Name.
            Assert.Equal(["Id", "PersonId", "Name"], columns.Rows.Cast<DataRow>().Select(r => r["COLUMN_NAME"]));
        }
    }
}
