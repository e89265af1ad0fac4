/*
 * Models a SQL Server partition scheme, either one that is new and built in memory or one that
 * exists on the server and is identified by its data space id. For existing schemes, the function,
 * filegroups, dependant count, tables and indexes are queried on first access and cached until
 * Refresh clears them. Split and Merge record pre-actions in order and also change the partition
 * function's boundaries. GetSplitMergeScript later replays those pre-actions into ALTER statements
 * and cost-estimation rows. GetCreateScript checks the filegroup count against the function before
 * it emits CREATE PARTITION SCHEME, and Reset discards pending pre-actions.
 */
using System;
using System.Collections;
using System.Data.SqlClient;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Contains methods and properties that allow you to work with a partition scheme.
	/// </summary>
	public class PartitionScheme : IPartitionScheme, IDataspace, ICloneable
	{
        private const string ERR_NEW_ONLY = "Only newly created partition scheme can be modified.";
        private const string ERR_ONE_FUNCTION_ALLOWED = "Only one partition function allowed for AllToSame partition scheme type";
        private const string ERR_NOT_ENOUGTH_FILEGROUPS = "The number of filegroups cannot be less than the number of partitions.";

        /// <summary>
        /// This name is written into the filegroup query text and also bound with AddWithValue in
        /// FileGroups, so both places must use the same string.
        /// </summary>
        private const string s_schemaParamName = "@SchemaName";


        private static string s_sqlSelectFilegroups;

        /// <summary>
        /// Built once per type. The destination_id &lt;= fanout condition keeps only destinations
        /// that map to one of the function's partitions. Ordering by destination id makes the
        /// filegroup list follow partition order, which the merge logic depends on when it indexes
        /// FileGroups by boundary position.
        /// </summary>
        static PartitionScheme()
        {
            s_sqlSelectFilegroups = String.Format(@"SELECT
sf.data_space_id,
sf.name AS [Name],
sdd.destination_id AS [ID]
FROM
sys.partition_schemes AS sps
INNER JOIN sys.partition_functions AS spf ON sps.function_id = spf.function_id	
INNER JOIN sys.destination_data_spaces AS sdd ON sdd.partition_scheme_id = sps.data_space_id and sdd.destination_id <= spf.fanout
INNER JOIN sys.filegroups AS sf ON sf.data_space_id = sdd.data_space_id
WHERE
(sps.name={0})
ORDER BY
[ID] ASC", s_schemaParamName);

        }

        private string m_name;
        private PartitionFunction m_function;
        private IFileGroupCollection m_fileGroups;
        private bool m_isAllToSame;
        private Connection m_connection;
        private TableCollection m_tables;
        private IndexCollection m_indexes;
        private PreActionCollection m_preActions;
        
		// existing partition scheme properties
        private int m_function_id = -1;
        /// <summary>
        /// -1 marks a scheme that is not yet on the server; IsNew, NumDependants and Refresh all
        /// test this value.
        /// </summary>
        private int m_data_space_id = -1;
        /// <summary>
        /// -1 means the dependant count has not been queried yet.
        /// </summary>
        private int m_numDependants = -1;


        /// <summary>
        /// Constructor for a new scheme: m_data_space_id stays -1, so IsNew is true. The function
        /// must be a PartitionFunction instance, or the cast throws. FileGroups starts empty and
        /// the caller fills it.
        /// </summary>
        public PartitionScheme(Connection connection, string name, IPartitionFunction function, bool isAllToSame)
        {
            m_preActions = new PreActionCollection();
            m_connection = connection;
            m_name = name;
            m_function = (PartitionFunction)function;
            m_isAllToSame = isAllToSame;
        }

        /// <summary>
        /// Constructor for an existing scheme: only the function id is kept here, and Function
        /// loads the function by that id on first access.
        /// </summary>
        internal PartitionScheme(Connection connection, string name, int function_id, int data_space_id, bool isAllToSame)
        {
            m_preActions = new PreActionCollection();
            m_connection = connection;
            m_name = name;
            m_function_id = function_id;
            m_data_space_id = data_space_id;
            m_isAllToSame = isAllToSame;
        }

		#region IPartitionScheme Members

        public string Name
        {
            get { return m_name; }
            set 
            {
                // Once a scheme exists on the server, its name is fixed; renaming is only allowed
                // before creation.
                if (!IsNew)
                {
                    throw new ApplicationException(ERR_NEW_ONLY);
                }

                m_name = value; 
            }
        }

        public bool IsAllToSameFileGroup
        {
            get { return m_isAllToSame; }
            set 
            {
				if (!IsNew)
				{
					throw new ApplicationException(ERR_NEW_ONLY);
				}

				m_isAllToSame = value; 
            }
        }

        public IPartitionFunction Function
        {
            get 
            {
                // A new scheme gets its function from the constructor, and Refresh clears this
                // field only for existing schemes, so the lookup by m_function_id only runs for
                // schemes loaded from the server.
                if (m_function == null)
                {
                    m_function = PartitionFunction.LoadByID(m_connection, m_function_id);
                }
                return m_function;
            }
        }

        public IFileGroupCollection FileGroups
        {
            get 
            {
                if (m_fileGroups == null)
                {
                    // A new scheme gets an empty collection that the caller fills. An existing
                    // scheme fills it once from the server in destination order.
                    m_fileGroups = new FileGroupCollection(m_connection);

                    if (!this.IsNew)
                    {
                        SqlDataReader rd = null;
                        m_connection.Open();
                        try
                        {
                            SqlCommand sqlCmd = new SqlCommand(s_sqlSelectFilegroups, m_connection.ConnectionObject);
                            sqlCmd.Parameters.AddWithValue(s_schemaParamName, m_name); 
                            rd = sqlCmd.ExecuteReader();

                            while (rd.Read())
                            {
                                int filegroup_id = (int)rd["data_space_id"];
                                // The query aliases the column as [Name]; the reader's lookup
                                // falls back to a case-insensitive match, so "name" still
                                // resolves.
                                string name = (string)rd["name"];
                                m_fileGroups.Add(filegroup_id, name);
                            }
                        }
                        finally
                        {
                            if (rd != null)
                            {
                                rd.Close();
                            }
                            m_connection.Close();
                        }
                    }
                }
                return m_fileGroups;
            }
        }

        public bool IsNew
        {
            get { return m_data_space_id == -1; }
        }

        public string Script
        {
            // Passes null, so reading Script records no operation and still runs the
            // filegroup-count checks in GetCreateScript2.
            get { return this.GetCreateScript(null); }
        }

        public int NumDependants
        {
            get
            {
                // A new scheme has nothing stored on it on the server, so it reports 0 without
                // querying.
                if (this.IsNew)
                {
                    return 0;
                }

                if (m_numDependants == -1)
                {
                    // Counts sys.indexes rows placed on this scheme, which covers heaps and
                    // clustered indexes as well as nonclustered ones. count(*) returns int, so the
                    // cast below matches.
                    string sqlCmd = string.Format("select count(*) as num_dep from sys.indexes where data_space_id={0}", m_data_space_id);
                    SqlDataReader rd = null;
                    try
                    {
                        m_connection.Open();

                        SqlCommand cmd = new SqlCommand(sqlCmd, m_connection.ConnectionObject);
                        rd = cmd.ExecuteReader();
                        
                        if (rd.Read())
                        {
                            object cnt = rd["num_dep"];
                            m_numDependants = (int)cnt;
                        }

                        // The reader is closed before the connection on the normal path; the
                        // IsClosed check in finally avoids closing it a second time.
                        rd.Close();
                    }
                    finally
                    {
                        if (rd != null && !rd.IsClosed)
                        {
                            rd.Close();
                        }

                        m_connection.Close();
                    }
                }
                
                return m_numDependants;
            }
        }

        /// <summary>
        /// Order matters here. The pre-action is recorded first so that GetSplitMergeScript replays
        /// it. Reading FileGroups loads an existing scheme's filegroups before the new one is
        /// appended after them. The function's own boundary list is changed last.
        /// </summary>
        public void Split(object boundary, IFileGroup fileGroup)
        {
			m_preActions.Add(new PreActionSplit(boundary, fileGroup));
            this.FileGroups.Add(fileGroup);

            PartitionFunction pf = (PartitionFunction)this.Function;
            pf.Split(boundary);
        }

        public void Split(IList boundaries, IList fileGroups)
        {
            // Boundaries and filegroups are paired by position, so each boundary i gets filegroup
            // i.
            if (boundaries.Count != fileGroups.Count)
            {
				throw new ApplicationException("On Split, the number of filegroups must match the number of boundaries.");
            }

        	for (int i=0; i<boundaries.Count; i++)
        	{
        		Split(boundaries[i], (IFileGroup)fileGroups[i]);
        	}
        }

        /// <summary>
        /// Merge records the pre-action and changes the function, but the filegroup list is left as
        /// it is.
        /// </summary>
        public void Merge(object boundary)
        {
			m_preActions.Add(new PreActionMerge(boundary));
            PartitionFunction pf = (PartitionFunction)this.Function;
            pf.Merge(boundary);
        }

        public ITableCollection Tables
        {
            get 
            {
                if (m_tables == null)
                {
                    // index_id < 2 selects heaps (0) and clustered indexes (1), so each table
                    // whose base data sits on this scheme is returned once. For a new scheme, the
                    // -1 id matches no rows.
                    string sqlQueryTables = String.Format(@"select t.object_id, t.name, s.name as schema_name from sys.tables t
	inner join sys.schemas s on s.schema_id=t.schema_id
	inner join sys.indexes i on i.object_id=t.object_id and i.index_id<2
	inner join sys.partition_schemes ps on ps.data_space_id=i.data_space_id and ps.data_space_id={0}
	order by s.name, t.name", m_data_space_id);
                    m_tables = Database.GetTablesSQL(m_connection, sqlQueryTables);
                }
                return m_tables;
            }
        }

        public IIndexCollection Indexes
        {
            get 
            {
                if (m_indexes == null)
                {
                    // index_id > 0 leaves out heaps. Index rows are returned ordered by schema and
                    // index name.
                    string sqlQuery = String.Format(
@"select i.object_id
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
from sys.indexes i
inner join sys.partition_schemes ps on i.data_space_id=ps.data_space_id and i.index_id>0
inner join sys.tables t on t.object_id=i.object_id
inner join sys.schemas s on s.schema_id=t.schema_id
inner join sys.data_spaces ds on ds.data_space_id=i.data_space_id
where ps.data_space_id={0}
order by s.name, i.name", m_data_space_id);

                    m_indexes = IndexCollection.Load(m_connection, sqlQuery);
                }
                
                return m_indexes;
            }
        }
		#endregion
        #region Internal and operations rendering for IPartitionScheme Members

        /// <summary>
        /// Throws away all pending splits and merges, both on the function and in this scheme's
        /// pre-action list, so that GetSplitMergeScript then produces no statements.
        /// </summary>
        internal void Reset()
        {
            PartitionFunction pf = (PartitionFunction)this.Function;
            pf.SplitBoundaries.Clear();
            pf.MergeBoundaries.Clear();
            this.m_preActions.Clear();
        }



        /// <summary>
        /// The operation is recorded with the bare statement, while the returned text has the batch
        /// separator appended.
        /// </summary>
        internal string GetCreateScript(IOperationCollection operations)
        {
            string scriptStr = this.GetCreateScript2();
            if (operations!=null)
            {
                operations.Add(this.Name, OperationTypes.CreatePartitionScheme, scriptStr);
            }

            scriptStr += Common.STR_GO;

            return scriptStr;
        }

        internal string GetCreateScript2()
        {
            // All-to-same needs exactly one filegroup. Otherwise there must be at least one
            // filegroup per partition: for example, 3 boundaries make 4 partitions, so at least 4
            // filegroups are needed.
            if (m_isAllToSame)
            {
                if (this.FileGroups.Count != 1)
                {
                    throw new ApplicationException(ERR_ONE_FUNCTION_ALLOWED);
                }
            }
            else
            {
                if (this.FileGroups.Count<this.Function.Boundaries.Count+1)
                {
                    throw new ApplicationException(ERR_NOT_ENOUGTH_FILEGROUPS);
                }
            }

            string fileGroupsStr=String.Empty;
            // Builds a comma-separated list of escaped filegroup names in collection order, which
            // becomes the TO list.
            foreach (FileGroup fg in this.FileGroups)
            {
                if (fileGroupsStr.Length>0)
                {
                    fileGroupsStr += ", ";
                }
                fileGroupsStr += String.Format("{0}", Common.EscapeName(fg.Name));
            }

            string scriptStr = Common.EscapeName(this.m_name);

            // With all-to-same, the "ALL " prefix makes the single filegroup hold every partition.
            string scriptTemplate = "CREATE PARTITION SCHEME {0}\r\n" +
                                    "AS PARTITION {1} \r\n" +
                                    "{2}TO ({3})";
            scriptStr = string.Format(scriptTemplate,
                                                scriptStr, 
                                                Common.EscapeName(this.Function.Name),
                                                (this.m_isAllToSame) ? "ALL " : string.Empty,
                                                fileGroupsStr);

            return scriptStr;
        }

        /// <summary>
        /// Two boundaries count as equal when neither is less than the other. The method returns -1
        /// when the value is not among the function's boundaries.
        /// </summary>
        private int getBoundaryIndex(IPartitionFunction function, Boundary boundary)
        {
			for (int i=0; i<function.Boundaries.Count; i++)
			{
				Boundary b = function.Boundaries[i] as Boundary;
				if (!(boundary < b) && !(boundary > b))
					return i;
			}

    		return -1;
        }

        /// <summary>
        /// Generates script for all splits and merges.
        /// During script generation fills costs estimation information
        /// for operations.
        /// </summary>
        /// <param name="operations">Lists of operations to fill their costs estimations.</param>
        /// <returns>Script for all splits and merges.</returns>
        internal string GetSplitMergeScript(IOperationCollection operations)
        {
            string scriptStr = string.Empty;
        	string cmdStr;
            PartitionFunction pf = (PartitionFunction)this.Function;

			// Pre-actions are replayed in the order Split and Merge recorded them, so the script
			// applies the changes in that order.
			foreach (PreActionBase preAction in m_preActions)
			{
				if (preAction.PreActionType == PreActionTypes.Split)
				{
					PreActionSplit split = (PreActionSplit)preAction;
					
                    EstimationUnitCollection estimations = new EstimationUnitCollection();
                    Operation opSplit = (Operation)operations.Add(string.Empty, OperationTypes.SplitPartition, string.Empty, estimations);
					
                    Boundary newBoundaryValue = new Boundary(split.BoundaryValue);
					Boundary left=null, right=null;
					// With boundaries in ascending order, left ends as the greatest boundary below
					// the new value and right as the smallest one above it. For example, with 10,
					// 20, 30 and a split at 25, left is 20 and right is 30.
					foreach (Boundary b in pf.Boundaries)
					{
						if (b < newBoundaryValue)
							left = b;
						if (b > newBoundaryValue)
						{
							right = b;
							break;
						}
					}
					
					// For a LEFT function the estimated range is (left, new], for example (20,
					// 25]. For a RIGHT function it is [new, right), for example [25, 30).
					Boundary lowerBoundary = (pf.Type == PartitionFunctionTypes.Left) ? left : newBoundaryValue;
					Boundary upperBoundary = (pf.Type == PartitionFunctionTypes.Right) ? right : newBoundaryValue;

                    // Every scheme that uses this function gets the same NEXT USED filegroup
                    // before the SPLIT RANGE statement, because SQL Server needs a next-used
                    // filegroup on each dependent scheme when a range is split.
                    foreach (IPartitionScheme pls in pf.Schemes)
                    {
                        cmdStr = string.Format("ALTER PARTITION SCHEME {0} NEXT USED{1}", Common.EscapeName(((IDataspace)pls).Name), Common.EscapeName(split.FileGroup.Name));
                        if (operations != null)
                        {
                            operations.Add(null, OperationTypes.AlterScheme, cmdStr);
                        }

                        scriptStr += cmdStr;
                        scriptStr += Common.STR_GO;

                        // add estimation row
                        EstimationUnitCollection opEstimations = opSplit.Estimations as EstimationUnitCollection;
                        opEstimations.Add(split.FileGroup, pls, lowerBoundary, upperBoundary);
                    }
					// The boundary is written into the statement as the text returned by
					// Boundary.ToString.
					cmdStr = string.Format("ALTER PARTITION FUNCTION {0}() SPLIT RANGE({1})", Common.EscapeName(pf.Name), newBoundaryValue.ToString());
                    if (operations != null)
                    {
                        operations.Add(null, OperationTypes.AlterScheme, cmdStr);
                    }

					scriptStr += cmdStr;
					scriptStr += Common.STR_GO;
				}
				else if (preAction.PreActionType == PreActionTypes.Merge)
				{
                    EstimationUnitCollection estimations = new EstimationUnitCollection();
                    Operation opMerge = (Operation)operations.Add(string.Empty, OperationTypes.MergePartition, string.Empty, estimations);

					PreActionMerge merge = (PreActionMerge)preAction;
					
					Boundary newBoundaryValue = new Boundary(merge.BoundaryValue);

					cmdStr = string.Format("ALTER PARTITION FUNCTION {0}() MERGE RANGE({1})", 
                        Common.EscapeName(pf.Name), newBoundaryValue.ToString());
					scriptStr += cmdStr;
					scriptStr += Common.STR_GO;

					if (operations != null)
					{
                        operations.Add(null, OperationTypes.AlterScheme, cmdStr);
					}

#region Files to drop logic
                    // Tracing boundaries 10, 20, 30 with 20 merged at index 1: a LEFT function
                    // gives the range (10, 20] and uses FileGroups[2]. A RIGHT function gives the
                    // range [20, 30) and uses FileGroups[1]. The FileGroups index relies on the
                    // filegroups being kept in partition order.
                    int boundaryIndex = this.getBoundaryIndex(pf,  newBoundaryValue);
                    Boundary left = (pf.Type == PartitionFunctionTypes.Left) 
                        ? (boundaryIndex > 0) ? pf.Boundaries[boundaryIndex-1] as Boundary
                        : null 
                        : newBoundaryValue;
                    
                    Boundary right = (pf.Type == PartitionFunctionTypes.Left) 
                        ? newBoundaryValue 
                        : (boundaryIndex < pf.Boundaries.Count-1) ? pf.Boundaries[boundaryIndex+1] as Boundary : null;

                    foreach (IPartitionScheme pls in pf.Schemes)
                    {
                        IFileGroup fg = (pf.Type == PartitionFunctionTypes.Left) 
                            ? pls.FileGroups[boundaryIndex+1] as IFileGroup
                            : pls.FileGroups[boundaryIndex] as IFileGroup;

                        // add estimation row
                        EstimationUnitCollection opEstimations = opMerge.Estimations as EstimationUnitCollection;
                        opEstimations.Add(fg, pls, left, right);
                    }
#endregion
                }
			}

			return scriptStr;
		}

		#endregion

        #region Protected and Private Members

        /// <summary>
        /// This method is internal and is used for loading partition schemes.
        /// </summary>
        /// <param name="connection">Storage server connection.</param>
        /// <param name="sqlQuery">Query for creating a partition scheme.</param>
        /// <returns>Partition scheme from server with given name.</returns>
        internal static PartitionScheme Load(Connection connection, string sqlQuery)
        {
            PartitionScheme partitionScheme = null;
            try
            {
                connection.Open();
                SqlCommand sqlCmd = new SqlCommand(sqlQuery, connection.ConnectionObject);
                SqlDataReader dr = sqlCmd.ExecuteReader();

                // Only the first row is used. When the query returns no rows, the method returns
                // null.
                if (dr.Read())
                {
                    object name = dr["name"];
                    object function_id = dr["function_id"];
                    object data_space_id = dr["data_space_id"];

                    // The all-to-same flag is passed as false here rather than read from the
                    // query.
                    partitionScheme = new PartitionScheme(connection,
                        (string)name,
                        (int)function_id,
                        (int)data_space_id,
                        false);
                }

                dr.Close();
            }
            finally
            {
                connection.Close();
            }

            return partitionScheme;
        }

        /// <summary>
        /// Builds a new scheme on the given function, with a generated name that avoids
        /// prohibitedNames. The result is new, so its FileGroups starts empty and receives this
        /// scheme's filegroups in the same order.
        /// </summary>
        internal PartitionScheme CreateIdentical(string origObjectName, PartitionFunction function, IList prohibitedNames)
        {
            // create new partition scheme
            string name = PartitionSchemeCollection.GenerateName(m_connection, origObjectName, function.BoundaryType, prohibitedNames);
            PartitionScheme newPartitionScheme = new PartitionScheme(m_connection, name, function, false);

            foreach (IFileGroup fg in this.FileGroups)
            {
                newPartitionScheme.FileGroups.Add(fg);
            }

            return newPartitionScheme;
        }


		#endregion

        #region IRefreshable Members
        public void Refresh()
        {
            // A new scheme keeps its in-memory function and filegroups, because nothing on the
            // server could replace them. Pending pre-actions are kept in both cases.
            if (IsNew)
            {
                return;
            }

            m_function = null;
            m_fileGroups = null;
            m_tables = null;
            m_indexes = null;

            m_numDependants = -1;
        }

		#endregion

		#region ICloneable Members

        /// <summary>
        /// Only the identity fields are copied. The function, filegroups and pending pre-actions
        /// are not, so a clone of an existing scheme reloads them from the server when they are
        /// accessed.
        /// </summary>
        public object Clone()
        {
            PartitionScheme scheme = new PartitionScheme(
                m_connection, m_name, this.m_function_id, m_data_space_id, m_isAllToSame);

            return scheme;
        }

		#endregion
	}
}
