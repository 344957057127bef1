/*
 * Checks the exact SQL text and parameter values that each command builder produces for SQL
 * Server, with no database involved. The provider is built without settings and only supplies the
 * SQL dialect. Each test builds a Query or a value collection from new metadata, passes it to a
 * command class and compares CommandText character for character, spacing included. Parameters are
 * named @par0, @par1 and so on in the order the clauses are rendered.
 */
using System.Data.SqlClient;
using QuaraNo.Orm.Exceptions;
using Xunit;

namespace QuaraNo.Orm.SqlServer.Tests
{
    /// <summary>
    /// The SQL each command builds, with no database.
    /// </summary>
    public class SqlBuilderTests
    {
        private readonly TestTables t = new TestTables();
        /// <summary>
        /// The provider has no connection string, so nothing here can reach a server.
        /// </summary>
        private readonly SqlServerProvider provider = new SqlServerProvider();

        [Fact]
        public void SelectRendersEveryClauseWithParameters()
        {
            var query = new Query().SetTable(t.Person).AddCondition(new Condition(t.Age, ConditionType.HigherThan, 20));
            query.Fields.Add(t.Name);
            query.Fields.Add(new MetaDataFieldWithAggregation(t.PetName, FieldAggregation.COUNT));
            query.Joins.Add(new Join(JoinType.LEFT, t.Owner, t.PersonId));
            query.GroupBy.Add(t.Name);
            query.Having.Add(new Condition(t.Name, ConditionType.NotEqualTo, "Bob"));
            query.OrderBy = new OrderByCollection(t.Name, OrderByDirection.DESC);
            // Limit(5, 10) renders as OFFSET 5 rows FETCH NEXT 10 ROWS ONLY, so the first argument
            // is the offset and the second the row count.
            query.Limit = new Limit(5, 10);

            var command = new SqlSelectCommand(provider, query).BuildCommand();

            // Selected fields get the aliases _fld1, _fld2 in order. GROUP BY is written without
            // brackets, unlike the other clauses.
            Assert.Equal("SELECT [Person].[Name] as _fld1, COUNT([Pet].[Name]) as _fld2 FROM [Person] LEFT JOIN [Pet] ON [Person].[Id]=[Pet].[PersonId]  WHERE [Person].[Age]>@par0 GROUP BY Person.Name HAVING [Person].[Name]<>@par1 ORDER BY [Person].[Name] DESC OFFSET 5 rows  FETCH NEXT 10 ROWS ONLY ", command.CommandText);
            // The WHERE value 20 is numbered before the HAVING value "Bob" because WHERE is
            // rendered first.
            Assert.Equal(new object[] { 20, "Bob" }, command.Parameters.Cast<SqlParameter>().Select(p => p.Value));
        }

        [Fact]
        public void InsertLeavesOutTheIdentityAndWritesNullAsLiteral()
        {
            var row = TestTables.NewPerson("Ann", 30);

            // Entity values are keyed by the fields of TestTables.Shared, so the command uses
            // Shared.Person rather than t.Person.
            var command = new SqlInsertCommand(provider, TestTables.Shared.Person, row.Values).BuildCommand();

            // The identity Id is left out. ParentId's null is written as a literal, so only two
            // parameters exist.
            Assert.Equal("INSERT INTO [Person] ([Person].[Name], [Person].[Age], [Person].[ParentId]) VALUES (@par0, @par1, null)", command.CommandText);
            Assert.Equal(new object[] { "Ann", 30 }, command.Parameters.Cast<SqlParameter>().Select(p => p.Value));

            // A collection with no entry for the key leaves the key out.
            var partial = new FieldValueCollection { row.Values[TestTables.Shared.Name] };
            // Fields missing from the collection are still listed and written as null literals.
            Assert.Equal("INSERT INTO [Person] ([Person].[Name], [Person].[Age], [Person].[ParentId]) VALUES (@par0, null, null)", new SqlInsertCommand(provider, TestTables.Shared.Person, partial).BuildCommand().CommandText);
        }

