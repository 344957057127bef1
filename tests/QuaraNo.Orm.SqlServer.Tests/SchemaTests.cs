/*
 * Tests the provider's schema operations against the database named "schema", which every instance
 * of this class shares through the fixture of the "StandIn" collection. xUnit builds a new
 * instance for each test, so the constructor gives each test new metadata in t, a new provider and
 * its connection, and drops and recreates Person with its four fields. Tests change the table
 * through the provider and check the result by reading the schema back from the database with
 * GetSchema. Dispose releases the connection after each test.
 */
using System.Data.SqlClient;
using QuaraNo.Orm.Exceptions;
using Xunit;

namespace QuaraNo.Orm.SqlServer.Tests
{
    /// <summary>
    /// Creating, reading and altering tables and indexes, comparing fields, and a table's last change.
    /// </summary>
    [Collection("StandIn")]
    public class SchemaTests : IDisposable
    {
        /// <summary>
        /// New metadata for each instance, so a test can change a field's Length, the table's
        /// SystemTable flag or its Indexes without touching TestTables.Shared, which the entities
        /// use.
        /// </summary>
        private readonly TestTables t = new TestTables();
        private readonly SqlServerProvider provider;
        private readonly SqlConnection conn;

        public SchemaTests(StandInFixture standIn)
        {
            // The database name is fixed, so tables left by one test are still there for the next;
            // only Person is rebuilt by the line below.
            provider = standIn.Provider("schema");
            conn = provider.Connection;
            // The true flag lets the call drop an existing Person first. Every test therefore
            // starts from an empty Person with Id, Name, Age and ParentId.
            Assert.True(provider.CreateTableFromMetaData(conn, t.Person, true).OK);
        }

        public void Dispose()
        {
            conn.Dispose();
        }

        /// <summary>
        /// Starts from a table that carries only a name; GetSchema fills in its fields and indexes
        /// from the database, and throws TableDoesNotExistsException for a name the database lacks.
        /// </summary>
        private iMetaDataTable ReadBack(string name = "Person")
        {
            return provider.GetSchema(conn, new MetaDataTable(name));
        }

        /// <summary>
        /// The fields go into the index in the order given, which sets the column order of a
        /// compound index such as ix_name_age.
        /// </summary>
        private static MetaDataIndex Index(string name, eMetaDataIndexType type, params iMetaDataField[] fields)
        {
            var index = new MetaDataIndex { Name = name, Type = type };
            index.List.AddRange(fields);
            return index;
        }

        [Fact]
        public void CreateTableFromMetaDataCreatesDropsAndRefuses()
        {
            // Without the drop flag, creating a table that already exists gives a failed result,
            // not an exception.
            Assert.False(provider.CreateTableFromMetaData(conn, t.Person, false).OK);
            Assert.True(provider.CreateTableFromMetaData(conn, t.Person, true).OK);

            // Metadata with no fields fails with an error message instead of sending a CREATE with
            // no columns.
            var empty = provider.CreateTableFromMetaData(conn, new MetaDataTable("Empty"), false);
            Assert.False(empty.OK);
            Assert.Equal("No fields available to create a table", empty.Error);
            // Once the table is marked as a system table, a create that asks to drop it throws
            // rather than returning a failed result.
            t.Person.SystemTable = true;
            Assert.Throws<DroppingSystemTablesNotAllowedOrmException>(() => provider.CreateTableFromMetaData(conn, t.Person, true));

            Assert.True(provider.DropTable(conn, t.Person).OK);
            Assert.DoesNotContain("Person", provider.GetTableNames(conn));
        }

        [Fact]
        public void GetSchemaReadsFieldsAndIndexes()
        {
            // The overload without a connection; the pooled check further down shows it gives its
            // connection back.
            provider.Indexes.Add(t.Person, Index("ix_name", eMetaDataIndexType.UNIQUE, t.Name));
            Assert.True(provider.CreateTableFromMetaData(conn, t.Pet, true).OK);

            var table = ReadBack();

            // Each field is rendered as name, type, length and nullability, plus pk and identity
            // flags. The Int32 fields read back with length 10, Name keeps its 50, and the fields
            // come back in the order they were created.
            Assert.Equal(
                ["Id:Int32:10:notnull:pk:identity", "Name:String:50:notnull", "Age:Int32:10:null", "ParentId:Int32:10:null"],
                table.Select(f => $"{f.Name}:{f.FieldType.Name}:{f.Length}:{(f.NotNull ? "notnull" : "null")}{(f.PrimaryKey ? ":pk" : "")}{(f.Automatically ? ":identity" : "")}"));
            // The primary key is read back as an index named PK_Person. It follows the named index
            // in the list.
            Assert.Equal(["ix_name:UNIQUE:Name", "PK_Person:PRIMARY_KEY:Id"], table.Indexes.Select(i => $"{i.Name}:{i.Type}:{string.Join(",", i.List.Select(f => f.Name))}"));
            Assert.Contains("Pet", provider.GetTableNames(conn));
            Assert.Throws<TableDoesNotExistsException>(() => ReadBack("Nothing"));
        }

