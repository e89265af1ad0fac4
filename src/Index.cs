/*
 * Models one SQL Server index on a table or view and produces the T-SQL that creates, moves or
 * drops it. The one-argument constructor builds a new index with object id -1, whose properties
 * can be changed; the long constructor wraps an existing one, and most of its setters throw.
 * Columns, included columns, parent, partitions, partition scheme and partitioned column come from
 * catalog views on first access and stay cached until Refresh. Each query opens and closes the
 * shared connection. The static builders share GetCommonCreateScriptPart, add an ON clause for a
 * filegroup or partition scheme, can record the statement as an operation, and append the batch
 * separator.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
    public class Index : IIndex
    {
        protected Connection m_connection;
        /// <summary>
        /// -1 marks a new index; IsNew and every catalog query key on this value.
        /// </summary>
        protected int m_object_id;
        protected int m_index_id;
        protected string m_name;
        protected bool m_enabled;
        protected string m_dataSpaceName;
        protected bool m_isClustered;
        protected bool m_isPartitioned;
        protected bool m_isUnique;
        protected string m_tableName;
        protected ColumnCollection m_columns;
        protected ColumnCollection m_includedColumns;
        protected bool m_isNew;
        protected bool m_isPad;
        protected bool m_ignoreDuplicate;
        protected bool m_noRecompute;
        protected int m_fillFactor;
        protected string m_schema;
        protected IIndexedObject m_parent;
        protected PartitionedObject m_partitionedObject;
        protected IndexTypes m_indexType;

        private const string ERR_NEWONLY = "Properties can be set only to the new index.";

        /// <summary>
        /// Four placeholders: {0} object id, {1} and {2} index id, and {3} 0 for key columns or 1
        /// for included columns. Length comes back in characters: -1 is replaced by the system
        /// type's own max_length, and nchar and nvarchar byte lengths are halved. InPrimaryKey is
        /// set only when the index id in {2} is the primary key, because that id filters the ic2
        /// join. Ordering by key_ordinal fixes the key order of the generated CREATE INDEX.
        /// </summary>
        private const string columnsQuery = @"select
	c.name
  , ISNULL(c.collation_name, N'') as [Collation]
	, ut.name as Datatype
	, ut.user_type_id
	, st.system_type_id
	, st.name as Systemtype
    , CAST (CASE WHEN c.max_length = -1 
      THEN (select max_length from sys.types where is_user_defined = 0 and system_type_id = user_type_id and system_type_id = c.system_type_id)
      WHEN st.name IN (N'nchar', N'nvarchar') THEN c.max_length/2 ELSE c.max_length END AS int) AS [Length]
	, CAST(ISNULL(ic2.index_column_id, 0) AS bit) AS [InPrimaryKey]
	, ic.key_ordinal
	, ic.is_descending_key as [IsDescending]
    , c.precision
    , c.scale
	from 
		 sys.index_columns ic
		inner join sys.objects t on t.object_id={0} and ic.object_id=t.object_id 
		inner join sys.columns c on c.object_id=t.object_id and c.column_id=ic.column_id
		inner join sys.indexes i on i.object_id=t.object_id and ic.index_id=i.index_id and i.index_id={1}
		inner join sys.types ut on ut.user_type_id=c.user_type_id		
		left outer join sys.types st on st.user_type_id=c.system_type_id and st.user_type_id=st.system_type_id
		LEFT OUTER JOIN sys.indexes AS ik ON ik.object_id = c.object_id  
				and 1=ik.is_primary_key 
		LEFT OUTER JOIN sys.index_columns AS ic2 ON ic2.index_id = ik.index_id and ik.index_id={2}
			and ic2.column_id = c.column_id and ic2.object_id = c.object_id   
			and 0 = ic2.is_included_column
    where
		ic.is_included_column={3}
	order by ic.key_ordinal";

        /// <summary>
        /// Builds a new, unsaved index: ids of -1 make IsNew true, so every guarded setter works.
        /// Defaults are an enabled, nonclustered, non-unique B-tree with fill factor 0, which keeps
        /// FILLFACTOR out of the script.
        /// </summary>
        public Index(Connection connection)
        {
            m_connection = connection;
            m_object_id = -1;
            m_index_id = -1;
            m_name = string.Empty;
            m_isClustered = false;
            m_isPartitioned = false;
            m_dataSpaceName = string.Empty;
            m_enabled = true;
            m_tableName = string.Empty;
            m_schema = string.Empty;
            m_isUnique = false;
            m_isPad = false;
            m_ignoreDuplicate = false;
            m_noRecompute = false;
            m_fillFactor = 0;
            m_indexType = IndexTypes.BTree;
            m_partitionedObject = new PartitionedObject(this, m_connection, m_object_id);
        }

        /// <summary>
        /// Wraps an existing index from catalog values. With a real object id IsNew is false, so
        /// guarded setters throw from then on; NoRecompute always starts false.
        /// </summary>
        public Index(Connection connection, int object_id, int index_id, string name, string schema, bool isClustered, bool isPartitioned, string dataspaceName, bool enabled, string tableName, bool isUnique, bool isPad, bool ignoreDuplicate, int fillFactor, IndexTypes indexType)
        {
            this.m_connection = connection;
            this.m_object_id = object_id;
            this.m_index_id = index_id;
            this.m_name = name;
            this.m_schema = schema;
            this.m_isClustered = isClustered;
            this.m_isPartitioned = isPartitioned;
            this.m_isUnique = isUnique;
            this.m_dataSpaceName = dataspaceName;
            this.m_enabled = enabled;
            this.m_tableName = tableName;
            this.m_partitionedObject = new PartitionedObject(this, m_connection, object_id);
            this.m_indexType = indexType;
            this.m_noRecompute = false;
            this.m_isPad = isPad;
            this.m_ignoreDuplicate = ignoreDuplicate;
            this.m_fillFactor = fillFactor;
        }

        

        #region IIndex Members

        public bool IsNew
        {
            get
            {
                // Newness depends only on the object id, so the long constructor given -1 also
                // yields a new index.
                return (this.m_object_id == -1);
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                if (!IsNew) throw new ApplicationException(ERR_NEWONLY);
                m_name = value;
            }
        }

        public string FullName
        {
            get
            {
                // Schema dbo, parent Orders and name IX_Date give "dbo.Orders.IX_Date", and a
                // missing parent gives "dbo..IX_Date". The parts are not bracketed, and reading
                // Parent may query the catalog.
                string objectName = Parent == null ? string.Empty : Parent.Name;
                return string.Format("{0}.{1}.{2}", Schema, objectName, Name);
            }
        }

        public bool Enabled
        {
            get
            {
                return m_enabled;
            }
            set
            {
                if (!IsNew) throw new ApplicationException(ERR_NEWONLY);
                m_enabled = value;
            }
        }

        public string DataspaceName
        {
            get
            {
                return m_dataSpaceName;
            }
            set
            {
                if (!IsNew) throw new ApplicationException(ERR_NEWONLY);
                m_dataSpaceName = value;
            }
        }

        public bool IsUnique
        {
            get
            {
                return this.m_isUnique;
            }
            set
            {
                this.m_isUnique = value;
            }
        }

        public bool IsClustered
        {
            get
            {
                return m_isClustered;
            }
            set
            {
                if (!IsNew) throw new ApplicationException(ERR_NEWONLY);
                m_isClustered = value;
            }
        }

        public IColumnCollection Columns
        {
            get
            {
                // Loaded once with is_included_column = 0; the setter can replace the cached
                // collection and Refresh drops it.
                if (m_columns == null)
                {
                    var sqlCommand = String.Format(columnsQuery, m_object_id, m_index_id, m_index_id, 0);
                    m_columns = ColumnCollection.CreateByQuery(m_connection, sqlCommand);
                }
                return m_columns;
            }
            set
            {
                // The cast accepts only a ColumnCollection; any other IColumnCollection throws
                // InvalidCastException here.
                m_columns = (ColumnCollection)value;
            }
        }

        public IColumnCollection IncludedColumns
        {
            get
            {
                if (m_includedColumns == null)
                {
                    // Same template with 1 in the last slot, so only INCLUDE columns come back,
                    // cached in their own field.
                    var sqlCommand = String.Format(columnsQuery, m_object_id, m_index_id, m_index_id, 1);
                    m_includedColumns = ColumnCollection.CreateByQuery(m_connection, sqlCommand);
                }
                return m_includedColumns;
            }
            set
            {
                m_includedColumns = (ColumnCollection)value;
            }
        }

        public bool IsPad
        {
            get
            {
                return m_isPad;
            }
            set
            {
                if (!IsNew) throw new ApplicationException(ERR_NEWONLY);
                this.m_isPad = value;
            }
        }

        public bool IgnoreDuplicate
        {
            get
            {
                return this.m_ignoreDuplicate;
            }
            set
            {
                if (!IsNew) throw new ApplicationException(ERR_NEWONLY);
                this.m_ignoreDuplicate = value;
            }
        }

        public bool NoRecompute
        {
            get
            {
                return m_noRecompute;
            }
            set
            {
                if (!IsNew) throw new ApplicationException(ERR_NEWONLY);
                this.m_noRecompute = value;
            }
        }

        public IIndexedObject Parent
        {
            get
            {
                // A cached or assigned parent is returned first. A new index without one gets null
                // rather than a query, since its object id of -1 identifies no object.
                if (m_parent != null) return m_parent;
                if (IsNew) return null;
                SqlDataReader reader = null;
                string sqlCommand = string.Format(@"select o.name, o.type, s.name as schema_name from sys.objects o, sys.schemas s 
where object_id={0}
and s.schema_id=o.schema_id", m_object_id);

                m_connection.Open();
                try
                {
                    // A command on a connection with an open local transaction must carry that
                    // transaction, or ADO.NET refuses to run it, so the current one is passed when
                    // present.
                    SqlCommand cmd = new SqlCommand(sqlCommand, m_connection.ConnectionObject, m_connection.CurrentTransaction != null ? m_connection.CurrentTransaction.TransactionObject : null);
                    reader = cmd.ExecuteReader();
                    if(!reader.Read())
                    {
                        throw new ApplicationException(string.Format("No such object in database, object_id is {0}", m_object_id));
                    }
                    // sys.objects.type is a padded two-character code, hence TrimEnd. U builds a
                    // Table, V builds a View, and any other type throws.
                    string typeStr = reader["type"].ToString().TrimEnd();
                    if (typeStr == "U")
                    {
                        Table table = new Table(m_connection, m_object_id, (string)reader["name"], (string)reader["schema_name"]);
                        m_parent = table;
                    }
                    else if (typeStr == "V")
                    {
                        View view = new View(m_connection, m_object_id, (string)reader["name"], (string)reader["schema_name"]);
                        m_parent = view;
                    }
                    else
                    {
                        throw new ApplicationException("Unexpected index parent type");
                    }
                }
                finally
                {
                    if (reader != null) reader.Close();
                    m_connection.Close();
                }
                return m_parent;
            }
            set
            {
                if (!IsNew) throw new ApplicationException(ERR_NEWONLY);
                m_parent = value;
            }
        }

        public int FillFactor
        {
            get
            {
                return m_fillFactor;
            }
            set
            {
                if (!IsNew) throw new ApplicationException(ERR_NEWONLY);
                this.m_fillFactor = value;
            }
        }

        public IndexTypes IndexType
        {
            get
            {
                return m_indexType;
            }
            set
            {
                if (!IsNew) throw new ApplicationException(ERR_NEWONLY);
                this.m_indexType = value;
            }
        }

        public string Schema
        {
            get
            {
                return this.m_schema;
            }
            set
            {
                if (!IsNew) throw new ApplicationException(ERR_NEWONLY);
                this.m_schema = value;
            }
        }

        #endregion

        #region IObjectId Members

        public int ObjectID
        {
            get { return m_object_id; }
        }

        #endregion

        #region Index creation script preparation
        /// <summary>
        /// Builds the CREATE text without its ON clause, such as "CREATE UNIQUE NONCLUSTERED INDEX
        /// [IX] ON schema.parent([Date] ASC,[Id] DESC)", then optional INCLUDE and WITH parts. The
        /// clustered choice comes from the argument, not the index. Reading Columns,
        /// IncludedColumns and Parent may query the database.
        /// </summary>
        private static string GetCommonCreateScriptPart(IIndex index, bool DropExisting, bool isClustered)
        {
            string query = @"CREATE {0} {1} INDEX {2}
ON {3}({4})";
            string uniqueClause = (index.IsUnique ? "UNIQUE" : string.Empty);
            string clusteredClause = isClustered ? "CLUSTERED" : "NONCLUSTERED";
            // Key and index names are bracketed with each ] doubled, so a]b becomes [a]]b].
            string indexName = string.Format("[{0}]", index.Name.Replace("]", "]]"));
            string objectName = string.Format("{0}.{1}", Common.EscapeName(index.Schema), Common.EscapeName(index.Parent.Name));
            string columnsDef = string.Empty;
            foreach (IColumn column in index.Columns)
            {
                columnsDef += "[" + column.Name.Replace("]", "]]") + "]";
                if (column.IsDescending)
                {
                    columnsDef += " DESC";
                }
                else
                {
                    columnsDef += " ASC";
                }
                columnsDef += ",";
            }
            // Drops the trailing comma by position, which needs at least one key column; with
            // none, Remove gets a start of -1 and throws ArgumentOutOfRangeException.
            columnsDef = columnsDef.Remove(columnsDef.Length - 1, 1);
            query = string.Format(query, uniqueClause, clusteredClause, indexName, objectName, columnsDef);
            if (index.IncludedColumns.Count > 0)
            {
                query += " INCLUDE(";
                for (int i = 0; i < index.IncludedColumns.Count; i++)
                {
                    if (i != 0) query += ", ";
                    IColumn column = (IColumn)index.IncludedColumns[i];
                    string columnName = Common.EscapeName(column.Name);
                    query += columnName;
                }
                query += ")";
            }
            // Each option adds a leading comma, and Substring(1) strips only the first. With IsPad
            // and fill factor 80 the text is ", PAD_INDEX, FILLFACTOR=80 ", so the script ends in
            // "WITH PAD_INDEX, FILLFACTOR=80 ". A fill factor of 0 leaves that option out.
            string WITH = string.Empty;
            if (index.IsPad)
            {
                WITH += ", PAD_INDEX";
            }
            if (index.FillFactor != 0)
            {
                WITH += ", FILLFACTOR=" + index.FillFactor + " ";
            }
            if (index.IgnoreDuplicate)
            {
                WITH += ", IGNORE_DUP_KEY";
            }
            if (DropExisting)
            {
                WITH += ", DROP_EXISTING";
            }
            if (index.NoRecompute)
            {
                WITH += ", STATISTICS_NORECOMPUTE";
            }
            if (WITH != string.Empty)
            {
                query += "\r\nWITH" + WITH.Substring(1, WITH.Length - 1);
            }
            return query;
        }

        /// <summary>
        /// Sums used_pages minus data_pages over the index's partitions where the allocation unit
        /// type is 1, then multiplies by 8192/1024, which is eight per page: 100 pages give 800.
        /// The object is found by the parent's FullName through object_id, and the index by Name.
        /// </summary>
        private long getIndexSize()
        {
            var getIndexSizeQuery = @"declare @reservedpages bigint
select @reservedpages = sum(a.used_pages-a.data_pages)
from sys.partitions p inner join sys.allocation_units a
on p.partition_id = a.container_id and p.object_id = object_id(@TableName)
and p.index_id = (select index_id from sys.indexes where object_id = p.object_id and name = @IndexName)
where a.type = 1 
select (@reservedpages* 8192 / 1024.) as reserved";
            SqlDataReader reader = null;
            m_connection.Open();
            long size = -1;
            try
            {
                ITable table = null;
                IView view = null;
                // Parent is expected to be a Table or a View, as the Parent getter builds them;
                // anything that is not an ITable is read as an IView.
                if(Parent is ITable)
                {
                    table = Parent as ITable;
                }
                else
                {
                    view = Parent as IView;
                }
                SqlCommand cmd = new SqlCommand(getIndexSizeQuery, m_connection.ConnectionObject, m_connection.CurrentTransaction != null ? m_connection.CurrentTransaction.TransactionObject : null);
                cmd.Parameters.AddWithValue("@TableName", table != null ? table.FullName : view.FullName);
                cmd.Parameters.AddWithValue("@IndexName", Name);
                reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    size = Convert.ToInt64(reader[0]);
                }
                reader.Close();


            }
            finally
            {
                if (reader != null && !reader.IsClosed) reader.Close();
                m_connection.Close();
            }
            return size;
        }

        /// <summary>
        /// Divides getIndexSize by the parent's row count, so 800 over 200 rows gives 4.0. A row
        /// count of zero or less returns 0 instead of dividing.
        /// </summary>
        private double getIndexAvgRowSize()
        {
            Table table = Parent as Table;
            View view = Parent as View;
            long indexSize = getIndexSize();
            long rowCount = table != null ? table.GetTableRowsCount() : view.GetViewRowsCount();
            if (rowCount <= 0) return 0;
            return (double)indexSize / (double)rowCount;
        }

        /// <summary>
        /// Appends the filegroup as a bracketed ON target, for example "ON [FG1]", and adds no
        /// batch separator.
        /// </summary>
        internal static string GetCreateIndexScript2(IIndex clusteredIndex, IFileGroup fileGroup, bool dropExisting, bool isClusrtered)
        {
            string query = GetCommonCreateScriptPart(clusteredIndex, dropExisting, isClusrtered);
            string fileGroupName = "[" + fileGroup.Name.Replace("]", "]]") + "]";
            query += "\r\nON " + fileGroupName;
            return query;
        }


        /// <summary>
        /// With an operation collection, the statement is recorded without the separator; the
        /// returned string always ends with Common.STR_GO.
        /// </summary>
        internal static string GetCreateIndexScript(IIndex clusteredIndex, IFileGroup fileGroup, bool dropExisting, bool isClusrtered, IOperationCollection operations, Connection connection)
        {
            string query = GetCreateIndexScript2(clusteredIndex, fileGroup, dropExisting, isClusrtered);

            if (operations != null)
            {
                FileGroupCollection fileGroups = new FileGroupCollection(connection);
                fileGroups.Add(fileGroup.Name);
                operations.Add(null, OperationTypes.CreateIndex, query, null);
            }
            query += Common.STR_GO;
            return query;
        }

        /// <summary>
        /// Gives the same text as the three-argument filegroup overload.
        /// </summary>
        internal static string GetCreateIndexScript2(IIndex clusteredIndex, IFileGroup fileGroup, bool dropExisting, bool isClusrtered, Connection connection)
        {
            string query = GetCreateIndexScript2(clusteredIndex, fileGroup, dropExisting, isClusrtered);
            return query;
        }

        /// <summary>
        /// Partition-scheme counterpart of the filegroup builder: records the statement when
        /// operations is not null and returns it with Common.STR_GO appended.
        /// </summary>
        internal static string GetCreateIndexScript(IIndex clusteredIndex, PartitionScheme scheme, Column partitionedColumn, bool dropExisting, bool isClustered, IOperationCollection operations)
        {
            string query = GetCreateIndexScript2(clusteredIndex, scheme, partitionedColumn, dropExisting, isClustered);
            if (operations != null)
            {
                operations.Add(null, OperationTypes.CreateIndex, query);
            }
            query += Common.STR_GO;
            return query;
        }

        /// <summary>
        /// Places the index on a partition scheme keyed by one column, as ON Scheme(Column), with
        /// both names passed through Common.EscapeName.
        /// </summary>
        internal static string GetCreateIndexScript2(IIndex clusteredIndex, PartitionScheme scheme, Column partitionedColumn, bool dropExisting, bool isClustered)
        {
            string query = GetCommonCreateScriptPart(clusteredIndex, dropExisting, isClustered);
            string schemaName = Common.EscapeName(scheme.Name);
            string partitionScheme = string.Format("{0}({1})", schemaName, Common.EscapeName(partitionedColumn.Name));
            query += "\r\nON " + partitionScheme;
            return query;
        }


        /// <summary>
        /// Schema dbo, parent Orders and index IX_Date give "DROP INDEX [IX_Date] ON
        /// [dbo].[Orders]"; reading Parent may query the catalog.
        /// </summary>
        internal string GetDropScript2()
        {
            string objectName = string.Format("[{0}].[{1}]", Schema.Replace("]", "]]"), Parent.Name.Replace("]", "]]"));
            string result = string.Format("DROP INDEX [{0}] ON {1}", Name.Replace("]", "]]"), objectName);
            return result;
        }

        /// <summary>
        /// Same convention as the create builders: the recorded operation lacks Common.STR_GO, and
        /// the returned text has it.
        /// </summary>
        internal string GetDropScript(OperationCollection operations)
        {
            string query = GetDropScript2();
            if (operations != null)
            {
                operations.Add(null, OperationTypes.DropIndex, query);
            }
            query += Common.STR_GO;
            return query;
        }

        /// <summary>
        /// A new index gets a plain CREATE. An existing one is scripted with DROP_EXISTING, so the
        /// same name is rebuilt onto the partition scheme in one statement. Clustering follows this
        /// index's own flag.
        /// </summary>
        internal string GetScriptInt(IOperationCollection operations, PartitionScheme scheme, Column partitionedColumn)
        {
            string query = string.Empty;
            if (IsNew)
            {
                query = GetCreateIndexScript(this, scheme, partitionedColumn, false, m_isClustered, operations);
            }
            else
            {
                query = GetCreateIndexScript(this, scheme, partitionedColumn, true, m_isClustered, operations);
            }
            return query;
        }

        /// <summary>
        /// Estimates the index space held by rows between two boundaries: the row count from
        /// Table.GetObjectRowsCount times getIndexAvgRowSize, so 50 rows at 4.0 give 200. Each call
        /// queries the index size again.
        /// </summary>
        internal double GetPartIndexSize(PartitionFunctionTypes type, IColumn column, Boundary b1, Boundary b2)
        {
            Table table = Parent as Table;
            View view = Parent as View;
            long rowCount = table != null ? Table.GetObjectRowsCount(m_connection, table, type, column, b1, b2) : Table.GetObjectRowsCount(m_connection, view, type, column, b1, b2);
            double result = rowCount * getIndexAvgRowSize();
            return result;
        }

        #endregion




        #region IIndex Members


        /// <summary>
        /// Not cached: each read queries the index's data space and, through a left join, its
        /// partition scheme, whose function_id is null for a plain filegroup. The reader goes to
        /// Dataspace.LoadFromReader and is closed in finally only after that call returns.
        /// </summary>
        public IDataspace Dataspace
        {
            get 
            {
                SqlDataReader reader = null;
                m_connection.Open();
                try
                {
                    SqlCommand cmd = new SqlCommand(string.Format(@"select ds.data_space_id, ds.name, ds.type, ps.function_id from sys.indexes as i
inner join sys.data_spaces as ds on ds.data_space_id=i.data_space_id
left outer join sys.partition_schemes as ps on ps.data_space_id=i.data_space_id
where i.object_id={0} and i.index_id={1}", m_object_id, m_index_id), m_connection.ConnectionObject);
                    reader = cmd.ExecuteReader();
                    return PL.Dataspace.LoadFromReader(m_connection, reader);
                }
                finally
                {
                    if (reader != null) reader.Close();
                    m_connection.Close();
                }
            }
 
        }

        #endregion

        #region IPartitionedObject Members

        public bool IsPartitioned
        {
            get
            {
                // True when the Partitions query found at least one row, which happens only for an
                // index stored on a data space of type PS.
                return this.Partitions.Count > 0;
            }
            set
            {
                if (!IsNew) throw new ApplicationException(ERR_NEWONLY);
                this.m_isPartitioned = value;
            }
        }

        public IColumn PartitionedColumn
        {
            get
            {
                // Queried only for a partitioned index; otherwise null is returned and the check
                // repeats on every read. The query picks the column with partition_ordinal above
                // zero and aliases its fields to the names Column.Load reads, leaving max_length
                // in bytes for Load to halve.
                if ((m_partitionedColumn == null) && (IsPartitioned))
                {
                    string query = string.Format(@"select c.name as column_name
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
			from sys.columns c, sys.index_columns ic, sys.indexes i
	where c.object_id=i.object_id
		and ic.object_id=i.object_id
		and c.column_id=ic.column_id
		and i.index_id={0}
		and ic.index_id=i.index_id
		and i.object_id={1}
		and ic.partition_ordinal>0", m_index_id, m_object_id);
                    m_partitionedColumn = Column.Load(m_connection, query);
                }
                return m_partitionedColumn;
            }
        }

        public IPartitionCollection Partitions
        {
            get
            {
                // One row per partition of this index with its row count, ordered by
                // partition_number; an index not on a partition scheme yields no rows.
                if (m_partitions == null)
                {
                    string query = string.Format(@"select i.data_space_id 
	, p.partition_id
	, p.partition_number
	, p.rows 
from sys.indexes i
		, sys.partitions p
		, sys.data_spaces ds
where p.object_id=i.object_id
	and p.index_id=i.index_id
    and ds.data_space_id=i.data_space_id
    and ds.type='PS'		
	and i.index_id={0}
	and i.object_id={1}
	order by p.partition_number", m_index_id, m_object_id);
                    m_partitions = PartitionCollection.Load(m_connection, query);
                }
                return m_partitions;
            }
        }

        IPartitionCollection m_partitions;

        #endregion

        #region IPartitionedObject Members

        public IPartitionScheme PartitionScheme
        {
            get
            {
                // Loaded once from the scheme whose data space holds the index, then kept until
                // the setter replaces it or Refresh clears it.
                if(m_partitionScheme == null)
                {
                    string query = string.Format(@"select ps.name, ps.function_id, ps.data_space_id
	from sys.indexes i
		, sys.partition_schemes ps
	where	ps.data_space_id=i.data_space_id
		and i.index_id={0}
		and i.object_id={1}", m_index_id, m_object_id);
                    m_partitionScheme = PL.PartitionScheme.Load(m_connection, query);
                }
                return m_partitionScheme;
            }
            set
            {
                m_partitionScheme = value;
            }
        }
        IPartitionScheme m_partitionScheme;
        IColumn m_partitionedColumn;

        #endregion

        #region IPartitionedObject Members


        public IPartitionedObjectCollection AlignedObjects
        {
            get
            {
                // Delegates to the PartitionedObject made in the constructor from this index and
                // its object id.
                return m_partitionedObject.AlignedObjects;
            }
        }

        #endregion

        #region IObject Members

        
        /// <summary>
        /// Clears the cached columns, partitions, scheme and partitioned column so the next read
        /// queries again. A new index keeps its parent, because the caller assigned it and an
        /// object id of -1 cannot be looked up.
        /// </summary>
        public void Refresh()
        {
            m_columns = null;
            m_partitions = null;
            m_partitionScheme = null;
            m_partitionedColumn = null;
            if (!IsNew)
            {
                m_parent = null;
            }
        }

        #endregion
    }
}
