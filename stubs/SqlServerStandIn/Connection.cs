// A stand-in for SQL Server: one client's connection to its database, running T-SQL on SQLite.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    internal sealed partial class Connection : IDisposable
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        private readonly Database _database;
        private readonly SqliteConnection _sqlite;

        public Connection(Database database)
        {
            _database = database;
            _sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = database.Path, Pooling = false }.ToString());
            _sqlite.Open();
            _sqlite.CreateCollation("Latin1_General_CI_AI", (a, b) => string.Compare(a, b, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace));
            // GETDATE returns local time as text here, not a datetime value as in SQL Server.
            _sqlite.CreateFunction("GETDATE", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), false);
            Run("PRAGMA journal_mode=WAL");
            Run("CREATE TABLE IF NOT EXISTS __standin_procedures (name TEXT PRIMARY KEY COLLATE NOCASE, definition TEXT NOT NULL)");
            CreateCatalog();
        }

        public string DatabaseName => _database.Name;

        /// <summary>
        /// Rolls back what a pooled connection left open.
        /// </summary>
        public void Reset()
        {
            // Only an open transaction is undone; other session state stays, unlike SQL Server's
            // reset of a pooled connection, which also clears settings and temporary tables.
            if (SQLitePCL.raw.sqlite3_get_autocommit(_sqlite.Handle) == 0)
            {
                Run("ROLLBACK");
            }
        }

        /// <summary>
        /// Runs a batch, statement by statement, until one fails; a CREATE PROCEDURE is a batch of its own.
        /// </summary>
        public (List<Result>, Exception) ExecuteBatch(string sql, List<Parameter> parameters)
        {
            return Collect(results =>
            {
                if (Regex.IsMatch(sql, @"^\s*CREATE\s+PROC", Options))
                {
                    CreateProcedure(sql);
                    return;
                }

                // In SQL Server many errors end only their own statement and the batch goes on;
                // here the first error ends the batch, as Collect catches it.
                foreach (var statement in TSqlTranslator.Split(sql))
                {
                    RunStatement(statement, parameters, results);
                }
            });
        }

        /// <summary>
        /// Calls a procedure by name with named parameters.
        /// </summary>
        public (List<Result>, Exception) ExecuteProcedure(string name, List<Parameter> parameters)
        {
            return Collect(results => CallProcedure(name, parameters, results));
        }

        /// <summary>
        /// The results the work gave until it ended, and the error it ended with, if any.
        /// </summary>
        private static (List<Result>, Exception) Collect(Action<List<Result>> work)
        {
            var results = new List<Result>();
            try
            {
                work(results);
                return (results, null);
            }
            catch (Exception ex)
            {
                return (results, ex);
            }
        }

        private void RunStatement(string statement, List<Parameter> parameters, List<Result> results)
        {
            Match m;
            if (Regex.IsMatch(statement, @"^\s*SET\s+", Options))
            {
                // Session settings such as the isolation level: SQLite's are fixed.
            }
            else if ((m = Regex.Match(statement, @"^\s*EXEC(?:UTE)?\s+([\w.\[\]]+)\s*(.*)$", Options)).Success)
            {
                CallProcedure(m.Groups[1].Value, Arguments(m.Groups[2].Value, parameters), results);
            }
            else if ((m = Regex.Match(statement, @"^\s*ALTER\s+TABLE\s+(\S+)\s+ALTER\s+COLUMN\s+(.*)$", Options)).Success)
            {
                AlterColumn(TSqlTranslator.Unquote(m.Groups[1].Value), m.Groups[2].Value.Trim());
                results.Add(new Result());
            }
            else if ((m = Regex.Match(statement, @"^\s*ALTER\s+TABLE\s+(\S+)\s+DROP\s+COLUMN\s+(.*)$", Options)).Success)
            {
                foreach (var column in Regex.Split(m.Groups[2].Value, @",\s*DROP\s+COLUMN\s+", Options))
                {
                    Execute($"ALTER TABLE {m.Groups[1].Value} DROP COLUMN {column}", []);
                }

                results.Add(new Result());
            }
            else if ((m = Regex.Match(statement, @"^\s*DROP\s+INDEX\s+(\S+)\s+ON\s+\S+\s*$", Options)).Success)
            {
                // The table after ON is ignored, as SQLite index names are unique per database,
                // while SQL Server looks the index up on that table.
                results.Add(Execute($"DROP INDEX {m.Groups[1].Value}", []));
            }
            else
            {
                var sql = TSqlTranslator.Translate(statement);
                if (Regex.IsMatch(sql, "\"(INFORMATION_SCHEMA|sys)\\.|OBJECT_ID|OBJECTPROPERTY|COLUMNPROPERTY", Options))
                {
                    RefreshCatalog();
                }

                results.Add(Execute(sql, parameters));
                var written = Regex.Match(sql, @"^\s*(?:INSERT\s+INTO|UPDATE|DELETE\s+FROM)\s+([^\s(]+)", Options);
                if (written.Success)
                {
                    _database.LastWrites[TSqlTranslator.Unquote(written.Groups[1].Value)] = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Runs one SQLite statement: its rows, or the rows it changed.
        /// </summary>
        private Result Execute(string sql, IEnumerable<Parameter> parameters)
        {
            using var command = _sqlite.CreateCommand();
            command.CommandText = sql;
            foreach (var parameter in parameters)
            {
                command.Parameters.AddWithValue(parameter.Name, ToSqlite(parameter.Value));
            }

            using var reader = command.ExecuteReader();
            if (reader.FieldCount == 0)
            {
                var verb = Regex.Match(sql, @"^\s*(INSERT|UPDATE|DELETE)", Options).Groups[1].Value.ToUpperInvariant();
                var code = verb switch { "INSERT" => Result.Insert, "UPDATE" => Result.Update, "DELETE" => Result.Delete, _ => (ushort)0 };
                return new Result { RowCount = Math.Max(reader.RecordsAffected, 0), HasCount = code != 0, Command = code };
            }

            var names = new string[reader.FieldCount];
            var types = new string[reader.FieldCount];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = reader.GetName(i);
                try
                {
                    types[i] = reader.GetDataTypeName(i).ToUpperInvariant();
                }
                catch (InvalidOperationException)
                {
                    types[i] = "";
                }
            }

            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[names.Length];
                for (int i = 0; i < row.Length; i++)
                {
                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }

                rows.Add(row);
            }

            return Result.FromRows(names, types, rows);
        }

        /// <summary>
        /// A value as SQLite stores it: bits as 0 and 1, dates as text, uniqueidentifiers as 16 bytes.
        /// </summary>
        private static object ToSqlite(object value)
        {
            // Decimals are stored as double, so past about 15 significant digits they lose the
            // exactness SQL Server's decimal keeps.
            return value switch
            {
                null => DBNull.Value,
                bool b => b ? 1L : 0L,
                decimal d => (double)d,
                DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss.FFF", CultureInfo.InvariantCulture),
                Guid g => g.ToByteArray(),
                _ => value,
            };
        }

        private void Run(string sql, params (string name, object value)[] parameters)
        {
            Execute(sql, parameters.Select(p => new Parameter(p.name, p.value)));
        }

        /// <summary>
        /// Rebuilds a table with one column changed, keeping its rows and indexes.
        /// </summary>
        private void AlterColumn(string table, string definition)
        {
            var create = Execute("SELECT sql FROM sqlite_schema WHERE type = 'table' AND name = @name COLLATE NOCASE", [new Parameter("@name", table)]).Rows.FirstOrDefault()?[0] as string
                ?? throw new InvalidOperationException($"Cannot find the object \"{table}\".");
            var indexes = Execute("SELECT sql FROM sqlite_schema WHERE type = 'index' AND tbl_name = @name COLLATE NOCASE AND sql IS NOT NULL", [new Parameter("@name", table)]).Rows.Select(r => (string)r[0]).ToList();
            var column = TSqlTranslator.Unquote(Regex.Match(definition, @"^(\[[^\]]+\]|\S+)").Value);
            int open = create.IndexOf('('), close = create.LastIndexOf(')');
            var definitions = TSqlTranslator.Split(create[(open + 1)..close], ',')
                .Select(d => TSqlTranslator.Unquote(Regex.Match(d.Trim(), @"^(\[[^\]]+\]|""[^""]+""|\S+)").Value).Trim('"').Equals(column, StringComparison.OrdinalIgnoreCase)
                    ? TSqlTranslator.Translate(definition) : d.Trim());
            var names = string.Join(", ", Execute("SELECT name FROM pragma_table_info(@name)", [new Parameter("@name", table)]).Rows.Select(r => TSqlTranslator.Quote((string)r[0])));

            Run("SAVEPOINT standin_alter");
            try
            {
                Run($"CREATE TABLE __standin_rebuild ({string.Join(", ", definitions)})");
                Run($"INSERT INTO __standin_rebuild ({names}) SELECT {names} FROM {TSqlTranslator.Quote(table)}");
                Run($"DROP TABLE {TSqlTranslator.Quote(table)}");
                Run($"ALTER TABLE __standin_rebuild RENAME TO {TSqlTranslator.Quote(table)}");
                indexes.ForEach(index => Run(index));
                Run("RELEASE standin_alter");
            }
            catch
            {
                Run("ROLLBACK TO standin_alter");
                Run("RELEASE standin_alter");
                throw;
            }
        }

        public void Dispose()
        {
            _sqlite.Dispose();
        }
    }
}
