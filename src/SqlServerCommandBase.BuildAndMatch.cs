namespace QuaraNo.Orm.SqlServer
{
    public abstract partial class SqlServerCommandBase
    {
        /// <summary>
        /// Renders the command's SQL and parameters. A command that is built by its own methods,
        /// such as the recursive select, has none.
        /// </summary>
        public virtual SqlCommand BuildCommand()
        {
            throw new NotSupportedException($"{GetType().Name} is not built by BuildCommand");
        }

        /// <summary>
        /// Renders the limit of the rows; a command with no limit renders nothing.
        /// </summary>
        protected virtual string ParseLimit(SqlCommand command, Limit limit)
        {
            return string.Empty;
        }

        /// <summary>
        /// Renders a text searched for in fields: each field LIKE %text%, joined by OR. Inline, as a
        /// selected value, the same test gives 1 or 0.
        /// </summary>
        protected string ParseMatchCondition(SqlCommand command, ConditionMatch match, bool inline = false)
        {
            if (match.Fields.Count == 0)
            {
                return string.Empty;
            }

            var param = AddParameter(command, $"%{match.Value}%");
            var test = string.Join(" OR ", match.Fields.Select(f => $"{Quote(f, true)} LIKE {param}"));

            return inline ? $"CASE WHEN {test} THEN 1 ELSE 0 END" : $"({test})";
        }
    }
}
