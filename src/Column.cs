/*
 * Describes one column of a SQL Server table or index: its name, collation, type ids, length,
 * precision, scale, and key and sort flags. It also turns these into display and script text. The
 * two type ids become DataType objects only on first use, through the shared connection, and are
 * then cached. Dimension, IsValidForIndex and TypeDisplayName all read those lazy properties, so
 * each can reach the database the first time it runs. Load builds a column from the first row of a
 * catalog query, and Clone copies the raw values, so the copy resolves its types again.
 */
using System;
using System.Data.SqlClient;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
    public class Column : IColumn, ICloneable
    {
        /// <summary>
        /// Length is expected in characters for nchar and nvarchar, as Load and the index column
        /// query supply it; zero or less marks a max-length value for IsMaxLength.
        /// </summary>
        public Column(Connection connection, string name, string collation, int datatype_id, int systemtype_id, int length, int precision, int scale, bool isKey, bool isDesc)
        {
            m_connection = connection;
            m_name = name;
            m_collation = collation;
            m_datatype_id = datatype_id;
            m_systemtype_id = systemtype_id;
            m_length = length;
            m_precision = precision;
            m_scale = scale;
            m_isKey = isKey;
            m_isDecending = isDesc;
        }

        private Connection m_connection;
        private string m_name;
        /// <summary>
        /// User type id, resolved lazily into m_datatype; the system type id below is the base
        /// type, resolved into m_systemtype.
        /// </summary>
        private int m_datatype_id;
        private int m_systemtype_id;
        private DataType m_datatype;
        private DataType m_systemtype;
        private int m_length;
        private int m_precision;
        private int m_scale;
        private bool m_isKey;
        private bool m_isDecending;
        private string m_collation = string.Empty;

        #region IColumn Members

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        public IDataType Datatype
        {
            get
            {
                // The first loaded DataType is kept, so later reads reuse it instead of querying
                // again.
                if (m_datatype == null)
                    m_datatype = DataType.LoadByID(m_connection, m_datatype_id);
                return m_datatype;
            }
        }

        public string DatatypeName
        {
            get
            {
                // Goes through Datatype, so reading the name can trigger the type lookup on first
                // access.
                return this.Datatype.Name;
            }
        }

        public IDataType Systemtype
        {
            get
            {
                if (m_systemtype == null)
                    m_systemtype = DataType.LoadByID(m_connection, m_systemtype_id);
                return m_systemtype;
            }
        }

        public string Collation
        {
            get
            {
                return m_collation;
            }
        }

        public int Length
        {
            get
            {
                return m_length;
            }
        }

        public int Precision
        {
            get
            {
                return m_precision;
            }
        }

        public int Scale
        {
            get
            {
                return m_scale;
            }
        }

        public bool IsKey
        {
            get
            {
                return m_isKey;
            }
        }

        public string Dimension
        {
            get
            {
                // Without a system type the length is returned. Decimal or numeric with precision
                // 10 and scale 2 gives "(10,2)". Float with precision 53 gives "53" with no
                // parentheses. Any other type, such as varchar of length 50, gives "50". These
                // name comparisons ignore case.
                if (this.Systemtype == null)
                    return m_length.ToString();
                if (String.Compare("decimal", this.Systemtype.Name, true) == 0 || String.Compare("numeric", this.Systemtype.Name, true) == 0)
                {
                    return "(" + m_precision.ToString() + "," + m_scale.ToString() + ")";
                }
                else if (String.Compare("float", this.Systemtype.Name, true) == 0)
                {
                    return m_precision.ToString();
                }
                else
                {
                    return m_length.ToString();
                }
            }
        }

        public bool IsValidForIndex
        {
            get 
            {
                var result = true;
                // Names are compared case-sensitively against lowercase, unlike Dimension. Text,
                // ntext, image and xml columns return false, as do max-length varchar, nvarchar
                // and varbinary columns.
                if ((this.Systemtype.Name == "text") ||
                    (this.Systemtype.Name == "ntext") ||
                    (this.Systemtype.Name == "image") ||
                    (this.Systemtype.Name == "xml"))
                    return false;
                else
                    if (this.IsMaxLength)
                        return false;
                return result;
            }
        }

        // varchar, nvarchar or varbinary of max length: 0 or less (-1 as stored), or the type's own
        // max length, as the column queries give it
        private bool IsMaxLength
        {
            get
            {
                return ((this.Systemtype.Name == "varchar") ||
                    (this.Systemtype.Name == "nvarchar") ||
                    (this.Systemtype.Name == "varbinary"))
                    && ((this.m_length <= 0) || (this.m_length == this.Systemtype.MaxLength));
            }
        }

        public bool IsDescending
        {
            get { return m_isDecending; }
            set { m_isDecending = value; }
        }


        public string TypeDisplayName
        {
            get
            {
                string scale;
                // User-defined types show their name alone, with no length or precision suffix.
                if(!Datatype.IsBaseType)
                {
                    return Datatype.Name;
                }
                switch (this.Datatype.Name)
                {
                    //length
                    case "sysname":
                    case "nchar":
                    case "nvarchar":
                    case "char":
                    case "binary":
                    case "varchar":
                    case "varbinary":
                    case "sql_variant":
                        // The max test comes first, so varchar of length -1 prints "varchar(max)"
                        // and varchar of length 30 prints "varchar(30)". Sql_variant never passes
                        // the max test and is printed without a length.
                        if (this.IsMaxLength)
                            return this.Datatype.Name + "(max)";
                        if (this.Datatype.Name == "sql_variant")
                            return this.Datatype.Name;
                        return this.Datatype.Name + "(" + this.Length + ")";
                    case "decimal":
                    case "numeric":
                        scale = string.Empty;
                        // A scale of 0 is left out: precision 18 with scale 0 gives "decimal(18)",
                        // while precision 18 with scale 2 gives "decimal(18, 2)".
                        if (this.Scale != 0)
                            scale = scale + ", " + System.Convert.ToInt32(this.Scale);
                        return this.Datatype.Name + "(" + this.Precision + scale + ")";
                    default:
                        return this.Datatype.Name;
                }
            }
        }


        #endregion

        /// <summary>
        /// Opens the connection, runs the query and closes both reader and connection in finally.
        /// Only the first row is used, and null is returned when there is none. The row must carry
        /// every field read below, as the partitioned-column query in Index provides.
        /// </summary>
        internal static Column Load(Connection connection, string sqlQuery)
        {
            Column result = null;
            SqlDataReader reader = null;

            connection.Open();
            try
            {
                SqlCommand cm = new SqlCommand(sqlQuery, connection.ConnectionObject);

                reader = cm.ExecuteReader();
                if (reader.Read())
                {
                    object name = reader["column_name"];
                    object length = reader["max_length"];
                    object user_type_id = reader["user_type_id"];
                    object system_type_id = reader["system_type_id"];
                    object user_type_name = reader["user_type_name"];
                    object system_type_name = reader["system_type_name"];
                    object primaryKey = reader["InPrimaryKey"];
                    object isDesc = reader["IsDescending"];
                    int precision = Convert.ToInt32(reader["precision"]);
                    int scale = Convert.ToInt32(reader["scale"]);
                    string collation = reader["collation_name"].ToString();

                    // The casts follow the catalog types: int user type id, byte system type id
                    // and short max_length. For nchar and nvarchar a positive byte length is
                    // halved into characters, so 100 becomes 50, while -1 for max stays -1.
                    result = new Column(connection, (string)name, collation, (int)user_type_id, (byte)system_type_id, ((string)system_type_name == "nchar" || (string)system_type_name == "nvarchar") && (short)length > 0 ? (short)length / 2 : (short)length, precision, scale, (bool)primaryKey, (bool)isDesc);
                }

            }
            finally
            {
                if (reader != null) reader.Close();
                connection.Close();
            }
            return result;
        }

        #region IObject Members


        public void Refresh()
        {
        }

        #endregion

        #region ICloneable Members

        /// <summary>
        /// Copies ids and values but not the cached DataType objects, so the copy looks its types
        /// up again on first use, through the same connection reference.
        /// </summary>
        public object Clone()
        {
            Column col = new Column(m_connection, m_name, m_collation, m_datatype_id, m_systemtype_id, m_length, m_precision, m_scale, m_isKey, m_isDecending);
            return col;
        }

        #endregion
    }
}
