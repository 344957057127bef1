/*
 * Renders a SQL Server SELECT from a Query object and records which field each output column came
 * from. RenderQuery writes the clauses in order. Through ParseSelectedFields it fills the
 * alias-to-field map, which the SelectedFields, FieldAliasing and FieldList properties read
 * afterwards. Values met while parsing are bound as parameters on the same SqlCommand, so the text
 * only works with that command. Paging uses OFFSET/FETCH, and an ordering is forced when none is
 * given.
 */
using System.Linq;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using QuaraNo.Orm.Entities;
using System.Globalization;

namespace QuaraNo.Orm.SqlServer
{
	public class SqlSelectCommand : SqlServerCommandBase, DataAccessSelect
	{
		/// <summary>
		/// Maps each output column alias to its source field. It stays null until RenderQuery runs,
		/// so the properties below need a prior build.
		/// </summary>
		Dictionary<string, iMetaDataField> _SelectedFields;

		public SqlSelectCommand(SqlServerProvider provider, Query query)
			: base()
		{
			_provider = provider;

			Query = query;
		}
		/// <summary>
		/// Returns a copy, so callers cannot change the map this command keeps.
		/// </summary>
		public Dictionary<string, iMetaDataField> SelectedFields { get { return new Dictionary<string, iMetaDataField>(_SelectedFields); } }

		/// <summary>
		/// Inverts the alias map. Dictionary.Add throws if the same field appears under two
		/// aliases.
		/// </summary>
		public Dictionary<iMetaDataField, string> FieldAliasing
		{
			get
			{
				var map = new Dictionary<iMetaDataField, string>();
				foreach (var key in _SelectedFields)
				{
					map.Add(key.Value, key.Key);
				}

				return map;
			}
		}

		public List<iMetaDataField> FieldList
		{
			get
			{
				List<iMetaDataField> list = new List<iMetaDataField>();
				
				foreach (string key in _SelectedFields.Keys)
				{
					list.Add(_SelectedFields[key]);
				}

				return list;
			}
		}

		/// <summary>
		/// Only the SQL text is used here; the alias map remains available through _SelectedFields.
		/// </summary>
		override public SqlCommand BuildCommand()
		{
			SqlCommand command = new SqlCommand();
			(string, Dictionary<string, iMetaDataField>) rendered_query = RenderQuery(command);

			command.CommandText = rendered_query.Item1;

			return command;
		}

		/// <summary>
		/// Writes SELECT list, FROM, joins, WHERE, GROUP BY, HAVING, ORDER BY and OFFSET/FETCH in
		/// that order. Empty clause text is skipped, so each keyword appears only when its part has
		/// content.
		/// </summary>
		public (string, Dictionary<string, iMetaDataField>) RenderQuery(SqlCommand command)
		{
			StringBuilder sql = new StringBuilder();
			string condition_str;

			sql.Append("SELECT ");

			_SelectedFields = ParseSelectedFields(command, sql, Query);

			// An aliased table renders as the real table name followed by the alias.
			if (Query.Table is MetaDataAliasTable table)
			{
				sql.Append(" FROM ").Append(Quote(table.AliasedTable)).Append(" ").Append(table.Name).Append(" ");
			}
			else
			{
				sql.Append(" FROM ").Append(Quote(Query.Table));
			}

			if (Query.Joins != null && Query.Joins.Count > 0)
			{
				sql.Append(" ").Append(ParseJoin(command, Query.Table, Query.Joins));
			}

			// WHERE...
			condition_str = ParseConditions(command, Query.Conditions);

			if (!string.IsNullOrEmpty(condition_str))
			{
				sql.Append(" WHERE ").Append(condition_str);
			}

			// GROUP BY
			condition_str = ParseGroupBy(command, Query);

			if (!string.IsNullOrEmpty(condition_str))
			{
				sql.Append(" GROUP BY ").Append(condition_str);
			}

			// HAVING
			condition_str = ParseConditions(command, Query.Having);

			if (!string.IsNullOrEmpty(condition_str))
			{
				sql.Append(" HAVING ").Append(condition_str);
			}

			// ORDER BY
			condition_str = ParseOrderBy(command, Query.OrderBy);

			if (!string.IsNullOrEmpty(condition_str))
			{
				sql.Append(" ORDER BY ").Append(condition_str);
			}

			// LIMIT
			condition_str = ParseLimit(command, Query.Limit);

			if (!string.IsNullOrEmpty(condition_str))
			{
				// SQL Server rejects OFFSET/FETCH without ORDER BY, so when no ordering is given
				// the rows are ordered by the table's primary key.
				if ((Query.OrderBy?.Count ?? 0) == 0)
				{
					sql.Append(" ORDER BY ").Append(ParseOrderBy(command, new OrderByCollection(Query.Table.PrimaryKey)));
				}
				sql.Append(condition_str);
			}

			return (sql.ToString(), _SelectedFields);
		}

