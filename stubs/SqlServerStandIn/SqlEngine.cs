// Stand-in for SQL Server: runs the T-SQL a client sends against the SQLite sample database.
// Queries run in SQLite; the extended procedures the library calls are answered from this
// machine; statements that would change a real server are acknowledged and logged, and only
// CREATE TABLE is carried out (into the sample's catalog).
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

sealed class SqlServerError : Exception
{
	public int Number { get; }
	public SqlServerError(int number, string message) : base(message) { Number = number; }
}

sealed class ResultColumn
{
	public string Name;
	public string Type;      // int, bigint, smallint, tinyint, bit, float, datetime, decimal, nvarchar, char
	public int Length;
	public byte Precision, Scale;

	public ResultColumn(string name, string type, int length = 0, byte precision = 0, byte scale = 0)
	{
		Name = name; Type = type; Length = length; Precision = precision; Scale = scale;
	}
}

/// <summary>One item of a batch's answer: a result set, a database change, or a statement's row count.</summary>
sealed class BatchResult
{
	public List<ResultColumn> Columns;
	public List<object[]> Rows;
	public string NewDatabase, OldDatabase;
	public long Count = -1;
}

sealed class SessionState
{
	public SqliteConnection Db;
	public string Database;
	public string LoginDatabase;
	public SqliteTransaction Transaction;
}

sealed class SqlEngine
{
	internal const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
	/// <summary>
	/// SERVERPROPERTY and xp_msver always report this fixed string here, where a real server
	/// reports its own build.
	/// </summary>
	public const string ProductVersion = "16.0.1000.6";

	readonly string m_dataFolder;
	readonly string[] m_files;
	readonly List<string> m_statements;

	public SqlEngine(string dataFolder, List<string> statements)
	{
		m_dataFolder = dataFolder;
		m_statements = statements;
		m_files = new[] { "sys", "dbo", "msdb", "master" };
		using var db = Open(null);
		using var reader = new StreamReader(typeof(SqlEngine).Assembly.GetManifestResourceStream("Sample.sql"));
		string sample = reader.ReadToEnd().Replace("{data}", dataFolder.Replace("'", "''"));
		using var tx = db.BeginTransaction();
		using var cmd = new SqliteCommand(sample, db, tx);
		cmd.ExecuteNonQuery();
		tx.Commit();
	}

