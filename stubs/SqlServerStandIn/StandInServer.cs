// Stand-in for SQL Server: listens on 127.0.0.1 and serves each client connection with a TdsSession
// over a fresh copy of the sample database, kept in a folder of its own until Stop.
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

public sealed class StandInServer : IDisposable
{
	readonly TcpListener m_listener;
	readonly SqlEngine m_engine;
	readonly List<string> m_statements = new();
	readonly string m_dataFolder;

	/// <summary>Loads a fresh copy of the sample and listens on the port (0: any free port).</summary>
	public StandInServer(int port)
	{
		m_dataFolder = Path.Combine(Path.GetTempPath(), "sqlserver-standin-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(m_dataFolder);
		m_engine = new SqlEngine(m_dataFolder, m_statements);
		m_listener = new TcpListener(IPAddress.Loopback, port);
		m_listener.Start();
		new Thread(Accept) { IsBackground = true, Name = "stand-in listener" }.Start();
	}

	public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;

	/// <summary>The folder that holds the sample's files.</summary>
	public string DataFolder => m_dataFolder;

	/// <summary>The statements acknowledged without being carried out, in the order received.</summary>
	public IReadOnlyList<string> Statements { get { lock (m_statements) return m_statements.ToArray(); } }

	public string ConnectionString(string database = "Sales") =>
		$"Data Source=127.0.0.1,{Port};Initial Catalog={database};User ID=sa;Password=standin;Encrypt=False";

	void Accept()
	{
		try
		{
			while (true)
			{
				var client = m_listener.AcceptTcpClient();
				client.NoDelay = true;
				new Thread(() => new TdsSession(client, m_engine).Run()) { IsBackground = true }.Start();
			}
		}
		catch (SocketException) { }
		catch (ObjectDisposedException) { }
		catch (InvalidOperationException) { }   // stopped before the next accept
	}

	public void Dispose()
	{
		m_listener.Stop();
		Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
		try { Directory.Delete(m_dataFolder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
	}
}
