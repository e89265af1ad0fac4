/*
 * Reads partitioning metadata from a SQL Server database through a shared Connection wrapper and
 * estimates the storage available to planned operations. Each query method opens the connection,
 * runs a SqlCommand and closes the connection in a finally block. Tables, views, functions and
 * schemes are loaded on first property access and kept until Refresh clears some of them. Space
 * estimates add free extents from dbcc showfilestats, file growth limits from sysfiles and free
 * disk space from xp_availablemedia, then subtract what earlier estimation units reserved on the
 * same filegroup or disk. While estimation collections group, their SqlCmdChanged event records
 * the running command so CancelEstimation can cancel it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;


namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Summary description for Database.
	/// </summary>
	public class Database: IDatabase
	{
		/// <summary>
		/// These names appear both in the SQL text, built with string.Format, and in the
		/// AddWithValue calls, so each pair must stay identical.
		/// </summary>
		private const string s_dataspaceTypeParamName	= "@DataspaceType";
		private const string s_functionIDParamName		= "@FunctionID";
		private const string s_databaseNameParamName	= "@DatabaseName";
		private const string s_functionNameParamName	= "@FunctionName";
		private const string s_schemeNameParamName		= "@SchemeName";


		/// <summary>
		/// One row per partition function with its parameter type. The st join keeps only system
		/// types, and baset supplies the type name. This query has no Collation column.
		/// </summary>
		static private string s_getAllFunctionsSQL = 
           "SELECT spf.function_id, spf.name, spf.boundary_value_on_right, baset.name as systype, spf.fanout, spp.max_length, spp.precision, spp.scale, spp.system_type_id\r\n" +
           "FROM\r\n" +
           "sys.partition_functions AS spf\r\n" +
           "INNER JOIN sys.partition_parameters AS spp ON spp.function_id=spf.function_id\r\n" +
           "INNER JOIN sys.types AS st ON st.system_type_id = st.user_type_id and spp.system_type_id = st.system_type_id\r\n" +
           "LEFT OUTER JOIN sys.types AS baset ON baset.user_type_id = spp.system_type_id and baset.user_type_id = baset.system_type_id";
        
		static private string s_getSchemesSQL = string.Format("select name, function_id, data_space_id \r\nfrom sys.partition_schemes \r\nwhere function_id = {0}", s_functionIDParamName);
		
		/// <summary>
		/// Index ids 0 and 1 are the heap or the clustered index, which sit where the table data
		/// lives. The type parameter selects the data space kind: 'PS' for a partition scheme, 'FG'
		/// for a filegroup.
		/// </summary>
		static private string s_getTablesSQL = string.Format("select t.object_id, t.name, s.name as schema_name \r\n" +
																"	from sys.tables t, sys.indexes i, \r\n" +
																"			sys.data_spaces ds, sys.schemas s\r\n" +
																"	where t.object_id=i.object_id\r\n" +
																"		and s.schema_id=t.schema_id\r\n" +
																"		and i.index_id<2\r\n" +
																"		and ds.data_space_id=i.data_space_id and ds.type={0}\r\n" +
																"	order by s.name, t.name", s_dataspaceTypeParamName);

		/// <summary>
		/// In sys.databases a state of 0 means ONLINE, and initialize reads it that way.
		/// </summary>
		static private string s_getDatabaseStateSQL = string.Format("select state from sys.databases where name={0}", s_databaseNameParamName);
		
		static private string s_getAllSchemesSQL = "select name, function_id, data_space_id from sys.partition_schemes";

		static private string s_getFunctionSQL = string.Format("select * from sys.partition_functions where name={0}", s_functionNameParamName);

		static private string s_getSchemeSQL = string.Format("select * from sys.partition_schemes where name={0}", s_schemeNameParamName);

		/// <summary>
		/// Format template whose six placeholders get either literal filter values or the column
		/// names themselves. A column compared with itself does not narrow the rows by value.
		/// </summary>
		private string getFunctionsSQL =
			"SELECT spf.function_id, spf.name, spf.boundary_value_on_right, baset.name as systype, ISNULL(spp.collation_name, N'') as [Collation], spf.fanout, spp.max_length, spp.precision, spp.scale, spp.system_type_id \r\n" +
			"FROM\r\n" +
			"sys.partition_functions AS spf\r\n" +
			"INNER JOIN sys.partition_parameters AS spp ON spp.function_id=spf.function_id\r\n" +
			"INNER JOIN sys.types AS st ON st.system_type_id = st.user_type_id and spp.system_type_id = st.system_type_id\r\n" +
			"LEFT OUTER JOIN sys.types AS baset ON baset.user_type_id = spp.system_type_id and baset.user_type_id = baset.system_type_id \r\n" +
            "WHERE spf.fanout = {0} and spf.boundary_value_on_right = {1} and baset.name = {2} and spp.max_length = {3} and spp.precision = {4} and spp.scale = {5} ";


		private IBase					m_parent;
		private string					m_name;

		private TableCollection			m_tableCollection;
		private Connection				m_connection;
		private IPartitionFunctionCollection m_functions;
		private IPartitionSchemeCollection m_schemes;
		private ViewCollection			m_views;
		/// <summary>
		/// Guards the lazy read of m_isEnabled in IsEnabled; Refresh resets it so the state is read
		/// again.
		/// </summary>
		private bool					m_isInitialized = false;
		private bool					m_isEnabled;
		private ViewCollection			m_partitionedViews;
        /// <summary>
        /// Last command reported by an estimation collection during Group; CancelEstimation cancels
        /// it.
        /// </summary>
        private SqlCommand              m_commindBeingExecuted;


		/// <summary>
		/// The database name is taken from the connection's current database, not passed in.
		/// </summary>
		public Database(Connection connection)
		{
			m_connection	= connection;
			m_name			= m_connection.ConnectionObject.Database;
		}


		#region Static methods

		/// <summary>
		/// m_isEnabled becomes true only when the state read is 0; if no row comes back it keeps
		/// its old value. m_isInitialized is set after the finally block, so a failed query leaves
		/// it false and the next IsEnabled call tries again.
		/// </summary>
		private void initialize()
		{
			SqlCommand	cmd			= null;
			SqlDataReader rdr		= null;
			try
			{
				m_connection.Open();
				cmd = new SqlCommand(s_getDatabaseStateSQL);
				cmd.Parameters.AddWithValue(s_databaseNameParamName, m_name);
                cmd.Connection = m_connection.ConnectionObject;
				rdr = cmd.ExecuteReader();				
				while (rdr.Read())
				{
					m_isEnabled = (Convert.ToInt32(rdr[0]) == 0);
				}				 
			}
			finally
			{
				if(rdr != null)
					rdr.Close();
				m_connection.Close();
			}
			m_isInitialized = true;
		}


		/// <summary>
		/// The connection is opened before the try, so a failed Open leaves nothing to close.
		/// </summary>
		internal static TableCollection GetTables(Connection connection, string dataspaceType)
		{
			TableCollection tableCollection = new TableCollection(connection);

			SqlDataReader reader = null;
			connection.Open();
			try
			{
				SqlCommand cmd = new SqlCommand(s_getTablesSQL, connection.ConnectionObject);
				cmd.Parameters.AddWithValue(s_dataspaceTypeParamName, dataspaceType);
				reader = cmd.ExecuteReader();
				Table.AddTableFromReader(tableCollection, reader);
			}
			finally
			{
				if(reader != null)
					reader.Close();
				connection.Close();
			}

			return tableCollection;
		}


        /// <summary>
        /// Runs caller-supplied query text as is. The query passed by Tables returns object_id,
        /// name and schema_name, the same columns as s_getTablesSQL, for Table.AddTableFromReader.
        /// </summary>
        internal static TableCollection GetTablesSQL(Connection connection, string sqlQry)
        {
            TableCollection tableCollection = new TableCollection(connection);

            SqlDataReader reader = null;
            connection.Open();
            try
            {
                SqlCommand cmd = new SqlCommand(sqlQry, connection.ConnectionObject);
                reader = cmd.ExecuteReader();
                Table.AddTableFromReader(tableCollection, reader);
            }
            finally
            {
                if (reader != null)
                    reader.Close();
                connection.Close();
            }

            return tableCollection;
        }

		#endregion

		#region Object base implementation
		public string Name
		{
			get
			{
				return m_name;
			}
			set
			{
				m_name = value;
			}
		}
		#endregion

		#region IDatabase implementation

		/// <summary>
		/// Lists every user table whatever its data space, ordered by schema then name, and caches
		/// the result until Refresh.
		/// </summary>
		public ITableCollection Tables
		{
			get
			{
				if(m_tableCollection == null)
				{
                    m_tableCollection = GetTablesSQL(m_connection, "select t.object_id, t.name, s.name as schema_name \r\n" +
                        "	from sys.tables t, sys.schemas s\r\n" +
                        "	where t.schema_id=s.schema_id\r\n" +
                        " order by s.name, t.name");
				}
				return m_tableCollection;
			}
		}

		/// <summary>
		/// Matches on table name only, with case-sensitive ordinal equality and no schema, so with
		/// duplicates the first in schema order wins. Returns null when no partitioned table
		/// matches.
		/// </summary>
		public ITable GetPartitionedTable(string name)
		{
			ITable ret = null;

			foreach(ITable table in Tables)
			{
				if(table.IsPartitioned)
				{
					if(table.Name == name)
					{
						ret = table;
						break;
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Both name and schema must match exactly, case included; returns null otherwise.
		/// </summary>
		public ITable GetTable(string tableName, string ownerName)
		{
			foreach(ITable table in Tables)
				if(table.Name == tableName && table.Schema == ownerName)
					return table;
			return null;
		}

		public IView GetView(string viewName, string ownerName)
		{
			foreach(IView v in Views)
				if(v.Name == viewName && v.Schema == ownerName)
					return v;
			return null;
		}

		/// <summary>
		/// Unlike Tables, these two query the database on every call and cache nothing.
		/// </summary>
		public ITableCollection GetPartitionedTables()
		{
			return GetTables(m_connection, "PS");
		}
		public ITableCollection GetUnpartitionedTables()
		{
			return GetTables(m_connection, "FG");
		}

		public IPartitionFunctionCollection Functions
		{
			get
			{
				if(m_functions == null)
				{
					m_functions = GetPartitionFunctions();
				}
				return m_functions;
			}
		}
		public IPartitionSchemeCollection Schemes
		{
			get
			{
				if(m_schemes == null)
				{
					// -1 asks GetPartitionSchemes for every scheme rather than those of one
					// function.
					m_schemes = GetPartitionSchemes(-1, m_connection);
				}
				return m_schemes;
			}
		}

		protected IPartitionFunctionCollection GetPartitionFunctions()
		{
			 // A partition number of -1 turns off every filter, so the type, length, precision and
			 // scale passed here are ignored.
			 return GetPartitionFunctions(-1, PartitionFunctionTypes.Left, "", 0, 0, 0);
		}

		/// <summary>
		/// Returns partition functions whose fanout, range direction, type, max length, precision
		/// and scale equal the arguments, or every function when partitionNumber is -1.
		/// </summary>
		public IPartitionFunctionCollection GetPartitionFunctions(int partitionNumber, PartitionFunctionTypes pfType, string sqlType, int length, int precision, int scale)
		{
			string selectFunctionsSQL = "";

			// sys.partition_parameters stores max_length in bytes, and these Unicode types take
			// two bytes per character, so nvarchar(50) is searched as 100.
			if(sqlType == "nvarchar" || sqlType == "ntext" || sqlType == "nchar")
			{
				length = length*2;
			}

			// Builds a quoted literal, doubling embedded quotes; a null type becomes ''.
			sqlType = "'" + (sqlType == null ? "" : sqlType.Replace("'", "''")) + "'";

			if(partitionNumber == -1)
				selectFunctionsSQL 		= string.Format(getFunctionsSQL, "spf.fanout", "spf.boundary_value_on_right", "baset.name", "spp.max_length", "spp.precision", "spp.scale");
			else
				selectFunctionsSQL 		= string.Format(getFunctionsSQL, partitionNumber.ToString(), (pfType.Equals(PartitionFunctionTypes.Left)) ? "0" : "1"  , sqlType, length, precision, scale);


            PartitionFunctionCollection functions = new PartitionFunctionCollection(m_connection);

			SqlDataReader reader = null;
			m_connection.Open();
			try
			{
				SqlCommand cmd = new SqlCommand(selectFunctionsSQL, m_connection.ConnectionObject);
				reader = cmd.ExecuteReader();
				while(reader.Read())
				{
					// The first four columns are read by position: function_id, name,
					// boundary_value_on_right and systype.
					int functionID							= reader.GetInt32(0);
					string name								= reader.GetString(1);
					PartitionFunctionTypes rangeType		= reader.GetBoolean(2) ? PartitionFunctionTypes.Right : PartitionFunctionTypes.Left;
					string type								= reader.GetString(3);
                    int maxLength                           = Convert.ToInt32(reader["max_length"]);
                    string collation                        = String.Empty;
                    // A missing Collation column or a null value leaves collation empty instead of
                    // failing the row.
                    try
                    {
                        object cObj = reader["Collation"];
                        collation = (ValueIsNull(cObj)) ? String.Empty : cObj.ToString();
                    }
                    catch
                    { 
                    }

                    int prec                                = Convert.ToInt32(reader["precision"]);
					int scaleValue							= Convert.ToInt32(reader["scale"]);
                    // system_type_id is a tinyint, so it fits a byte here.
                    byte systemid                           = Convert.ToByte(reader["system_type_id"]);

                    functions.Add(functionID, name, rangeType, type, collation, maxLength, prec, scaleValue, systemid);
				}
				reader.Close();
			}
			finally
			{
                if (reader != null && !reader.IsClosed)
    				reader.Close();
                m_connection.Close();
			}

			return functions;
		}

        /// <summary>
        /// True for a null reference, DBNull.Value, or a SqlTypes value whose IsNull is set, such
        /// as SqlInt32.Null.
        /// </summary>
        public static bool ValueIsNull(object value)
        {
            if (value == null) return true;
            if (value == DBNull.Value) return true;

            System.Data.SqlTypes.INullable nullible = value as System.Data.SqlTypes.INullable;
            
            return nullible != null && nullible.IsNull;
        }


		public bool IsEnabled
		{
			get
			{
				if(!m_isInitialized)
					initialize();

				return m_isEnabled;
			}
		}

		/// <summary>
		/// The collection built here is passed to FillFromQuery, and its return value becomes the
		/// cached list.
		/// </summary>
		public IViewCollection Views
		{
			get
			{
				if(m_views == null)
				{
					string selectViewsSQL = "select v.object_id, v.name, s.name as schema_name \r\nfrom sys.views v, sys.schemas s\r\nwhere v.schema_id=s.schema_id\r\norder by s.name, v.name";
                    m_views = new ViewCollection(m_connection);
                    m_views = ViewCollection.FillFromQuery(m_connection, selectViewsSQL, m_views);
                    }
				return m_views;
			}
		}

		/// <summary>
		/// Same query as Views; only the PartitionedViewCollection instance passed to FillFromQuery
		/// differs.
		/// </summary>
		public IViewCollection PartitionedViews
		{
			get
			{
				if(m_partitionedViews == null)
				{
					string selectViewsSQL = "select v.object_id, v.name, s.name as schema_name \r\nfrom sys.views v, sys.schemas s\r\nwhere v.schema_id=s.schema_id\r\norder by s.name, v.name";
					m_partitionedViews = new PartitionedViewCollection(m_connection);
					m_partitionedViews = ViewCollection.FillFromQuery(m_connection, selectViewsSQL, m_partitionedViews);
				}
				return m_partitionedViews;
			}
		}

		#endregion

		/// <summary>
		/// Returns the id of the first filegroup with that name in this database, or -1 when none
		/// exists. The database name is bracket-quoted with ] doubled, so a]b becomes [a]]b].
		/// </summary>
		private int getFilegroupId(IFileGroup filegroup)
		{
			int id = -1;

			SqlDataReader reader = null;
			try
			{
				m_connection.Open();
				string qry = "select groupid from [" + (Name == null ? "" : Name.Replace("]", "]]")) + "].dbo.sysfilegroups where groupname = @filegroupName";
				SqlCommand cmd = new SqlCommand(qry, m_connection.ConnectionObject);
				cmd.Parameters.AddWithValue("@filegroupName", filegroup.Name);
				reader = cmd.ExecuteReader();
				if(reader.Read())
				{
					id = Convert.ToInt32(reader[0]);
				}
				reader.Close();
			}
			finally
			{
				if(reader != null && !reader.IsClosed)
					reader.Close();

				m_connection.Close();
			}

			return id;
		}
		/// <summary>
		/// Loads every result set of the query; callers read only Tables[0].
		/// </summary>
		private DataSet getDataSetByQuery(Connection connection, string qry)
		{
			DataSet ds = null;
			SqlDataAdapter da = null;
			SqlCommand cmd = null;
			try
			{
				connection.Open();
				cmd = new SqlCommand(qry, connection.ConnectionObject);
				da = new SqlDataAdapter(cmd);
				ds = new DataSet();
				da.Fill(ds);
			}
			finally
			{
				connection.Close();
			}
			return ds;
		}

		/// <summary>
		/// Adds a disk root only if no entry matches it ignoring case, so "C:\" and "c:\" count
		/// once.
		/// </summary>
		private void addDisk(string disk, IList disks)
		{
			bool found = false;
			foreach(string s in disks)
			{
				if(string.Compare(s, disk, true) == 0)
				{
					found = true;
					break;
				}
			}
			if(!found)
				disks.Add(disk);
		}
		/// <summary>
		/// GetPathRoot maps "D:\data\f.ndf" to "D:\".
		/// </summary>
		private string getDisk(string path)
		{
			string disk = System.IO.Path.GetPathRoot(path);
			return disk;
		}
		/// <summary>
		/// For a new filegroup the planned file sizes are summed. For an existing one, free extents
		/// are summed over all files of the filegroup and multiplied by 64, since an extent is 64
		/// KB, so 10 free extents give 640 KB.
		/// </summary>
		private long getAvailableSpaceInFilegroup(IFileGroup filegroup)
		{
			long totalSpace = 0;

			if(filegroup.IsNew)
			{
				foreach(IFile file in filegroup.Files)
				{
					totalSpace += file.FileSize;
				}
			}
			else
			{
				try
				{
					long totalExtents = 0;

					m_connection.Open();
					// 1. get groupid from the DB

					int id = getFilegroupId(filegroup);

					DataSet ds = getDataSetByQuery(m_connection, "dbcc showfilestats");

					// calculate space available in filegroup
					foreach(DataRow row in ds.Tables[0].Rows)
					{
						if(Convert.ToInt32(row["FileGroup"]) == id)
						{
							totalExtents += Convert.ToInt64(row["TotalExtents"]) - Convert.ToInt64(row["UsedExtents"]);
						}
					}
					totalSpace= totalExtents * 64;
				}
				finally
				{
					m_connection.Close();
				}
			}
			return totalSpace;
		}
		/// <summary>
		/// Estimates how far the filegroup can still grow. In sysfiles, size and maxsize count 8 KB
		/// pages, growth 0 means no autogrowth and maxsize -1 means unlimited. Capped files add
		/// their remaining pages, and unlimited files add their disk to DisksForGrowth, whose free
		/// space is counted once per disk. For a new filegroup a MaximumFileSize of 0 counts as
		/// unlimited, and the list must already exist because only the existing-filegroup path
		/// creates it.
		/// </summary>
		private long getInPosseSpaceInFilegroup(IEstimationUnit estimation)
		{
			long totalInPosseSpace = 0;

			try
			{
				if(!estimation.Filegroup.IsNew)
				{
					// calculate space growth
					m_connection.Open();
					int id = getFilegroupId(estimation.Filegroup);

					estimation.DisksForGrowth = new ArrayList();
					// 1. get file settings (size, growth and maxsize)
					DataSet ds = getDataSetByQuery(m_connection, "select [size], [maxsize], growth, [filename] from [" + (Name == null ? "" : Name.Replace("]", "]]")) + "].dbo.sysfiles where groupid = " + id.ToString());

					// calculate space with growth
					foreach(DataRow row in ds.Tables[0].Rows)
					{
						int growth = Convert.ToInt32(row["growth"]);
						int maxSize = Convert.ToInt32(row["maxsize"]);
						int size = Convert.ToInt32(row["size"]);

						if(growth != 0)
						{
							// -1 = unlimited  // 268435456 = 2 TB limit (log file)
							if(maxSize == -1)
							{
								addDisk(getDisk(row["filename"].ToString()), estimation.DisksForGrowth);
							}
							else if(maxSize > 0)
							{
								totalInPosseSpace += (maxSize - size);
							}
						}
					}
				}
				else
				{
					// calculate space growth
					foreach(IFile file in estimation.Filegroup.Files)
					{
						if(file.FileGrowth > 0)
						{
							if(file.MaximumFileSize == 0)
							{
								addDisk(getDisk(file.Location), estimation.DisksForGrowth);
							}
							else
								totalInPosseSpace += (file.MaximumFileSize - file.FileSize) / 8;
						}
					}
				}

				// get available disk space
				DataSet ds1 = getDataSetByQuery(m_connection, "exec master.dbo.xp_availablemedia 2");
				long availableDiskSpace = 0;
				foreach(string disk in estimation.DisksForGrowth)
				{
					foreach(DataRow row in ds1.Tables[0].Rows)
					{
						if(string.Compare(disk, row["name"].ToString(), true) == 0)
						{
							// Free bytes arrive as high and low 32-bit halves. The low half is
							// masked because it is read as signed, so -1 becomes 4294967295. High
							// 1 and low 0 give 4294967296 bytes, which is 4194304 KB after
							// dividing by 1024.
							availableDiskSpace += ((Convert.ToInt64(row["high free"]) << 32) + (Convert.ToInt64(row["low free"]) & 0xFFFFFFFF))/1024;
						}
					}
				}

				// Pages times 8 gives KB, to which the disk KB are added.
				totalInPosseSpace = totalInPosseSpace*8 + availableDiskSpace;
			}
			finally
			{
				// The connection is closed here only on the path that opened it above.
				if(!estimation.Filegroup.IsNew)
					m_connection.Close();
			}

			return totalInPosseSpace;
		}
		/// <summary>
		/// Free space now in the filegroup plus the room it can still gain by growth.
		/// </summary>
		private long getAvailableSpace(EstimationUnit estimation)
		{
			long totalSpace = 0;
			long totalInPosseSpace = 0;
			long totalAvailableSpace = 0;

			// 1. availabe space in filegroup
			totalSpace = getAvailableSpaceInFilegroup(estimation.Filegroup);

			// 2. free space to expand fg using growth
			totalInPosseSpace = getInPosseSpaceInFilegroup(estimation);

			totalAvailableSpace = totalSpace + totalInPosseSpace;

			return totalAvailableSpace;
		}
		/// <summary>
		/// Looks at units already placed in this run that share the filegroup name, ignoring case,
		/// or a growth disk. The first match supplies the starting AvailableSpace, and the
		/// RequiredSpace of every match is subtracted: 1000 available with 300 and 200 reserved
		/// gives 500. With no match the value is computed from the database.
		/// </summary>
		private long getAvailableSpace(IList allestimations, EstimationUnit estimation)
		{
			long reservedSpace		= 0;
			long availableSpace		= -1;

			foreach(EstimationUnit est in allestimations)
				if(string.Compare(est.Filegroup.Name, estimation.Filegroup.Name, true) == 0 || sameStorage(est, estimation)) 
				{
					if(availableSpace < 0)
						availableSpace = est.AvailableSpace;
					reservedSpace += est.RequiredSpace;
				}

			if(availableSpace < 0)
				return getAvailableSpace(estimation);
			
			return availableSpace - reservedSpace;
		}
		/// <summary>
		/// True when any disk appears in both lists, ignoring case; an empty list never matches.
		/// </summary>
		private bool sameStorage(EstimationUnit est1, EstimationUnit est2)
		{
			foreach(string disk1 in est1.DisksForGrowth)
			{
				foreach(string disk2 in est2.DisksForGrowth)
				{
					if(string.Compare(disk1, disk2, true) == 0)
					{
						return true;
					}
				}
			}
			return false;
		}
		/// <summary>
		/// For each operation with estimations, subscribes to SqlCmdChanged only while Group runs
		/// so CancelEstimation can reach its commands. The finally removes a fresh delegate, which
		/// works because delegates for the same target and method are equal. Each unit is then
		/// checked against all units placed before it, across operations, so later units see less
		/// space. Returns one estimation collection per such operation, in operation order.
		/// </summary>
		public IList GetEstimationUnits(IOperationCollection operations)
		{
			IList allestimations = new ArrayList();
			IList grouped		 = new ArrayList();

			for(int i=0; i<operations.Count; i++)
			{
				Operation op = operations[i] as Operation;
				if(op.Estimations != null)
				{
					((EstimationUnitCollection)op.Estimations).SqlCmdChanged += new EventHandler(coll_SqlCmdChanged); 
					try
					{
						((EstimationUnitCollection)op.Estimations).Group();
					}
					finally
					{
						((EstimationUnitCollection)op.Estimations).SqlCmdChanged -= new EventHandler(coll_SqlCmdChanged); 
					}
					foreach(EstimationUnit est in op.Estimations)
					{
						EstimationUnit estToPut = est;
						long availableSpace		= this.getAvailableSpace(grouped, est);
						est.AvailableSpace		= availableSpace;
						grouped.Add(estToPut);
					}
					allestimations.Add(op.Estimations);
				}
			}

			return allestimations;
		}
		/// <summary>
		/// The return inside try still runs the finally, so the reader and connection are closed on
		/// both outcomes.
		/// </summary>
		public bool PartitionFunctionExists(string name)
		{
			SqlDataReader reader = null;
			m_connection.Open();
			try
			{
				SqlCommand cmd = new SqlCommand(s_getFunctionSQL, m_connection.ConnectionObject);
				cmd.Parameters.AddWithValue(s_functionNameParamName, name);
				reader = cmd.ExecuteReader();
				if(reader.Read())
				{
					return true;
				}
				return false;
			}
			finally
			{
                    if (reader != null && !reader.IsClosed)
					reader.Close();
				m_connection.Close();
			}
		}
		
        public bool PartitionSchemeExists(string name)
		{
			SqlDataReader reader = null;
			m_connection.Open();
			try
			{
				SqlCommand cmd = new SqlCommand(s_getSchemeSQL, m_connection.ConnectionObject);
				cmd.Parameters.AddWithValue(s_schemeNameParamName, name);
				reader = cmd.ExecuteReader();
				if(reader.Read())
				{
					return true;
				}
				return false;
			}
			finally
			{
                if (reader != null && !reader.IsClosed)
                    reader.Close();
                    m_connection.Close();
			}
		}

		internal void SetParent(IBase parent)
		{
			m_parent = parent;
		}

		/// <summary>
		/// Returns every partition function with no filter. The query has no Collation column, so
		/// reading it throws IndexOutOfRangeException, which is caught, and collation stays empty.
		/// </summary>
		public static IPartitionFunctionCollection GetPartitionFunctions(Connection connection)
		{
			PartitionFunctionCollection pfc = new PartitionFunctionCollection(connection);

			SqlDataReader reader = null;
			connection.Open();
			try
			{
				SqlCommand cmd = null;
			
				cmd = new SqlCommand(s_getAllFunctionsSQL, connection.ConnectionObject);

				reader = cmd.ExecuteReader();
				while(reader.Read())
				{
					int functionID							= reader.GetInt32(0);
					string name								= reader.GetString(1);
					PartitionFunctionTypes rangeType		= reader.GetBoolean(2) ? PartitionFunctionTypes.Right : PartitionFunctionTypes.Left;
					string sqlType							= reader.GetString(3);

                    int length                              = Convert.ToInt32(reader["max_length"]);
                    string collation                        = String.Empty;
                    try
                    {
                        object cObj = reader["Collation"];

                            collation = (ValueIsNull(cObj)) ? String.Empty : cObj.ToString();
                    }
                    catch
                    {
                    }

                    int precision = Convert.ToInt32(reader["precision"]);
                    int scale = Convert.ToInt32(reader["scale"]);
                    // Read as int here, while the filtered overload reads the same column as byte.
                    int systemid = Convert.ToInt32(reader["system_type_id"]);

					pfc.Add(functionID, name, rangeType, sqlType, collation, length, precision, scale, systemid);
				}
				reader.Close();
				
			}
			finally
			{
                if (reader != null && !reader.IsClosed)
					reader.Close();
                connection.Close();
			}

			return pfc;
		}

		
		/// <summary>
		/// -1 returns every scheme; any other id returns only schemes built on that function.
		/// </summary>
		public static IPartitionSchemeCollection GetPartitionSchemes(int functionID, Connection connection)
		{
			PartitionSchemeCollection psc = new PartitionSchemeCollection(connection);

			SqlDataReader reader = null;
            
			connection.Open();
			try
			{
				SqlCommand cmd = null;
				if(functionID == -1)
				{
					cmd = new SqlCommand(s_getAllSchemesSQL, connection.ConnectionObject);
				}
				else
				{
					cmd = new SqlCommand(s_getSchemesSQL, connection.ConnectionObject);
					cmd.Parameters.AddWithValue(s_functionIDParamName, functionID);
				}
				reader = cmd.ExecuteReader();
				while(reader.Read())
				{
					string name = (string)reader["name"];
					// Direct casts expect int columns, as function_id and data_space_id are in
					// sys.partition_schemes.
					int fID		= (int)reader["function_id"];
					int dsID	= (int )reader["data_space_id"];
					psc.Add(name, fID, dsID, false);
				}

				reader.Close();
				
			}
			finally
			{
				if(reader != null && !reader.IsClosed)
                    reader.Close();
                connection.Close();
			}

			return psc;
		}

		/// <summary>
		/// Clears the cached tables, functions, schemes and database state; the cached view lists
		/// stay as they are.
		/// </summary>
		public void Refresh()
		{
			m_tableCollection				= null;
			m_functions						= null;
			m_schemes						= null;
			m_isInitialized					= false;
		}

        /// <summary>
        /// Expects the sender to be the SqlCommand about to run; any other sender makes the cast
        /// throw.
        /// </summary>
        private void coll_SqlCmdChanged(object sender, EventArgs e)
        {
            m_commindBeingExecuted = (SqlCommand)sender;
        }

        /// <summary>
        /// Cancels the last recorded command. If it has already finished, SqlCommand.Cancel does
        /// nothing.
        /// </summary>
        public void CancelEstimation()
        {
            if (m_commindBeingExecuted != null)
                m_commindBeingExecuted.Cancel();
        }

	}
}