	/// <summary>A SQLite connection with the sample's databases attached and the T-SQL built-ins registered.</summary>
	public SqliteConnection Open(SessionState session)
	{
		var db = new SqliteConnection("Data Source=:memory:");
		db.Open();
		foreach (var name in m_files)
		{
			using var attach = new SqliteCommand($"ATTACH DATABASE '{Path.Combine(m_dataFolder, name + ".db").Replace("'", "''")}' AS {name}; PRAGMA {name}.journal_mode=WAL; PRAGMA busy_timeout=10000;", db);
			attach.ExecuteNonQuery();
		}
		db.CreateFunction("quotename", (string s) => s == null ? null : "[" + s.Replace("]", "]]") + "]");
		db.CreateFunction("quotename", (string s, string q) => s == null ? null : q == "'" ? "'" + s.Replace("'", "''") + "'" : "[" + s.Replace("]", "]]") + "]");
		// Any property other than ProductVersion yields the machine name, where SQL Server returns
		// the property asked for, or NULL for an unknown one.
		db.CreateFunction("serverproperty", (string p) => string.Equals(p, "ProductVersion", StringComparison.OrdinalIgnoreCase) ? ProductVersion : Environment.MachineName);
		// Only the argument-less DB_NAME() is defined here; SQL Server also accepts a database id.
		db.CreateFunction("db_name", () => session?.Database);
		db.CreateFunction("schema_name", (long id) => Scalar(db, session, "select name from sys.schemas where schema_id=$a", id) as string);
		db.CreateFunction("object_id", (string name) => ObjectId(db, session, name));
		// The property argument is ignored and is_computed is always returned, unlike SQL Server's
		// COLUMNPROPERTY, which answers the named property.
		db.CreateFunction("columnproperty", (long id, string column, string property) =>
			Scalar(db, session, "select is_computed from sys.columns where object_id=$a and name=$b", id, column));
		db.CreateFunction("tds_partition", (string function, object value) => PartitionNumber(db, session, function, value));
		return db;
	}

	static object Scalar(SqliteConnection db, SessionState session, string sql, params object[] values)
	{
		using var cmd = Command(db, session, sql, values);
		object r = cmd.ExecuteScalar();
		return r is DBNull ? null : r;
	}

	/// <summary>A command on the session's transaction with the values bound to $a, $b, ... in order.</summary>
	static SqliteCommand Command(SqliteConnection db, SessionState session, string sql, object[] values)
	{
		var cmd = new SqliteCommand(sql, db, session?.Transaction);
		string[] names = { "$a", "$b", "$c", "$d", "$e", "$f", "$g", "$h", "$i" };
		for (int i = 0; i < values.Length; i++)
			if (sql.Contains(names[i])) cmd.Parameters.AddWithValue(names[i], values[i] ?? DBNull.Value);
		return cmd;
	}

	static object ObjectId(SqliteConnection db, SessionState session, string name)
	{
		if (name == null) return null;
		var parts = name.Split('.').Select(p => p.Trim('[', ']')).ToArray();
		// A one-part name is looked up in dbo and any database part is dropped, where SQL Server's
		// OBJECT_ID uses the caller's default schema and the named database.
		string obj = parts[^1], schema = parts.Length > 1 ? parts[^2] : "dbo";
		return Scalar(db, session, "select o.object_id from sys.objects o join sys.schemas s on s.schema_id=o.schema_id where o.name=$a and s.name=$b", obj, schema);
	}

	static long PartitionNumber(SqliteConnection db, SessionState session, string function, object value)
	{
		bool right = Convert.ToInt64(Scalar(db, session, "select boundary_value_on_right from sys.partition_functions where name=$a", function) ?? 0L) != 0;
		using var cmd = new SqliteCommand("select v.value from sys.partition_range_values v join sys.partition_functions f on f.function_id=v.function_id where f.name=$a order by v.boundary_id", db, session?.Transaction);
		cmd.Parameters.AddWithValue("$a", function);
		long number = 1;
		using var r = cmd.ExecuteReader();
		while (r.Read())
		{
			int c = Compare(value, r.GetValue(0));
			if (c > 0 || (right && c == 0)) number++;
		}
		return number;
	}

	static int Compare(object a, object b)
	{
		if ((a is long || a is double) && (b is long || b is double))
			return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
		return string.CompareOrdinal(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture));
	}

	/// <summary>Runs a batch (or the statement of an sp_executesql call with its parameters).</summary>
	public List<BatchResult> Execute(SessionState session, string sql, Dictionary<string, object> parameters)
	{
		var results = new List<BatchResult>();
		// Any batch naming xp_instance_regread gets these paths back, whatever registry key it
		// reads and whatever else it contains.
		if (sql.Contains("xp_instance_regread", StringComparison.OrdinalIgnoreCase))
		{
			// Server.getDefaultPaths: the folders of master's data and log files.
			results.Add(Table(new[] { new ResultColumn("MasterDBPath", "nvarchar"), new ResultColumn("MasterDBLogPath", "nvarchar") },
				new object[] { m_dataFolder, Path.Combine(m_dataFolder, "log") }));
			return results;
		}
		var variables = new Dictionary<string, object>(parameters, StringComparer.OrdinalIgnoreCase);
		var statements = SqlText.SplitStatements(SqlText.Tokenize(sql));
		for (int s = 0; s < statements.Count; s++)
		{
			var st = statements[s];
			int first = SqlText.Next(st, 0);
			var word = st[first];
			if (word.Is("use"))
			{
				string name = st[SqlText.Next(st, first + 1)].Name;
				string old = session.Database;
				session.Database = name;
				results.Add(new BatchResult { NewDatabase = name, OldDatabase = old });
			}
			else if (word.Is("declare"))
			{
				// Declared variables start as null here even when DECLARE gives an initial value,
				// which SQL Server would assign.
				for (int i = first; i < st.Count; i++)
					if (st[i].Kind == TokenKind.Variable) variables[st[i].Text] = null;
			}
			else if (word.Is("select") && IsAssignment(st, first))
				Assign(session, st, variables);
			else if (word.Is("select") || word.Is("with"))
				results.Add(Query(session, st, variables));
			else if ((word.Is("exec") || word.Is("execute")) && Procedure(session, st, variables) is BatchResult special)
				results.Add(special);
			else if (word.Is("dbcc") && SqlText.Join(st).EndsWith("showfilestats", StringComparison.OrdinalIgnoreCase))
				results.Add(ShowFileStats(session));
			else if (word.Is("create") && st[SqlText.Next(st, first + 1)].Is("table"))
			{
				CreateTable(session, st);
				results.Add(new BatchResult { Count = 0 });
			}
			else
			{
				// Changes to a real server: acknowledged and logged, not carried out.
				Log(SqlText.Join(statements.Skip(s).SelectMany(x => x)));
				results.Add(new BatchResult { Count = 0 });
				// Everything from the first such statement to the end of the batch is logged as
				// one entry and none of it runs, including later statements this engine could
				// handle.
				break;
			}
		}
		return results;
	}

