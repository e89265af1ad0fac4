/*
 * Models one user table of a SQL Server database by object id, name and schema, and lazily reads
 * its columns, indexes, partitions, partition scheme and partitioning column from catalog views,
 * caching each until Refresh. Most queries open the shared Connection and close it again in
 * finally. Partitioning scripts either rebuild the clustered index on a scheme or filegroup, or
 * create and then drop a temporary index on the key column when there is no clustered index. Row
 * counts go through GetObjectRowsCount on a separate connection, which raises SqlCmdChanged with
 * the command before execution and with null afterwards.
 */
using System;
using System.Data.SqlClient;
namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	public class Table : ITable
	{
		const string ERR_NEWONLY = "Properties can be set only to the new table.";
		/// <summary>
		/// Placeholders: {0} object id, {1} and {2} data space type codes, where FG is a filegroup
		/// and PS a partition scheme. index_id&gt;0 drops the heap row, is_clustered means index_id
		/// 1, and flags are cast to bit so IndexCollection.Load can unbox them as bool.
		/// </summary>
		const string indexesSQL = @"select i.object_id
        , i.index_id
		, s.name as schema_name
        , i.name
		, cast((case when i.is_unique=1 then 1 else 0 end) as bit) as is_unique
		, cast((case when i.is_padded=1 then 1 else 0 end) as bit) as is_padded
		, cast((case when i.ignore_dup_key=1 then 1 else 0 end) as bit) as ignore_dup_key
		, i.fill_factor
		, t.name as table_name
		, cast((case when i.index_id=1 then 1 else 0 end) as bit) as is_clustered 
		, cast((case when ds.type='PS' then 1 else 0 end) as bit) as is_partitioned
		, ds.name dataspace_name
		, i.is_disabled
    	, i.type as index_type
	from sys.indexes i, sys.data_spaces ds, sys.tables t,
			sys.schemas s 
	where i.object_id={0}
	    and i.index_id>0
		and t.object_id=i.object_id
		and s.schema_id=t.schema_id
		and ds.data_space_id=i.data_space_id
		and (ds.type='{1}' or ds.type='{2}')";

		/// <summary>
		/// Parameter names substituted into the SQL text by the static constructor so that values
		/// are bound rather than embedded.
		/// </summary>
		const string s_TableParamName = "@TableName";
		const string s_SchemaParamName = "@SchemaName";
		const string s_objectIDParamName = "@ObjectID";
		const string s_partitionParamName = "@Partition";

		private int m_object_id;
		private string m_name, m_owner;
		private ColumnCollection m_columns;
		private Connection m_connection;
		private IPartitionCollection m_partitions;
		private IPartitionScheme	m_partitionScheme;
		private IColumn m_partitionedColumn;
		private IIndexCollection m_indexes;
		private IIndexCollection m_partitionedIndexes;
		private IIndexCollection m_unpartitionedIndexes;
		/// <summary>
		/// Supplies the AlignedObjects list for this table.
		/// </summary>
		private PartitionedObject m_partitionedObject;

		private static string s_getAllColumnsSQL;
		private static string s_getDataspacesSQL;
		private static string s_getTableRecordNumber;
		/// <summary>
		/// Builds the query texts once per process, replacing placeholders with parameter names.
		/// </summary>
		static Table()
		{
			// Length is halved for nchar/nvarchar because max_length counts bytes and these types
			// use two bytes per character (an nvarchar(50) reports 100, shown as 50); -1 (max) is
			// replaced by the base type's max_length. Rows come back in column_id order.
			s_getAllColumnsSQL = @"SELECT CAST(ISNULL(cik.index_column_id, 0) AS bit) AS [InPrimaryKey], CAST(ISNULL(cik.is_descending_key, 0) AS bit) AS [IsDescending], CAST(ISNULL((select TOP 1 1 from sys.foreign_key_columns AS colfk where colfk.parent_column_id = clmns.column_id and colfk.parent_object_id = clmns.object_id), 0) AS bit) AS [IsForeignKey], usrt.user_type_id, baset.system_type_id, usrt.name AS [DataType], baset.name AS [SystemType], CAST (CASE WHEN clmns.max_length = -1 THEN (select max_length from sys.types where is_user_defined = 0 and system_type_id = user_type_id and system_type_id = clmns.system_type_id) WHEN baset.name IN (N'nchar', N'nvarchar') THEN clmns.max_length/2 ELSE clmns.max_length END AS int) AS [Length], CAST(clmns.precision AS int) AS [precision], CAST(clmns.scale AS int) AS [scale], clmns.is_nullable AS [Nullable], CAST(COLUMNPROPERTY(clmns.object_id, clmns.name, N'IsComputed') AS bit) AS [Computed], clmns.name AS [Name], ISNULL(clmns.collation_name, N'') as [Collation], 'Server[@Name=' + quotename(CAST(serverproperty(N'Servername') AS sysname),'''') + ']'  + '/Database[@Name=' + quotename(db_name(),'''') + ']' + '/Table[@Name=' + quotename(tbl.name,'''')  + ' and @Schema=' + quotename(stbl.name,'''') + ']' + '/Column[@Name=' + quotename(clmns.name,'''') + ']' AS [Urn] FROM sys.tables AS tbl INNER JOIN sys.schemas AS stbl ON stbl.schema_id = tbl.schema_id INNER JOIN sys.all_columns AS clmns ON clmns.object_id=tbl.object_id LEFT OUTER JOIN sys.indexes AS ik ON ik.object_id = clmns.object_id  and 1=ik.is_primary_key LEFT OUTER JOIN sys.index_columns AS cik ON cik.index_id = ik.index_id  and cik.column_id = clmns.column_id and cik.object_id = clmns.object_id  and 0 = cik.is_included_column LEFT OUTER JOIN sys.types AS usrt ON usrt.user_type_id = clmns.user_type_id LEFT OUTER JOIN sys.types AS baset ON baset.user_type_id = clmns.system_type_id and baset.user_type_id = baset.system_type_id WHERE (tbl.name={0} and stbl.name={1}) ORDER BY clmns.column_id ASC ";

			s_getAllColumnsSQL = string.Format(s_getAllColumnsSQL, s_TableParamName, s_SchemaParamName);

			// index_id<2 picks the heap (0) or clustered index (1), the row that says where table
			// data lives; the outer join yields function_id only when that data space is a
			// partition scheme.
			s_getDataspacesSQL = string.Format(
				@"select ds.data_space_id, ds.name, ds.type, ps.function_id from sys.tables t 
inner join sys.indexes as i on i.object_id=t.object_id and i.index_id<2
inner join sys.data_spaces as ds on ds.data_space_id=i.data_space_id
left outer join sys.partition_schemes as ps on ps.data_space_id=i.data_space_id
where t.object_id={0}", s_objectIDParamName);

			s_getTableRecordNumber = string.Format("select count(*) num_records from {0}.{1}", s_SchemaParamName, s_TableParamName);
		}

		public static long GetObjectRowsCount(Connection conn, IIndexedObject obj, PartitionFunctionTypes type,
			IColumn column, Boundary left, Boundary right)
		{		
			SqlDataReader reader = null;
			// The count runs on a separate connection switched to conn's database, not on conn
			// itself.
			SqlConnection sqlconn = Server.CreateAdditionalConnectionStatic();
			sqlconn.Open();
			sqlconn.ChangeDatabase(conn.Database);
			long	   result = -1;
			try
			{
				string sqlCmd = string.Format(@"select count(*) from {0}.{1}", Common.EscapeName(obj.Schema), Common.EscapeName(obj.Name));
				if(left!=null)
				{
					sqlCmd += " where " + Common.EscapeName(column.Name) + ((type==PartitionFunctionTypes.Left)?" > ":" >= ") + " @LeftBoundary ";
				}
				if(right!=null)
				{
					sqlCmd += (left!=null)?" and ":" where ";
					sqlCmd += Common.EscapeName(column.Name) + ((type==PartitionFunctionTypes.Left)?"<=":"<") + " @RightBoundary ";
				}

				SqlCommand cmd = new SqlCommand(sqlCmd, sqlconn);
				// A timeout of 0 lets the count run with no time limit.
				cmd.CommandTimeout = 0;
				if(left!=null)
					cmd.Parameters.AddWithValue("@LeftBoundary", left.Value);
				if(right!=null)
					cmd.Parameters.AddWithValue("@RightBoundary", right.Value);

				// Listeners receive the command before it runs and null after the result is read;
				// the null notice is not in finally, so it is skipped when execution throws.
				if(obj is Table)
				{
					Table t = obj as Table;
					t.OnSqlCmdChanged(cmd);
				}
				else if(obj is View)
				{
					View t = obj as View;
					t.OnSqlCmdChanged(cmd);
				}

				reader = cmd.ExecuteReader();
				if(reader.Read())
				{
					result = Convert.ToInt32(reader[0]);
				}

				if(obj is Table)
				{
					Table t = obj as Table;
					t.OnSqlCmdChanged(null);
				}
				else if(obj is View)
				{
					View t = obj as View;
					t.OnSqlCmdChanged(null);
				}

				reader.Close();
			}
			finally
			{
				if(reader != null && !reader.IsClosed)
					reader.Close();
				sqlconn.Close();
			}
			return result;
		}
		/// <summary>
		/// Cached whole-table row count; -1 means not yet read.
		/// </summary>
		int m_numRecords = -1;
		public Table(Connection connection, int object_id, string name, string owner)
		{
			m_object_id = object_id;
			m_connection = connection;
			m_name = name;
			m_owner = owner;

            m_partitionedObject = new PartitionedObject(this, m_connection, object_id);
		}
		protected void fillColumns()
		{
			m_columns = ColumnCollection.CreateByQuery(m_connection, s_getAllColumnsSQL, s_TableParamName, s_SchemaParamName, m_name, m_owner);
		}

		/// <summary>
		/// The command is passed as sender with null event arguments.
		/// </summary>
		protected void OnSqlCmdChanged(SqlCommand cmd)
		{
			if(SqlCmdChanged!=null)
				SqlCmdChanged(cmd, null);
		}

		public string Owner
		{
			get
			{
				return m_owner;
			}
		}
		public string FullName
		{
			get
			{
				return string.Format("{0}.{1}", Owner, Name);
			}
		}
		public IColumnCollection Columns
		{
			get
			{
				if(m_columns == null)
				{
					fillColumns();
				}
				return m_columns;
			}
		}
		/// <summary>
		/// Always reports horizontal partitioning; the setter ignores its value.
		/// </summary>
		public PartitioningTypes PartitioningType
		{
			get{return PartitioningTypes.Horizontal;}
			set{ }
		}
		/// <summary>
		/// Asking for both FG and PS returns every non-heap index; the two methods below ask for
		/// only one code to split partitioned from unpartitioned indexes.
		/// </summary>
		public IIndexCollection Indexes
		{
			get
			{
				if(m_indexes == null)
				{
					string sql = GetIndexesSQL(m_object_id, "FG", "PS");
					m_indexes = IndexCollection.Load(m_connection, sql);
				}
				return m_indexes;
			}
		}
		public IIndexCollection GetPartitionedIndexes()
		{
			if(m_partitionedIndexes == null)
			{
				string sql = GetIndexesSQL(m_object_id, "PS", "PS");
				m_partitionedIndexes = IndexCollection.Load(m_connection, sql);
			}
			return m_partitionedIndexes;
		}
		public IIndexCollection GetUnpartitionedIndexes()
		{
			if(m_unpartitionedIndexes == null)
			{
				string sql = GetIndexesSQL(m_object_id, "FG", "FG");
				m_unpartitionedIndexes = IndexCollection.Load(m_connection, sql);
			}
			return m_unpartitionedIndexes;
		}
		public virtual string Script
		{
			get
			{
				return "<Not implemented>";
			}
		}
		
		/// <summary>
		/// Linear scan with case-sensitive string comparison, returning the first match or null;
		/// loads Indexes on first use.
		/// </summary>
		public IIndex GetIndex(string indexName)
		{
			foreach(IIndex i in this.Indexes)
			{
				if(i.Name == indexName)
				{
					return i;
				}
			}
			return null;
		}
		///
		/// returns if this is a new table (presumably just added) that hasn't been saved yet, or this object is loaded from the server
		///
		public bool IsNew
		{
			get
			{
				return m_object_id==-1;
			}
		}

		public int GetNumRecords(int partition)
		{
			// if this is a new table (presumably it has just been added,
			//   and hasn't been saved yet), return 0.
			if(IsNew)
				return 0;

			if(m_numRecords !=-1 && partition <= 0)
				return m_numRecords;
			SqlDataReader reader = null;
			m_connection.Open();
			try
			{
				string cmd = "select count(*) num_records from "+Common.EscapeName(this.Schema)+"."+Common.EscapeName(this.Name);
				if (partition > 0)
				{
					cmd = cmd+" where $partition.{0}({1})={2}";
					cmd = string.Format(cmd, Common.EscapeName(this.PartitionScheme.Function.Name),Common.EscapeName(this.PartitionedColumn.Name),s_partitionParamName);
				}
				
				SqlCommand command = new SqlCommand(cmd, m_connection.ConnectionObject);
				if (partition > 0)
					command.Parameters.AddWithValue(s_partitionParamName, partition);

				reader = command.ExecuteReader();
				// count(*) always yields exactly one row, so the result is read without checking
				// Read.
				reader.Read();
				object o = reader["num_records"];
				if (partition > 0)
					return (int)o;
				m_numRecords = (int)o;
				return m_numRecords;
			}
			finally
			{
				if (reader != null)
					reader.Close();
				m_connection.Close();
			}
		}
		/// <summary>
		/// Name and Schema can be changed only on a new table (object id -1); a loaded table
		/// throws.
		/// </summary>
		public string Name
		{
			set
			{
				if(IsNew==false)
					throw new ApplicationException(ERR_NEWONLY);
				m_name=value;
			}
			get
			{
				return m_name;
			}
		}
		public string Schema
		{
			set
			{
				if(IsNew==false)
					throw new ApplicationException(ERR_NEWONLY);
				m_owner=value;
			}
			get
			{
				return m_owner;
			}
		}
		public int ObjectID
		{
			get{return m_object_id;}
		}

		/// <summary>
		/// A GUID-based name keeps the temporary index from colliding with existing ones. The
		/// result is the create script followed by the drop script, each ended by a semicolon and
		/// newline.
		/// </summary>
		private string GetCreateAndDropPartitionScript2(IColumn partitionKey, IPartitionScheme partitionScheme)
		{
			string retval;
			
			string indexName = String.Format("index_{0}",Guid.NewGuid());
			Index index = new Index(m_connection);
			index.Name = indexName;
			index.Schema = this.Schema;
			index.Parent = this;
			index.Columns.Add(partitionKey);
			
			string sql = Index.GetCreateIndexScript2(index, (PartitionScheme)partitionScheme, (Column)partitionKey,false,true);
			retval = sql;
			retval = retval + ";" + System.Environment.NewLine;

			sql = index.GetDropScript2();
			retval += sql;
			retval = retval + ";" + System.Environment.NewLine;

			return retval;
		}
		/// <summary>
		/// Same create-then-drop sequence, but built through the operations collection, and no
		/// separators are added here.
		/// </summary>
		private string GetCreateAndDropPartitionScript(IOperationCollection operations, IColumn partitionKey, IPartitionScheme partitionScheme)
		{
			string retval;
			
			string indexName = String.Format("index_{0}",Guid.NewGuid());
			Index index = new Index(m_connection);
			index.Name = indexName;
			index.Schema = this.Schema;
			index.Parent = this;
			index.Columns.Add(partitionKey);
			
			string sql = Index.GetCreateIndexScript(index, (PartitionScheme)partitionScheme, (Column)partitionKey,false,true,operations);

			retval = sql;


			sql = index.GetDropScript((OperationCollection)operations);

			retval += sql;


			return retval;
		}




		/// <summary>
		/// Create-then-drop of a temporary index on the given column, targeted at a filegroup
		/// instead of a scheme.
		/// </summary>
		private string GetCreateAndDropUnPartitionScript(Column column, IFileGroup fileGroup, IOperationCollection operations)
		{
			string retval;
			
			string indexName = String.Format("index_{0}",Guid.NewGuid());
			Index index = new Index(m_connection);
			index.Name = indexName;
			index.Schema = this.Schema;
			index.Parent = this;
			index.Columns.Add(column);
			
			string sql = Index.GetCreateIndexScript(index, fileGroup,false,true, operations,m_connection );
			retval = sql;

			sql = index.GetDropScript((OperationCollection)operations);
			retval += sql;

			return retval;
		}


		/// <summary>
		/// The page size comes from spt_values in KB. Non-in-row allocation units contribute
		/// used_pages, while in-row units contribute data_pages only for the heap or clustered
		/// index, so the total is table data size in KB. It is 0 when no pages are found and -1
		/// when the table row is missing.
		/// </summary>
		private long getTableSize()
		{
			string sql = 
@"declare @PageSize float 
select @PageSize=v.low/1024.0 from master.dbo.spt_values v where v.number=1 and v.type='E'
SELECT
ISNULL((select @PageSize * SUM(CASE WHEN a.type <> 1 THEN a.used_pages WHEN p.index_id < 2 THEN a.data_pages ELSE 0 END) 
FROM sys.indexes as i
JOIN sys.partitions as p ON p.object_id = i.object_id and p.index_id = i.index_id
JOIN sys.allocation_units as a ON a.container_id = p.partition_id
where i.object_id = tbl.object_id),0.0) AS [DataSpaceUsed]
FROM
sys.tables AS tbl
WHERE (tbl.name = @TableName and SCHEMA_NAME(tbl.schema_id) = @TableSchema)";
            SqlDataReader reader = null;
			m_connection.Open();
			long result = -1;
			try
			{
				SqlCommand cmd = new SqlCommand(sql, m_connection.ConnectionObject);
				cmd.Parameters.AddWithValue(s_TableParamName, Name);
				cmd.Parameters.AddWithValue("@TableSchema", Schema);
				
				reader = cmd.ExecuteReader();
				if(reader.Read())
				{
					result = Convert.ToInt32(reader[0]);
				}
				
				reader.Close();
			}
			finally
			{
				if(reader != null && !reader.IsClosed)
					reader.Close();
				m_connection.Close();
			}
			return result;
		}

		/// <summary>
		/// KB per row: 800 KB over 100 rows gives 8.0. A count of 0 or -1 returns 0.0 instead of
		/// dividing.
		/// </summary>
		private double getTableAvgRowSize()
		{
			long tableSize = getTableSize();
			long count = GetTableRowsCount();
			if (count <= 0)
				return 0.0;
			return (double)tableSize/(double)count;
		}


		/// <summary>
		/// The object id is formatted into the text as an integer.
		/// </summary>
		public static string GetIndexesSQL(int object_id, string dataspaceType1, string dataspaceType2)
		{
			return string.Format(indexesSQL, object_id, dataspaceType1, dataspaceType2);
		}

		/// <summary>
		/// Consumes every remaining row; each needs name, object_id and schema_name columns.
		/// </summary>
		public static void AddTableFromReader(TableCollection tables, SqlDataReader reader)
		{
			while(reader.Read())
			{
				object name= reader["name"];
				object object_id = reader["object_id"];
				object schema_name = reader["schema_name"];
				tables.Add((int)object_id, (string)name, (string)schema_name);
			}
		}

		/// <summary>
		/// Without a clustered index, a temporary index on the key is created on the scheme and
		/// dropped. With one, it must contain a column whose name equals the key's name
		/// (case-sensitive), otherwise an exception is thrown, and it is rebuilt on the scheme. A
		/// null operations collection selects the variants that return plain script text.
		/// </summary>
		internal string GetPartitionScript(IOperationCollection operations, IColumn partitionKey, IPartitionScheme sch)
		{
			string retval = string.Empty;

			IIndex cl = null;
			//Find and store the clustered index
			foreach(IIndex i_f in this.Indexes)
			{
				if(i_f.IsClustered)
				{
					cl = i_f;					
				}
			}

			//if no clustered index
			if (cl == null)
			{
				if (operations != null)
				{
					retval = GetCreateAndDropPartitionScript(operations, partitionKey, sch);
				}
				else
				{
					retval = GetCreateAndDropPartitionScript2(partitionKey, sch);					
				}		
			}
			else
			{
				Column repl = null;
				foreach(Column col in cl.Columns)
				{
					if(col.Name.Equals(partitionKey.Name))
					{
						repl = col;
					}
				}													
				if(repl==null)
				{
					throw new ApplicationException(string.Format("The {0} already contains clustered index that does not include field {1}. This case currently is not supported.",this.Name,partitionKey.Name));
				}					
				else
				{
					if(operations==null)
					{
						retval = Index.GetCreateIndexScript2(cl, (PartitionScheme)sch, (Column)partitionKey, true,true );
					}
					else
					{
						retval  =Index.GetCreateIndexScript(cl, (PartitionScheme)sch, (Column)partitionKey, true,true, operations );
					}																			
				}
			}

			return retval;
		}


		internal string GetPartitionScript2(IColumn partitionKey, IPartitionScheme sch)
		{
			return GetPartitionScript( null,partitionKey, sch);
		}

		/// <summary>
		/// Takes the first clustered index. Without one, a temporary index on PartitionedColumn is
		/// created on the filegroup and dropped; with one, it must already be partitioned or an
		/// exception is thrown, and it is rebuilt on the filegroup.
		/// </summary>
		internal string GetUnpartitionScript(IOperationCollection operations, IFileGroup fileGroup)
		{
			string retval = string.Empty;

			IIndex cl = null;
			//Find and store first Cl
			foreach(Index i_f in this.Indexes)
			{
				if(i_f.IsClustered)
				{
					cl = i_f;
					break;
				}
			}

			{
				// if there is no CL index on the partitioned table, 
				// then create a temp index on the partitioned field
				if (cl == null)
				{			
					IColumn column = null;

					column = this.PartitionedColumn;			
					retval = GetCreateAndDropUnPartitionScript((Column)column,fileGroup, operations);
					
				}
				else
				{
					
					// if CL found, merge the partitioned tbale using this index
					if (!cl.IsPartitioned)
					{
						throw new ApplicationException("The table is not partitioned.");
					}
					Index index = (Index)cl;
					
					string sql = Index.GetCreateIndexScript(index, fileGroup, true,true, operations,m_connection);
					
					retval += sql;
				}
			}
			return retval;
		}

		/// <summary>
		/// Rows in range times average KB per row: 1,000 rows at 0.5 KB gives 500. The average is
		/// taken over the whole table.
		/// </summary>
		internal double GetPartTableSize(PartitionFunctionTypes type, IColumn column, Boundary b1, Boundary b2)
		{
			long recCount = GetObjectRowsCount(m_connection, this, type, column, b1,b2);
			double rowSize = getTableAvgRowSize();
			return recCount*rowSize;
		}
		
		/// <summary>
		/// With no bounds, the function type and column are not used and a plain count(*) results.
		/// </summary>
		internal long GetTableRowsCount()
		{
			return GetObjectRowsCount(m_connection, this, PartitionFunctionTypes.Left,
				null, null, null);
		}
		/// <summary>
		/// Returns null when no table has that id; the integer id is formatted into the SQL text.
		/// </summary>
		internal static ITable LoadFromID(Connection connection, int object_id)
		{
			ITable retval = null;
			connection.Open();
			SqlDataReader reader = null;
			try
			{
				string sql = string.Format(@"select t.object_id, t.name, s.name as schema_name from sys.tables t
inner join sys.schemas s on s.schema_id=t.schema_id
where t.object_id={0}", object_id);
				SqlCommand cmd = new SqlCommand(sql, connection.ConnectionObject);
				reader = cmd.ExecuteReader();
				if(reader.Read())
				{
					object name= reader["name"];
					object obj_id = reader["object_id"];
					object schema_name = reader["schema_name"];
					retval = new Table(connection, object_id, name.ToString(), schema_name.ToString() );
				}
			}
			finally
			{
				if(reader!=null)
					reader.Close();
				connection.Close();
			}
			return retval;
		}

		/// <summary>
		/// Not cached: every read runs the query again.
		/// </summary>
		public IDataspace Dataspace
		{
			get
			{
				SqlDataReader reader = null;
				IDataspace ds = null;
				m_connection.Open();
				try
				{
					SqlCommand cmd = new SqlCommand(s_getDataspacesSQL, m_connection.ConnectionObject);
					cmd.Parameters.AddWithValue(s_objectIDParamName, ObjectID);
					reader = cmd.ExecuteReader();
					ds = Quest.DBAdmin.MsSql.TablePartitioning.PL.Dataspace.LoadFromReader(m_connection, reader);
				}
				finally
				{
					if(reader!= null)
						reader.Close();
					m_connection.Close();
				}
				return ds;
			}
		}
		/// <summary>
		/// True only when the heap or clustered index sits on a partition scheme, since Partitions
		/// queries just that case; the setter throws for loaded tables.
		/// </summary>
		public bool IsPartitioned
		{
			get
			{
				return this.Partitions.Count > 0;
			}
			set
			{
				if(IsNew==false)
					throw new ApplicationException(ERR_NEWONLY);				
			}
		}
		/// <summary>
		/// The partitioning column is the one whose index_columns row has partition_ordinal&gt;0.
		/// It is queried only when the table is partitioned; otherwise the cached or assigned
		/// value, possibly null, is returned.
		/// </summary>
		public IColumn PartitionedColumn
		{
			get
			{
				if(m_partitionedColumn == null && IsPartitioned)
				{
					string getColumnSql = string.Format(@"select c.name as column_name
	, c.max_length, c.precision, c.scale
	, (select name from sys.types where
			user_type_id=c.user_type_id) 
					as user_type_name
	, (select user_type_id from sys.types where
			user_type_id=c.user_type_id) 
					as user_type_id
	, (select name from sys.types where
			system_type_id=c.system_type_id and user_type_id=system_type_id) 
					as system_type_name
	, (select system_type_id from sys.types where
			system_type_id=c.system_type_id and user_type_id=system_type_id) 
					as system_type_id
	, CAST(ISNULL(ic.index_column_id, 0) AS bit) AS [InPrimaryKey]		
	, CAST(ISNULL(ic.is_descending_key, 0) AS bit) AS [IsDescending]
	, ISNULL(c.collation_name, N'') AS collation_name
		from sys.columns c, sys.tables t, sys.index_columns ic
where c.object_id=t.object_id
	and ic.object_id=t.object_id
	and c.column_id=ic.column_id
	and t.object_id={0}
	and ic.partition_ordinal>0", m_object_id);
					m_partitionedColumn = Column.Load(m_connection, getColumnSql);
				}
				return m_partitionedColumn;
			}
			internal set
			{
				m_partitionedColumn = value;
			}
		}
		/// <summary>
		/// One entry per partition of the heap or clustered index on a scheme, in partition_number
		/// order; an unpartitioned table yields an empty collection.
		/// </summary>
		public IPartitionCollection Partitions
		{
			get
			{
				if(m_partitions == null)
				{
	string sql = string.Format(@"select i.data_space_id 
	, p.partition_id
	, p.partition_number
	, p.rows 
from sys.tables t, sys.indexes i
		, sys.partitions p
		, sys.data_spaces ds
where t.object_id = i.object_id 
	and p.object_id=i.object_id
	and p.index_id=i.index_id
    and ds.data_space_id=i.data_space_id
    and ds.type='PS'		
	and i.index_id<2
	and t.object_id={0}
	order by p.partition_number", m_object_id);
						m_partitions = PartitionCollection.Load(m_connection, sql);
				}
				return m_partitions;

			}
		}
		/// <summary>
		/// An assigned scheme overrides the queried one until Refresh clears it.
		/// </summary>
		public IPartitionScheme PartitionScheme
		{
			get
			{
				if(	m_partitionScheme == null)
				{
					string sql = string.Format(@"select ps.name, ps.function_id, ps.data_space_id
	from sys.tables t, sys.indexes i
		, sys.partition_schemes ps
	where t.object_id = i.object_id 
		and ps.data_space_id=i.data_space_id
		and i.index_id<2
		and t.object_id={0}", m_object_id);
					m_partitionScheme = Quest.DBAdmin.MsSql.TablePartitioning.PL.PartitionScheme.Load(m_connection, sql);
				}
				return m_partitionScheme;
			}
			set
			{
				m_partitionScheme = value;
			}
		}

        public IPartitionedObjectCollection AlignedObjects
        {
            get { return m_partitionedObject.AlignedObjects; }
        }

        /// <summary>
        /// Clears every lazily loaded value and the cached row count so the next access queries
        /// again; name, schema, object id and aligned objects are kept.
        /// </summary>
        public void Refresh()
		{
			m_partitions = null;
			m_partitionScheme = null;
			m_columns = null;
			m_partitionedColumn = null;
			m_indexes = null;
			m_partitionedIndexes = null;
			m_unpartitionedIndexes = null;
			m_numRecords = -1;
		}

		/// <summary>
		/// Raised by GetObjectRowsCount around each count query, with the SqlCommand as sender.
		/// </summary>
		public event EventHandler SqlCmdChanged;
	}
}
