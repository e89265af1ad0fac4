/*
 * Represents a SQL Server view by its object id, name and schema, and loads its metadata only when
 * first needed. The three index lists share one query template that filters on data space type,
 * and the columns come from a query bound to the view and schema names. Refresh clears these
 * caches. PartitionedView adds the member tables found through sys.sql_dependencies, a generated
 * CREATE VIEW with UNION ALL, and conversion into a table partitioned by value ranges.
 */
using System;
using System.Data.SqlClient;
using System.Collections;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
    public class View : IView
    {
        #region Constant definitions

        private const string s_ViewParamName = "@ViewName";
        private const string s_SchemaParamName = "@SchemaName";

        /// <summary>
        /// {0} is the object id. {1} and {2} are data space types from sys.data_spaces, where 'FG'
        /// is a filegroup and 'PS' is a partition scheme: passing the same type twice keeps only
        /// that type, while 'FG' with 'PS' keeps both. index_id &gt; 0 leaves out the heap.
        /// </summary>
        private const string indexesSQL = @"
select i.object_id
        , i.index_id
		, s.name as schema_name
        , i.name
		, cast((case when i.is_unique=1 then 1 else 0 end) as bit) as is_unique
		, cast((case when i.is_padded=1 then 1 else 0 end) as bit) as is_padded
		, cast((case when i.ignore_dup_key=1 then 1 else 0 end) as bit) as ignore_dup_key
		, i.fill_factor
		, v.name as table_name
		, cast((case when i.index_id=1 then 1 else 0 end) as bit) as is_clustered 
		, cast((case when ds.type='PS' then 1 else 0 end) as bit) as is_partitioned
		, ds.name dataspace_name
		, i.is_disabled
        , i.type as index_type
	from sys.indexes i, sys.data_spaces ds, sys.views v,
			sys.schemas s 
	where i.object_id={0}
	    and i.index_id>0
		and v.object_id=i.object_id
		and s.schema_id=v.schema_id
		and ds.data_space_id=i.data_space_id
		and (ds.type='{1}' or ds.type='{2}')";

        #endregion

        private Connection m_connection;
        private int m_object_id;
        private string m_name;
        private string m_schema;
        private IndexCollection m_indexes;
        private IndexCollection m_partitionedIndexes;
        private IndexCollection m_unpartitionedIndexes;
        private ColumnCollection m_columns;
        private static string s_columnsSQL;

        static View()
        {
            // The column query is bound to the view name and schema. nchar and nvarchar lengths
            // are halved because max_length counts bytes. A max_length of -1 is replaced with the
            // base system type's max_length.
            s_columnsSQL = String.Format(
@"SELECT 
CAST(ISNULL(cik.index_column_id, 0) AS bit) AS [InPrimaryKey], 
CAST(ISNULL(cik.is_descending_key, 0) AS bit) AS [IsDescending], 
CAST(ISNULL((select TOP 1 1 from sys.foreign_key_columns AS colfk 
where colfk.parent_column_id = clmns.column_id and colfk.parent_object_id = clmns.object_id), 0) 
AS bit) AS [IsForeignKey], 
usrt.name AS [DataType], 
usrt.user_type_id,
baset.name AS [SystemType], 
baset.system_type_id, 
CAST (CASE WHEN clmns.max_length = -1 
THEN (select max_length from sys.types where is_user_defined = 0 and system_type_id = user_type_id and system_type_id = clmns.system_type_id) 
WHEN baset.name IN (N'nchar', N'nvarchar') THEN clmns.max_length/2 ELSE clmns.max_length END AS int) AS [Length], 
CAST(clmns.precision AS int) AS [precision], 
CAST(clmns.scale AS int) AS [scale], 
clmns.is_nullable AS [Nullable], 
CAST(COLUMNPROPERTY(clmns.object_id, clmns.name, N'IsComputed') AS bit) AS [Computed], 
clmns.name AS [Name],
ISNULL(clmns.collation_name, N'') as [Collation]
FROM 
sys.views AS tbl
INNER JOIN sys.schemas AS stbl ON stbl.schema_id = tbl.schema_id 
INNER JOIN sys.all_columns AS clmns ON clmns.object_id=tbl.object_id 
LEFT OUTER JOIN sys.indexes AS ik ON ik.object_id = clmns.object_id  
and 1=ik.is_primary_key 
LEFT OUTER JOIN sys.index_columns AS cik ON cik.index_id = ik.index_id  
and cik.column_id = clmns.column_id and cik.object_id = clmns.object_id  
and 0 = cik.is_included_column 
LEFT OUTER JOIN sys.types AS usrt ON usrt.user_type_id = clmns.user_type_id 
LEFT OUTER JOIN sys.types AS baset ON baset.user_type_id = clmns.system_type_id  
and baset.user_type_id = baset.system_type_id 
WHERE 
(tbl.name={0} and stbl.name={1}) 
ORDER BY 
clmns.column_id ASC", s_ViewParamName, s_SchemaParamName);
        }

        public View(Connection connection, int object_id, string name, string owner)
        {
            m_connection = connection;
            m_object_id = object_id;
            m_name = name;
            m_schema = owner;
        }

		#region IView Members

        public IIndexCollection GetPartitionedIndexes()
        {
            if (m_partitionedIndexes == null)
            {
                // Only indexes whose data space is a partition scheme are included.
                string sqlQuery = GetIndexesSQL(m_object_id, "PS", "PS");

                m_partitionedIndexes = IndexCollection.Load(m_connection, sqlQuery);
            }

            return m_partitionedIndexes;
        }
        
        #endregion

		#region IIndexObject Members

        public IIndexCollection Indexes
        {
            get 
            {
                if (m_indexes == null)
                {
                    // Passing both types returns every index, whether it sits on a filegroup or on
                    // a scheme.
                    string sqlQuery = GetIndexesSQL(m_object_id, "FG", "PS");

                    m_indexes = IndexCollection.Load(m_connection, sqlQuery);
                }

                return m_indexes;
            }
        }

        public IIndex GetIndex(string name)
        {
            // Name comparison uses ordinal ==, so it is case-sensitive. The first match is
            // returned, or null when there is none.
            foreach (IIndex i in this.Indexes)
            {
                if (i.Name == name)
                {
                    return i;
                }
            }

            return null;
        }

        public IIndexCollection GetUnpartitionedIndexes()
        {
            if (m_unpartitionedIndexes == null)
            {
                // Only indexes stored on a plain filegroup are included.
                string sqlQuery = GetIndexesSQL(m_object_id, "FG", "FG");

                m_unpartitionedIndexes = IndexCollection.Load(m_connection, sqlQuery);
            }

            return m_unpartitionedIndexes;
        }
		#endregion

		#region IColumnObject Members

        public IColumnCollection Columns
        {
            get 
            {
                if (m_columns == null)
                {
                    m_columns = ColumnCollection.CreateByQuery(m_connection, s_columnsSQL, s_ViewParamName, s_SchemaParamName, m_name, m_schema);
                }

                return m_columns;
            }
        }

		#endregion

		#region ISchemaScopedObject Members

        public string FullName
        {
            get 
            {
                // The parts are joined as raw text without escaping, unlike the generated scripts,
                // which use Common.EscapeName.
                return m_schema + "." + m_name; 
            }
        }

        public string Schema
        {
            get
            {
                return m_schema;
            }
            set
            {
            }
        }
		#endregion

		#region IIndexedObject Members

        public int ObjectID
        {
            get
            {
                return m_object_id;
            }
        }
		#endregion

		#region ISchemaScopedObject Members

        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                throw new ApplicationException("Name property cannot be set.");
            }
        }

		#endregion
        
        public static string GetIndexesSQL(int object_id, string dataspaceType1, string dataspaceType2)
        {
            return string.Format(indexesSQL, object_id, dataspaceType1, dataspaceType2);
        }

        public void OnSqlCmdChanged(SqlCommand cmd)
        {
            if (m_SqlCmdChanged != null)
            {
                // The command is passed as the event sender, and the event args are null.
                m_SqlCmdChanged(cmd, null);
            }
        }

        private EventHandler m_SqlCmdChanged;

        public event EventHandler SqlCmdChanged
        {
            add
            {
                m_SqlCmdChanged += value;
            }
            remove
            {
                m_SqlCmdChanged -= value;
            }
        }

        public virtual void Refresh()
        {
            m_indexes = null;
            m_partitionedIndexes = null;
            m_unpartitionedIndexes = null;
            m_columns = null;
        }

        /// <summary>
        /// How much rows the view includes
        /// </summary>
        internal long GetViewRowsCount()
        {
            return Table.GetObjectRowsCount(m_connection, this, PartitionFunctionTypes.Left, null,null,null);
        }

    }

    /// <summary>
    /// Partitioned view
    /// </summary>
    public class PartitionedView : View, IPartitionedView
    {
        /// <summary>
        /// Parameter name that is used both in the member-table query text and in the AddWithValue
        /// binding.
        /// </summary>
        private const string s_objectIDParamName = "@ObjectID";

        /// <summary>
        /// Keeps its own reference to the connection, because the base class field is private.
        /// </summary>
        private Connection m_connection;
        private string m_script;
        private TableCollection m_tables;

        private static string s_getTablesSQL;

        static PartitionedView()
        {
            // Lists each object the view references at column level (referenced_minor_id > 0) once
            // through GROUP BY, and Tables treats each id as a table.
            s_getTablesSQL = String.Format(
@"select sd.referenced_major_id as table_id from sys.sql_dependencies sd
	inner join sys.views as v on v.object_id={0} and sd.object_id=v.object_id
where sd.class=0
	and sd.referenced_minor_id>0
group by sd.referenced_major_id", s_objectIDParamName);
        }

        public PartitionedView(Connection connection, int object_id, string name, string owner)
            :base(connection, object_id, name, owner)
        {
            m_connection = connection;
        }

        public override void Refresh()
        {
            // Clears the base caches, then the cached script and member tables so that both are
            // rebuilt on next access.
            base.Refresh();
            m_script = null;
            m_tables = null;
        }


        public string Script
        {
            get 
            {
                if (m_script == null)
                {
                    // For example, two member tables a and b give "CREATE VIEW s.v AS", then
                    // "SELECT * FROM a", "UNION ALL" and "SELECT * FROM b", each on its own line
                    // and with escaped names.
                    System.Text.StringBuilder script = new System.Text.StringBuilder();

                    script.Append("CREATE VIEW ");
                    script.Append(Common.EscapeName(this.Schema));
                    script.Append(".");
                    script.Append(Common.EscapeName(this.Name));
                    script.Append(" AS");
                    script.Append(Environment.NewLine);

                    for (int i = 0; i < this.Tables.Count; i++)
                    {
                        if (i > 0)
                        {
                            script.Append("UNION ALL");
                            script.Append(Environment.NewLine);
                        }
                        script.Append("    ");
                        script.Append("SELECT * FROM ");
                        ITable table = this.Tables[i] as ITable;
                        script.Append(Common.EscapeName(table.Schema));
                        script.Append(".");
                        script.Append(Common.EscapeName(table.Name));
                        script.Append(Environment.NewLine);
                    }

                    IColumnCollection cols = this.Columns;

                    m_script = script.ToString();
                }
                return m_script;
            }
        }
		#region IPartitionedView Members

        public ITableCollection Tables
        {
            get 
            {
                if (m_tables == null)
                {
                    ArrayList ids = new ArrayList();
                    SqlDataReader sqlDataReader = null;

                    // All ids are read, and the reader and connection closed, before any
                    // Table.LoadFromID call, so no reader is still open on the shared connection
                    // while those loads run.
                    m_connection.Open();
                    try
                    {
                        SqlCommand sqlCmd = new SqlCommand(s_getTablesSQL, m_connection.ConnectionObject);
                        sqlCmd.Parameters.AddWithValue(s_objectIDParamName, this.ObjectID);

                        sqlDataReader = sqlCmd.ExecuteReader();
                        while (sqlDataReader.Read())
                        {
                            object id = sqlDataReader["table_id"];
                            ids.Add((int)id);
                        }
                    }
                    finally
                    {
                        if (sqlDataReader != null)
                        {
                            sqlDataReader.Close();
                        }
                        m_connection.Close();
                    }

                    m_tables = new TableCollection(m_connection);
                    ITable t;
                    foreach (int id in ids)
                    {
                        t = Table.LoadFromID(m_connection, id);
                        m_tables.Add(t);
                    }
                }
                return m_tables;
            }
        }

        public ITable ConvertToPartitionedTable(IColumn selectedColumn)
        {
            // The new table gets -1 as its object id, keeps the view's name and schema, and is
            // partitioned by value ranges on a clone of the selected column, which must be a
            // Column.
            TableForConverting newTable = new TableForConverting(m_connection, -1, Name, Schema);
            newTable.PartitioningType = PartitioningTypes.Using_Value_Ranges;

             // create partition function

            Column partitionColumn = ((selectedColumn as Column).Clone() as Column);

            // Generate new partition function name
            string fun_name = PartitionFunctionCollection.GenerateName(
                    m_connection,
                    this.Name, // table name
                    partitionColumn.DatatypeName // datatype name 
                );

            // The function is built as a LEFT range function with id -1, typed from the cloned
            // column's datatype, collation, length, precision and scale.
            PartitionFunction partition_function = new PartitionFunction(
                m_connection,
                

                -1,
                fun_name, 
                PartitionFunctionTypes.Left, 
                partitionColumn.DatatypeName,
                partitionColumn.Collation, // collation name
                partitionColumn.Length, // length
                partitionColumn.Precision, // precision
                partitionColumn.Scale, // scale
                partitionColumn.Datatype.SystemTypeID);

            // Boundaries are only generated for a column whose type name is exactly "int". There
            // is one boundary fewer than the number of member tables: 4 tables give 10, 20 and 30,
            // which make 4 partitions. Other types get no boundaries.
            if (partitionColumn.DatatypeName == "int")
            {
                int  number_of_filegroups = this.Tables.Count;
                // For int datatype autogeneration of boundaries, and ranges between them.
                int j = number_of_filegroups-1;
                int value = 10;
                for (int x = 0; x < j; x++)
                {
                    // Add boundaries as integer
                    partition_function.Boundaries.AddBoundaryValue(value);
                    value = value + 10;
                }
            }

			string name = PartitionSchemeCollection.GenerateName(
				m_connection,
				this.Name, 
				partitionColumn.DatatypeName
				);

					
			newTable.PartitionedColumn = partitionColumn;
			newTable.PartitionScheme = 
				new PartitionScheme(
				m_connection,
				name,
				partition_function,
				false
				);
			
			// One filegroup is added per member table, taken from that table's data space and in
			// Tables order, so with generated int boundaries the filegroup count equals the
			// partition count.
			foreach( ITable t in this.Tables)
				newTable.PartitionScheme.FileGroups.Add(t.Dataspace.Name);
			
            newTable.ViewColumnsForCreating = this.Columns;

            // Generates partitioned table script
            string s = newTable.Script;
			
			return newTable;
        }

		#endregion
	}
}