	void Log(string statement)
	{
		lock (m_statements) m_statements.Add(statement);
		Console.WriteLine("stand-in: " + statement.Replace("\r", "").Replace("\n", " "));
	}

	ISet<string> UserDatabases(SessionState session)
	{
		var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		using var cmd = new SqliteCommand("select name from sys.databases", session.Db, session.Transaction);
		using var r = cmd.ExecuteReader();
		while (r.Read()) names.Add(r.GetString(0).ToLowerInvariant());
		names.Remove("master");
		names.Remove("msdb");
		return names;
	}

	static bool IsAssignment(List<Token> st, int first)
	{
		int v = SqlText.Next(st, first + 1);
		int eq = v < 0 ? -1 : SqlText.Next(st, v + 1);
		return v >= 0 && st[v].Kind == TokenKind.Variable && eq >= 0 && st[eq].Text == "=";
	}

	/// <summary>select @a = x, @b = y from ... : runs the select and keeps the last row's values.</summary>
	void Assign(SessionState session, List<Token> st, Dictionary<string, object> variables)
	{
		var targets = new List<string>();
		var tokens = new List<Token>(st);
		int depth = 0;
		bool itemStart = true;
		for (int i = SqlText.Next(tokens, 0) + 1; i < tokens.Count; i++)
		{
			var t = tokens[i];
			if (t.Text == "(") depth++;
			if (t.Text == ")") depth--;
			if (depth == 0 && t.Is("from")) break;
			if (depth == 0 && t.Text == ",") { itemStart = true; continue; }
			if (itemStart && t.Kind == TokenKind.Variable)
			{
				int eq = SqlText.Next(tokens, i + 1);
				targets.Add(t.Text);
				tokens.RemoveRange(i, eq - i + 1);
				i--;
				itemStart = false;
			}
			else if (t.Kind != TokenKind.Space) itemStart = false;
		}
		var rs = Query(session, tokens, variables);
		if (rs.Rows.Count == 0) return;
		var last = rs.Rows[^1];
		for (int i = 0; i < targets.Count; i++) variables[targets[i]] = last[i];
	}

	BatchResult Query(SessionState session, List<Token> original, Dictionary<string, object> variables)
	{
		string sqlite = SqlText.Join(SqlText.ToSqlite(original, UserDatabases(session)));
		using var cmd = new SqliteCommand(sqlite, session.Db, session.Transaction);
		foreach (var v in variables) cmd.Parameters.AddWithValue(v.Key, ToSqlite(v.Value));
		var items = SqlText.SelectItems(original);
		try
		{
			using var r = cmd.ExecuteReader();
			var rows = new List<object[]>();
			while (r.Read())
			{
				var row = new object[r.FieldCount];
				for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
				rows.Add(row);
			}
			var columns = new List<ResultColumn>();
			for (int i = 0; i < r.FieldCount; i++)
			{
				string declared = SafeDataTypeName(r, i);
				if (string.IsNullOrEmpty(declared) && i < items.Count) declared = SqlText.CastType(items[i]);
				if (string.IsNullOrEmpty(declared) && i < items.Count && SqlText.Join(items[i]).StartsWith("count(", StringComparison.OrdinalIgnoreCase)) declared = "int";
				if (string.IsNullOrEmpty(declared)) declared = CatalogType(session, r.GetName(i));
				columns.Add(Column(r.GetName(i), declared, rows.Select(x => x[i]).FirstOrDefault(x => x != null)));
			}
			return new BatchResult { Columns = columns, Rows = rows };
		}
		catch (SqliteException ex)
		{
			// Every SQLite failure surfaces as error 102, the number SQL Server keeps for
			// incorrect syntax, whatever the actual cause.
			throw new SqlServerError(102, ex.Message + " [" + sqlite + "]");
		}
	}