		/// <summary>
		/// Gives empty text when there is no limit or both values are zero or less. Example:
		/// StartRow 20 and MaxRows 10 give OFFSET 20 rows FETCH NEXT 10 ROWS ONLY; StartRow 20 with
		/// MaxRows 0 skips 20 rows and returns the rest.
		/// </summary>
		override protected string ParseLimit(SqlCommand command, Limit limit)
		{
			StringBuilder sql = new StringBuilder();

			if (limit != null)
			{
				if (limit.MaxRows > 0 || limit.StartRow > 0)
				{
					sql.AppendFormat(" OFFSET {0} rows ", Query.Limit.StartRow);

					if (Query.Limit.MaxRows > 0)
					{
						sql.AppendFormat(" FETCH NEXT {0} ROWS ONLY ", Query.Limit.MaxRows);
					}
				}
			}

			return sql.ToString();
		}

		/// <summary>
		/// Appends the select list and returns the alias map. Each field is rendered by the first
		/// matching kind: coalesce, raw expression, inline condition, conversion, aggregation,
		/// SqlExpression, alias field, then plain field. Positional aliases are used unless the
		/// query options turn them off, in which case the field name becomes the alias.
		/// </summary>
		Dictionary<string, iMetaDataField> ParseSelectedFields(SqlCommand command, StringBuilder sql, Query query)
		{
			// Missing query options default to positional aliases.
			var has_unique_aliases = !query.QueryOptions?.SQLDontUseUniqueAlias ?? true;
			var auto_concat_fields = auto_group && !query.Joins.IsEmpty();
			var map = new Dictionary<string, iMetaDataField>();
			int counter = 0;
			string alias_name;

			MetaDataFieldCollection fields = query.Fields;

			// With no fields listed, every field of the query's table is selected.
			if (fields == null || fields.Count == 0)
			{
				fields = new MetaDataFieldCollection(query.Table);
			}

			foreach (iMetaDataField field in fields)
			{
				// The counter is raised before rendering, so the first field's positional alias is
				// _fld1, not _fld0.
				if (counter++ > 0)
				{
					sql.Append(", ");
				}

				if (field is MetaDataCoalesceField coalesce_field)
				{
					// COALESCE needs at least one argument, so an empty list is rejected before
					// any text is written.
					if (coalesce_field.Fields.IsEmpty())
					{
						throw new System.Exception("No fields available for coalesce field reference");
					}

					int fieldCounter = 0;

					sql.Append("COALESCE(");

					foreach (iMetaDataField f in coalesce_field.Fields)
					{
						sql.Append(fieldCounter++ > 0 ? "," : string.Empty).Append(Quote(f));
					}

					sql.Append(")");
					sql.Append(" AS ").Append(Quote(coalesce_field.Name));
					map.Add(coalesce_field.Name, field);

					continue;
				}
				else if (field is MetaDataExpression expression)
				{
					// Text starting with select, in any case, is wrapped in parentheses so it
					// works as a scalar subquery.
					bool isSubQuery = expression.ValueExpression.StartsWith("select", true, CultureInfo.CurrentCulture);

					if (isSubQuery)
					{
						sql.Append("(");
					}

					sql.Append(expression.ValueExpression);

					if (isSubQuery)
					{
						sql.Append(")");
					}

					// An unnamed expression takes a positional alias even when the unique-alias
					// option is off.
					if (string.IsNullOrEmpty(alias_name = expression.Name))
					{
						if ((alias_name = UniqueAlias(counter)) == null)
						{
							continue;
						}
					}

					sql.Append(" AS ").Append(Quote(alias_name));
					map.Add(alias_name, field);

					continue;
				}
				else if(field is MetaDataFieldConditionAlias aliasCondition)
				{
					sql.Append("(").Append(ParseInlineCondition(command, aliasCondition.Condition)).Append(")")
						.Append(" as ").Append(Quote(aliasCondition.Name));

					map.Add(aliasCondition.Name, field);

					continue;
				}
				else if (field is MetaDataFieldWithConversion fieldWithConversion)
				{
					alias_name = has_unique_aliases ? UniqueAlias(counter) : field.Name;

					// Each conversion yields a value of a different kind than the column: IsNull
					// gives 1 for a null column and 0 otherwise, IsNotNull the reverse, Date the
					// column converted to date.
					switch (fieldWithConversion.Conversion)
					{
						case FieldConversion.IsNull:
							sql.AppendFormat("CASE WHEN {0} IS NULL THEN 1 ELSE 0 END", Quote(field, true)).Append(" as ").Append(alias_name);
							map.Add(alias_name, field);
							continue;

						case FieldConversion.IsNotNull:
							sql.AppendFormat("CASE WHEN {0} IS NOT NULL THEN 1 ELSE 0 END", Quote(field, true)).Append(" as ").Append(alias_name);
							map.Add(alias_name, field);
							continue;

						case FieldConversion.Date:
							sql.AppendFormat("CONVERT(date, {0})", Quote(field, true)).Append(" as ").Append(alias_name);
							map.Add(alias_name, field);
							continue;

						default:
							throw new System.NotSupportedException("Unsupported field conversion");
					}
				}
				else if (field is MetaDataFieldWithAggregation fieldWithAggregation)
				{
					alias_name = has_unique_aliases ? UniqueAlias(counter) : field.Name;

					switch (fieldWithAggregation.Aggregation)
					{
						case FieldAggregation.DISTINCT:
							sql.AppendFormat("DISTINCT({0})", Quote(field, true)).Append(" as ").Append(alias_name);
							map.Add(alias_name, field);
							continue;

						case FieldAggregation.COUNT_DISTINCT:
							sql.AppendFormat("COUNT(DISTINCT({0}))", Quote(field, true)).Append(" as ").Append(alias_name);
							map.Add(alias_name, field);
							continue;

						case FieldAggregation.COUNT:
							sql.AppendFormat("COUNT({0})", Quote(field, true)).Append(" as ").Append(alias_name);
							map.Add(alias_name, field);
							continue;

						case FieldAggregation.SUM:
							// With a condition attached, SUM takes the rendered condition as its
							// argument instead of the column.
							if (fieldWithAggregation.Condition != null)
							{
								sql.AppendFormat("SUM({0})",
									ParseCondition(command, fieldWithAggregation.Condition)).Append(" as ").Append(alias_name);

								map.Add(alias_name, field);

								continue;
							}
							else
							{
								sql.AppendFormat("SUM({0})", Quote(field, true)).Append(" as ").Append(alias_name);
							}
							map.Add(alias_name, field);

							continue;

						case FieldAggregation.MAX:
							sql.AppendFormat("MAX({0})", Quote(field, true)).Append(" as ").Append(alias_name);
							map.Add(alias_name, field);
							continue;

						case FieldAggregation.MIN:
							sql.AppendFormat("MIN({0})", Quote(field, true)).Append(" as ").Append(alias_name);
							map.Add(alias_name, field);
							continue;

						default:
							throw new System.NotSupportedException("Unsupported field aggregation");
					}
				}

				if (field is SqlExpression sql_expression)
				{
					alias_name = has_unique_aliases ? UniqueAlias(counter) : sql_expression.Name;
					string renderedSql = RenderSqlExpression(command, sql_expression);
					sql.Append(renderedSql).Append(" as ").Append(alias_name);
					
					map.Add(alias_name, field);

					continue;
				}

				if (field is iMetaDataAliasField fieldAlias)
				{
					// The aliased field is written by its StrongName without quoting, and only the
					// alias name is quoted.
					sql.Append(fieldAlias.AliasedField.StrongName).Append(" as ").Append(Quote(fieldAlias.Name));
					map.Add(fieldAlias.Name, field);
				}
				else if (field != null)
				{
					if (has_unique_aliases)
					{
						alias_name = UniqueAlias(counter);
					}
					else
					{
						alias_name = field.Name;
					}
					
					// String fields with Length over 8000 are selected through CAST to
					// VARCHAR(MAX); other fields are written as quoted columns.
					if (auto_concat_fields && !query.GroupBy.Contains(field) && field.FieldType == typeof(string) && field.Length > 8000)
					{
						sql.AppendFormat("CAST({0} AS VARCHAR(MAX))", Quote(field, true)).Append(" as ").Append(alias_name);
					}
					else if (field.FieldType == typeof(string) && field.Length > 8000)
					{
						sql.AppendFormat("CAST({0} AS VARCHAR(MAX))", Quote(field, true)).Append(" as ").Append(alias_name);
					}
					else
					{
						sql.Append(Quote(field, true)).Append(" as ").Append(alias_name);
					}

					map.Add(alias_name, field);
				}
			}

			return map;
		}

		/// <summary>
		/// Example: counter 3 gives _fld3.
		/// </summary>
		private string UniqueAlias(int counter)
		{
			return $"_fld{counter}";
		}

		/// <summary>
		/// A match condition is rendered inline by ParseMatchCondition with its flag set. Any other
		/// condition is wrapped in a one-item ConditionCollection and rendered as a normal
		/// condition list.
		/// </summary>
		string ParseInlineCondition(SqlCommand cm, ICondition condition)
		{
			if (condition is ConditionMatch match) {
				return ParseMatchCondition(cm, match, true);
			}

			return ParseConditions(cm, new ConditionCollection(condition));
		}
	}
}
