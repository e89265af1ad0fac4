/*
 * Wraps one row of sys.types (name, max length, user type id and system type id) for a SQL Server
 * database reached through a Connection. Instances are built either from explicit values or from a
 * reader positioned on such a row; LoadByID runs a parameterised lookup by user_type_id and feeds
 * the first row to the reader constructor. SystemDataType reuses LoadByID to fetch the built-in
 * type under this type's system_type_id, caching it until Refresh clears the cache.
 */
using System;
using System.Data.SqlClient;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	public class DataType : IDataType
	{
        /// <summary>
        /// Lowercase built-in SQL Server type names, in the form the name column of sys.types holds
        /// them for system types.
        /// </summary>
        public const string TYPE_IMAGE = "image";
        public const string TYPE_TEXT = "text";
        public const string TYPE_UNIQUEIDENTIFIER = "uniqueidentifier";
        public const string TYPE_TINYINT = "tinyint";
        public const string TYPE_SMALLINT = "smallint";
        public const string TYPE_INT = "int";
        public const string TYPE_SMALLDATETIME = "smalldatetime";
        public const string TYPE_REAL = "real";
        public const string TYPE_MONEY = "money";
        public const string TYPE_DATETIME = "datetime";
        public const string TYPE_FLOAT = "float";
        public const string TYPE_SQL_VARIANT = "sql_variant";
        public const string TYPE_NTEXT = "ntext";
        public const string TYPE_BIT = "bit";
        public const string TYPE_DECIMAL = "decimal";
        public const string TYPE_NUMERIC = "numeric";
        public const string TYPE_SMALLMONEY = "smallmoney";
        public const string TYPE_BIGINT = "bigint";
        public const string TYPE_VARBINARY = "varbinary";
        public const string TYPE_VARCHAR = "varchar";
        public const string TYPE_BINARY = "binary";
        public const string TYPE_CHAR = "char";
        public const string TYPE_TIMESTAMP = "timestamp";
        public const string TYPE_NVARCHAR = "nvarchar";
        public const string TYPE_NCHAR = "nchar";
        public const string TYPE_XML = "xml";
        public const string TYPE_SYSNAME = "sysname";
        
		/// <summary>
		/// For a built-in type both ids are equal; for an alias type the user type id is its own
		/// and the system type id points at the built-in type it is based on.
		/// </summary>
		private int m_usertype_id;
		private int m_systemtype_id;
		/// <summary>
		/// Cache for SystemDataType: null until first read and again after Refresh.
		/// </summary>
		private IDataType m_systemDataType;
		private string m_name;
		private int m_maxLength;
		private Connection m_connection;

		public DataType(Connection connection, IBase parent,  int usertype_id, int systemtype_id, string name, int max_length)
		{
			m_connection = connection;
			m_usertype_id = usertype_id;
			m_systemtype_id = systemtype_id;
			m_name = name;
			m_maxLength = max_length;
		}
		/// <summary>
		/// The reader must be on a row holding name, max_length, user_type_id and system_type_id;
		/// system_type_id is tinyint in sys.types, so it is unboxed as byte before widening to int.
		/// </summary>
		public DataType(Connection connection,IBase parent, SqlDataReader reader)
		{
			m_connection = connection;
			this.m_name = reader["name"].ToString();
			object obj1 =  reader["max_length"];
			m_maxLength = obj1!=null?Convert.ToInt32(obj1):0;
			this.m_usertype_id = (int)reader["user_type_id"];
			this.m_systemtype_id = (byte)reader["system_type_id"];
		}

		internal static DataType LoadByID(Connection connection, int type_id)
		{
			SqlDataReader reader = null;
			DataType dt = null;
			string sqlObjId = "@TypeID";
			
			string sql = string.Format(@"select system_type_id, user_type_id, name, max_length 
from sys.types where user_type_id={0}", sqlObjId);
			connection.Open();
			try
			{
				SqlCommand cmd = new SqlCommand(sql ,connection.ConnectionObject);
				cmd.Parameters.AddWithValue(sqlObjId, type_id );
				reader = cmd.ExecuteReader();

				if(reader.Read())
				{
					dt = new DataType(connection, null, reader);
				}
			}
			finally
			{
				if(reader!=null)
					reader.Close();
				connection.Close();
			}
			return dt;
		}

		public int MaxLength
		{
			get{return m_maxLength;}
		}
		
		public string Name
		{
			get{return m_name;}
		}
		
		/// <summary>
		/// An alias type carries a user_type_id different from its system_type_id, so it reports
		/// false here.
		/// </summary>
		public bool IsBaseType
		{
			get{return m_systemtype_id==m_usertype_id;}
		}

		/// <summary>
		/// Passing the system type id as a user_type_id selects the built-in row, since built-ins
		/// have equal ids. If the lookup returns null the cache stays null and the next read
		/// queries again.
		/// </summary>
		public IDataType SystemDataType
		{
			get
			{
				if(m_systemDataType==null)
				{
					m_systemDataType = LoadByID(m_connection, m_systemtype_id);
				}
				return m_systemDataType;
			}
		}

		public int SystemTypeID
		{
			get{return m_systemtype_id;}
		}
		/// <summary>
		/// Clears only the system type cache; name, length and ids keep the values given at
		/// construction.
		/// </summary>
		public void Refresh()
		{
			m_systemDataType = null;
		}
	}
}