	static string SafeDataTypeName(SqliteDataReader r, int i)
	{
		// The declared type of a table column; for an expression SQLite names only the storage class.
		string name;
		try { name = r.GetDataTypeName(i); } catch (InvalidOperationException) { return null; }
		return name is "INTEGER" or "REAL" or "TEXT" or "BLOB" ? null : name;
	}

	/// <summary>The declared type of a catalog column of that name, for expression columns named after one.</summary>
	string CatalogType(SessionState session, string column)
	{
		foreach (var db in new[] { "sys", "dbo" })
		{
			using var cmd = new SqliteCommand($"select t.name, c.type from {db}.sqlite_master t join pragma_table_info(t.name, '{db}') c where t.type='table' and c.name=$n limit 1", session.Db, session.Transaction);
			cmd.Parameters.AddWithValue("$n", column);
			using var r = cmd.ExecuteReader();
			if (r.Read()) return r.GetString(1);
		}
		return null;
	}

	/// <summary>Maps a declared (SQL Server) type to the type the column goes out with.</summary>
	static ResultColumn Column(string name, string declared, object sample)
	{
		string type = (declared ?? string.Empty).Trim().ToLowerInvariant();
		int paren = type.IndexOf('(');
		string args = paren < 0 ? null : type.Substring(paren + 1).TrimEnd(')');
		string baseType = (paren < 0 ? type : type.Substring(0, paren)).Split(' ')[0];
		switch (baseType)
		{
			case "int": case "integer": return new ResultColumn(name, "int");
			case "bigint": case "smallint": case "tinyint": case "bit": case "float": case "datetime": return new ResultColumn(name, baseType);
			case "real": return new ResultColumn(name, "float");
			case "smalldatetime": case "date": return new ResultColumn(name, "datetime");
			case "decimal": case "numeric":
				var ps = (args ?? "18,0").Split(',');
				return new ResultColumn(name, "decimal", 17, byte.Parse(ps[0].Trim()), ps.Length > 1 ? byte.Parse(ps[1].Trim()) : (byte)0);
			case "char": case "nchar": return new ResultColumn(name, "char", args == null ? 1 : int.Parse(args));
			case "nvarchar": case "varchar": case "sysname": case "ntext": case "text": return new ResultColumn(name, "nvarchar");
		}
		// sql_variant and untyped expressions: the type of the values
		switch (sample)
		{
			case long l: return new ResultColumn(name, l >= int.MinValue && l <= int.MaxValue ? "int" : "bigint");
			case double: return new ResultColumn(name, "float");
			case string s when DateTime.TryParseExact(s, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _): return new ResultColumn(name, "datetime");
			default: return new ResultColumn(name, "nvarchar");
		}
	}

	static object ToSqlite(object value)
	{
		switch (value)
		{
			case null: return DBNull.Value;
			case DateTime d: return d.ToString(DateFormat, CultureInfo.InvariantCulture);
			case bool b: return b ? 1L : 0L;
			case decimal m: return (double)m;
			default: return value;
		}
	}

	static BatchResult Table(ResultColumn[] columns, params object[][] rows) => new BatchResult { Columns = columns.ToList(), Rows = rows.ToList() };