        [Fact]
        public void FieldsAreAddedAlteredRenamedAndDropped()
        {
            var nick = new MetaDataField("Nick", typeof(string)) { Length = 20 };
            Assert.True(provider.MetaDataAddField(conn, t.Person, nick).OK);
            // The length comes back as an unsigned 64-bit value, hence 20UL.
            Assert.Equal(20UL, ReadBack()["Nick"].Length);

            // The index goes into the table's metadata as well as into the database. Widening Nick
            // to 80 then succeeds with this index on the column.
            t.Person.Indexes.Add(Index("ix_nick", eMetaDataIndexType.REGULAR, nick));
            provider.Indexes.Add(t.Person, t.Person.Indexes[0]);
            nick.Length = 80;
            Assert.True(provider.MetaDataAlterField(conn, t.Person, nick).OK);
            // An alter that fails, here for a row with no nick, keeps the field's index.
            provider.ExecuteQuery(conn, "INSERT INTO Person (Name) VALUES ('Eve')");
            // Eve's row has no Nick, so a NOT NULL column can't hold it. The alter reports failure
            // through its result, and the length of 80 from the earlier alter stays.
            nick.NotNull = true;
            Assert.False(provider.MetaDataAlterField(conn, t.Person, nick).OK);
            var altered = ReadBack();
            Assert.Equal(80UL, altered["Nick"].Length);
            Assert.NotNull(altered.Indexes["ix_nick"]);

            // The renamed column keeps Age's place. Nick stays last because it was added after the
            // original four.
            Assert.True(provider.MetaDataFieldRename(conn, t.Person, t.Age, "Years").OK);
            Assert.Equal(["Id", "Name", "Years", "ParentId", "Nick"], ReadBack().Select(f => f.Name));

            // Nick is dropped even though ix_nick covers it. The collection overload below drops
            // Name and ParentId in one call, leaving Id and Years.
            Assert.True(provider.MetaDataDropField(conn, t.Person, nick).OK);
            var fields = new MetaDataFieldCollection { t.Name, t.ParentId };
            Assert.True(provider.MetaDataDropField(conn, t.Person, fields).OK);
            Assert.Equal(["Id", "Years"], ReadBack().Select(f => f.Name));
        }

        [Fact]
        public void SchemaChangesAreRefusedWhileDisabledOrForABadName()
        {
            // A name containing a space is refused with an exception by every call that takes a
            // new field name: add, alter and rename.
            var bad = new MetaDataField("no good", typeof(int));
            Assert.Throws<OrmFieldNameNotAllowedException>(() => provider.MetaDataAddField(conn, t.Person, bad));
            Assert.Throws<OrmFieldNameNotAllowedException>(() => provider.MetaDataAlterField(conn, t.Person, bad));
            Assert.Throws<OrmFieldNameNotAllowedException>(() => provider.MetaDataFieldRename(conn, t.Person, t.Age, "no good"));

            // t.Age has a valid name, so each exception below comes from this flag alone. The flag
            // covers table drops and index changes too. It doesn't leak into other tests because
            // each instance has its own provider.
            provider.DisableSchemaUpdates = true;
            Assert.Throws<OrmNotAllowedToUpdateSchemaException>(() => provider.MetaDataAddField(conn, t.Person, t.Age));
            Assert.Throws<OrmNotAllowedToUpdateSchemaException>(() => provider.MetaDataAlterField(conn, t.Person, t.Age));
            Assert.Throws<OrmNotAllowedToUpdateSchemaException>(() => provider.MetaDataFieldRename(conn, t.Person, t.Age, "Years"));
            Assert.Throws<OrmNotAllowedToUpdateSchemaException>(() => provider.MetaDataDropField(conn, t.Person, t.Age));
            Assert.Throws<OrmNotAllowedToUpdateSchemaException>(() => provider.MetaDataDropField(conn, t.Person, new MetaDataFieldCollection { t.Age }));
            Assert.Throws<OrmNotAllowedToUpdateSchemaException>(() => provider.DropTable(conn, t.Person));
            Assert.Throws<OrmNotAllowedToUpdateSchemaException>(() => provider.Indexes.Add(t.Person, Index("ix_age", eMetaDataIndexType.REGULAR, t.Age)));
            Assert.Throws<OrmNotAllowedToUpdateSchemaException>(() => provider.Indexes.Drop(t.Person, Index("ix_age", eMetaDataIndexType.REGULAR, t.Age)));
        }

