// The host's part: open a connection, create Server, and call it.
using System;
using System.Data.SqlClient;
using System.Text;
using Quest.DBAdmin.MsSql.TablePartitioning;
using Quest.DBAdmin.MsSql.TablePartitioning.PL;

namespace Example
{
	/// <summary>Scripts a table like an existing one from its columns, as the host tool does.</summary>
	public class CreateLikeTable : IToadInteroperate
	{
		/// <summary>
		/// Held as a factory so that the Server can be built after this object exists. It is called
		/// only when a script is requested, by which time the Server has been assigned.
		/// </summary>
		private readonly Func<Server> m_server;

		public CreateLikeTable(Func<Server> server) { m_server = server; }

		public string GetCreateLikeTableScript(string database, string sourceSchema, string sourceName, string newSchema, string newName)
		{
			ITable source = m_server().SelectedDatabase.GetTable(sourceName, sourceSchema);
			StringBuilder script = new StringBuilder();
			// Each ] is doubled so the bracketed name stays intact: a schema named a]b is written
			// as [a]]b].
			script.AppendFormat("CREATE TABLE [{0}].[{1}] (", newSchema.Replace("]", "]]"), newName.Replace("]", "]]"));
			// Columns are listed in the order the source table's collection gives them. Every
			// column after the first is preceded by ", ", which gives ([c1] t1, [c2] t2).
			for (int i = 0; i < source.Columns.Count; i++)
			{
				IColumn column = (IColumn)source.Columns[i];
				script.AppendFormat("{0}[{1}] {2}", i > 0 ? ", " : string.Empty, column.Name.Replace("]", "]]"), column.TypeDisplayName);
			}
			return script.Append(")").ToString();
		}
	}

	public static class Program
	{
		public static void Main(string[] args)
		{
			string connectionString = args.Length > 0 ? args[0]
				: "Data Source=127.0.0.1,14330;Initial Catalog=Sales;User ID=sa;Password=standin;Encrypt=False";
			using (SqlConnection connection = new SqlConnection(connectionString))
			{
				connection.Open();
				Server server = null;
				// The variable is declared before the assignment so the lambda captures it.
				// CreateLikeTable only calls the lambda later, when it already returns this Server
				// rather than null.
				server = new Server(connection, () => new SqlConnection(connectionString), new CreateLikeTable(() => server));
				Console.WriteLine("Server version: " + server.Version);

				ITable first = null;
				foreach (ITable table in server.SelectedDatabase.GetPartitionedTables())
				{
					// Keeps the first partitioned table listed so that the split below can be run
					// on it.
					first = first ?? table;
					Console.WriteLine("{0} on {1}({2})", table.FullName, table.PartitionScheme.Name, table.PartitionedColumn.Name);
					foreach (IPartition partition in table.Partitions)
						Console.WriteLine("  partition {0}: {1} rows, {2} .. {3} on {4}", partition.Number, partition.Rows,
							partition.LeftBoundary, partition.RightBoundary, partition.FileGroup.Name);
				}
				if (first == null) return;

				IPartitionScheme scheme = first.PartitionScheme;
				IBoundary last = (IBoundary)scheme.Function.Boundaries[scheme.Function.Boundaries.Count - 1];
				// The new boundary lies beyond the last one. A DateTime moves one year on; any
				// other value is converted to int and increased by 100, so a last boundary of 2000
				// gives 2100.
				object boundary = last.Value is DateTime ? (object)((DateTime)last.Value).AddYears(1) : (object)(Convert.ToInt32(last.Value) + 100);
				scheme.Split(boundary, (IFileGroup)server.FileGroups[server.FileGroups.Count - 1]);
				server.Split(first);
				Console.WriteLine("Split script for " + first.FullName + ":");
				Console.WriteLine(server.Script);
			}
		}
	}
}