	/// <summary>The extended procedures the library calls, or null for any other procedure.</summary>
	BatchResult Procedure(SessionState session, List<Token> st, Dictionary<string, object> variables)
	{
		var words = st.Where(t => t.Kind != TokenKind.Space).ToList();
		string proc = words[1].Name.ToLowerInvariant();
		for (int i = 2; i + 1 < words.Count && words[i].Text == "."; i += 2) proc = words[i + 1].Name.ToLowerInvariant();
		var args = new List<object>();
		foreach (var t in words.SkipWhile(t => !string.Equals(t.Name, proc, StringComparison.OrdinalIgnoreCase)).Skip(1).Where(t => t.Text != ","))
			args.Add(t.Kind == TokenKind.Variable ? variables.GetValueOrDefault(t.Text) : t.Kind == TokenKind.String ? t.Name : t.Text);
		switch (proc)
		{
			case "xp_msver":
				// Only the ProductVersion row, with a fixed Internal_Value, is returned, where
				// xp_msver returns many rows.
				return Table(new[] { new ResultColumn("Index", "int"), new ResultColumn("Name", "nvarchar"), new ResultColumn("Internal_Value", "int"), new ResultColumn("Character_Value", "nvarchar") },
					new object[] { 2L, "ProductVersion", 1048576L, ProductVersion });
			case "xp_fixeddrives":
			{
				var drive = new DriveInfo(Path.GetPathRoot(m_dataFolder));
				string letter = drive.Name.TrimEnd('\\', '/', ':');
				// Only the drive of the data folder is listed, where xp_fixeddrives lists every
				// fixed drive and xp_availablemedia every usable one.
				return Table(new[] { new ResultColumn("drive", "nvarchar"), new ResultColumn("MB free", "int") },
					new object[] { letter.Length > 0 ? letter : drive.Name, drive.AvailableFreeSpace / (1024 * 1024) });
			}
			case "xp_availablemedia":
			{
				// the disk of the sample's files, named as Path.GetPathRoot names their paths
				var d = new DriveInfo(Path.GetPathRoot(m_dataFolder));
				var rows = new[] { new object[] { d.Name, (long)unchecked((int)d.AvailableFreeSpace), d.AvailableFreeSpace >> 32, 2L } };
				return Table(new[] { new ResultColumn("name", "nvarchar"), new ResultColumn("low free", "int"), new ResultColumn("high free", "int"), new ResultColumn("media type", "int") }, rows);
			}
			case "xp_dirtree":
			{
				string folder = Convert.ToString(args.FirstOrDefault());
				var rows = new List<object[]>();
				if (Directory.Exists(folder))
				{
					// Only the folder's direct entries are listed, with files always included,
					// ignoring xp_dirtree's depth and file arguments.
					foreach (var d in Directory.GetDirectories(folder).OrderBy(x => x)) rows.Add(new object[] { Path.GetFileName(d), 1L, 0L });
					foreach (var f in Directory.GetFiles(folder).OrderBy(x => x)) rows.Add(new object[] { Path.GetFileName(f), 1L, 1L });
				}
				return Table(new[] { new ResultColumn("subdirectory", "nvarchar"), new ResultColumn("depth", "int"), new ResultColumn("file", "int") }, rows.ToArray());
			}
		}
		return null;
	}

