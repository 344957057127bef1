/*
 * Builds a recursive common table expression that walks a table linked to itself. Every overload
 * funnels into the six-argument RecursiveListCommand, which binds the key value as one parameter
 * and selects the anchor rows matching it. It then repeatedly joins rows whose child column equals
 * the previous level's parent column. An optional extra condition is rewritten onto each alias,
 * added with AND to the anchor and with WHERE to the recursive part.
 */
using System;
using System.Data.SqlClient;
using System.Text;

namespace QuaraNo.Orm.SqlServer
{
	public class SqlRecursiveSelectCommand : SqlServerCommandBase
	{
		public SqlRecursiveSelectCommand(SqlServerProvider provider)
			: base()
		{
			_provider = provider;
		}

		/// <summary>
		/// The key field serves as the selected, filter and parent column, and pkField is the child
		/// link.
		/// </summary>
		virtual public SqlCommand RecursiveListCommand(iMetaDataField keyField, iMetaDataField pkField, object keyValue)
		{
			return RecursiveListCommand(keyField, keyField, keyField, pkField, keyValue, null);
		}

		virtual public SqlCommand RecursiveListCommand(iMetaDataField selectedField, iMetaDataField keyField, iMetaDataField pkField, object keyValue, ICondition additionalCondition)
		{
			return RecursiveListCommand(selectedField, keyField, keyField, pkField, keyValue, additionalCondition);
		}

		virtual public SqlCommand RecursiveListCommand(iMetaDataField selectedField, iMetaDataField keyField, iMetaDataField parentField, iMetaDataField childField, object keyValue)
		{
			return RecursiveListCommand(selectedField, keyField, parentField, childField, keyValue, null);
		}

		virtual public SqlCommand RecursiveListCommand(iMetaDataField selectedField, iMetaDataField keyField, iMetaDataField parentField, iMetaDataField childField, object keyValue, ICondition additionalCondition)
		{
			SqlCommand command = new SqlCommand();
			StringBuilder sql = new StringBuilder();

			// The recursion joins one table to itself, so both link columns must share a table,
			// checked by comparing their Parent values.
			if (childField.Parent != parentField.Parent) throw new Exception("RecursiveList requires 2 fields of the same table");

			string param = AddParameter(command, keyValue);

			// Fixed names: parentTbl is the anchor, childTbl the recursive step, o the CTE itself,
			// and ky_fld the carried parent value that the join matches on.
			string parentAlias = "parentTbl";
			string childAlias = "childTbl";
			string key_field_name = "ky_fld";
			string join_alias = "o";

			MetaDataAliasTable parentAliased = new MetaDataAliasTable(parentAlias, parentField.Parent);
			MetaDataAliasTable childaliased = new MetaDataAliasTable(childAlias, childField.Parent);

			// A null extra condition interpolates as empty text, so its line is blank and both
			// halves run unfiltered. Example: anchor rows whose parent value is 5 make the next
			// level select rows whose child column is 5.
			sql.AppendLine("WITH ancestor AS (")
				.AppendLine($"\tSELECT {Quote(parentAlias, selectedField)} as sl_fld, {Quote(parentAlias, parentField)} as {key_field_name}, {Quote(parentAlias, childField)} as pk_fld FROM {Quote(parentField.Parent)} as {parentAlias} WHERE {Quote(keyField)} = {param}")
					.AppendLine($"{ParseConditionsWithAliasToSql(command, additionalCondition, parentAliased)}")
				.AppendLine("\tUNION ALL")
				.AppendLine($"\tSELECT {Quote(childAlias, selectedField)} as sl_fld, {Quote(childAlias, parentField)} as {key_field_name}, {Quote(childAlias, childField)} as pk_fld")
				.AppendLine($"\tFROM {Quote(childField.Parent)} {childAlias}")
				.AppendLine($"\tINNER JOIN ancestor {join_alias}")
				.AppendLine($"\t\tON {Quote(join_alias, key_field_name)}={Quote(childAlias, childField)}")
					.AppendLine($"{ParseWhereConditionsWithAliasToSql(command, additionalCondition, childaliased)}")
				.AppendLine(")")
				.AppendLine("SELECT * FROM ancestor;");

			command.CommandText = sql.ToString();

			return command;
		}

		/// <summary>
		/// Returns null for no condition and an empty string when the rewritten condition renders
		/// empty. Otherwise the text is prefixed with WHERE, because it follows the JOIN of the
		/// recursive member.
		/// </summary>
		virtual protected string ParseWhereConditionsWithAliasToSql(SqlCommand command, ICondition condition, iMetaDataTable alias)
		{
			if (condition == null)
			{
				// Null Condition
				return null;
			}

			ICondition c = RewriteConditionsToAliasTable(condition, alias);
			string condition_str = ParseConditionToString(command, c);

			if (condition_str != null && condition_str.Length > 0)
			{
				return " WHERE " + condition_str;
			}

			return "";

		}

		virtual protected string ParseConditionsWithAliasToSql(SqlCommand command, ICondition condition, iMetaDataTable alias)
		{
			if (condition == null)
			{
				// Null Condition
				return null;
			}

			ICondition c = RewriteConditionsToAliasTable(condition, alias);
			string condition_str = ParseConditionToString(command, c);

			if (condition_str != null && condition_str.Length > 0)
			{
				return " AND " + condition_str;
			}

			return "";
		}

		/// <summary>
		/// A ConditionCollection goes through ParseConditions, any other non-null condition through
		/// ParseCondition, and null gives null.
		/// </summary>
		virtual protected string ParseConditionToString(SqlCommand command, ICondition conditions)
		{
			if (conditions is ConditionCollection collection)
			{
				return ParseConditions(command, collection);
			}

			if (conditions != null)
			{
				return ParseCondition(command, conditions);
			}

			return null;
		}
	}
}
