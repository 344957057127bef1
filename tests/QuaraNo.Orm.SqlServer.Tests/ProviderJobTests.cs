using QuaraNo.Orm.Entities;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace QuaraNo.Orm.SqlServer.Tests
{
    /// <summary>
    /// The provider's query, save, update, delete, raw SQL and transaction jobs against the stand-in.
    /// </summary>
    [Collection("StandIn")]
    public class ProviderJobTests : IDisposable
    {
        /// <summary>
        /// The table and field metadata are one shared set, so the fields used in queries are the
        /// same objects as the keys used to read entity values.
        /// </summary>
        private readonly TestTables t = TestTables.Shared;
        private readonly SqlServerProvider provider;
        private readonly SqlConnection conn;
        private readonly Person[] people;

        public ProviderJobTests(StandInFixture standIn)
        {
            // xUnit builds a new instance for each test, so this seeding runs before every test on
            // the "jobs" database. The pet count of 3 that the transaction test expects at its
            // start relies on that.
            provider = standIn.Provider("jobs");
            conn = provider.Connection;
            people = TestTables.Seed(provider, conn);
        }

        public void Dispose()
        {
            conn.Dispose();
        }

        private List<string> Names(Query query)
        {
            // Gives the Name value of each fetched person, in the order the query returns them.
            return provider.FetchCollection<Person>(conn, null, query).Select(p => (string)p[t.Name]).ToList();
        }

        [Fact]
        public void TestConnectionIsOkOnlyWhenTheServerListens()
        {
            Assert.True(provider.TestConnection().OK);

            // Binding to port 0 takes a free port, and stopping at once leaves nothing listening
            // there, so the second provider's connection is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The short connect timeout keeps the failing attempt from holding up the test for the
            // default wait.
            var down = new SqlServerProvider { Settings = new ProviderSettings { ConnectionString = $"Server=127.0.0.1,{port};Database=x;User Id=sa;Password=x;Encrypt=false;Connect Timeout=3" } };
            var result = down.TestConnection();
            Assert.False(result.OK);
            Assert.IsType<SqlException>(result.Ex);
            Assert.Equal("Test connection failed", result.Error);
        }

        [Fact]
        public void FetchEntityGivesTheRowWithItsValuesNotDirty()
        {
            // The lowercase "bob" still finds "Bob", so this relies on text comparison ignoring
            // case.
            var query = new Query().SetTable(t.Person).AddCondition(new Condition(t.Name, ConditionType.EqualTo, "bob"));

            var bob = provider.FetchEntity<Person>(conn, null, query);

            Assert.Equal(new object[] { people[1][t.PersonId], "Bob", 40, people[0][t.PersonId] }, bob.Values.Select(v => v.Value));
            Assert.False(bob.Values.IsDirty);

            // Adding an alias field must not break reading the plain Name field through the entity
            // indexer.
            query.Fields.Add(new MetaDataAliasField("nick", t.Name));
            Assert.Equal("Bob", provider.FetchEntity<Person>(conn, null, query)[t.Name]);
            // No seeded person is aged 1, and FetchEntity gives null rather than throwing.
            Assert.Null(provider.FetchEntity<Person>(conn, null, new Query().SetTable(t.Person).AddCondition(new Condition(t.Age, ConditionType.EqualTo, 1))));
        }

        [Fact]
        public void FetchCollectionFollowsConditionOrderLimitAndJoin()
        {
            var query = new Query().SetTable(t.Person).AddCondition(new Condition(t.Age, ConditionType.HigherThan, 5));
            query.OrderBy = new OrderByCollection(t.Age, OrderByDirection.DESC);
            // Ages above 5 sorted downward are 70, 40, 10. Skipping one row and taking one leaves
            // Bob's 40.
            query.Limit = new Limit(1, 1);
            Assert.Equal(["Bob"], Names(query));

            var joined = new Query().SetTable(t.Person).AddCondition(new Condition(t.PetName, ConditionType.EqualTo, "Kit"));
            // Joining the pet's Owner to PersonId brings Pet into the query, so the condition on
            // the pet name can filter people: Kit belongs to Bob.
            joined.Joins.Add(new Join(JoinType.INNER, t.Owner, t.PersonId));
            Assert.Equal(["Bob"], Names(joined));

            var onCondition = new Query().SetTable(t.Person).AddCondition(new Condition(t.PetName, ConditionType.EqualTo, "Rex"));
            onCondition.Joins.Add(new QueryConditionJoin(JoinType.INNER, t.Pet, new ConditionFieldEqual(t.Owner, ConditionType.EqualTo, t.PersonId)));
            Assert.Equal(["Ann"], Names(onCondition));

            var pets = new Query().SetTable(t.Pet).AddCondition(new Condition(t.PetName, ConditionType.EqualTo, "Tom"));
            pets.Fields.Add(t.Owner);
            var onSubquery = new Query().SetTable(t.Person);
            // The joined subquery selects only the Owner of Tom, so the inner join keeps Ann
            // alone.
            onSubquery.Joins.Add(new QueryJoin(JoinType.INNER, pets, t.Owner, t.PersonId));
            Assert.Equal(["Ann"], Names(onSubquery));
        }

        [Fact]
        public void FetchWithCallbackConvertsAggregationsAndConversions()
        {
            var query = new Query().SetTable(t.Person);
            var count = new MetaDataFieldWithAggregation(t.PetName, FieldAggregation.COUNT);
            var orphan = new MetaDataFieldWithConversion(t.ParentId, FieldConversion.IsNull);
            query.Fields.AddRange([t.Name, count, orphan]);
            // A left join keeps Cid, who has no pets, so his count comes out as 0 and not as a
            // missing row.
            query.Joins.Add(new Join(JoinType.LEFT, t.Owner, t.PersonId));
            query.GroupBy.Add(t.Name);
            // ParentId is grouped as well because the IsNull conversion reads it outside any
            // aggregate.
            query.GroupBy.Add(t.ParentId);
            query.OrderBy = new OrderByCollection(t.Name);
            var rows = new List<object[]>();

            provider.FetchWithCallback(conn, null, query, (index, row) => rows.Add([index, row[t.Name], row[count], row[orphan]]));

            // Ann has two pets and no parent (true); Bob has one pet and a parent; Cid has none
            // and a parent. Each row's index counts up from 0 in name order.
            Assert.Equal([[0, "Ann", 2, true], [1, "Bob", 1, false], [2, "Cid", 0, false]], rows);
            // The conversion is written as a CASE expression that gives 1 or 0. Its alias is _fld3
            // because it is the third selected field.
            Assert.Contains("CASE WHEN [Person].[ParentId] IS NULL THEN 1 ELSE 0 END as _fld3", provider.CreateSelectCommand(query).CommandText);
        }

        [Fact]
        public void ExpressionValuesAreSentAsTheyAre()
        {
            var label = new SqlExpression("label", typeof(string)).Concat(t.Name, " is ", t.Age);
            var query = new Query().SetTable(t.Person).AddCondition(new Condition(t.Name, ConditionType.EqualTo, "Ann"));
            // Ann has no parent, so the coalesce falls through to her age of 70.
            var parentOrAge = new MetaDataCoalesceField("parentOrAge", t.ParentId, t.Age);
            query.Fields.AddRange([label, parentOrAge]);
            var labels = new List<object>();

            provider.FetchWithCallback(conn, null, query, (index, row) => labels.AddRange([row[label], row[parentOrAge]]));

            Assert.Equal(["Ann is 70", 70], labels);
        }

        [Fact]
        public void ConditionsCompareWithAnExpressionValue()
        {
            // The keys run 1 to 3, as the next insert taking 4 shows. For Ann, 70 < 100. For Bob,
            // 40 < 1 fails; for Cid, 10 < 2 fails. Only Ann remains.
            var cap = new SqlExpression("cap", typeof(int)).IfNull(t.ParentId, 100);
            Assert.Equal(["Ann"], Names(new Query().SetTable(t.Person).AddCondition(new Condition(t.Age, ConditionType.LowerThan, cap))));
        }

        [Fact]
        public void ConditionsTestForNullAndForEmptyLists()
        {
            Assert.Equal(["Ann"], Names(new Query().SetTable(t.Person).AddCondition(new Condition(t.ParentId, ConditionType.IsNull, null))));
            Assert.Equal(["Bob", "Cid"], Names(new Query().SetTable(t.Person).AddCondition(new Condition(t.ParentId, ConditionType.IsNotNull, null))));

            // An In over an empty list must match nothing and must not be written as an empty "()"
            // list, which SQL would reject.
            var none = new Query().SetTable(t.Person).AddCondition(new Condition(t.Age, ConditionType.In, Array.Empty<int>()));
            Assert.Empty(Names(none));
            Assert.DoesNotContain("()", provider.CreateSelectCommand(none).CommandText);
            // A NotIn with an empty value filters nothing out, so all three people come back.
            Assert.Equal(["Ann", "Bob", "Cid"], Names(new Query().SetTable(t.Person).AddCondition(new Condition(t.Age, ConditionType.NotIn, ""))));
        }

        [Fact]
        public void JoinsPickTheTableNotYetInTheQuery()
        {
            var keyFirst = new Query().SetTable(t.Person).AddCondition(new Condition(t.PetName, ConditionType.EqualTo, "Kit"));
            // The join's fields are given key first here, so the provider has to pick Pet as the
            // table to add, since Person is already in the query.
            keyFirst.Joins.Add(new Join(JoinType.INNER, t.PersonId, t.Owner));
            Assert.Equal(["Bob"], Names(keyFirst));

            var toy = new MetaDataTable("Toy") { new MetaDataField("Id", typeof(int), true, true, true), new MetaDataField("PetId", typeof(int)), new MetaDataField("Name", typeof(string)) { Length = 20 } };
            // The Toy table is created by this test, through CreateTableFromMetaData, before any
            // row is inserted into it.
            Assert.True(provider.CreateTableFromMetaData(conn, toy, true).OK);
            provider.ExecuteQuery(conn, "INSERT INTO Toy (PetId, Name) VALUES (3, 'Ball')");
            var chain = new Query().SetTable(t.Person).AddCondition(new Condition(toy["Name"], ConditionType.EqualTo, "Ball"));
            chain.Joins.Add(new Join(JoinType.INNER, t.Owner, t.PersonId));
            // The second join reaches Toy through Pet, which only the first join brought in; the
            // toy points at pet 3, which the assertion ties to Bob.
            chain.Joins.Add(new Join(JoinType.INNER, t.PetId, toy["PetId"]));
            Assert.Equal(["Bob"], Names(chain));
        }

        private class Summary
        {
            public string Title { get; set; }
            public long Years { get; set; }
        }

        [Fact]
        public void FetchProjectionMapsFieldsOntoProperties()
        {
            // Maps Name onto Title and Age onto Years, although Years is a long and Age holds int
            // values.
            var mapping = new EntityProjectorMapping<Summary> { { t.Name, nameof(Summary.Title) }, { t.Age, nameof(Summary.Years) } };
            var query = new Query().SetTable(t.Person).AddCondition(new Condition(t.Age, ConditionType.LowerThan, 50));
            query.OrderBy = new OrderByCollection(t.Age);

            var result = provider.FetchProjection(conn, null, mapping, query);

            // Ages below 50 in ascending order are Cid's 10, then Bob's 40.
            Assert.Equal(["Cid:10", "Bob:40"], result.Select(s => $"{s.Title}:{s.Years}"));
        }

        [Fact]
        public void FetchListSingleFieldGivesOneFieldsValues()
        {
            var query = new Query().SetTable(t.Person);
            query.OrderBy = new OrderByCollection(t.Age);

            Assert.Equal([10, 40, 70], provider.FetchListSingleField<int>(conn, null, t.Age, query));
        }

        [Fact]
        public void GetCountCountsRowsAndLeavesTheQueryAsItWas()
        {
            var query = new Query().SetTable(t.Person).AddCondition(new Condition(t.Age, ConditionType.HigherThanOrEqual, 40));
            query.Fields.Add(t.Name);
            var order = query.OrderBy = new OrderByCollection(t.Name);

            // Ann (70) and Bob (40) are at least 40, which makes 2.
            Assert.Equal(2, provider.GetCount(conn, null, query));
            // Counting must give back the caller's field list and the very same OrderBy object it
            // had before.
            Assert.Equal([t.Name], query.Fields);
            Assert.Same(order, query.OrderBy);
        }

        [Fact]
        public void RecursiveListWalksUpTheParentLink()
        {
            // Starting from Cid, the list follows ParentId to Bob, then to Ann, whose null parent
            // ends the walk.
            var names = provider.RecursiveList<string>(conn, t.Name, t.PersonId, t.ParentId, t.PersonId, people[2][t.PersonId]);

            Assert.Equal(["Cid", "Bob", "Ann"], names);
        }

        [Fact]
        public void SaveInsertsANewEntityAndUpdatesAFetchedOne()
        {
            var dan = TestTables.NewPerson("Dan", 5);
            Assert.True(provider.Save(conn, null, dan).OK);
            // The new row's key comes back into the entity: 4, after the three seeded rows. Saving
            // also clears the dirty state.
            Assert.Equal(4, dan[t.PersonId]);
            Assert.False(dan.Values.IsDirty);

            dan[t.Age] = 6;
            var update = provider.Save(conn, null, dan);
            Assert.True(update.OK);
            Assert.Equal(1, update.AffectedRows);
            var query = new Query().SetTable(t.Person).AddCondition(new Condition(t.Name, ConditionType.EqualTo, "Dan"));
            Assert.Equal(6, provider.FetchEntity<Person>(conn, null, query)[t.Age]);
            // The count stays at 4, so the second Save updated Dan's row rather than inserting
            // another.
            Assert.Equal(4, provider.GetCount(conn, null, new Query().SetTable(t.Person)));
        }

        public enum Colour
        {
            Red,
            Green,
        }

        public class Sample() : Entity(SampleTable);

        private static readonly MetaDataTable SampleTable = new MetaDataTable("Sample")
        {
            new MetaDataField("Id", typeof(long), true, true, true),
            new MetaDataField("Flag", typeof(bool)),
            new MetaDataField("Small", typeof(byte)),
            new MetaDataField("Short", typeof(short)),
            new MetaDataField("Real", typeof(double)),
            new MetaDataField("Single", typeof(float)),
            new MetaDataField("Money", typeof(decimal)),
            new MetaDataField("When", typeof(DateTime)),
            new MetaDataField("Key", typeof(Guid)),
            new MetaDataField("Colour", typeof(Colour)),
            new MetaDataField("Text", typeof(string)) { Length = 10000 },
            new MetaDataField("Missing", typeof(string)) { Length = 10 },
        };

        [Fact]
        public void SaveAndFetchKeepEveryFieldType()
        {
            Assert.True(provider.CreateTableFromMetaData(conn, SampleTable, true).OK);
            // The values line up with SampleTable's fields after Id. The date has whole seconds,
            // so datetime's steps of 1/300 second keep it exact. The 5000-character text is longer
            // than 4000, the largest fixed nvarchar length, and the last value is null.
            var values = new object[] { true, (byte)7, (short)-300, 2.5, 1.5f, 12m, new DateTime(2024, 2, 29, 13, 45, 10), Guid.NewGuid(), Colour.Green, new string('x', 5000), null };
            var sample = new Sample();
            for (int i = 0; i < values.Length; i++)
            {
                // ElementAt(i + 1) skips the Id field, which the database fills.
                sample[SampleTable.ElementAt(i + 1)] = values[i];
            }

            Assert.True(provider.Save(conn, null, sample).OK);
            // values[7] is the new Guid, so the row is found by its unique key.
            var query = new Query().SetTable(SampleTable).AddCondition(new Condition(SampleTable["Key"], ConditionType.EqualTo, values[7]));
            var read = provider.FetchEntity<Sample>(conn, null, query);

            // The read-back row starts with the generated Id 1 as a long, followed by every saved
            // value with its original type, the enum included.
            Assert.Equal([1L, .. values], read.Values.Select(v => v.Value));
            // The decimal field's column is created with a scale of 10, as read back from the
            // table description.
            Assert.Equal(10, Convert.ToInt32(new SqlServer().GetTableDescription(conn, "Sample").Select("COLUMN_NAME = 'Money'")[0]["NUMERIC_SCALE"]));
        }

        [Fact]
        public void UpdateChangesTheRowsThatMatch()
        {
            var values = new FieldValueCollection { new FieldValue(t.Age) { Value = 1 } };
            // Ann (70) and Bob (40) are older than 30, so two rows change.
            var byConditions = provider.Update(conn, null, t.Person, new ConditionCollection(new Condition(t.Age, ConditionType.HigherThan, 30)), values);
            Assert.True(byConditions.OK);
            Assert.Equal(2, byConditions.AffectedRows);

            var query = new Query().SetTable(t.Person).AddCondition(new Condition(t.Name, ConditionType.EqualTo, "Cid"));
            Assert.Equal(1, provider.Update(conn, null, query, values).AffectedRows);
            // After both updates all three people are aged 1.
            Assert.Equal([1, 1, 1], provider.FetchListSingleField<int>(conn, null, t.Age, new Query().SetTable(t.Person)));
        }

        [Fact]
        public void DeleteRemovesMatchingRowsAndNothingWithoutConditions()
        {
            // Among Rex, Tom and Kit only Tom contains "o", so one pet goes.
            var byConditions = provider.Delete(conn, null, t.Pet, new ConditionCollection(new Condition(t.PetName, ConditionType.Like, "%o%")));
            Assert.True(byConditions.OK);
            Assert.Equal(1, byConditions.AffectedRows);
            Assert.Equal(1, provider.Delete(conn, null, new Query().SetTable(t.Pet).AddCondition(new Condition(t.PetName, ConditionType.EqualTo, "Rex"))).AffectedRows);

            // A delete with no conditions is refused, not run against the whole table, so the one
            // pet left (Kit) survives.
            var none = provider.Delete(conn, null, t.Pet, new ConditionCollection());
            Assert.False(none.OK);
            Assert.Equal(0, none.AffectedRows);
            Assert.Equal(1, provider.GetCount(conn, null, new Query().SetTable(t.Pet)));
        }

        [Fact]
        public void ExecuteQueryRunsSqlAndKeepsTheErrorOfAFailingStatement()
        {
            Assert.True(provider.ExecuteQuery(conn, "DELETE FROM Pet").OK);
            Assert.True(provider.ExecuteQuery(conn, "INSERT INTO Pet (PersonId, Name) VALUES (@owner, @name)", new Dictionary<string, object> { { "@owner", 1 }, { "@name", "Max" } }).OK);
            // A null parameter value has to reach the database as NULL, which the next line reads
            // back.
            Assert.True(provider.ExecuteQuery(conn, "INSERT INTO Pet (PersonId, Name) VALUES (@owner, @name)", new Dictionary<string, object> { { "@owner", 1 }, { "@name", null } }).OK);
            Assert.Equal(["Max", null], provider.FetchListSingleField<string>(conn, null, t.PetName, new Query().SetTable(t.Pet)));

            // The failing statement's result keeps the server's message, which names the table,
            // and the SQL that was run.
            var failed = provider.ExecuteQuery(conn, "DELETE FROM NoSuchTable");
            Assert.False(failed.OK);
            Assert.Contains("NoSuchTable", failed.Error);
            Assert.Equal("DELETE FROM NoSuchTable", failed.Sql);
        }

        [Fact]
        public void TransactionsCommitOrRollBackTheirWork()
        {
            // TransactionStart returns the same connection it was given, not a new one.
            Assert.Same(conn, provider.TransactionStart(conn));
            provider.ExecuteQuery(conn, "DELETE FROM Pet WHERE Name = 'Rex'");
            Assert.True(provider.TransactionRollback(conn).OK);
            // After the rollback the pet deleted inside the transaction is back, so all three pets
            // count again.
            Assert.Equal(3, provider.GetCount(conn, null, new Query().SetTable(t.Pet)));

            provider.TransactionStart(conn);
            provider.ExecuteQuery(conn, "DELETE FROM Pet WHERE Name = 'Rex'");
            Assert.True(provider.TransactionCommit(conn).OK);
            using var other = provider.Connection;
            // A second connection from the provider sees the committed delete, leaving two pets.
            Assert.Equal(2, provider.GetCount(other, null, new Query().SetTable(t.Pet)));

            // A connection closed in a transaction goes back to the pool, and is reset when taken again.
            provider.TransactionStart(other);
            provider.ExecuteQuery(other, "DELETE FROM Pet");
            other.Close();
            using var reused = provider.Connection;
            // Two pets remain, so the delete that was never committed on the closed connection did
            // not last.
            Assert.Equal(2, provider.GetCount(reused, null, new Query().SetTable(t.Pet)));
        }

        [Fact]
        public void CreateSelectCommandBuildsTheQuerysCommand()
        {
            var query = new Query().SetTable(t.Pet).AddCondition(new Condition(t.PetName, ConditionType.EqualTo, "Kit"));

            var command = provider.CreateSelectCommand(query);

            // Each selected field gets a positional alias, and the condition value is passed as
            // the parameter @par0 rather than written into the text.
            Assert.Equal("SELECT [Pet].[Id] as _fld1, [Pet].[PersonId] as _fld2, [Pet].[Name] as _fld3 FROM [Pet] WHERE [Pet].[Name]=@par0", command.CommandText);
            Assert.Equal("Kit", ((SqlParameter)command.Parameters[0]).Value);
        }
    }
}