	/// <summary>dbcc showfilestats: extents of each data file, used ones from the allocation units of its filegroup.</summary>
	BatchResult ShowFileStats(SessionState session)
	{
		// Used extents are summed per filegroup, so every file in a filegroup shows the same
		// figure, unlike DBCC SHOWFILESTATS, which counts each file separately.
		string sql = @"select f.file_id, f.data_space_id, f.size / 8,
  (select ifnull(sum(a.total_pages), 0) + 7 from sys.allocation_units a where a.data_space_id = f.data_space_id) / 8, f.name, f.physical_name
from sys.database_files f where f.type = 0 order by f.file_id";
		using var cmd = new SqliteCommand(sql, session.Db, session.Transaction);
		using var r = cmd.ExecuteReader();
		var rows = new List<object[]>();
		while (r.Read()) rows.Add(new object[] { r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), r.GetInt64(3), r.GetString(4), r.GetString(5) });
		return Table(new[] { new ResultColumn("Fileid", "int"), new ResultColumn("FileGroup", "int"), new ResultColumn("TotalExtents", "int"),
			new ResultColumn("UsedExtents", "int"), new ResultColumn("Name", "nvarchar"), new ResultColumn("FileName", "nvarchar") }, rows.ToArray());
	}

	/// <summary>CREATE TABLE: makes the table and registers it in the catalog as a heap on PRIMARY.</summary>
	void CreateTable(SessionState session, List<Token> st)
	{
		var words = st.Where(t => t.Kind != TokenKind.Space).ToList();
		int i = 2;
		var nameParts = new List<string> { words[i].Name };
		while (words[i + 1].Text == ".") { i += 2; nameParts.Add(words[i].Name); }
		string table = nameParts[^1], schema = nameParts.Count > 1 ? nameParts[^2] : "dbo";
		if (ObjectId(session.Db, session, schema + "." + table) != null)
			throw new SqlServerError(2714, $"There is already an object named '{table}' in the database.");
		long schemaId = Convert.ToInt64(Scalar(session.Db, session, "select schema_id from sys.schemas where name=$a", schema)
			?? throw new SqlServerError(2760, $"The specified schema name \"{schema}\" either does not exist or you do not have permission to use it."));

		// column definitions: the items of the top-level parentheses
		var columns = new List<List<Token>>();
		int depth = 0;
		for (i++; i < words.Count; i++)
		{
			var t = words[i];
			if (t.Text == "(") { if (depth++ == 0) { columns.Add(new List<Token>()); continue; } }
			if (t.Text == ")") { if (--depth == 0) break; }
			if (depth == 1 && t.Text == ",") { columns.Add(new List<Token>()); continue; }
			columns[^1].Add(t);
		}
		columns.RemoveAll(c => c.Count == 0 || c[0].Is("constraint") || c[0].Is("primary") || c[0].Is("unique") || c[0].Is("foreign") || c[0].Is("check"));

		long objectId = Convert.ToInt64(Scalar(session.Db, session, "select max(object_id) + 1 from sys.objects"));
		// Whatever ON clause, NOT NULL or table constraint the statement has, the table is
		// recorded as a heap on PRIMARY with every column nullable.
		Run(session, "insert into sys.objects(name, object_id, principal_id, schema_id, parent_object_id, type, type_desc) values($a, $b, null, $c, 0, 'U ', 'USER_TABLE')", table, objectId, schemaId);
		Run(session, "insert into sys.indexes(object_id, name, index_id, type, type_desc, is_unique, data_space_id, ignore_dup_key, is_primary_key, fill_factor, is_padded, is_disabled) values($b, null, 0, 0, 'HEAP', 0, 1, 0, 0, 0, 0, 0)", null, objectId, null);
		Run(session, "insert into sys.partitions(partition_id, object_id, index_id, partition_number, hobt_id, rows) values((select max(partition_id) + 1 from sys.partitions), $b, 0, 1, (select max(partition_id) + 1 from sys.partitions), 0)", null, objectId, null);
		var definitions = new List<string>();
		for (int c = 0; c < columns.Count; c++)
		{
			var col = columns[c];
			string column = col[0].Name, type = col[1].Name.ToLowerInvariant();
			var numbers = new List<int>();
			int k = 2;
			if (col.Count > 2 && col[2].Text == "(")
			{
				for (k = 3; k < col.Count && col[k].Text != ")"; k++)
					if (col[k].Kind == TokenKind.Number) numbers.Add(int.Parse(col[k].Text));
					else if (col[k].Is("max")) numbers.Add(-1);
				k++;
			}
			int collate = col.FindIndex(t => t.Is("collate"));
			string collation = collate >= 0 ? col[collate + 1].Name : null;
			using var typeCmd = new SqliteCommand("select system_type_id, user_type_id, max_length, precision, scale, collation_name from sys.types where name=$a", session.Db, session.Transaction);
			typeCmd.Parameters.AddWithValue("$a", type);
			using var tr = typeCmd.ExecuteReader();
			if (!tr.Read()) throw new SqlServerError(2715, $"Column, parameter, or variable #{c + 1}: Cannot find data type {type}.");
			long maxLength = tr.GetInt64(2), precision = tr.GetInt64(3), scale = tr.GetInt64(4);
			bool unicode = type == "nvarchar" || type == "nchar";
			if (numbers.Count > 0 && (type == "decimal" || type == "numeric")) { precision = numbers[0]; scale = numbers.Count > 1 ? numbers[1] : 0; }
			else if (numbers.Count > 0) maxLength = numbers[0] < 0 ? -1 : numbers[0] * (unicode ? 2 : 1);
			if (collation == null && !tr.IsDBNull(5)) collation = tr.GetString(5);
			Run(session, @"insert into sys.columns(object_id, name, column_id, system_type_id, user_type_id, max_length, precision, scale, collation_name, is_nullable, is_computed)
values($b, $a, $c, $d, $e, $f, $g, $h, $i, 1, 0)", column, objectId, c + 1, tr.GetInt64(0), tr.GetInt64(1), maxLength, precision, scale, collation);
			definitions.Add("[" + column.Replace("]", "]]") + "] " + SqlText.Join(col.GetRange(1, k - 1)));
		}
		// The SQLite table always goes under [dbo], even when the catalog row records another
		// schema.
		Run(session, $"create table [dbo].[{table.Replace("]", "]]")}]({string.Join(", ", definitions)})");
	}

	static void Run(SessionState session, string sql, params object[] values)
	{
		using var cmd = Command(session.Db, session, sql, values);
		cmd.ExecuteNonQuery();
	}
}
