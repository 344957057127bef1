// A stand-in for SQL Server: turns the T-SQL the provider and SqlClient send into SQLite's SQL.
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal static class TSqlTranslator
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        private static readonly (Regex pattern, string replacement)[] Rules =
        [
            // The catalog views are temporary tables whose names hold the schema and the dot.
            (new Regex(@"\b(INFORMATION_SCHEMA|sys)\.(\w+)", Options), "\"$1.$2\""),
            (new Regex(@"@@IDENTITY\b", Options), "last_insert_rowid()"),
            // SQLite's last insert id is already the statement's own, not a trigger's.
            (new Regex(@"\bSCOPE_IDENTITY\s*\(\s*\)", Options), "last_insert_rowid()"),
            (new Regex(@"\bISNULL\s*\(", Options), "IFNULL("),
            (new Regex(@"\bCONVERT\s*\(\s*date\s*,", Options), "date("),
            (new Regex(@"\bAS\s+N?VARCHAR\s*\(\s*MAX\s*\)", Options), "AS TEXT"),
            // A column of unlimited length keeps -1 as its length, as the catalog reports it.
            (new Regex(@"\b(N?VARCHAR)\s*\(\s*MAX\s*\)", Options), "$1(-1)"),
            (new Regex(@"\s+OFFSET\s+(\d+)\s+ROWS?\s+FETCH\s+(?:NEXT|FIRST)\s+(\d+)\s+ROWS?\s+ONLY", Options), " LIMIT $2 OFFSET $1"),
            (new Regex(@"\s+OFFSET\s+(\d+)\s+ROWS?\b", Options), " LIMIT -1 OFFSET $1"),
            // An identity key is SQLite's auto-numbered key.
            (new Regex(@"(\[[^\]]+\]\s+)(?:TINYINT|SMALLINT|INT|BIGINT)\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)([^,]*?)\bPRIMARY\s+KEY", Options), "$1INTEGER$2PRIMARY KEY AUTOINCREMENT"),
            (new Regex(@"\bIDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", Options), ""),
            (new Regex(@"\b(?:NON)?CLUSTERED\s+", Options), ""),
        ];

        private static readonly Regex Literal = new(@"(?:(?<!\w)N)?'(?:[^']|'')*'", Options);
        private static readonly Regex Masked = new("\u0001(\\d+)\u0001", Options);
        private static readonly Regex Top = new(@"^\s*SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s+", Options);
        private static readonly Regex InsertColumns = new(@"^(\s*INSERT\s+INTO\s+\S+\s*\()([^)]*)", Options);
        private static readonly Regex Qualifier = new(@"(?:\[[^\]]+\]|\w+)\.(?=\[)", Options);
        private static readonly Regex UpdateTarget = new(@"^\s*UPDATE\s+(\[[^\]]+\]|\w+)", Options);

        /// <summary>
        /// Splits on the separator where it stands outside texts, brackets and parentheses; empty
        /// pieces are left out. A batch splits into statements on ';', a list into items on ','.
        /// </summary>
        public static List<string> Split(string text, char separator = ';')
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            char quote = '\0';
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0')
                {
                    quote = c == quote ? '\0' : quote;
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                }
                else if (c == '[')
                {
                    quote = ']';
                }
                else if (c == '(' || c == ')')
                {
                    depth += c == '(' ? 1 : -1;
                }
                else if (c == separator && depth == 0)
                {
                    parts.Add(text[start..i]);
                    start = i + 1;
                }
            }

            parts.Add(text[start..]);
            return parts.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        }

        /// <summary>
        /// The statement in SQLite's SQL; texts in quotes are left as they are.
        /// </summary>
        public static string Translate(string statement)
        {
            var literals = new List<string>();
            var sql = Literal.Replace(statement, m =>
            {
                literals.Add(m.Value.StartsWith('N') || m.Value.StartsWith('n') ? m.Value[1..] : m.Value);
                return $"\u0001{literals.Count - 1}\u0001";
            });

            foreach (var (pattern, replacement) in Rules)
            {
                sql = pattern.Replace(sql, replacement);
            }

            var top = Top.Match(sql);
            if (top.Success)
            {
                sql = "SELECT " + sql[top.Length..].TrimEnd() + " LIMIT " + top.Groups[1].Value;
            }

            // SQLite names the columns of an INSERT and the targets of an UPDATE without their table.
            sql = InsertColumns.Replace(sql, m => m.Groups[1].Value + Qualifier.Replace(m.Groups[2].Value, ""));
            var update = UpdateTarget.Match(sql);
            if (update.Success)
            {
                sql = Regex.Replace(sql, @"(\bSET\s+|,\s*)" + Regex.Escape(update.Groups[1].Value) + @"\.(\[[^\]]+\]\s*=)", "$1$2", Options);
            }

            return Masked.Replace(sql, m => literals[int.Parse(m.Groups[1].Value)]);
        }

        /// <summary>
        /// An identifier in SQLite's quotes.
        /// </summary>
        public static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// A name without its brackets and without a dbo or sys schema.
        /// </summary>
        public static string Unquote(string name)
        {
            name = name.Trim().Replace("[", "").Replace("]", "");
            return Regex.Replace(name, @"^(dbo|sys)\.", "", RegexOptions.IgnoreCase);
        }
    }
}
