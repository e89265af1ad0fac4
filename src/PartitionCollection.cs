/*
 * Loads partition rows from a caller-supplied SQL query into a collection tied to one connection.
 * Load opens the connection and reads each row's data_space_id, partition_id, partition_number and
 * rows columns into a Partition. It appends each Partition to the collection, then closes the
 * reader and the connection in a finally block. IsReadOnly reports true, but Load still fills the
 * list.
 */
using System.Collections;
namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Collection of partitions
	/// </summary>
    public class PartitionCollection : CollectionBase, IPartitionCollection
    {
        private Connection m_connection;
        public PartitionCollection(Connection connection)
        {
            m_connection = connection;
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        /// <summary>
        /// The query must return data_space_id and partition_number as int and partition_id and
        /// rows as bigint, because the casts below unbox the exact CLR types; any other column type
        /// throws InvalidCastException.
        /// </summary>
        internal static PartitionCollection Load(Connection connection, string sqlQuery)
        {
            PartitionCollection list = new PartitionCollection(connection);

            connection.Open();
            System.Data.SqlClient.SqlDataReader dr = null;
            try
            {
                System.Data.SqlClient.SqlCommand sqlCmd = new System.Data.SqlClient.SqlCommand(sqlQuery, connection.ConnectionObject);
                dr = sqlCmd.ExecuteReader();

                while (dr.Read())
                {
                    object data_space_id = dr["data_space_id"];
                    object partition_id = dr["partition_id"];
                    object partition_number = dr["partition_number"];
                    object rows = dr["rows"];
                    Partition p = new Partition(connection, (int)data_space_id, (long)partition_id, (int)partition_number, (long)rows);
                    // Adds through the CollectionBase List view, so the base class validation
                    // hooks run; the IsReadOnly value above does not stop this.
                    list.List.Add(p);
                }
            }
            finally
            {
                // dr stays null when ExecuteReader throws, so only a reader that was created is
                // closed before the connection.
                if (dr != null)
                {
                    dr.Close();
                }
                connection.Close();
            }

            return list;
        }
    }
}
