// A stand-in for SQL Server: the catalog views, catalog functions and procedures, computed from
// the SQLite database each time they are asked for.
using System.Globalization;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal sealed partial class Connection
    {
        /// <summary>
        /// Makes SQL Server's catalog views, catalog functions and procedures from temporary SQLite
        /// tables and functions, which are filled from SQLite's own schema, so ids, schemas and
        /// flags follow the SQLite database rather than SQL Server's rules.
        /// </summary>
        private const string CatalogText = "NVARCHAR COLLATE NOCASE";

        private static readonly (string name, string columns)[] CatalogTables =
        [
            ("INFORMATION_SCHEMA.TABLES", $"TABLE_CATALOG {CatalogText}, TABLE_SCHEMA {CatalogText}, TABLE_NAME {CatalogText}, TABLE_TYPE VARCHAR"),
            ("INFORMATION_SCHEMA.COLUMNS", $"TABLE_CATALOG {CatalogText}, TABLE_SCHEMA {CatalogText}, TABLE_NAME {CatalogText}, COLUMN_NAME {CatalogText}, ORDINAL_POSITION INT, COLUMN_DEFAULT NVARCHAR, IS_NULLABLE VARCHAR, DATA_TYPE NVARCHAR, CHARACTER_MAXIMUM_LENGTH INT, CHARACTER_OCTET_LENGTH INT, NUMERIC_PRECISION TINYINT, NUMERIC_PRECISION_RADIX SMALLINT, NUMERIC_SCALE INT, DATETIME_PRECISION SMALLINT, CHARACTER_SET_CATALOG NVARCHAR, CHARACTER_SET_SCHEMA NVARCHAR, CHARACTER_SET_NAME NVARCHAR, COLLATION_CATALOG NVARCHAR"),
            ("INFORMATION_SCHEMA.KEY_COLUMN_USAGE", $"CONSTRAINT_CATALOG {CatalogText}, CONSTRAINT_SCHEMA {CatalogText}, CONSTRAINT_NAME {CatalogText}, TABLE_CATALOG {CatalogText}, TABLE_SCHEMA {CatalogText}, TABLE_NAME {CatalogText}, COLUMN_NAME {CatalogText}, ORDINAL_POSITION INT"),
            ("sys.objects", $"name {CatalogText}, object_id INT, type CHAR"),
            ("sys.indexes", $"object_id INT, name {CatalogText}, index_id INT, is_unique BIT, is_primary_key BIT, has_filter BIT"),
            ("sys.dm_db_index_usage_stats", "database_id SMALLINT, object_id INT, index_id INT, last_user_update DATETIME"),
            ("standin.index_columns", $"constraint_catalog {CatalogText}, constraint_schema {CatalogText}, constraint_name {CatalogText}, table_catalog {CatalogText}, table_schema {CatalogText}, table_name {CatalogText}, column_name {CatalogText}, ordinal_position INT, KeyType TINYINT, index_name {CatalogText}"),
            ("standin.procedure_parameters", $"PROCEDURE_CATALOG {CatalogText}, PROCEDURE_SCHEMA {CatalogText}, PROCEDURE_NAME {CatalogText}, PARAMETER_NAME NVARCHAR, ORDINAL_POSITION SMALLINT, PARAMETER_TYPE SMALLINT, PARAMETER_HASDEFAULT BIT, PARAMETER_DEFAULT NVARCHAR, IS_NULLABLE BIT, DATA_TYPE SMALLINT, CHARACTER_MAXIMUM_LENGTH INT, CHARACTER_OCTET_LENGTH INT, NUMERIC_PRECISION SMALLINT, NUMERIC_SCALE SMALLINT, DESCRIPTION NVARCHAR, TYPE_NAME NVARCHAR, LOCAL_TYPE_NAME NVARCHAR"),
        ];

        private static readonly Dictionary<string, (string[] formals, string body)> BuiltInProcedures = new(StringComparer.OrdinalIgnoreCase)
        {
            ["sp_columns_managed"] = (["@Catalog", "@Owner", "@Table", "@Column", "@SchemaType"],
                "SELECT * FROM \"INFORMATION_SCHEMA.COLUMNS\" WHERE (@Table IS NULL OR TABLE_NAME = @Table) AND (@Column IS NULL OR COLUMN_NAME = @Column) ORDER BY TABLE_NAME, ORDINAL_POSITION"),
            ["sp_indexcolumns_managed"] = (["@Catalog", "@Owner", "@Table", "@ConstraintName", "@Column"],
                "SELECT * FROM \"standin.index_columns\" WHERE (@Table IS NULL OR table_name = @Table) AND (@ConstraintName IS NULL OR constraint_name = @ConstraintName) AND (@Column IS NULL OR column_name = @Column) ORDER BY table_name, index_name, ordinal_position"),
            ["sp_procedure_params_rowset"] = (["@procedure_name", "@group_number", "@procedure_schema", "@parameter_name"],
                "SELECT * FROM \"standin.procedure_parameters\" WHERE PROCEDURE_NAME = @procedure_name AND (@parameter_name IS NULL OR PARAMETER_NAME = @parameter_name) ORDER BY ORDINAL_POSITION"),
            ["sp_rename"] = (["@objname", "@newname", "@objtype"], null),
        };

        // The catalog as last computed: object ids by name, primary key constraints, identity columns.
        private readonly Dictionary<string, long> _objectIds = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<long> _primaryKeys = [];
        private readonly HashSet<(long, string)> _identities = [];

        private void CreateCatalog()
        {
            foreach (var (name, columns) in CatalogTables)
            {
                Run($"CREATE TEMP TABLE {TSqlTranslator.Quote(name)} ({columns})");
            }

            _sqlite.CreateFunction("OBJECT_ID", (string name) => name != null && _objectIds.TryGetValue(TSqlTranslator.Unquote(name), out var id) ? id : (long?)null);
            // Only IsPrimaryKey is answered in this stub, and any other property gives null,
            // unlike SQL Server, whose OBJECTPROPERTY also answers properties such as IsUserTable.
            _sqlite.CreateFunction("OBJECTPROPERTY", (long? id, string property) =>
                id == null ? null : property.Equals("IsPrimaryKey", StringComparison.OrdinalIgnoreCase) ? (_primaryKeys.Contains(id.Value) ? 1L : 0L) : (long?)null);
            // Only IsIdentity is answered in this stub, and any other property gives null, unlike
            // SQL Server's COLUMNPROPERTY, which answers many more.
            _sqlite.CreateFunction("COLUMNPROPERTY", (long? id, string column, string property) =>
                id == null || column == null ? null : property.Equals("IsIdentity", StringComparison.OrdinalIgnoreCase) ? (_identities.Contains((id.Value, column.ToLowerInvariant())) ? 1L : 0L) : (long?)null);
            // Gives 1 for the current database, while in SQL Server id 1 belongs to master and a
            // user database has its own id.
            _sqlite.CreateFunction("DB_ID", (string name) => name == null || name.Equals(DatabaseName, StringComparison.OrdinalIgnoreCase) ? 1L : (long?)null);
            _sqlite.CreateFunction("DB_ID", () => 1L);
            _sqlite.CreateFunction("DB_NAME", () => DatabaseName);
        }

        /// <summary>
        /// Fills the catalog views anew from the database's tables, indexes and procedures.
        /// </summary>
        private void RefreshCatalog()
        {
            foreach (var (name, _) in CatalogTables)
            {
                Run($"DELETE FROM {TSqlTranslator.Quote(name)}");
            }

            _objectIds.Clear();
            _primaryKeys.Clear();
            _identities.Clear();
            var db = DatabaseName;
            var tables = Execute("SELECT rowid, name, sql FROM main.sqlite_schema WHERE type = 'table' AND name NOT LIKE 'sqlite!_%' ESCAPE '!' AND name NOT LIKE '!_!_standin%' ESCAPE '!'", []).Rows;
            foreach (var table in tables)
            {
                long id = (long)table[0] * 2;
                var name = (string)table[1];
                bool autoIncrement = ((string)table[2]).Contains("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase);
                _objectIds[name] = id;
                Run("INSERT INTO \"sys.objects\" VALUES (@name, @id, 'U')", ("@name", name), ("@id", id));
                // Every table is put in schema dbo here, whatever schema SQL Server would have
                // used.
                Run("INSERT INTO \"INFORMATION_SCHEMA.TABLES\" VALUES (@db, 'dbo', @name, 'BASE TABLE')", ("@db", db), ("@name", name));

                var columns = Execute("SELECT cid, name, type, \"notnull\", dflt_value, pk FROM pragma_table_info(@name)", [new Parameter("@name", name)]).Rows;
                foreach (var column in columns)
                {
                    var (dataType, length, precision, scale) = TypeOf((string)column[2]);
                    bool isText = length != null;
                    Run("INSERT INTO \"INFORMATION_SCHEMA.COLUMNS\" VALUES (@db, 'dbo', @table, @column, @position, @default, @nullable, @type, @length, @octets, @precision, @radix, @scale, @datetime, NULL, NULL, @charset, NULL)",
                        ("@db", db), ("@table", name), ("@column", column[1]), ("@position", (long)column[0] + 1), ("@default", column[4]),
                        ("@nullable", (long)column[3] == 0 && (long)column[5] == 0 ? "YES" : "NO"), ("@type", dataType), ("@length", length),
                        ("@octets", Octets(dataType, length)), ("@precision", precision),
                        ("@radix", precision == null ? null : dataType == "float" ? 2 : 10), ("@scale", scale), ("@datetime", dataType == "datetime" ? 3 : null),
                        ("@charset", isText ? (dataType.StartsWith('n') ? "UNICODE" : "iso_1") : null));
                }

                var keyColumns = columns.Where(c => (long)c[5] > 0).OrderBy(c => (long)c[5]).ToList();
                int indexId = 1;
                if (keyColumns.Count > 0)
                {
                    var key = "PK_" + name;
                    _objectIds[key] = id + 1;
                    _primaryKeys.Add(id + 1);
                    Run("INSERT INTO \"sys.objects\" VALUES (@name, @id, 'PK')", ("@name", key), ("@id", id + 1));
                    // The primary key always gets index_id 1 in this stub, and a table with no key
                    // gets no index_id 0 row, unlike SQL Server, which lists a heap as index 0 and
                    // gives the key 1 only when it is clustered.
                    Run("INSERT INTO \"sys.indexes\" VALUES (@id, @name, 1, 1, 1, 0)", ("@id", id), ("@name", key));
                    for (int i = 0; i < keyColumns.Count; i++)
                    {
                        Run("INSERT INTO \"INFORMATION_SCHEMA.KEY_COLUMN_USAGE\" VALUES (@db, 'dbo', @key, @db, 'dbo', @table, @column, @position)",
                            ("@db", db), ("@key", key), ("@table", name), ("@column", keyColumns[i][1]), ("@position", i + 1));
                        AddIndexColumn(db, name, key, (string)keyColumns[i][1], i + 1);
                    }

                    // A column counts as an identity only when the table was declared with
                    // AUTOINCREMENT and has a single key column, while in SQL Server identity is a
                    // property of the column, apart from any key.
                    if (autoIncrement && keyColumns.Count == 1)
                    {
                        _identities.Add((id, ((string)keyColumns[0][1]).ToLowerInvariant()));
                    }
                }

                foreach (var index in Execute("SELECT name, \"unique\", partial FROM pragma_index_list(@name) WHERE origin <> 'pk'", [new Parameter("@name", name)]).Rows)
                {
                    Run("INSERT INTO \"sys.indexes\" VALUES (@id, @name, @indexId, @unique, 0, @partial)",
                        ("@id", id), ("@name", index[0]), ("@indexId", ++indexId), ("@unique", index[1]), ("@partial", index[2]));
                    foreach (var column in Execute("SELECT seqno, name FROM pragma_index_info(@index)", [new Parameter("@index", index[0])]).Rows)
                    {
                        AddIndexColumn(db, name, (string)index[0], (string)column[1], (long)column[0] + 1);
                    }
                }

                if (_database.LastWrites.TryGetValue(name, out var written))
                {
                    Run("INSERT INTO \"sys.dm_db_index_usage_stats\" VALUES (1, @id, 1, @time)", ("@id", id), ("@time", ToSqlite(written)));
                }
            }

            foreach (var procedure in Execute("SELECT definition FROM __standin_procedures", []).Rows)
            {
                var (name, parameters, _) = ParseProcedure((string)procedure[0]);
                AddProcedureParameter(db, name, "@RETURN_VALUE", 0, 4, "int");
                for (int i = 0; i < parameters.Count; i++)
                {
                    AddProcedureParameter(db, name, parameters[i].Name, i + 1, parameters[i].Output ? 2 : 1, parameters[i].Type);
                }
            }
        }

        private void AddIndexColumn(string db, string table, string index, string column, long position)
        {
            Run("INSERT INTO \"standin.index_columns\" VALUES (@db, 'dbo', @index, @db, 'dbo', @table, @column, @position, NULL, @index)",
                ("@db", db), ("@index", index), ("@table", table), ("@column", column), ("@position", position));
        }

        private void AddProcedureParameter(string db, string procedure, string name, int position, int direction, string type)
        {
            var (dataType, length, precision, scale) = TypeOf(type);
            Run("INSERT INTO \"standin.procedure_parameters\" VALUES (@db, 'dbo', @procedure, @name, @position, @direction, 0, NULL, 1, NULL, @length, @octets, @precision, @scale, NULL, @type, @type)",
                ("@db", db), ("@procedure", procedure), ("@name", name), ("@position", position), ("@direction", direction), ("@length", length),
                ("@octets", Octets(dataType, length)), ("@precision", precision), ("@scale", scale), ("@type", dataType));
        }

        /// <summary>
        /// SQL Server's name, length, precision and scale of a declared type such as NVARCHAR(50).
        /// </summary>
        private static (string type, int? length, int? precision, int? scale) TypeOf(string declared)
        {
            var m = Regex.Match(declared ?? "", @"^\s*(\w+)\s*(?:\(\s*(-?\d+|max)\s*(?:,\s*(\d+)\s*)?\))?", Options);
            var type = m.Groups[1].Value.ToLowerInvariant();
            int? first = m.Groups[2].Success ? (m.Groups[2].Value.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(m.Groups[2].Value)) : null;
            int? second = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : null;
            return type switch
            {
                "integer" or "int" => ("int", null, 10, 0),
                "bigint" => (type, null, 19, 0),
                "smallint" => (type, null, 5, 0),
                "tinyint" => (type, null, 3, 0),
                "decimal" or "numeric" => (type, null, first ?? 18, second ?? 0),
                "float" => (type, null, 53, null),
                "nvarchar" or "varchar" or "nchar" or "char" => (type, first ?? 1, null, null),
                _ => (type, null, null, null),
            };
        }

        /// <summary>
        /// The bytes a text of that length takes: two a character for the N types.
        /// </summary>
        private static int? Octets(string dataType, int? length)
        {
            return length is > 0 && dataType.StartsWith('n') ? length * 2 : length;
        }

        private sealed record ProcedureParameter(string Name, string Type, bool Output, string Default);

        private static (string name, List<ProcedureParameter> parameters, string body) ParseProcedure(string definition)
        {
            var m = Regex.Match(definition, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(\S+?)\s*(\(?\s*@.*?)?\s*\bAS\b\s*(.*)$", Options);
            if (!m.Success)
            {
                throw new InvalidOperationException("Incorrect syntax near 'PROCEDURE'.");
            }

            var parameters = new List<ProcedureParameter>();
            var list = m.Groups[2].Value.Trim();
            if (list.StartsWith('(') && list.EndsWith(')'))
            {
                list = list[1..^1];
            }

            foreach (var text in TSqlTranslator.Split(list, ','))
            {
                var p = Regex.Match(text.Trim(), @"^(@\w+)\s+(\w+\s*(?:\([^)]*\))?)\s*(?:=\s*(\S+))?\s*(OUT|OUTPUT)?$", Options);
                if (!p.Success)
                {
                    throw new InvalidOperationException($"Incorrect syntax near '{text.Trim()}'.");
                }

                parameters.Add(new ProcedureParameter(p.Groups[1].Value, p.Groups[2].Value, p.Groups[4].Success, p.Groups[3].Success ? p.Groups[3].Value : null));
            }

            return (TSqlTranslator.Unquote(m.Groups[1].Value), parameters, m.Groups[3].Value);
        }

        private void CreateProcedure(string definition)
        {
            var (name, _, _) = ParseProcedure(definition);
            Run("INSERT INTO __standin_procedures (name, definition) VALUES (@name, @definition)", ("@name", name), ("@definition", definition));
        }

        /// <summary>
        /// Runs a procedure, a built-in one or one kept by CREATE PROCEDURE, with its parameters
        /// bound by name or by position.
        /// </summary>
        private void CallProcedure(string name, List<Parameter> arguments, List<Result> results)
        {
            name = TSqlTranslator.Unquote(name);
            string[] formals;
            string body;
            List<ProcedureParameter> declared = null;
            if (BuiltInProcedures.TryGetValue(name, out var builtIn))
            {
                (formals, body) = builtIn;
            }
            else
            {
                var definition = Execute("SELECT definition FROM __standin_procedures WHERE name = @name", [new Parameter("@name", name)]).Rows.FirstOrDefault()?[0] as string
                    ?? throw new InvalidOperationException($"Could not find stored procedure '{name}'.");
                (_, declared, body) = ParseProcedure(definition);
                formals = declared.Select(p => p.Name).ToArray();
            }

            var bound = new List<Parameter>();
            for (int i = 0; i < formals.Length; i++)
            {
                var argument = arguments.FirstOrDefault(a => string.Equals(a.Name, formals[i], StringComparison.OrdinalIgnoreCase))
                    ?? (i < arguments.Count && arguments[i].Name == null ? arguments[i] : null);
                if (argument == null && declared != null && declared[i].Default == null)
                {
                    throw new InvalidOperationException($"Procedure or function '{name}' expects parameter '{formals[i]}', which was not supplied.");
                }

                bound.Add(new Parameter(formals[i], argument != null ? argument.Value : Literal(declared?[i].Default, [])));
            }

            // Every objtype other than COLUMN is renamed as a table here, while SQL Server's
            // sp_rename also renames indexes and other objects by their type.
            if (name.Equals("sp_rename", StringComparison.OrdinalIgnoreCase))
            {
                var target = ((string)bound[0].Value).Split('.');
                var sql = "COLUMN".Equals(bound[2].Value as string, StringComparison.OrdinalIgnoreCase)
                    ? $"ALTER TABLE {TSqlTranslator.Quote(TSqlTranslator.Unquote(target[^2]))} RENAME COLUMN {TSqlTranslator.Quote(TSqlTranslator.Unquote(target[^1]))} TO {TSqlTranslator.Quote((string)bound[1].Value)}"
                    : $"ALTER TABLE {TSqlTranslator.Quote(TSqlTranslator.Unquote(target[^1]))} RENAME TO {TSqlTranslator.Quote((string)bound[1].Value)}";
                results.Add(Execute(sql, []));
            }
            else if (declared == null)
            {
                RefreshCatalog();
                results.Add(Execute(body, bound));
            }
            else
            {
                foreach (var statement in TSqlTranslator.Split(body))
                {
                    RunStatement(statement, bound, results);
                }
            }
        }

        /// <summary>
        /// The arguments of an EXEC: @name = value or value, each a parameter of the batch, NULL,
        /// a number or a text.
        /// </summary>
        private static List<Parameter> Arguments(string text, List<Parameter> parameters)
        {
            return TSqlTranslator.Split(text, ',').Select(argument =>
            {
                var m = Regex.Match(argument.Trim(), @"^(@\w+)\s*=\s*(.+)$", Options);
                return m.Success ? new Parameter(m.Groups[1].Value, Literal(m.Groups[2].Value, parameters)) : new Parameter(null, Literal(argument, parameters));
            }).ToList();
        }

        private static object Literal(string text, List<Parameter> parameters)
        {
            text = text?.Trim();
            if (string.IsNullOrEmpty(text) || text.Equals("NULL", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (text.StartsWith('@'))
            {
                return parameters.FirstOrDefault(p => string.Equals(p.Name, text, StringComparison.OrdinalIgnoreCase))?.Value;
            }

            var quoted = Regex.Match(text, @"^N?'((?:[^']|'')*)'$", Options);
            if (quoted.Success)
            {
                return quoted.Groups[1].Value.Replace("''", "'");
            }

            return long.TryParse(text, out var number) ? number
                : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real) ? real : text;
        }
    }
}