        [Fact]
        public void IndexesAreAddedReadAndDroppedButNeverThePrimaryKey()
        {
            // A regular index, a unique one, a unique one on the nullable ParentId, a compound
            // unique one and a full-text one, all on Person.
            var indexes = new[]
            {
                Index("ix_age", eMetaDataIndexType.REGULAR, t.Age),
                Index("ix_name", eMetaDataIndexType.UNIQUE, t.Name),
                Index("ix_parent", eMetaDataIndexType.UNIQUE, t.ParentId),
                Index("ix_name_age", eMetaDataIndexType.UNIQUE, t.Name, t.Age),
                Index("ix_text", eMetaDataIndexType.FULLTEXT, t.Name),
            };
            Assert.All(indexes, index => Assert.True(provider.Indexes.Add(conn, t.Person, index).OK));
            var key = Index("PK_Person", eMetaDataIndexType.PRIMARY_KEY, t.PersonId);
            // Person already has its primary key PK_Person, so adding another primary key fails.
            Assert.False(provider.Indexes.Add(conn, t.Person, key).OK);

            // Six indexes in all, the five added plus the primary key. The full-text index is read
            // back as REGULAR.
            Assert.Equal(
                ["ix_age:REGULAR", "ix_name:UNIQUE", "ix_name_age:UNIQUE", "ix_parent:UNIQUE", "ix_text:REGULAR", "PK_Person:PRIMARY_KEY"],
                provider.GetIndexes(conn, t.Person).Select(i => $"{i.Name}:{i.Type}"));

            // The filtered unique index lets several rows have no parent, but not the same one.
            Assert.True(provider.Save(conn, null, TestTables.NewPerson("A", 1)).OK);
            Assert.True(provider.Save(conn, null, TestTables.NewPerson("B", 2)).OK);
            // C takes parent 1, so D with the same parent breaks ix_parent. The provider lets the
            // SqlException through rather than returning a failed result.
            Assert.True(provider.Save(conn, null, TestTables.NewPerson("C", 3, 1)).OK);
            Assert.ThrowsAny<SqlException>(() => provider.Save(conn, null, TestTables.NewPerson("D", 4, 1)));

            // The first drop succeeds. Dropping the primary key is refused, and dropping ix_age
            // again fails because it is gone, so five indexes remain.
            Assert.True(provider.Indexes.Drop(conn, t.Person, indexes[0]).OK);
            Assert.False(provider.Indexes.Drop(conn, t.Person, key).OK);
            Assert.False(provider.Indexes.Drop(conn, t.Person, indexes[0]).OK);
            Assert.Equal(5, provider.GetIndexes(conn, t.Person).Count);

            // The overload without a connection gives its own back: one pooled connection serves both.
            var pooled = new SqlServerProvider { Settings = new ProviderSettings { ConnectionString = provider.Settings.ConnectionString + ";Max Pool Size=1;Connect Timeout=2" } };
            Assert.True(pooled.Indexes.Add(t.Person, Index("ix_one", eMetaDataIndexType.REGULAR, t.Age)).OK);
            Assert.True(pooled.Indexes.Add(t.Person, Index("ix_two", eMetaDataIndexType.REGULAR, t.ParentId)).OK);
        }

