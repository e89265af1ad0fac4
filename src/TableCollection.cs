/*
 * A typed list of tables that all share one connection. The Add and Insert overloads that take an
 * id, name and owner build a Table on that connection. The other Add stores a table it is given.
 * All of them return the stored table.
 */
using System.Collections;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	public class TableCollection : CollectionBase, ITableCollection
	{
		private Connection m_connection;
        public TableCollection(Connection connection)
        {
            m_connection = connection;
        }

		#region ITableCollection Members

		#region IList Members

        /// <summary>
        /// Adds through IList so the CollectionBase validation hooks run.
        /// </summary>
        public ITable Add(int object_id, string name, string owner)
        {
            Table t = new Table(m_connection, object_id, name, owner);
            ((IList)this).Add(t);
            return t;
        }

        public ITable Add(ITable table)
        {
            List.Add(table);
            return table;
        }

        public ITable Insert(int index, int object_id, string name, string owner)
        {
            Table t = new Table(m_connection, object_id, name, owner);
            ((IList)this).Insert(index, t);
            return t;
        }

		#endregion

		#endregion
    }
}
