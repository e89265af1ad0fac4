using System.Collections;
using System.Data.SqlClient;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Коллекция, содержащая элементы типа IPartitionedObject. 
	/// Предоставляет индексированный доступ к элементам.
	/// </summary>
	/// <seealso cref="IPartitionedObject"/>
	public class PartitionedObjectCollection : CollectionBase, IPartitionedObjectCollection
    {
		private Connection m_connection;
		/// <summary>
		/// Создает коллекцию, содержащую элементы типа IPartitionedObject.
		/// </summary>
		/// <param name="connection">Подключение.</param>
		public PartitionedObjectCollection(Connection connection)
		{
			// The connection is stored as given, without checks.
			m_connection = connection;
		}


		/// <summary>
		/// Добавляет объект в конец коллекции.
		/// </summary>
		/// <param name="o">Объект долен реализовывать интерфейс IPartitionedObject.</param>
		/// <returns>Добавленный объект.</returns>
		public IPartitionedObject Add(IPartitionedObject o)
        {
            // Goes through CollectionBase, so its validation and insert hooks run. The same object
            // is returned so the call can be chained.
            List.Add(o);
            return o;
        }
    }
}
