using System.Collections;
using System.Data.SqlClient;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Коллекция, содержащая элементы типа IDataType. 
	/// Предоставляет индексированный доступ к элементам.
	/// </summary>
	/// <seealso cref="IDataType"/>
	public class DataTypeCollection : CollectionBase, IDataTypeCollection
	{
		/// <summary>
		/// Создает коллекцию, содержащую элементы типа IDataType.
		/// </summary>
		public DataTypeCollection()
		{
		}

		/// <summary>
		/// Добавляет объект в конец коллекции.
		/// </summary>
		/// <param name="dt">Объект долен реализовывать интерфейс IDataType.</param>
		/// <returns>Добавленный объект.</returns>
		public IDataType Add(IDataType dt)
		{
            ((IList)this).Add(dt);
			// Goes through CollectionBase's IList.Add, so its validation and insert hooks run. The
			// same instance is returned so the call can be chained.
			return dt;
		}

		/// <summary>
		/// Создает коллекцию, содержащую элементы типа IDataType, сформированную по запросу.
		/// </summary>
		/// <param name="parent">Родительский объект.</param>
		/// <param name="connection">Подключение.</param>
		/// <param name="sqlQuery">Запрос, описывающий коллекцию.</param>
		/// <returns>Коллекция, содержащую элементы типа IDataType, сформированная по запросу.</returns>
		internal static DataTypeCollection CreateByQuery(IBase parent, Connection connection, string sqlQuery)
		{
			// An empty result set yields an empty collection, never null.
			DataTypeCollection dataTypeCollection = new DataTypeCollection();
			// Stays null if Open or ExecuteReader throws, which is why the finally block checks it
			// before closing.
			SqlDataReader dataReader = null;

			try
			{
				// The connection is opened here and closed in the finally block even when a row
				// fails to load, so callers must not expect it to stay open.
				connection.Open();

				SqlCommand cmd = new SqlCommand(sqlQuery, connection.ConnectionObject);
				//read table data
				dataReader = cmd.ExecuteReader();
				
				while (dataReader.Read())
				{
					DataType dataType = new DataType(connection, null, dataReader);
					dataTypeCollection.Add(dataType);
				}
			}
			finally
			{
				if (dataReader != null)
				{
					// The reader is closed before the connection it reads from.
					dataReader.Close();
				}
				connection.Close();
			}
			return dataTypeCollection;
		}
	}
}