        [Fact]
        public void FieldsCompareEqualToTheirDatabaseFieldUntilChanged()
        {
            // The live schema of Person, compared below with the in-memory metadata in t.
            var table = ReadBack();

            Assert.True(provider.CompareFields(t.Name, table["Name"]));
            Assert.Equal(provider.FieldHash(t.Age), provider.FieldHash(table["Age"]));
            // The hash joins the lower-cased name, type, nullability, length and the increment and
            // enum flags. Changing Name's length from 50 to 60 is enough to make CompareFields
            // fail.
            Assert.Equal("name:string:notnull:50:noincrement:notenum", provider.FieldHash(t.Name));
            t.Name.Length = 60;
            Assert.False(provider.CompareFields(t.Name, table["Name"]));
            Assert.False(provider.CompareFields(t.Age, table["ParentId"]));
            Assert.True(provider.CompareFields(t.PersonId, table["ParentId"]));
            // A string longer than a sized column can hold, and a float, still compare equal to
            // what the database reports after they are added.
            var notes = new MetaDataField("Notes", typeof(string)) { Length = 10000 };
            var ratio = new MetaDataField("Ratio", typeof(float));
            Assert.True(provider.MetaDataAddField(conn, t.Person, notes).OK);
            Assert.True(provider.MetaDataAddField(conn, t.Person, ratio).OK);
            var added = ReadBack();
            Assert.True(provider.CompareFields(notes, added["Notes"]));
            Assert.True(provider.CompareFields(ratio, added["Ratio"]));

            // bool is compared as int, and ulong? is unwrapped and compared as long. A type with
            // no mapping throws NotSupportedException.
            Assert.Equal(typeof(int), provider.NormalizeFieldTypeForCompare(new MetaDataField("b", typeof(bool))));
            Assert.Equal(typeof(long), provider.NormalizeFieldTypeForCompare(new MetaDataField("u", typeof(ulong?))));
            Assert.Throws<NotSupportedException>(() => provider.NormalizeFieldTypeForCompare(new MetaDataField("o", typeof(object))));
            // AcceptTypeForField has three answers: true for a bool into an int field, false for a
            // bool into a string field, and null for a string into an int field.
            Assert.True(provider.AcceptTypeForField(t.Age, typeof(bool)));
            Assert.False(provider.AcceptTypeForField(t.Name, typeof(bool)));
            Assert.Null(provider.AcceptTypeForField(t.Age, typeof(string)));
        }

        [Fact]
        public void TableModifiedDateTimeComesFromUsageStatsOrTheLastModifiedIndex()
        {
            var log = new MetaDataTable("Log") { new MetaDataField("Id", typeof(int), true, true, true), new MetaDataField("Changed", typeof(DateTime)) };
            Assert.True(provider.CreateTableFromMetaData(conn, log, true).OK);
            // One second of slack before the insert, so that rounding of the server's timestamp
            // can't put it before the lower bound.
            var before = DateTime.Now.AddSeconds(-1);
            provider.ExecuteQuery(conn, "INSERT INTO Log (Changed) VALUES (@changed)", new Dictionary<string, object> { { "@changed", new DateTime(2020, 5, 1) } });

            // With this setting on, the time comes from the table's usage stats: the moment of the
            // insert, not the 2020 value that was written.
            provider.Settings.CheckTableLastModified = true;
            Assert.InRange(provider.TableModifiedDateTime(conn, log), before, DateTime.Now);

            provider.Settings.CheckTableLastModified = false;
            // With the setting off and no suitable index, the provider gives back the table's own
            // LastUpdateTime.
            Assert.Equal(log.LastUpdateTime, provider.TableModifiedDateTime(conn, log));
            // The index is added to the metadata only. Its name ix_lastmod makes the provider read
            // the latest Changed value, 1 May 2020, as the table's modification time.
            log.Indexes.Add(Index("ix_lastmod", eMetaDataIndexType.REGULAR, log["Changed"]));
            Assert.Equal(new DateTime(2020, 5, 1), provider.TableModifiedDateTime(conn, log));

            var result = DateTime.MinValue;
            // Before another row is inserted it reports no change. After the 2021 row it returns
            // true and writes that time into result.
            Assert.False(provider.TestChangeTable(conn, log, ref result));
            provider.ExecuteQuery(conn, "INSERT INTO Log (Changed) VALUES (@changed)", new Dictionary<string, object> { { "@changed", new DateTime(2021, 6, 1) } });
            Assert.True(provider.TestChangeTable(conn, log, ref result));
            Assert.Equal(new DateTime(2021, 6, 1), result);

            result = DateTime.MinValue;
            // Reads the same ix_lastmod value straight into result, starting from MinValue.
            Assert.True(provider.ValidateLastModifiedFromIndex(conn, log, ref result));
            Assert.Equal(new DateTime(2021, 6, 1), result);
        }
    }
}
