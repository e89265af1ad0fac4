using System;
using System.Collections;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Data.SqlTypes;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Функция секционирования, which defines how to map the rows of a table or index into partitions 
	/// based on the values of a certain column, called a partitioning column.
	/// </summary>
    public class PartitionFunction : IPartitionFunction
    {
		private enum Actions
		{
			Create,
			Split,
			Merge,
			Nothing
		}

		private const string ERR_NEWONLY = @"The name can be set only to the newly created partition function.";
		
		private Connection m_connection;

		private int m_function_id;
		private string m_name;
		private PartitionFunctionTypes m_type;
		private string m_boundary_type;
        private string m_boundary_collation;
        private int m_boundary_length;
        private int m_boundary_precision;
        private int m_boundary_scale;
        private int m_boundary_system_type_id;

		private IBoundaryCollection m_boundaries;
		private IPartitionSchemeCollection m_schemes;

		private Actions m_action;
		private IBoundaryCollection m_splitBoundaries;
        private IBoundaryCollection m_mergeBoundaries;

		/// <summary>
		/// Creates partition function object.
		/// </summary>
		/// <param name="connection">Connection to server.</param>
		/// <param name="function_id">Use -1 if partition function is new.</param>
		/// <param name="name">Partition function name.</param>
		/// <param name="type">Function type. Defines whether to use left or right range type.</param>
		/// <param name="boundary_type">Data type of boundary values.</param>
		/// <param name="boundary_collation">Collation of string data type.</param>
		/// <param name="boundary_length">Length of data type.</param>
		/// <param name="boundary_precision">Precision of data type.</param>
		/// <param name="boundary_scale">Scale of data type.</param>
		public PartitionFunction(Connection connection, int function_id, string name, PartitionFunctionTypes type,
			string boundary_type, string boundary_collation, int boundary_length, int boundary_precision, int boundary_scale, 
            int boundary_system_type_id)
        {
            m_connection = connection;

            // params
            m_function_id = function_id;
            m_name = name;
            m_type = type;
            m_boundary_type = boundary_type;
			m_boundary_collation = boundary_collation;
            m_boundary_length = boundary_length;
            m_boundary_precision = boundary_precision;
            m_boundary_scale = boundary_scale;
            m_boundary_system_type_id = boundary_system_type_id;
			
			// Lengths for a new function are given in characters. For the listed two-byte types
			// they are stored doubled, as byte counts. An nvarchar(50) is kept as 100 here, and
			// BoundaryLengthInChars turns it back into 50. Loaded functions already hold the
			// server's byte length, so it is left as is.
			if (IsNew && SystemTypeIsTwoBytes (boundary_system_type_id))
			{
				m_boundary_length *= 2;
			}

			m_action = Actions.Nothing;
			// -1 marks a function not yet on the server; only such a function starts with the
			// Create action.
			if (function_id == -1)
			{
				m_action = Actions.Create;
			}
        }

		/// <summary>
		/// Loads partition function.
		/// </summary>
		/// <param name="connection">Connection to server.</param>
		/// <param name="function_id">Function identifier.</param>
		/// <returns>Partition object with all parameters.</returns>
		internal static PartitionFunction LoadByID(Connection connection, int function_id)
		{
            // function_id is an int formatted into the text, so no quoting is involved. The query
            // selects no Collation column.
            string sql = string.Format(@"SELECT
spf.name, spf.boundary_value_on_right, baset.name, spp.max_length, spp.precision, spp.scale, spp.system_type_id 
FROM
sys.partition_functions AS spf
INNER JOIN sys.partition_parameters AS spp ON spp.function_id=spf.function_id
INNER JOIN sys.types AS st ON st.system_type_id = st.user_type_id and spp.system_type_id = st.system_type_id
LEFT OUTER JOIN sys.types AS baset ON baset.user_type_id = spp.system_type_id and baset.user_type_id = baset.system_type_id
WHERE
(spf.function_id={0})", function_id);
			SqlDataReader r = null;

			connection.Open();
			PartitionFunction pf = null;
			try
			{
				SqlCommand cmd = new SqlCommand(sql, connection.ConnectionObject);
				r = cmd.ExecuteReader();
				// Returns null when no function has this id.
				if (r.Read())
				{
					// get params
					string functionname = r.GetString(0);
					// right / left
					PartitionFunctionTypes type = r.GetBoolean(1) ? PartitionFunctionTypes.Right : PartitionFunctionTypes.Left;
					string base_type = r.GetString(2);
					string collation = string.Empty;
					try
					{
						// Reading a column that is not in the result throws. The catch then leaves
						// collation empty.
						object objCollation = r["Collation"];
						collation = ValueIsNull(objCollation) ? string.Empty : objCollation.ToString();
					}
					catch {} // no collation column in the query if sql server version is sql 2k
                    int length = Convert.ToInt32(r["max_length"]);
                    int precision = Convert.ToInt32(r["precision"]);
                    int scale = Convert.ToInt32(r["scale"]);
                    // Unboxing needs the exact boxed type. system_type_id is tinyint on the
                    // server, so it comes back as a byte.
                    byte system_type_id = (byte) r["system_type_id"];

					// IsNew is false here, so the loaded byte length is not doubled again.
					pf = new PartitionFunction(connection, function_id, functionname, type, base_type, 
						collation, length, precision, scale, system_type_id);
				}
			}
			finally
			{
				if (r != null)
				{
					r.Close();
				}
				// Closed in finally, so the connection is released even when reading throws.
				connection.Close();
			}
			return pf;
		}

		/// <summary>
		/// Checks whether a value of SqlDataReader is NULL.
		/// </summary>
		/// <param name="value">Value obtained from SqlDataReader.</param>
		/// <returns>True if value is NULL.</returns>
		public static bool ValueIsNull (object value)
		{
			// Covers a null reference, DBNull, and SqlTypes values whose IsNull is true.
			return value == null || value == DBNull.Value || 
				(value is INullable && ((INullable) value).IsNull);
		}

		/// <summary>
		/// Name of the function.
		/// </summary>
		public string Name 
		{
			get
			{
				return m_name;
			}
			set
			{
				// Definition properties can be changed only before the function exists on the
				// server.
				if (!IsNew)
				{
                    throw new ApplicationException(ERR_NEWONLY);
				}
				m_name = value;
			}
		}

		/// <summary>
		/// Type of the function. Direct or inversed ranges.
		/// </summary>
		public PartitionFunctionTypes Type
		{
			get
			{
				return m_type;
			}
			set
			{
				if (!IsNew)
				{
					throw new ApplicationException (ERR_NEWONLY);
				}
				m_type = value;
			}
		}

		/// <summary>
		/// Collatoion name of boundary type.
		/// </summary>
		public string BoundaryCollation
		{
			get
			{
				return m_boundary_collation;
			}
			set
			{
				if (!IsNew)
				{
					throw new ApplicationException (ERR_NEWONLY);
				}
				m_boundary_collation = value;
			}
		}

		/// <summary>
		/// Partition boundary type.
		/// </summary>
		public string BoundaryType
		{
			get
			{
				return m_boundary_type;
			}
			set
			{
				if (!IsNew)
				{
					throw new ApplicationException (ERR_NEWONLY);
				}
				m_boundary_type = value;
			}
		}

		/// <summary>
		/// Maximum length of the type if it is a variable-length datatype.
		/// </summary>
		public int BoundaryLength
		{
			get
			{
				return m_boundary_length;
			}
			set
			{
				if (!IsNew)
				{
					throw new ApplicationException (ERR_NEWONLY);
				}
				m_boundary_length = value;
			}
		}

		/// <summary>
		/// Maximum precision of the type.
		/// </summary>
		public int BoundaryPrecision
		{
			get
			{
				return m_boundary_precision;
			}
			set
			{
				if (!IsNew)
				{
					throw new ApplicationException (ERR_NEWONLY);
				}
				m_boundary_precision = value;
			}
		}

		/// <summary>
		/// Scale of the type.
		/// </summary>
		public int BoundaryScale
		{
			get
			{
				return m_boundary_scale;
			}
			set
			{
				if (!IsNew)
				{
					throw new ApplicationException (ERR_NEWONLY);
				}
				m_boundary_scale = value;
			}
		}

		/// <summary>
		/// Flag whether the function has been created on server.
		/// </summary>
		public bool IsNew
		{
			get
			{
				return m_function_id == -1;
			}
		}

		/// <summary>
		/// Transact SQL to create function.
		/// </summary>
		public string Script
		{
			get
			{
				return GetCreateScript(null);
			}
		}

		/// <summary>
		/// Generates CREATE PARTITION FUNCTION transact sql code.
		/// </summary>
		/// <param name="operations">Executed operations.</param>
		/// <returns>Transact SQL to create function.</returns>
		private string GetCreateScript(IOperationCollection operations)
        {
            string strCreateQuery = GetCreateScript2();
            if (operations != null)
            {
                operations.Add(Name, OperationTypes.CreatePartitionFunction, strCreateQuery);
            }

            // The operation is recorded without the GO separator; only the returned script gets
            // it.
            strCreateQuery += "\r\nGO\r\n\r\n";
            return strCreateQuery;
        }

		/// <summary>
		/// Boundaries of function.
		/// </summary>
		public IBoundaryCollection Boundaries 
		{
			get
			{
				// Loaded on first access and kept until Refresh clears it.
				if (m_boundaries == null)
				{
					m_boundaries = new BoundaryCollection(m_connection, m_function_id);
				}
				return m_boundaries;
			}
		}

        /// <summary>
        /// Checks whether boundary type requires two bytes for length storage
        /// </summary>
        /// <param name="systemTypeID">Nchar, nvarchar and sysname boundary type flag.</param>
        private bool SystemTypeIsTwoBytes(int systemTypeID)
        {
            // nchar, nvarchar and sysname boundary type requires two bytes containing length of data
            return systemTypeID == 99 || m_boundary_system_type_id == 239 || m_boundary_system_type_id == 231;
        }

        /// <summary>
        /// Boundary length in characters, as a new function is given it.
        /// </summary>
        private int BoundaryLengthInChars
        {
            get
            {
                // Turns the stored byte length back into characters for the DDL. A stored 100 for
                // a two-byte type gives 50; one-byte types pass through unchanged.
                return SystemTypeIsTwoBytes(m_boundary_system_type_id) ? m_boundary_length / 2 : m_boundary_length;
            }
        }

		/// <summary>
		/// Schemes based on the function.
		/// </summary>
		public IPartitionSchemeCollection Schemes
		{
			get
			{
				if (m_schemes == null)
				{
					// A new function has no schemes on the server, so it starts with an empty
					// collection. Existing functions load theirs.
					if (IsNew)
					{
						m_schemes = new PartitionSchemeCollection(m_connection);
						return m_schemes;
					}
					else
					{
						fillSchemes();
					}
				}
				return m_schemes;
			}
		}

		/// <summary>
		/// System type ID of boundary type.
		/// </summary>
		public int BoundarySystemTypeID 
		{
			get
			{
				return m_boundary_system_type_id;
			}
		}

		/// <summary>
		/// Fills schemes for the function.
		/// </summary>
		protected void fillSchemes()
		{
			m_schemes = Database.GetPartitionSchemes(m_function_id, m_connection);
		}

		/// <summary>
		/// Splits partition function.
		/// </summary>
		/// <param name="boundary">Boundary to split on.</param>
		internal void Split(object boundary)
		{
			// Only the last Split or Merge call sets m_action. On a new function this replaces
			// Create, and GetScriptInt then returns an empty string.
			m_action = Actions.Split;
			IBoundary b = new Boundary(boundary);
			SplitBoundaries.Add(b);
		}

		/// <summary>
		/// Merges partition function.
		/// </summary>
		/// <param name="boundary">Boundary to merge on.</param>
		internal void Merge(object boundary)
		{
			m_action = Actions.Merge;
			IBoundary b = new Boundary(boundary);
			MergeBoundaries.Add(b);
		}

		internal bool isFixedLength(string type)
		{
			// Comparisons ignore case. Only the six listed types get a "(length)" suffix. decimal,
			// numeric and float are formatted separately in GetCreateScript2.
			return (string.Compare(type, "varchar", true) != 0 && 
				string.Compare(type, "varbinary", true) != 0 &&
				string.Compare(type, "nvarchar", true) != 0 && 
				string.Compare(type, "nchar", true) != 0 && 
				string.Compare(type, "char", true) != 0 && 
				string.Compare(type, "binary", true) != 0
				); 
		}

		/// <summary>
		/// Boundaries to split on.
		/// </summary>
		internal IBoundaryCollection SplitBoundaries 
		{
			get
			{
				if (m_splitBoundaries == null)
				{
					m_splitBoundaries = new BoundaryCollection(m_connection);
				}
				return m_splitBoundaries;
			}
		}

		/// <summary>
		/// Boundaries to merge on.
		/// </summary>
		internal IBoundaryCollection MergeBoundaries 
		{
			get
			{
				if (m_mergeBoundaries == null)
				{
					m_mergeBoundaries = new BoundaryCollection(m_connection);
				}
				return m_mergeBoundaries;
			}
		}

        /// <summary>
        /// Partition function identifier on server.
        /// </summary>
        internal int ID
        {
            get
            {
                return m_function_id;
            }
        }

		/// <summary>
		/// Generates split/merge script.
		/// </summary>
		/// <param name="operations">Collection of operations.</param>
		/// <returns>Script.</returns>
		internal string GetScriptInt(IOperationCollection operations)
		{
			string res = string.Empty;
			// Split and Merge produce nothing here. Their statements come from
			// PartitionScheme.GetSplitMergeScript, which works from the scheme's pre-actions.
			switch (m_action)
			{
				case Actions.Create:
					res = GetCreateScript(operations);
					break;
				case Actions.Nothing:
					break;
			}
			return res;
		}

        internal string GetCreateScript2()
        {
			string boundaryValuesSeparator = string.Empty;
			// Boundaries appear in collection order, joined as "a, b, c". No boundaries gives an
			// empty VALUES ().
			foreach (Boundary b in Boundaries)
			{
				if (boundaryValuesSeparator.Length > 0)
				{
					boundaryValuesSeparator += ", ";
				}
				boundaryValuesSeparator += b.ToString();
			}

			// recalculate length in number of chars
			int boundaryLength = BoundaryLengthInChars;

			string strCollation = string.Empty;
			if (!String.IsNullOrEmpty(m_boundary_collation))
			{
				strCollation = " COLLATE " + m_boundary_collation + " ";
			}

			// Worked example: nvarchar stored as 100 bytes renders as "nvarchar (50)". decimal
			// renders as "decimal (18,2)" from precision and scale, and float as "float (53)" from
			// precision only.
			string strBoundaryLength = isFixedLength(m_boundary_type) ? string.Empty : " (" + boundaryLength.ToString() + ")";

			string strQuery = string.Format(@"CREATE PARTITION FUNCTION {0}({1}{2}{3})
AS RANGE {4}
FOR VALUES ({5})",
				Common.EscapeName(m_name),
				m_boundary_type,
				(
					string.Compare("decimal", m_boundary_type, true) == 0 ||
					string.Compare("numeric", m_boundary_type, true) == 0
				) ? " (" + m_boundary_precision.ToString() + "," + m_boundary_scale.ToString() + ")" :
				(
					(string.Compare("float", m_boundary_type, true) == 0) ?
					" (" + m_boundary_precision.ToString() + ")" :
					strBoundaryLength
				),
				strCollation,
				m_type == PartitionFunctionTypes.Left ? "LEFT" : "RIGHT",
				boundaryValuesSeparator
			);

            return strQuery;
        }
        
        /// <summary>
        /// Creates identical partition function.
        /// </summary>
        /// <param name="origObjectName">The original object name  to use in generation.</param>
        /// <param name="datatypeName">The datataype name to use in generation.</param>
        /// <param name="prohibitedNames">The array of prohibited names.</param>
        /// <returns>Partition function object with model settings</returns>
        public PartitionFunction CreateIdentical(string origObjectName, string datatypeName, IList prohibitedNames)
        {
            string name = PartitionFunctionCollection.GenerateName(m_connection, origObjectName, datatypeName, prohibitedNames);
            // Passes the length in characters because the constructor, seeing -1, doubles it again
            // for two-byte types.
            PartitionFunction newPartitionFunction = new PartitionFunction(m_connection, -1, name, Type,
                BoundaryType, BoundaryCollation, BoundaryLengthInChars, BoundaryPrecision, BoundaryScale, BoundarySystemTypeID);
            foreach (IBoundary boundary in Boundaries)
            {
                newPartitionFunction.Boundaries.Add(boundary);
            }
            return newPartitionFunction;
        }
        
        /// <summary>
        /// Refresh partition function boundaries
        /// </summary>
		public void Refresh()
		{
			// A new function's collections hold its only definition, so they are kept. For
			// existing functions the caches, and any pending split or merge boundaries, are
			// dropped and reload on demand.
			if (IsNew)
			{
				return;
			}
			m_boundaries = null;
			m_schemes = null;
			m_splitBoundaries = null;
			m_mergeBoundaries = null;
		}

		/// <summary>
		/// Clones object.
		/// </summary>
		/// <returns>Partition function clone.</returns>
		public object Clone()
        {
            // A new function gets its length in characters, which the constructor doubles back. An
            // existing one keeps its byte length unchanged. Cached boundaries and schemes are not
            // copied.
            PartitionFunction _p = new PartitionFunction(m_connection, m_function_id, m_name, m_type,
                m_boundary_type, m_boundary_collation, IsNew ? BoundaryLengthInChars : m_boundary_length, m_boundary_precision, m_boundary_scale, m_boundary_system_type_id);

            return _p;
        }
    }
}
