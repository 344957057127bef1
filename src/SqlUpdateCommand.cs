/*
 * Builds a parameterised SQL Server UPDATE statement from a query and a set of field values.
 * BuildCommand writes the table, any joins, a SET list of the dirty fields and a WHERE clause from
 * the query conditions. It adds parameters to the same SqlCommand as it goes, and AddField decides
 * how each value is rendered. ParseLimit throws for any limit.
 */
namespace QuaraNo.Orm.SqlServer
{
    public class SqlUpdateCommand : SqlServerCommandBase
    {
        public SqlUpdateCommand(
            SqlServerProvider provider,
            Query query,
            FieldValueCollection values
        )
        {
            _provider = provider;
            Query = query;
            Values = values;
        }

        public FieldValueCollection? Values { get; set; }

        public override SqlCommand BuildCommand()
        {
            var command = new SqlCommand();

            var sql = new StringBuilder();
            string? condition = null;
            int fieldCounter = 0;
            // When the provider does not allow primary key updates, dirty key fields are left out
            // of the SET list.
            bool skipPrimaryKeyFields = !_provider.Features.PrimaryKeyUpdateAllowed;
            sql.Append("UPDATE ").Append(Quote(Query.Table));
            if (Query.Joins != null && Query.Joins.Count > 0)
                sql.Append(" ").Append(ParseJoin(command, Query.Table, Query.Joins));
            sql.Append(" SET ");
            // Only dirty values are written, and fieldCounter places commas between them; if none
            // are dirty, the text ends in SET with no assignments.
            foreach (var fv in Values!)
            {
                var imdf = fv.MetaData;
                if (fv.IsDirty && !(imdf.PrimaryKey && skipPrimaryKeyFields))
                {
                    if (fieldCounter++ > 0)
                        sql.Append(", ");
                    AddField(command, imdf, fv, sql);
                }
            }
            condition = ParseConditions(command, Query.Conditions);
            // Without conditions no WHERE clause is written, so the update applies to every row
            // matched by the table and any joins.
            if (!string.IsNullOrEmpty(condition))
                sql.Append(" WHERE ").Append(condition);
            command.CommandText = sql.ToString();
            return command;
        }

        protected virtual void AddField(
            SqlCommand command,
            iMetaDataField imdf,
            FieldValue fv,
            StringBuilder sql
        )
        {
            // Checked in this order: an expression string is inserted as written, a SqlExpression
            // is rendered through RenderSqlExpression, and field references give a
            // column-to-column assignment. A null value becomes the literal null, and only the
            // remaining values become parameters.
            if (fv.Value is FieldValueExpression fve)
            {
                sql.Append(Quote(imdf, true)).Append("=").Append(fve.Expression);
            }
            else if (fv.Value is SqlExpression expression)
            {
                var expr = RenderSqlExpression(command, expression);
                sql.Append(Quote(imdf, true)).Append("=").Append(expr);
            }
            else if (fv.Value is ConditionValueFieldReference r)
            {
                sql.Append(Quote(imdf, true))
                    .Append("=")
                    .Append(Quote(r.Field, true));
            }
            else if (fv.Value is iMetaDataField f)
            {
                sql.Append(Quote(imdf, true)).Append("=").Append(Quote(f, true));
            }
            else if (fv.isNull)
            {
                sql.Append(Quote(imdf, true)).Append("=null");
            }
            else
            {
                var parameter = AddParameter(command, imdf.FieldType, fv);
                sql.Append(Quote(imdf, true)).Append("=").Append(parameter);
            }
        }

        protected override string ParseLimit(SqlCommand command, Limit limit)
        {
            throw new Exception("Limit is not valid, or not implemented");
        }
    }
}
