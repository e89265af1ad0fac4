/*
 * Loads a table's column metadata from a SQL query into a list of Column objects that all share
 * one Connection. The static CreateByQuery overloads build a SqlCommand: one attaches it to the
 * connection's current transaction, the other binds table and schema name parameters.
 * CreateByQueryInt then runs the command and turns each row into typed arguments for Add. Add and
 * Insert can also build a collection by hand.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
    public class ColumnCollection : System.Collections.CollectionBase, IColumnCollection
    {
        private Connection m_connection;
        
        #region constructors
        public ColumnCollection(Connection connection)
        {
            m_connection=connection;
        }
        #endregion

        #region Add/Insert methods
        public IColumn Add( string name, 
            string collation,
            int datatype_id,
            int systemtype_id,
            int length,
            int precision,
            int scale,
            bool isKey, bool isDesc )
        {
            // Creates the Column with this collection's connection, then adds it through the IList
            // interface so CollectionBase runs its OnValidate and OnInsert hooks. The same
            // instance is returned so callers can keep using it.
            IColumn col = new Column( m_connection , name, collation, datatype_id, systemtype_id, 
                length, precision, scale, isKey, isDesc );
            ((System.Collections.IList)this).Add( col );
            return col;
        }

        public IColumn Insert( int index, string name, 
            string collation,
            int datatype_id,
            int systemtype_id,
            int length,
            int precision,
            int scale,
            bool isKey, bool isDesc )
        {
            // An index below zero or above Count makes CollectionBase throw
            // ArgumentOutOfRangeException, after the Column has already been built.
            IColumn col = new Column( m_connection , name, collation, datatype_id, systemtype_id, 
                length, precision, scale, isKey, isDesc);

            ((System.Collections.IList)this).Insert( index, col );
            return col;
        }
        #endregion

        #region Static
        /// <summary>
        /// The query must return the columns Name, Collation, user_type_id, system_type_id,
        /// DataType, SystemType, Length, InPrimaryKey, IsDescending, precision and scale, or the
        /// reader indexer throws. Columns are appended in row order.
        /// </summary>
        private static ColumnCollection CreateByQueryInt( Connection connection, SqlCommand cmd)
        {
            ColumnCollection colls = new ColumnCollection( connection );
            SqlDataReader rColumns = null; 
                
            // Opened here and closed in the finally block after the reader, whether reading
            // succeeds or throws.
            connection.Open();
            try
            {
                rColumns = cmd.ExecuteReader();
                while (rColumns.Read()) 
                {
                    object name = rColumns["Name"];
                    object collation = rColumns["Collation"];
                    // A null or DBNull collation becomes an empty string.
                    string strCollation = (ValueIsNull(collation)) ? string.Empty :
                        collation.ToString();

                    object user_type_id = rColumns["user_type_id"];
                    object system_type_id = rColumns["system_type_id"];
                    
                    object dataType = rColumns["DataType"];
                    object systemType = rColumns["SystemType"];
                    object length = rColumns["Length"];
                    object isKey = rColumns["InPrimaryKey"];
                    object desc = rColumns["IsDescending"];

                    string strName = (name != null) ? name.ToString() : "";
                    // Null handling differs per field. A null Length becomes 0, a null
                    // InPrimaryKey becomes false and a null system_type_id becomes -1. Precision,
                    // scale, IsDescending and user_type_id get no such check, so they must hold
                    // values in every row. For example, Length DBNull, InPrimaryKey 1 and
                    // system_type_id 56 give length 0, key true and system type 56.
                    int i_length = (Utils.ValueIsNull(length)) ? 0 : Convert.ToInt32(length);
                    int i_precision = Convert.ToInt32(rColumns["precision"]);
                    int i_scale = Convert.ToInt32(rColumns["scale"]);
                    bool b_isKey = (!Utils.ValueIsNull(isKey)) && Convert.ToBoolean( isKey );
                    bool b_desc = (bool)desc;
                    int systemtype_id = (Utils.ValueIsNull(system_type_id)) ? -1 : Convert.ToInt32( system_type_id );

                    colls.Add( strName, strCollation, (int)user_type_id, systemtype_id, i_length, i_precision, i_scale, b_isKey, b_desc );
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (rColumns != null)
                    rColumns.Close();
                connection.Close();
            }

            return colls;
        }

        /// <summary>
        /// Treats plain null, DBNull.Value and any SqlTypes value whose IsNull is set as null.
        /// Every other value, including an empty string or zero, counts as present.
        /// </summary>
        public static bool ValueIsNull( object value )
        {
            if ( value == null )
                return true;
            if ( value == DBNull.Value )
                return true;
            if ( value is INullable )
                return ((INullable)value).IsNull;
            return false;
        }

        internal static ColumnCollection CreateByQuery(Connection connection, string sqlQuery)
        {
            // Passing the current transaction, when one exists, lets the reader run inside it.
            SqlCommand cmd = new SqlCommand( sqlQuery, connection.ConnectionObject,
                connection.CurrentTransaction != null ? connection.CurrentTransaction.TransactionObject : null);

            return CreateByQueryInt( connection, cmd );
        }

        internal static ColumnCollection CreateByQuery( Connection connection, string sqlQuery,
            string tableNameParamName, string schemaNameParamName,
            string tableName, string schemaName )
        {
            // The caller picks the parameter names to match the query text. AddWithValue types
            // both values as strings.
            SqlCommand cmd = new SqlCommand( sqlQuery, connection.ConnectionObject );
            cmd.Parameters.AddWithValue(tableNameParamName, tableName);
            cmd.Parameters.AddWithValue(schemaNameParamName, schemaName);
            
            return CreateByQueryInt( connection, cmd );
        }
        #endregion
    }
}