        [Fact]
        public void UpdateWritesOnlyDirtyFields()
        {
            // The collection holds every field of Person, but only Age is given a value. The SET
            // clause below therefore holds Age alone, and its parameter comes before the WHERE
            // one.
            var values = new FieldValueCollection(t.Person);
            values[t.Age].Value = 31;
            var query = new Query().SetTable(t.Person).AddCondition(new Condition(t.PersonId, ConditionType.EqualTo, 7));

            var command = new SqlUpdateCommand(provider, query, values).BuildCommand();

            Assert.Equal("UPDATE [Person] SET [Person].[Age]=@par0 WHERE [Person].[Id]=@par1", command.CommandText);
            Assert.Equal(new object[] { 31, 7 }, command.Parameters.Cast<SqlParameter>().Select(p => p.Value));
        }

        [Fact]
        public void DeleteRendersConditionsAndRefusesJoins()
        {
            // An array value for In becomes one parameter per element: @par0 for 1, @par1 for 2.
            var query = new Query().SetTable(t.Person).AddCondition(new Condition(t.Age, ConditionType.In, new[] { 1, 2 }));

            var command = new SqlDeleteCommand(query).BuildCommand();

            Assert.Equal("DELETE FROM [Person] WHERE [Person].[Age] IN (@par0,@par1)", command.CommandText);
            query.Joins.Add(new Join(JoinType.INNER, t.Owner, t.PersonId));
            // A delete with a join throws when built rather than producing SQL.
            Assert.Throws<DeleteDoesNotSupportJoinExpression>(() => new SqlDeleteCommand(query).BuildCommand());
        }

        [Fact]
        public void RecursiveSelectPointsConditionsAtTheAliasTables()
        {
            // Starts at Id 1. The Age > 3 condition is rendered twice, once against parentTbl and
            // once against childTbl, so 3 appears as both @par1 and @par2.
            var command = new SqlRecursiveSelectCommand(provider)
                .RecursiveListCommand(t.Name, t.PersonId, t.PersonId, t.ParentId, 1, new Condition(t.Age, ConditionType.HigherThan, 3));

            Assert.Contains("FROM [Person] as parentTbl WHERE [Id] = @par0", command.CommandText);
            Assert.Contains(" AND [parentTbl].[Age]>@par1", command.CommandText);
            Assert.Contains("ON [o].[ky_fld]=[childTbl].[ParentId]", command.CommandText);
            Assert.Contains(" WHERE [childTbl].[Age]>@par2", command.CommandText);
            Assert.Equal(new object[] { 1, 3, 3 }, command.Parameters.Cast<SqlParameter>().Select(p => p.Value));
        }

        [Fact]
        public void MatchConditionSearchesEachFieldInWhereAndInline()
        {
            var query = new Query().SetTable(t.Person).AddCondition(new ConditionMatch("an", t.Name));
            // A match condition used as a field becomes a CASE expression giving 1 or 0 under the
            // alias hit.
            query.Fields.Add(new MetaDataFieldConditionAlias("hit", new ConditionMatch("bo", t.Name, t.Age)));

            var command = new SqlSelectCommand(provider, query).BuildCommand();

            // The text is wrapped as %bo% and %an%. Within one match, every field shares one
            // parameter, so Name and Age both use @par0; the select list is rendered before WHERE,
            // which gets @par1.
            Assert.Equal("SELECT (CASE WHEN [Person].[Name] LIKE @par0 OR [Person].[Age] LIKE @par0 THEN 1 ELSE 0 END) as [hit] FROM [Person] WHERE ([Person].[Name] LIKE @par1)", command.CommandText);
            Assert.Equal(new object[] { "%bo%", "%an%" }, command.Parameters.Cast<SqlParameter>().Select(p => p.Value));
        }
    }
}
