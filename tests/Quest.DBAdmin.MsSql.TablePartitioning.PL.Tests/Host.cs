using System.Data.SqlClient;
using Quest.DBAdmin.MsSql.TablePartitioning;
using Quest.DBAdmin.MsSql.TablePartitioning.PL;
using SqlServerStandIn;
using Xunit;

// Server keeps its additional-connection delegate in a static field: one Server at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL.Tests
{
	/// <summary>The host's part over a fresh stand-in: an open connection and the Server made on it.</summary>
	public sealed class Host : IDisposable
	{
		/// <summary>
		/// Port 0 takes any free port, so each Host gets its own listener.
		/// </summary>
		public readonly StandInServer Sql = new StandInServer(0);
		public readonly SqlConnection Connection;
		public readonly Server Server;

		public Host()
		{
			Connection = new SqlConnection(Sql.ConnectionString());
			Connection.Open();
			Server server = null;
			// The lambda captures the local server, which holds the Server only once this
			// assignment completes; it is therefore read when the lambda is called, not while it
			// is built.
			server = Server = new Server(Connection, () => new SqlConnection(Sql.ConnectionString()), new Example.CreateLikeTable(() => server));
		}

		public IDatabase Database => Server.SelectedDatabase;

		public ITable Table(string name) => Database.GetTable(name, "dbo");

		public IFileGroup FileGroup(string name) => Item<IFileGroup>(Server.FileGroups, fg => fg.Name == name);

		/// <summary>A RANGE LEFT int function on the given boundaries and a scheme over the given filegroups.</summary>
		public IPartitionScheme NewScheme(string name, int[] boundaries, params IFileGroup[] fileGroups)
		{
			// Same int sizes as PF_Events_EventID: length 4, precision 10, scale 0.
			var f = Server.CreatePartitionFunction("PF_" + name, PartitionFunctionTypes.Left, "int", null, 4, 10, 0, 56);
			foreach (int b in boundaries) f.Boundaries.AddBoundaryValue(b);
			var s = Server.CreatePartitionScheme(f);
			s.Name = "PS_" + name;
			foreach (var fg in fileGroups) s.FileGroups.Add(fg);
			return s;
		}

		/// <summary>A script with the line ends the library writes in both forms made one.</summary>
		public static string SameLineEnds(string s) => s.Replace("\r\n", "\n");

		public static T Item<T>(System.Collections.IEnumerable list, Func<T, bool> match) => list.Cast<T>().First(match);

		public void Dispose()
		{
			Connection.Dispose();
			SqlConnection.ClearAllPools();
			Sql.Dispose();
		}
	}
}
