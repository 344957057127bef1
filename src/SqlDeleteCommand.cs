/*
 * Renders a DELETE statement for the query's table. A WHERE clause comes from the query's
 * conditions, and their values are bound as parameters on the returned command.
 */
using System.Data.SqlClient;
using System.Text;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Orm.SqlServer
{
	public class SqlDeleteCommand : SqlServerCommandBase
	{
		public SqlDeleteCommand()
			: base()
		{
		}
		public SqlDeleteCommand(Query query)
			: this()
		{
			Query = query;
		}

		override public SqlCommand BuildCommand()
		{
			SqlCommand command = new SqlCommand();
			StringBuilder sql = new StringBuilder();

			if (!Query.Joins.IsEmpty())
			{
				throw new DeleteDoesNotSupportJoinExpression();
			}

			sql.Append("DELETE FROM ").Append(Quote(Query.Table));

			string conditions = ParseConditions(command, Query.Conditions);

			// When the conditions render to an empty string, no WHERE clause is added and the
			// statement covers every row of the table.
			if (!string.IsNullOrEmpty(conditions))
			{
				sql.Append(" WHERE ").Append(conditions);
			}

			command.CommandText = sql.ToString();

			return command;
		}
	}
}
