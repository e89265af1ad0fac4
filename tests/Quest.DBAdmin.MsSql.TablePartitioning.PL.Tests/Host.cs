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
		public readonly StandInServer Sql = new StandInServer(0);
		public readonly SqlConnection Connection;
		public readonly Server Server;

		public Host()
		{
			Connection = new SqlConnection(Sql.ConnectionString());
			Connection.Open();
			Server server = null;
			server = Server = new Server(Connection, () => new SqlConnection(Sql.ConnectionString()), new Example.CreateLikeTable(() => server));
		}

		public IDatabase Database => Server.SelectedDatabase;

		public ITable Table(string name) => Database.GetTable(name, "dbo");

		public IFileGroup FileGroup(string name)
		{
			foreach (IFileGroup fg in Server.FileGroups)
				if (fg.Name == name) return fg;
			return null;
		}

		public static T Item<T>(System.Collections.IEnumerable list, Func<T, bool> match) => list.Cast<T>().First(match);

		public void Dispose()
		{
			Connection.Dispose();
			SqlConnection.ClearAllPools();
			Sql.Dispose();
		}
	}
}
