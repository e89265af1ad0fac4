// Stand-in for SQL Server: splits T-SQL into tokens and statements, and rewrites the few
// T-SQL forms SQLite does not know (N'' literals, ISNULL, TOP n, three-part names, $partition).
using System.Text;

namespace SqlServerStandIn;

enum TokenKind { Word, Quoted, String, Number, Variable, Symbol, Space }

sealed class Token
{
	public TokenKind Kind;
	public string Text;

	public Token(TokenKind kind, string text) { Kind = kind; Text = text; }

	/// <summary>Identifier without its brackets or quotes.</summary>
	public string Name => Kind == TokenKind.Quoted ? Text.Substring(1, Text.Length - 2).Replace("]]", "]")
		: Kind == TokenKind.String ? Text.Substring(Text.IndexOf('\'') + 1, Text.Length - Text.IndexOf('\'') - 2).Replace("''", "'") : Text;

	public bool Is(string word) => (Kind == TokenKind.Word) && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);

	public bool IsName => Kind == TokenKind.Word || Kind == TokenKind.Quoted;

	public override string ToString() => Text;
}

static class SqlText
{
	public static List<Token> Tokenize(string sql)
	{
		var tokens = new List<Token>();
		int i = 0;
		while (i < sql.Length)
		{
			char c = sql[i];
			int start = i;
			if (char.IsWhiteSpace(c))
			{
				while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++;
				tokens.Add(new Token(TokenKind.Space, sql.Substring(start, i - start)));
			}
			else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
			{
				while (i < sql.Length && sql[i] != '\n') i++;
				tokens.Add(new Token(TokenKind.Space, " "));
			}
			else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
			{
				int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
				i = end < 0 ? sql.Length : end + 2;
				tokens.Add(new Token(TokenKind.Space, " "));
			}
			else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
			{
				i = PastClosing(sql, c == '\'' ? i + 1 : i + 2, '\'');
				tokens.Add(new Token(TokenKind.String, sql.Substring(start, i - start)));
			}
			else if (c == '[' || c == '"')
			{
				i = PastClosing(sql, i + 1, c == '[' ? ']' : '"');
				string text = sql.Substring(start, i - start);
				if (c == '"') text = "[" + text.Substring(1, text.Length - 2).Replace("\"\"", "\"").Replace("]", "]]") + "]";
				tokens.Add(new Token(TokenKind.Quoted, text));
			}
			else if (c == '@')
			{
				i++;
				while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) i++;
				tokens.Add(new Token(TokenKind.Variable, sql.Substring(start, i - start)));
			}
			else if (char.IsDigit(c) || (c == '.' && i + 1 < sql.Length && char.IsDigit(sql[i + 1])))
			{
				while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
				if (i < sql.Length && (sql[i] == 'e' || sql[i] == 'E')) { i++; if (i < sql.Length && (sql[i] == '+' || sql[i] == '-')) i++; while (i < sql.Length && char.IsDigit(sql[i])) i++; }
				tokens.Add(new Token(TokenKind.Number, sql.Substring(start, i - start)));
			}
			else if (char.IsLetter(c) || c == '_' || c == '#' || c == '$')
			{
				while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '$')) i++;
				// A money constant such as $12.50 comes out as the word $12 followed by the number
				// .50, whereas SQL Server reads it as one money literal.
				tokens.Add(new Token(TokenKind.Word, sql.Substring(start, i - start)));
			}
			else
			{
				string two = i + 1 < sql.Length ? sql.Substring(i, 2) : null;
				if (two == "<=" || two == ">=" || two == "<>" || two == "!=") i += 2; else i++;
				tokens.Add(new Token(TokenKind.Symbol, sql.Substring(start, i - start)));
			}
		}
		return tokens;
	}

	/// <summary>The index just past the quote that closes a literal or name begun before <paramref name="i"/>; a doubled quote stays inside.</summary>
	static int PastClosing(string sql, int i, char close)
	{
		while (i < sql.Length)
		{
			if (sql[i] == close)
			{
				if (i + 1 < sql.Length && sql[i + 1] == close) { i += 2; continue; }
				break;
			}
			i++;
		}
		return Math.Min(i + 1, sql.Length);
	}

	public static string Join(IEnumerable<Token> tokens)
	{
		var sb = new StringBuilder();
		foreach (var t in tokens) sb.Append(t.Text);
		return sb.ToString().Trim();
	}

	/// <summary>Index of the next token that is not white space, or -1.</summary>
	public static int Next(List<Token> tokens, int from)
	{
		for (int i = from; i < tokens.Count; i++)
			if (tokens[i].Kind != TokenKind.Space) return i;
		return -1;
	}

	static int Previous(List<Token> tokens, int from)
	{
		for (int i = from; i >= 0; i--)
			if (tokens[i].Kind != TokenKind.Space) return i;
		return -1;
	}

	/// <summary>Splits a batch into statements at the top-level keywords that begin one.</summary>
	public static List<List<Token>> SplitStatements(List<Token> tokens)
	{
		var result = new List<List<Token>>();
		var current = new List<Token>();
		int depth = 0;
		for (int i = 0; i < tokens.Count; i++)
		{
			var t = tokens[i];
			if (t.Text == "(") depth++;
			if (t.Text == ")") depth--;
			// Only these keywords and top-level semicolons end a statement. Two UPDATE statements
			// with no semicolon between them therefore stay one statement here, while SQL Server
			// parses them as two.
			bool starts = depth == 0 && (t.Is("select") || t.Is("declare") || t.Is("use") || t.Is("exec") || t.Is("execute"));
			if (starts)
			{
				int p = Previous(tokens, i - 1);
				if (p >= 0 && (tokens[p].Is("union") || tokens[p].Is("all") || tokens[p].Is("insert") || tokens[p].Is("exists")))
					starts = false;
			}
			if ((starts || (depth == 0 && t.Text == ";")) && current.Exists(x => x.Kind != TokenKind.Space))
			{
				result.Add(current);
				current = new List<Token>();
			}
			if (t.Text != ";" || depth != 0) current.Add(t);
		}
		if (current.Exists(x => x.Kind != TokenKind.Space)) result.Add(current);
		return result;
	}

	/// <summary>Rewrites one statement from T-SQL into SQLite's dialect.</summary>
	public static List<Token> ToSqlite(List<Token> input, ISet<string> userDatabases)
	{
		var tokens = new List<Token>(input);
		for (int i = 0; i < tokens.Count; i++)
		{
			var t = tokens[i];
			int n1 = Next(tokens, i + 1);
			// N'...' is a plain SQLite string.
			if (t.Kind == TokenKind.String && t.Text[0] != '\'')
				tokens[i] = new Token(TokenKind.String, t.Text.Substring(1));
			// ISNULL(a, b) is a postfix operator in SQLite: call ifnull instead.
			if (t.Is("isnull") && n1 >= 0 && tokens[n1].Text == "(")
			{
				tokens[i] = new Token(TokenKind.Word, "ifnull");
				continue;
			}
			// $partition.PF(x) -> tds_partition('PF', x)
			if (t.Is("$partition") && n1 >= 0 && tokens[n1].Text == ".")
			{
				int name = Next(tokens, n1 + 1);
				int paren = Next(tokens, name + 1);
				string literal = "'" + tokens[name].Name.Replace("'", "''") + "', ";
				tokens.RemoveRange(i, paren - i + 1);
				tokens.Insert(i, new Token(TokenKind.Word, "tds_partition"));
				tokens.Insert(i + 1, new Token(TokenKind.Symbol, "("));
				tokens.Insert(i + 2, new Token(TokenKind.String, literal));
				continue;
			}
			// TOP n -> LIMIT n at the end of the same (sub)query
			if (t.Is("top") && n1 >= 0 && tokens[n1].Kind == TokenKind.Number && Previous(tokens, i - 1) >= 0 && tokens[Previous(tokens, i - 1)].Is("select"))
			{
				// Only TOP followed by a bare number right after SELECT is rewritten. TOP (5) and
				// SELECT DISTINCT TOP 5, which SQL Server accepts, reach SQLite unchanged.
				string count = tokens[n1].Text;
				tokens.RemoveRange(i, n1 - i + 1);
				int depth = 0, j = i;
				for (; j < tokens.Count; j++)
				{
					if (tokens[j].Text == "(") depth++;
					if (tokens[j].Text == ")") { if (depth == 0) break; depth--; }
				}
				tokens.Insert(j, new Token(TokenKind.Space, " LIMIT " + count + " "));
				i--;
				continue;
			}
			// db.schema.object and db..object -> the attached database or schema that holds it
			if (t.IsName && n1 >= 0 && tokens[n1].Text == "." && (Previous(tokens, i - 1) < 0 || tokens[Previous(tokens, i - 1)].Text != "."))
			{
				int second = Next(tokens, n1 + 1);
				if (second < 0) continue;
				string db = t.Name.ToLowerInvariant();
				bool system = db == "master" || db == "msdb";
				if (!system && !userDatabases.Contains(db)) continue;
				int dot2, third;
				string schema;
				if (tokens[second].Text == ".") { dot2 = second; schema = "dbo"; }
				else
				{
					dot2 = Next(tokens, second + 1);
					if (dot2 < 0 || tokens[dot2].Text != ".") continue;
					schema = tokens[second].Name;
				}
				third = Next(tokens, dot2 + 1);
				if (third < 0 || !tokens[third].IsName) continue;
				string prefix = system ? db : schema;
				tokens.RemoveRange(i, dot2 - i + 1);
				tokens.Insert(i, new Token(TokenKind.Quoted, "[" + prefix + "]"));
				tokens.Insert(i + 1, new Token(TokenKind.Symbol, "."));
			}
		}
		return tokens;
	}

	/// <summary>The top-level items of a statement's select list, each as its tokens.</summary>
	public static List<List<Token>> SelectItems(List<Token> tokens)
	{
		var items = new List<List<Token>>();
		int start = Next(tokens, 0);
		if (start < 0 || !tokens[start].Is("select")) return items;
		var current = new List<Token>();
		int depth = 0;
		for (int i = start + 1; i < tokens.Count; i++)
		{
			var t = tokens[i];
			if (t.Text == "(") depth++;
			if (t.Text == ")") depth--;
			if (depth == 0 && (t.Is("from") || t.Is("where") || t.Is("order") || t.Is("group") || t.Is("union"))) break;
			if (depth == 0 && t.Text == ",") { items.Add(current); current = new List<Token>(); continue; }
			if (depth == 0 && (t.Is("distinct") || t.Is("all")) && !current.Exists(x => x.Kind != TokenKind.Space)) continue;
			current.Add(t);
		}
		items.Add(current);
		return items;
	}

	/// <summary>The type that an item of the form CAST(... AS type) [AS alias] gives, or null.</summary>
	public static string CastType(List<Token> item)
	{
		int i = Next(item, 0);
		if (i < 0 || !(item[i].Is("cast") || item[i].Is("convert"))) return null;
		int open = Next(item, i + 1);
		if (open < 0 || item[open].Text != "(") return null;
		if (item[i].Is("convert"))
		{
			// For CONVERT only the first word inside the parentheses is returned.
			// CONVERT(nvarchar(50), x) gives nvarchar here, whereas SQL Server's result type keeps
			// the length.
			int from = Next(item, open + 1);
			return from >= 0 ? item[from].Name : null;
		}
		int depth = 0, asAt = -1, close = -1;
		for (int j = open; j < item.Count; j++)
		{
			if (item[j].Text == "(") depth++;
			if (item[j].Text == ")") { depth--; if (depth == 0) { close = j; break; } }
			if (depth == 1 && item[j].Is("as")) asAt = j;
		}
		if (asAt < 0 || close < 0) return null;
		return Join(item.GetRange(asAt + 1, close - asAt - 1));
	}
}
