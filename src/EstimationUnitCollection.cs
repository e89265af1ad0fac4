using System;
using System.Collections;
using System.Data.SqlClient;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Коллекция, содержащаа элементы типа IEstimationUnit. 
	/// Предоставляет индексированный доступ к элементам.
	/// </summary>
	/// <seealso cref="IEstimationUnit"/>
	public class EstimationUnitCollection : CollectionBase, IEstimationUnitCollection
	{
		/// <summary>
		/// Событие генерируется при формировании очередного оператора Transact-SQL.
		/// </summary>
        public event EventHandler SqlCmdChanged;

		/// <summary>
		/// Создает коллекцию, содержащую элементы типа IEstimationUnit.
		/// </summary>
		public EstimationUnitCollection()
		{
		}

		/// <summary>
		/// Добавляет единицу расчета свободного пространства в конец коллекции, 
		/// предназначенной для использования при реализации операции секционирования.
		/// </summary>
		/// <param name="estimationUnit">Объект долен реализовывать интерфейс IEstimationUnit.</param>
		/// <returns>Позиция, по которой был добавлен объект.</returns>
		public int Add (IEstimationUnit estimationUnit)
		{
			// Returns the index at which the unit was stored.
			return List.Add (estimationUnit);
		}

		/// <summary>
		/// Создает экземпляр типа EstimationUnit и добавляет его в конец коллекции.
		/// </summary>
		/// <param name="filegroup">Файловая группа.</param>
		/// <param name="schemaScopedObject">Таблица или индекс.</param>
		/// <param name="functionType">Тип функции.</param>
		/// <param name="column">Столбец, по которому выполняется секционирование.</param>
		/// <param name="b1">Первый бордюр.</param>
		/// <param name="b2">Второй бордюр.</param>
		/// <returns>Позиция, по которой был добавлен объект.</returns>
		public int Add(IFileGroup filegroup, ISchemaScopedObject schemaScopedObject, 
            PartitionFunctionTypes functionType, IColumn column, Boundary b1, Boundary b2) 
		{
			EstimationUnit eu = new EstimationUnit(filegroup, schemaScopedObject, functionType, column, b1, b2);
			return List.Add(eu);
		}

		/// <summary>
		/// Создает экземпляр типа EstimationUnit и добавляет его в конец коллекции.
		/// </summary>
		/// <param name="filegroup">Файловая группа.</param>
		/// <param name="scheme">Схема секционирования.</param>
		/// <param name="b1">Первый бордюр.</param>
		/// <param name="b2">Второй бордюр.</param>
		/// <returns>Позиция, по которой был добавлен объект.</returns>
		public int Add(IFileGroup filegroup, IPartitionScheme scheme, Boundary b1, Boundary b2) 
		{
			EstimationUnit eu = new EstimationUnit(filegroup, scheme, b1, b2);
			return List.Add (eu);
		}

		/// <summary>
		/// Группирует по файловым группам элементы коллекции, т.е. находит элементы коллекции, описывающие
		/// единицы расчета свободного пространства на одной и той же файловой группе, и объединяет их в 
		/// один элемент.
		/// </summary>
		public void Group()
		{
			// Removal is deferred until after both loops so the indexes used in them stay valid.
			IList removedItems = new ArrayList();

			for (int i = 0; i < Count; i++)
			{
				EstimationUnit ei = List[i] as EstimationUnit;
				ei.SqlCmdChanged += new EventHandler(ei_SqlCmdChanged);
				try
				{
					// Computed while subscribed so the SQL raised by this estimate is forwarded.
					ei.InitRequiredSpace();
					for (int j = i + 1; j < Count; j++)
					{
						EstimationUnit ei2 = List[j] as EstimationUnit;
						ei2.SqlCmdChanged += new EventHandler(ei_SqlCmdChanged);
						ei2.InitRequiredSpace();
						try
						{
							// Names are compared case-sensitively. For example, units on A, B, A
							// with 10, 20 and 5 leave A with 15 and B with 20.
							if (String.Compare(ei.Filegroup.Name, ei2.Filegroup.Name) == 0)
							{
								// The getter computes ei2 if needed. The setter stores the sum,
								// which then counts as already computed.
								ei.RequiredSpace += ei2.RequiredSpace;
								removedItems.Add(ei2);
							}
						}
						finally
						{
							ei2.SqlCmdChanged -= new EventHandler(ei_SqlCmdChanged);
						}
					}
				}
				finally
				{
					ei.SqlCmdChanged -= new EventHandler(ei_SqlCmdChanged);
				}
			}

			foreach (EstimationUnit eu in removedItems)
			{
				// One unit can be recorded more than once, e.g. the third of three units on one
				// filegroup at i = 0 and at i = 1. CollectionBase.Remove throws for an item that
				// is not in the list, hence the check.
				if (List.IndexOf(eu) > -1)
				{
					List.Remove(eu);
				}
			}
		}

		private void ei_SqlCmdChanged(object sender, EventArgs e)
		{
			if (SqlCmdChanged != null)
			{
				// The sender of the inner event is passed on unchanged.
				SqlCmdChanged(sender, e);
			}
		}
	}
}
