using System.Data.SqlClient;
using System.Data;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Настройка соединения с сервером.
	/// </summary>
	public class Connection : IConnection
	{
		private SqlConnection m_conn;
		private string m_connectionString;
		/// <summary>
		/// Number of outstanding Open calls. The underlying connection closes only when Close
		/// brings this to zero.
		/// </summary>
		private int m_nConnectionCount;
		private Transaction m_currentTransaction;

		// hold to database name if it is not a base connection so changes of database in the connection
		// do not affect us
		private string m_database = string.Empty;

		/// <summary>
		/// Создает экземпляр, описывающий соединение с сервером.
		/// </summary>
		public Connection(SqlConnection connObject)
		{
			m_nConnectionCount = 0;
			m_connectionString = connObject.ConnectionString;
			m_conn = connObject;
			if (m_conn.State == ConnectionState.Open)
			{
				// A connection handed in already open counts as one open, and its current database
				// is pinned.
				m_nConnectionCount = 1;
				m_database = m_conn.Database;
			}
		}

		/// <summary>
		/// Устанавливает соединение с сервером.
		/// </summary>
		public void Open()
		{
			if (m_conn.State != ConnectionState.Open)
			{
				m_conn.Open();
				// The count restarts here because the underlying connection was closed.
				m_nConnectionCount = 0;
				// a connection handed in closed keeps the database it opens on
				if (m_database == string.Empty)
					m_database = m_conn.Database;
				// A fresh or pooled connection opens on the connection string's database, so the
				// pinned one is selected again.
				m_conn.ChangeDatabase(m_database);
			}
			// check whether the database name is changed. if so, then switch the database back
			else if (m_conn.Database != m_database && m_database != null)
			{
				m_conn.ChangeDatabase(m_database);
			}
			m_nConnectionCount++;
		}

		/// <summary>
		/// Закрывает соединение с сервером.
		/// </summary>
		public void Close()
		{
			// Every Open must be matched by one Close. The connection stays open while nested
			// callers still hold it.
			if (--m_nConnectionCount == 0)
			{
				m_conn.Close();
			}
		}

		/// <summary>
		/// Начало транзакции.
		/// </summary>
		public ITransaction BeginTransaction()
		{
			return new Transaction(m_conn.BeginTransaction());
		}

		public string ConnectionString 
		{
			get
			{
				return m_connectionString;
			}
		}

		public string Database
		{
			get
			{
				return m_database;
			}
		}

		public void ChangeDatabase(string name)
		{
			// The name is kept even while closed, and Open applies it later.
			m_database = name;
			// change current conn
			if (m_conn.State == ConnectionState.Open && m_conn.Database != m_database && m_database != null)
			{
				m_conn.ChangeDatabase(m_database);
			}
		}

		public SqlConnection ConnectionObject 
		{
			get
			{
				return m_conn;
			}
		}

		public void Check()
		{
			if (m_conn.State == ConnectionState.Closed)
			{
				throw new NoConnectionException();
			}
		}

		public Transaction CurrentTransaction
		{
			get
			{
				return m_currentTransaction;
			}
			set
			{
				m_currentTransaction = value;
			}
		}
	}
}
